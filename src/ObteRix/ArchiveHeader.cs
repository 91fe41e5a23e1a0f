/*
 * Holds an archive's leading header and moves it to and from the very start of a stream. WriteTo
 * and ReadFrom use the same field order: a length-prefixed Magic, 16 salt bytes, 16 digest bytes,
 * a length-prefixed Label, then EntryCount and Version as Int32. WriteTo's return value is the
 * header's byte length, which is where following data can start.
 */
using System;
using System.IO;
using ObteRix;


namespace ObteRix
{
    //文件头
    class ArchiveHeader
    {


        public string Magic; //标识符
        /// <summary>
        /// Written as raw bytes with no length prefix, so ReadFrom's fixed 16-byte read only lines
        /// up when this array holds exactly 16 bytes; the parameterless constructor leaves both
        /// arrays null.
        /// </summary>
        public byte[] Salt;
        public byte[] Digest;
        public string Label; //标识符
        public Int32 EntryCount;
        public Int32 Version;

        public ArchiveHeader(string magic, string label, int entryCount, int version)
        {
            Magic = magic;
            Label = label;
            EntryCount = entryCount;
            Version = version;
            Salt = new byte[16];
            Digest = new byte[16];
        }
        public ArchiveHeader()
        {
        }
        /// <summary>
        /// Counts each string as its length plus a one-byte prefix, which matches WriteTo's output
        /// only for ASCII strings under 128 characters; e.g. a 10-character magic and a 5-character
        /// label give 11 + 32 + 6 + 8 = 57.
        /// </summary>
        public int GetSerializedSize()
        {
             return Magic.Length + 1 + 16 + 16 + (Label.Length + 1) + 4 + 4;
        }


        /// <summary>
        /// Ordinal, case-sensitive comparison against one fixed string; Magic is null after the
        /// parameterless constructor until ReadFrom runs.
        /// </summary>
        public Boolean IsValid()
        {
            if (Magic.Equals("6916-l3l11sa-p821"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
		/// <summary>
		/// 把该个文件头写入创建的流
		/// </summary>
		/// <param name="writer">文件流</param>
		/// <returns>返回文件起始位置</returns>
        public  long WriteTo(BinaryWriter writer)
        {
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            writer.Write(Magic);
            writer.Write(Salt);
            writer.Write(Digest);
            writer.Write(Label);//标识符
            writer.Write(EntryCount);
            writer.Write(Version);
            writer.Flush();//保存缓冲的数据
            // Because writing began at offset 0, this position equals the header's length in
            // bytes.
            return writer.Seek(0, SeekOrigin.Current);
        }
		/// <summary>
		/// 把该数据流中的给读出赋值
		/// </summary>
		/// <param name="reader">数据流</param>
        public void ReadFrom(BinaryReader reader)
        {
            //加载数据区  
            reader.BaseStream.Seek(0, SeekOrigin.Begin);
            Magic = reader.ReadString();
            // ReadBytes returns fewer than 16 bytes if the stream ends early.
            Salt = reader.ReadBytes(16);
            Digest = reader.ReadBytes(16);
            Label = reader.ReadString();
            EntryCount = reader.ReadInt32();
            Version = reader.ReadInt32();
        }
    }
}
