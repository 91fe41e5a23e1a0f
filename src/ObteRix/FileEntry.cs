/*
 * Describes one file stored in an archive: its name and directory, sizes, offset, flags and
 * timestamp. WriteTo appends a fixed-order binary record at the writer's current position, and
 * ReadFrom parses it back field for field. The two constructors that take values, and ReadFrom,
 * keep Directory ending in a backslash, so GetFullPath can join it to the name by plain
 * concatenation. Unlike the archive header, records are not positioned by seeking, so the caller
 * must place the stream before each call.
 */
using System;
using System.IO;

using ObteRix;


namespace ObteRix
{
    class FileEntry
    {
        public string sName;
        public string Directory;
        public long Size;
        public long Offset;
        public long PackedSize;
        public DateTime LastWriteTime;
        public long CompressedSize;
         
        public bool IsStored;
        public bool IsEncrypted;
         
        public bool IsEnabled = true;
        public uint Attributes;
        public int Checksum;
        public int Flags;
        public int Revision;
        /// <summary>
        /// Only the name, directory and timestamp are set here; sizes, offset and flags stay zero
        /// or false until the caller fills them. The timestamp is read from the path formed after
        /// the backslash is appended.
        /// </summary>
        public FileEntry(string name, string directory)//本地电脑源文件， 传入需要压缩的来源路径，文件名（Input,)
        {
            sName = name;
            if (!directory.EndsWith("\\"))
            {
                directory = directory + "\\";
            }
            Directory = directory;
            LastWriteTime = File.GetLastWriteTime(directory + name); 
        }
        public String GetExtension()
        {
            // e.g. "a.tar.gz" gives "gz", while "file." and a name with no dot both give an empty
            // string.
            Int32 dotIndex = sName.LastIndexOf(".");
             
            if (dotIndex >= 0)
            {
               
                return sName.Substring(sName.LastIndexOf(".") + 1);
            }
            return "";
        }
        /// <summary>
        /// PackedSize is copied here, although WriteTo and ReadFrom do not store it.
        /// </summary>
        public FileEntry(FileEntry other)
        {
            sName = other.sName;
            Directory = other.Directory;
            if (!Directory.EndsWith("\\"))
            {
                Directory += "\\";
            }
            Size = other.Size;
            Offset = other.Offset;
            PackedSize = other.PackedSize;
            LastWriteTime = other.LastWriteTime;
            CompressedSize = other.CompressedSize;
            IsStored = other.IsStored;
            IsEncrypted = other.IsEncrypted;
            IsEnabled = other.IsEnabled;
            Attributes = other.Attributes;
            Checksum = other.Checksum;
            Flags = other.Flags;
            Revision = other.Revision;
        }
        public FileEntry()
        {
        }
        //得到全路径
        public String GetFullPath()
        {
            return Directory + sName;
        }
        public int GetSerializedSize()
        {
            // Three Int64 fields (24), six Int16 date parts (12), three Booleans (3) and four
            // Int32 fields (16), plus each string with a one-byte length prefix. E.g. name "a.txt"
            // and directory "C:\d\" give 6 + 6 + 55 = 67; the count holds only for ASCII strings
            // under 128 characters.
            return sName.Length + 1 + (Directory.Length + 1) + 24 + 12 + 1 + 1 + 1 + 4 + 12;
        }
      
        public void ReadFrom(BinaryReader reader)
        {
            sName = reader.ReadString();
            Directory = reader.ReadString();
            Size = reader.ReadInt64();
            IsStored = reader.ReadBoolean();
            Offset = reader.ReadInt64();
            CompressedSize = reader.ReadInt64();
            IsEncrypted = reader.ReadBoolean();
            IsEnabled = reader.ReadBoolean();
            // The date parts are combined only after every field is read. Sub-second precision is
            // not stored, and parts that form no valid date make the DateTime constructor throw.
            short year = reader.ReadInt16();
            short month = reader.ReadInt16();
            short day = reader.ReadInt16();
            short hour = reader.ReadInt16();
            short minute = reader.ReadInt16();
            short second = reader.ReadInt16();
            // Written as uint by WriteTo; reading the same four bytes as Int32 and casting back
            // restores the value.
            Attributes = (uint)reader.ReadInt32();
            Checksum = reader.ReadInt32();
            Flags = reader.ReadInt32();
            Revision = reader.ReadInt32();

            LastWriteTime = new DateTime(year, month, day, hour, minute, second, 0);

            if (!Directory.EndsWith("\\"))
            {
                Directory += "\\";
            }
        }
		

		//把该个写进写数据流中，返回加后的数据流长度
        public long WriteTo(BinaryWriter writer)
        {
            writer.Write(sName);
            writer.Write(Directory);

            writer.Write(Size);
            writer.Write(IsStored);
            writer.Write(Offset);
            writer.Write(CompressedSize);
            writer.Write(IsEncrypted);
            writer.Write(IsEnabled);
 
            writer.Write(Convert.ToInt16(LastWriteTime.Year));
            writer.Write(Convert.ToInt16(LastWriteTime.Month));
            writer.Write(Convert.ToInt16(LastWriteTime.Day));
            writer.Write(Convert.ToInt16(LastWriteTime.Hour));
            writer.Write(Convert.ToInt16(LastWriteTime.Minute));
            writer.Write(Convert.ToInt16(LastWriteTime.Second));
            writer.Write(Attributes);
            writer.Write(Checksum);
            writer.Write(Flags);
            writer.Write(Revision);
            writer.Flush();
            // Returns the position after this record, where the next record can start.
            return writer.Seek(0, SeekOrigin.Current);
        }
    }
}
