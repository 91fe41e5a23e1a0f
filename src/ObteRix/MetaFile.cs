/*
 * Opens an archive file, reads its header and then walks a sequence of file records, folding every
 * non-deleted record into per-document summaries in a list the caller supplies. In the file, each
 * record is followed by its stored payload, so record reading skips ahead by the compressed size
 * to reach the next record. Extraction finds a record by full name and timestamp, rereads its
 * payload, RC4-decrypts it when the main form holds a password hash, LZMA-decodes it when flagged,
 * and writes lSize bytes to the destination. Size totals add the header size plus the record and
 * payload sizes of non-deleted records.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.CompilerServices;
using SevenZip;
using SevenZip.Compression.LZMA;
using System.Windows.Forms;

namespace ObteRix
{
	// This file has redundant naming: say one file with name "abc.txt" 
	// was saved twice, it will have one file record with a "oldName".
	// The second file record for the second saved copy will have that
	// "oldName". Yet the name itself is still the same. Here is an 
	// example of a case where this is important:
	// Save "abc.txt"   gives file1: "abc.txt" oldName=""
	// Save "def.txt"   gives        "def.txt" oldName="abc.txt" (old=renamed from)
	// Save "def.txt"   gives        "def.txt" oldName="def.txt" (this is a copy)
	
	public class MetaFile
	{
		private ArrayList m_fileRecs;
		private FileHeader fHeader;
		public string m_metaFile = null;
		public long lTotSize = 0;

		private Form1 mainForm = null;
		/// <summary>
		/// LZMA encoder settings: a dictionary of 1 &lt;&lt; 23 = 8388608 bytes. They are used only
		/// through the properties array below.
		/// </summary>
		private static Int32 dictionary = 1 << 23;
		private static Int32 posStateBits = 2;
		private static Int32 litContextBits = 3;
		private static Int32 litPosBits = 0;
		private static Int32 algorithm = 2;
		private static Int32 numFastBytes = 128;

		public bool bArchiveContainsDeletedFiles = false;
		public bool bArchiveIsValid = false;
		public string sArchiveSize = "empty";

		/// <summary>
		/// propIDs and properties are parallel arrays: properties[i] is the value for propIDs[i],
		/// so both must keep the same order and length.
		/// </summary>
		private CoderPropID[] propIDs =  {
																	 CoderPropID.DictionarySize,
																	 CoderPropID.PosStateBits,
																	 CoderPropID.LitContextBits,
																	 CoderPropID.LitPosBits,
																	 CoderPropID.Algorithm,
																	 CoderPropID.NumFastBytes,
																	 CoderPropID.MatchFinder,
																	 CoderPropID.EndMarker
																 };

		private object[] properties = {
																	dictionary,
																	posStateBits,
																	litContextBits,
																	litPosBits,
																	algorithm,
																	numFastBytes,
																	"bt4",
																	false
															};

		public MetaFile(string mfile, ArrayList docList, Form1 mform)
		{
			FileStream fs = null;
			BinaryReader reader = null;

			this.mainForm = mform;


			// If the file does not exist, nothing is loaded and bArchiveIsValid stays false.
			if(File.Exists(mfile))
			{
				try
				{
					fs = new FileStream(mfile, FileMode.Open, FileAccess.Read);
					reader = new BinaryReader(fs);

					fHeader = new FileHeader();
					fHeader.read(reader);

					// The reader validates that the file given to it is
					// indeed an archive by checking for a proper signature.
					if(!(fHeader.sSignature.Equals("4m46-u454371-u533"))
						&& !(fHeader.sSignature.Equals("6916-l3l11sa-p821")))
					{
						fs.Close();
						reader.Close();
						bArchiveIsValid = false;
						return;
					}
					m_fileRecs = new System.Collections.ArrayList();
					readFileRecords(reader);
					reader.Close();
					DocumentInfo doc;
					// Documents are matched case-insensitively by full name. The first record for
					// a name creates an entry with count 1 and its timestamp as both oldest and
					// last update. Each later record adds one to the count, adds its compressed
					// size and moves lastUpdate, so lastUpdate ends as the timestamp of the last
					// record in file order.
					foreach (FileRecord file in m_fileRecs)
					{
						if (!file.bDeleted)
						{

							doc = getDocInfo(file.getFullName(), docList);
							if (doc == null)
							{
								doc = new DocumentInfo(file.sName, file.sPath);
								doc.iCount = 1;
								doc.bIsActive = file.bActive;
								doc.lTotBytes = file.lCompressedSize;
								doc.oldestSnapshot = doc.lastUpdate = file.timeStamp;
								doc.iColor = file.iColor;
								docList.Add(doc);
							}
							else
							{
								doc.iCount++;
								doc.lTotBytes += file.lCompressedSize;
								doc.lastUpdate = file.timeStamp;
							}
						}
					}
					// m_metaFile is set only after the records were read, and extractFile reopens
					// the archive through it.
					m_metaFile = mfile;
					computeArchiveSize();
					bArchiveIsValid = true;
				}
				catch (Exception)
				{
					// die silently, but let go of the archive file
					if (fs != null) fs.Close();
				}
			}
		}

		/// <summary>
		/// Linear, case-insensitive search by full name that returns null when nothing matches; the
		/// constructor uses that null to create a new entry.
		/// </summary>
		private DocumentInfo getDocInfo(string fname, ArrayList docList)
		{
			foreach (DocumentInfo doc in docList)
			{
				if (doc.sFullName.ToLower().Equals(fname.ToLower())) return doc;
			}
			return null;
		}

		/// <summary>
		/// Returns false only for the extensions .jpg, .jpeg, .gif and .zip, compared
		/// case-sensitively, so "photo.JPG" returns true.
		/// </summary>
		private bool fileNotCompressedType(string sfile)
		{
			FileInfo fi = new FileInfo(sfile);
			if (fi.Extension.Equals(".jpg") || fi.Extension.Equals(".jpeg")
				|| fi.Extension.Equals(".gif") || fi.Extension.Equals(".zip")) return false;
			return true;
		}

		public void computeArchiveSize()
		{
			// Example: a 100-byte header and two live records of 50 bytes each with payloads of
			// 1000 and 2000 bytes give 3200 bytes, and 3200 / 1024 + 1 gives "4 Kb".
			long size = fHeader.getObjSize();
			foreach (FileRecord file in m_fileRecs)
			{
				if (!file.bDeleted)
				{
					size += file.getObjSize();
					size += file.lCompressedSize;
				}
			}
			sArchiveSize = "" + (size / 1024 + 1) + " Kb";
			lTotSize = size;
			// document total sizes are already computed 
			// in the ctor when meta files are read
		}

		/// <summary>
		/// Unlike getDocumentTimes and getDocInfo, this compares names case-sensitively.
		/// </summary>
		public long getDocTotalSize(string sname)
		{
			long sum = 0;
			foreach (FileRecord file in m_fileRecs)
				if (file.getFullName().Equals(sname) && !file.bDeleted)
					sum += file.lCompressedSize;
			return sum;
		}

		public ArrayList getDocumentTimes(string sname)
		{
			ArrayList times = new ArrayList();
			foreach (FileRecord f in this.m_fileRecs)
				if ((!(f.bDeleted)) && f.getFullName().ToLower().Equals(sname.ToLower()))
					times.Add(f.timeStamp);
			return times;
		}


		public bool hasPassword()
		{
			return fHeader.hasPassword();
		}

		/// <summary>
		/// Reads in chunks of at most 100 bytes and stops when Read returns 0, which happens at end
		/// of stream or once the buffer is full, because the requested count is then 0.
		/// </summary>
		public int ReadAllBytesFromStream(Stream stream, byte[] buffer)
		{
			int offset = 0; int read = 0; int count = 0;
			while (true)
			{
				read = stream.Read(buffer, offset, Math.Min(100, buffer.Length - offset));
				if (read == 0)
					break;
				offset += read; count += read;
			}
			return count;
		}



		/// <summary>
		/// Synchronized locks on this instance, so extractions and record reads on one MetaFile run
		/// one at a time.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public bool extractFile(string sfile, DateTime timeStamp, string sDest)
		{
			FileStream fs = null;
			BinaryReader reader = null;
			BinaryWriter writer = null;
			byte [] buffer = null;

			foreach (FileRecord file in m_fileRecs) {
				// Same file name and same timestamp, it's a match
				if (sfile.Equals(file.sPath + file.sName) && timeStamp.Equals( file.timeStamp )) {
					fs = new FileStream(m_metaFile, FileMode.Open, FileAccess.Read);
					reader = new BinaryReader(fs);
					reader.BaseStream.Seek(file.lFilePtr, SeekOrigin.Begin);
					buffer = reader.ReadBytes((int)file.lCompressedSize);
					reader.Close();
					fs.Close();

					// If a password is set, decode w. RC4
					if (mainForm.bArrPasswordHash.Length > 0) {
						string str;
						str = Encoding.GetEncoding(1252).GetString(
										buffer, 0, (int)file.lCompressedSize);
						string passwordHash = Encoding.GetEncoding(1252).GetString(mainForm.bArrPasswordHash);
						str = RC4.Decrypt(passwordHash + file.sName, str, false);
						buffer = Encoding.GetEncoding(
							1252).GetBytes(str);
					}

					// Try to uncompress the buffer read from file
					try {
						if (file.bIsCompressed && file.iCompressionType == 1) {
							MemoryStream inStream = new MemoryStream(buffer);
							MemoryStream outStream = new MemoryStream();

							// Layout of the decoded data: 5 bytes of decoder properties, then an
							// 8-byte little-endian uncompressed size, then compressed data up to
							// the end of the buffer. Example: the size bytes 00 10 00 00 00 00 00
							// 00 give 0x1000 = 4096.
							byte[] decoderProperties = new byte[5];
							if (inStream.Read(decoderProperties, 0, 5) != 5)
								throw (new Exception("input .lzma is too short"));
							SevenZip.Compression.LZMA.Decoder decoder = new SevenZip.Compression.LZMA.Decoder();
							decoder.SetDecoderProperties(decoderProperties);

							long outSize = 0;
							for (int i = 0; i < 8; i++) {
								int v = inStream.ReadByte(); 
								if (v < 0)
									throw (new Exception("Can't Read 1"));
								outSize |= ((long)(byte)v) << (8 * i);
							}
							long compressedSize = inStream.Length - inStream.Position;
							decoder.Code(inStream, outStream, compressedSize, outSize, null);
							// GetBuffer returns the stream's underlying array, which can be longer
							// than the data, so the write below is bounded by lSize.
							buffer = outStream.GetBuffer();
						}

						// Any exception in this block shows a message box, and the loop goes on;
						// false is returned if no record is written.
						fs = new FileStream(sDest, FileMode.Create, FileAccess.Write);
						writer = new BinaryWriter(fs);
						writer.Write(buffer, 0, (int)file.lSize);
						writer.Close();
						return true;
					}
					catch (Exception)
					{
						MessageBox.Show("Fatal archive error while extracting document from archive");
					}
				}
			}
			return false;
		}



		[MethodImpl(MethodImplOptions.Synchronized)]
		private void readFileRecords(BinaryReader reader) {
			// Records are read until an exception, normally end of stream, ends the loop.
			// lPosition keeps each record's offset, and the seek skips lCompressedSize payload
			// bytes to reach the next record.
			bArchiveContainsDeletedFiles = false;
			try {
				while (true) {
					FileRecord file = new FileRecord();
					file.lPosition = reader.BaseStream.Position;
					file.read(reader);
					if (file.bDeleted)
						bArchiveContainsDeletedFiles = true;
					m_fileRecs.Add(file);
					reader.BaseStream.Seek(file.lCompressedSize, System.IO.SeekOrigin.Current);
				}
			}
			catch (Exception) {
			}
		}

	}
}
