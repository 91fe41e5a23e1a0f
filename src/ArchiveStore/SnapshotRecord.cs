/*
 * Holds the metadata of one stored file snapshot and of an archive header, and turns each into
 * bytes with BinaryWriter and back with BinaryReader. Each ReadFrom reads its fields in exactly
 * the order its WriteTo writes them, so a change to one must be copied to the other and to the
 * matching GetSerializedSize. ArchiveHeader always reads and writes at stream offset 0, while
 * SnapshotRecord works at the stream's current position. Folder paths are kept with a trailing
 * backslash so a full path is simply the folder followed by the name.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;

namespace ArchiveStore
{
    /// <summary>
    /// Only the fields that WriteTo writes survive a save and reload, so EntryOffset is always zero
    /// after ReadFrom.
    /// </summary>
    internal class SnapshotRecord 
    {
        /// <summary>
        /// Stored as six Int16 parts from year down to second, so milliseconds are lost on a round
        /// trip and come back as zero.
        /// </summary>
        public System.DateTime LastWriteTime;
        public long ArchiveOffset;
        public int CompressionMethod,PartCount,RevisionNumber;
        
        #region constructor
        /// <summary>
        /// The backslash is added before the file time is read, so a folder given as C:\data or as
        /// C:\data\ both lead to C:\data\ followed by the name.
        /// </summary>
        public SnapshotRecord(string name,  string folderPath)
        {
            this.sName = name;
            if(!folderPath.EndsWith("\\"))
            {
                folderPath = folderPath + "\\";
            }
            this.FolderPath   = folderPath;
            LastWriteTime = System.IO.File.GetLastWriteTime(folderPath + name);

            
        }
        #endregion
        #region public methods
        /// <summary>
        /// Returns the text after the last dot, without the dot, so report.v2.docx gives docx and a
        /// name with no dot gives an empty string; sName must not be null.
        /// </summary>
        public string GetExtension()
        {
            int dotIndex = this.sName.LastIndexOf(".");
            if (dotIndex >= 0)
            {
                return this.sName.Substring(this.sName.LastIndexOf(".") + 1);
            }
            else
            {
                return "";
            }
        }
        public string sName=null;
        public string FolderPath=null;
        public long FileSize = 0;
        public long StoredSize = 0;
        public long EntryOffset = 0;
        public bool IsCompressed = false;
        public bool IsDeleted = false;
        public bool IsActive = true;
        public uint Color = 0;

       
        /// <summary>
        /// Copies every serialized field and adds the trailing backslash if the source lacks one;
        /// EntryOffset is not copied and stays zero.
        /// </summary>
        public SnapshotRecord(SnapshotRecord other)
        {
            sName = other.sName;
            FolderPath = other.FolderPath;
            if(!FolderPath.EndsWith("\\"))
            {
                FolderPath = FolderPath+"\\";
            }
            FileSize = other.FileSize;
            StoredSize = other.StoredSize;
            LastWriteTime = other.LastWriteTime;
            ArchiveOffset = other.ArchiveOffset;
            IsCompressed = other.IsCompressed;
            IsDeleted = other.IsDeleted;
            IsActive = other.IsActive;
            Color = other.Color;
            CompressionMethod = other.CompressionMethod;
            PartCount = other.PartCount;
            RevisionNumber = other.RevisionNumber;
        }
        /// <summary>
        /// Leaves sName and FolderPath null, so ReadFrom must fill the record before GetFullPath,
        /// GetExtension or GetSerializedSize is called.
        /// </summary>
        public SnapshotRecord()
        {            
        }
        public string GetFullPath()
        {
            return FolderPath+this.sName;
        }
        /// <summary>
        /// Counts one length-prefix byte plus one byte per character for each string, then 55 fixed
        /// bytes: 24 for three longs, 3 for three flags, 12 for six date parts, 4 for Color and 12
        /// for three ints. This holds for strings under 128 bytes of single-byte text; a
        /// 5-character name and an 8-character folder give 6 + 9 + 55 = 70.
        /// </summary>
        public int GetSerializedSize()
        {
            return 
                this.sName.Length+1 +
                (FolderPath.Length+1) +
                (8+8+8) +
                12 + 1+1+1 + 4 +
                12
                ;
        }
        /// <summary>
        /// Reads in WriteTo's order; a short stream or an invalid stored date throws, and the empty
        /// finally lets the exception reach the caller.
        /// </summary>
        public void ReadFrom(System.IO.BinaryReader reader)
        {
            try 
            {                
                sName = reader.ReadString();
                FolderPath = reader.ReadString();
                FileSize = reader.ReadInt64();
                IsCompressed = reader.ReadBoolean();
                StoredSize = reader.ReadInt64();
                ArchiveOffset = reader.ReadInt64();

                IsDeleted = reader.ReadBoolean();
                IsActive = reader.ReadBoolean();

                Int16 year = reader.ReadInt16();
                Int16 month = reader.ReadInt16();
                Int16 day = reader.ReadInt16();
                Int16 hour = reader.ReadInt16();
                Int16 minute = reader.ReadInt16();
                Int16 second = reader.ReadInt16();

                // Color is written as a uint and read as an Int32; the cast keeps the same 32
                // bits.
                Color = (uint) reader.ReadInt32();

                CompressionMethod = reader.ReadInt32();
                PartCount = reader.ReadInt32();
                RevisionNumber = reader.ReadInt32();

                // Built only after the last field is read, so the reader is already past the whole
                // record even if this throws on a bad date.
                LastWriteTime = new DateTime(year, month, day, hour, minute, second, 0);
                if(!FolderPath.EndsWith("\\"))
                {
                    FolderPath = FolderPath+"\\";
                }
            }
            finally
            {
            }
        }
        /// <summary>
        /// Writes at the writer's current position and returns the offset just after the record,
        /// which is where a following record would start.
        /// </summary>
        public long WriteTo(System.IO.BinaryWriter writer)
        {
            long position = 0;
            try 
            {
                writer.Write(this.sName);
                writer.Write(this.FolderPath);
                writer.Write(this.FileSize);
                writer.Write(this.IsCompressed);
                writer.Write(StoredSize);
                writer.Write(ArchiveOffset);
                writer.Write(IsDeleted);
                writer.Write(IsActive);
                writer.Write((Int16) LastWriteTime.Year);
                writer.Write((Int16) LastWriteTime.Month);
                writer.Write((Int16) LastWriteTime.Day);
                writer.Write((Int16) LastWriteTime.Hour);
                writer.Write((Int16) LastWriteTime.Minute);
                writer.Write((Int16) LastWriteTime.Second);
                writer.Write(Color);
                writer.Write(CompressionMethod);
                writer.Write(PartCount);
                writer.Write(RevisionNumber);
                writer.Flush();
                position = writer.Seek(0,System.IO.SeekOrigin.Current);
            }
            finally
            {
            }
            return position;
        }
        #endregion
    }
    /// <summary>
    /// A header that both WriteTo and ReadFrom fix at the start of the stream.
    /// </summary>
    internal class ArchiveHeader 
    {
        /// <summary>
        /// Both arrays are created at 16 bytes, the sizes that WriteTo writes and ReadFrom reads
        /// back.
        /// </summary>
        public ArchiveHeader(string key, string label, int version, int flags)
        {
            this.Key = key;
            this.Label = label;
            this.Version = version;
            this.Flags = flags;
            this.InitVector = new byte[16];
            this.KeySalt = new byte[16];            
        }
        /// <summary>
        /// Each string counts one length byte plus one per character, 32 bytes go to the two arrays
        /// and 8 to Version and Flags; a 10-character key and a 4-character label give 11 + 32 + 5
        /// + 8 = 56.
        /// </summary>
        public int GetSerializedSize()
        {
            return this.Key.Length+1+16+16 +
                (this.Label.Length+1)+4+4;
        }
        /// <summary>
        /// String.Equals is ordinal, so only an exact, case-matching Key returns true.
        /// </summary>
        public bool IsPasswordProtected()
        {
            if (this.Key.Equals("6916-l3l11sa-p821"))
            {
                return true;
            }
            return false;
        }
        public ArchiveHeader()
        {
        }
        /// <summary>
        /// Seeks to offset 0 first, so the header overwrites the start of the stream wherever the
        /// writer was, and the returned value is the offset just past the header.
        /// </summary>
        public long WriteTo(System.IO.BinaryWriter writer)
        {
            long position = 0;
            try 
            {
                writer.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                writer.Write(this.Key);
                writer.Write(this.InitVector);
                writer.Write(this.KeySalt);
                writer.Write(this.Label);
                writer.Write(this.Version);
                writer.Write(this.Flags);
                writer.Flush();
                position = writer.Seek(0, System.IO.SeekOrigin.Current);
            }
            finally
            {
            }
            return position;
        }
        /// <summary>
        /// Also seeks to 0, so it works from any reader position; near the end of the stream
        /// ReadBytes can return arrays shorter than 16.
        /// </summary>
        public void ReadFrom(System.IO.BinaryReader reader)
        {
            try 
            {
                reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                this.Key = reader.ReadString();
                this.InitVector = reader.ReadBytes(16);
                this.KeySalt = reader.ReadBytes(16);
                this.Label = reader.ReadString();
                this.Version = reader.ReadInt32();
                this.Flags = reader.ReadInt32();
            }
            finally
            {
            }
        }
        public string Key;
        public byte[] InitVector;
        public byte[] KeySalt;
        public string Label;
        public int Version;        
        public int Flags;
    }
}
