/*
 * Stores the header at the start of an archive stream: a signature, a 16-byte hash, 16 reserved
 * bytes, a version string, an encryption type and a record count. write and read both seek to
 * offset 0 and use the same field order, so the two must change together.
 */
using System;
using System.IO;

namespace ObteRix
{
    internal class FileHeader
    {
        private const String PASSWORD_SIGNATURE = "6916-l3l11sa-p821";

        public String sSignature;
        public byte[] md5Hash;
        public byte[] reserved;
        public String sVersion;
        public int iEncryptionType;
        public int iNumRecs;

        /// <summary>
        /// Allocates zeroed hash and reserved arrays so write emits exactly 16 bytes for each; the
        /// parameterless constructor leaves them null until read fills them.
        /// </summary>
        public FileHeader(String signature, String version, int typ, int numrecs)
        {
            sSignature = signature;
            sVersion = version;
            iEncryptionType = typ;
            iNumRecs = numrecs;

            md5Hash = new byte[16];
            reserved = new byte[16];
        }

        public FileHeader() { }

        public int getObjSize()
        {
            // Each string adds one byte for BinaryWriter's length prefix, which holds for strings
            // under 128 bytes; a 17-character signature and version "1.0" give 18+16+16+4+4+4 =
            // 62.
            return sSignature.Length + 1 + 16 + 16 + (sVersion.Length + 1) + 4 + 4;
        }

        //Lets other classes quickly determine if a password must be read
        public bool hasPassword()
        {
            if (sSignature.Equals(PASSWORD_SIGNATURE))
                return true;
            else
                return false;
        }

        //Writes header to specified BinaryWriter and returns total size
        public long write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            writer.Write(sSignature);
            writer.Write(md5Hash);
            writer.Write(reserved);
            writer.Write(sVersion);
            writer.Write(iEncryptionType);
            writer.Write(iNumRecs);
            writer.Flush();
            // Since writing starts at offset 0, the returned position equals the header's byte
            // size.
            return writer.Seek(0, SeekOrigin.Current);
        }


        //read header in from BinaryReader
        public void read(BinaryReader reader)
        {
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            sSignature = reader.ReadString();
            md5Hash = reader.ReadBytes(16);
            reserved = reader.ReadBytes(16);
            sVersion = reader.ReadString();
            iEncryptionType = reader.ReadInt32();
            iNumRecs = reader.ReadInt32();

        }
    }
}
