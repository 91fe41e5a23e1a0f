using System;
using System.IO;

namespace ObteRix
{
    internal class FileRecord
    {
        public bool bActive = true;
        public String sName, sPath;
        public Int64 lSize, lCompressedSize, lPosition;
        public DateTime timeStamp;
        public Int64 lFilePtr;	//points to the beginning where the compresed data begins
        public bool bIsCompressed, bDeleted;
        public uint iColor;	//used to hold color to display this file
        public Int32 iCompressionType;
        public Int32 iExtension1, iExtension2; //Ignore these Extensions.  They are just empty things for future use (keeps changing the header size).

        //***************************************************************************# 

        //Get Extension from the name of this record 
        public String getExtension()
        {
            // Only the text after the last dot counts, so "a.tar.gz" gives "gz". A name without a
            // dot, or ending in a dot, gives an empty string.
            if (sName.LastIndexOf(".") >= 0)
                return sName.Substring(sName.LastIndexOf(".") + 1);
            return "";
        }
        //*************************************************
        public FileRecord(String name, String path)
        {

            sName = name;
            // sPath must end in a backslash so that sPath + sName forms the full path used here
            // and in getFullName.
            if (!path.EndsWith("\\"))
            {
                path += "\\";
            }
            sPath = path;
            // The timestamp comes from the file on disk, so the file must exist at path + name
            // when the record is built.
            timeStamp = File.GetLastWriteTime(path + name);
        }

        //***************************************************************************# 

        //create new FileRecord object from the passed one. 
        public FileRecord(FileRecord frec)
        {
            sName = frec.sName;
            sPath = frec.sPath;
            // Records copied from any source still keep the trailing-backslash rule for sPath.
            if (!sPath.EndsWith("\\")) sPath += "\\";
            lSize = frec.lSize;
            lCompressedSize = frec.lCompressedSize;
            timeStamp = frec.timeStamp;
            lFilePtr = frec.lFilePtr;
            bIsCompressed = frec.bIsCompressed;
            bDeleted = frec.bDeleted;
            bActive = frec.bActive;
            iColor = frec.iColor;
            iCompressionType = frec.iCompressionType;
            iExtension1 = frec.iExtension1;
            iExtension2 = frec.iExtension2;
        }

        //***************************************************************************# 

        public FileRecord() { }


        public string getFullName()
        {
            return sPath + sName;
        }

        //***************************************************************************# 

        //Returns the size of the record 
        public int getObjSize()
        {
            // This is the on-disk size of one record, in the field order used by write. Each
            // string counts as its characters plus one length byte. Then come three Int64 fields
            // (8 * 3), six Int16 date parts (2 * 6), three bools (1 * 3), and four Int32 fields (4
            // + 4 * 3). For example, a name of "a.txt" and a path of "C:\" give 6 + 4 + 24 + 12 +
            // 3 + 16 = 65 bytes.
            return sName.Length + 1 + (sPath.Length + 1)
                 + 8 * 3 + 2 * 6 + 1 * 3 + 4 + 4 * 3;
        }

        //***************************************************************************# 

        public void read(BinaryReader reader)
        {

            // Fields must be read in exactly the order write emits them, because the records carry
            // no tags.
            sName = reader.ReadString(); //sName size is unknown until we read it in

            //continue with rest of data
            sPath = reader.ReadString(); //sPath size is unknown until we read it in
            lSize = reader.ReadInt64();
            bIsCompressed = reader.ReadBoolean();
            lCompressedSize = reader.ReadInt64();
            lFilePtr = reader.ReadInt64();
            bDeleted = reader.ReadBoolean();
            bActive = reader.ReadBoolean();

            //temp holding variables...needed for filing in TimeStamp
            Int16 yr = reader.ReadInt16();
            Int16 mon = reader.ReadInt16();
            Int16 day = reader.ReadInt16();
            Int16 hr = reader.ReadInt16();
            Int16 min = reader.ReadInt16();
            Int16 sec = reader.ReadInt16();

            // iColor is written as a uint and read back as an Int32. The same four bytes are read,
            // so the cast restores the value.
            iColor = (uint)reader.ReadInt32();
            iCompressionType = reader.ReadInt32();
            iExtension1 = reader.ReadInt32();
            iExtension2 = reader.ReadInt32();


            // The date is rebuilt only after the four Int32 fields have been read, so a bad date
            // cannot leave the stream mid-record. Milliseconds are not stored and come back as 0.
            // Stored parts that form an invalid date, such as a zero year or month, make the
            // DateTime constructor throw.
            timeStamp = new DateTime(yr, mon, day, hr, min, sec, 0); //save our read in date

            if (!sPath.EndsWith("\\")) sPath += "\\"; //ensure that Path ends in a raw "\" and not "\\".
        }

        //***************************************************************************# 

        public long write(BinaryWriter writer)
        {
            writer.Write(sName);
            writer.Write(sPath);
            writer.Write(lSize);
            writer.Write(bIsCompressed);
            writer.Write(lCompressedSize);
            writer.Write(lFilePtr);
            writer.Write(bDeleted);
            writer.Write(bActive);

            //write out data like date created as seperate variables
            //uses timeStamp
            writer.Write((Int16)timeStamp.Year);
            writer.Write((Int16)timeStamp.Month);
            writer.Write((Int16)timeStamp.Day);
            writer.Write((Int16)timeStamp.Hour);
            writer.Write((Int16)timeStamp.Minute);
            writer.Write((Int16)timeStamp.Second);

            writer.Write(iColor);
            writer.Write(iCompressionType);
            writer.Write(iExtension1);
            writer.Write(iExtension2);

            // The writer is flushed so that the position returned below lies past every byte of
            // this record.
            writer.Flush();
            // The returned value is the stream position just after this record.
            return writer.Seek(0, SeekOrigin.Current);
        }

    }
}
