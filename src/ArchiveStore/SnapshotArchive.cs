/*
 * Keeps an append-only archive file of document snapshots, with one copy in each configured
 * destination folder, and an in-memory list of its records that mirrors that file. Loading reads a
 * header and then each record with its data, and builds one FileEntry per path. Adding a snapshot
 * compresses the document with LZMA when that makes it smaller, encrypts it when a password hash
 * is set, and appends the record and data to the end of every copy. Removal, the active flag and
 * colour rewrite a record's header in place at its EntryOffset, so removed data stays as dead
 * space until CompactArchive rewrites each copy from the live records. Writes go to all
 * destinations, while reads use archivePath, which SwitchPrimaryDestination moves to the next
 * destination after a failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ZalveNor;
using SevenZip;
using SevenZip.Compression.LZMA;
using Message = ZalveNor.Message;

namespace ArchiveStore {
    /// <summary>
    /// Class used to manage the ZalveNor archive.  An archive is simply a file on disk which has entries and each entry
    /// has a file chunk.
    /// </summary>
    public class SnapshotArchive {
        /// <summary>
        /// Values for the matchType argument of ExtractSnapshot, which compares against them with
        /// ==; any other value matches no record, and the extract then returns false.
        /// </summary>
        public static int MatchExact = 1;
        public static int MatchClosest = 2;
        public static int MatchLast = 3;
        /// <summary>
        /// LZMA encoder settings, passed through propValues in the same order as propIds. 8388608
        /// is 2^23, an 8 MiB dictionary, and NumFastBytes is 128. The decoder reads the settings
        /// back from the five property bytes stored at the start of each compressed snapshot, so
        /// changing them affects only new snapshots.
        /// </summary>
        private static int DictionarySize = 8388608;
        private static int PosStateBits = 2;
        private static int LitContextBits = 3;
        private static int LitPosBits = 0;
        private static int Algorithm = 2;
        private static int NumFastBytes = (1 << 7);

        /// <summary>
        /// The header Key must equal one of these two strings, or the archive is refused on load
        /// and VerifyIntegrity fails. New archives start with PlainFormatKey, and
        /// WriteProtectionFlag and CompactArchive pick EncryptedFormatKey when a password is in
        /// use.
        /// </summary>
        private const string PlainFormatKey = "4m46-u454371-u533";
        private const string EncryptedFormatKey = "6916-l3l11sa-p821";
        private const string FormatVersion = "2.0";
        /// <summary>
        /// Name of the archive file inside each folder in DS_destinationList; every write path
        /// joins the folder and this name with a backslash.
        /// </summary>
        private const string ArchiveFileName = "docshld2.dsv";

        /// <summary>
        /// SnapshotRecord objects in archive order, including those with IsDeleted set, until
        /// CompactArchive replaces the list with the live ones. EnforceSnapshotLimit and MatchLast
        /// in ExtractSnapshot both rely on this order.
        /// </summary>
        private ArrayList snapshots;
        /// <summary>
        /// File read by ExtractSnapshot and VerifyIntegrity. It stays null when loading or creation
        /// fails, and SwitchPrimaryDestination points it at another destination's copy.
        /// </summary>
        public string archivePath = null;
        /// <summary>
        /// Header size plus, for each live record, its serialized size and its StoredSize; the
        /// constructor, AddSnapshot, RemoveSnapshot, RemoveEntriesOlderThan and RecalculateSize all
        /// keep to this sum.
        /// </summary>
        public long archiveSize = 0;
        private MainForm mainForm;
        private ArchiveHeader header = null;
        /// <summary>
        /// Set by ReadEntries when any removed record is found on disk, and cleared by ReadEntries
        /// and by each destination that CompactArchive rewrites.
        /// </summary>
        public bool needsCompaction = false;
		/// <summary>
		/// True only after a constructor finished without an exception and, when loading, after the
		/// header key was accepted.
		/// </summary>
		public bool isLoaded = false;

        /// <summary>
        /// Property IDs for Encoder.SetCoderProperties. Entry i here is paired with entry i of
        /// propValues, so both arrays must change together.
        /// </summary>
        private CoderPropID[] propIds = new CoderPropID[] {
														  CoderPropID.DictionarySize,
														  CoderPropID.PosStateBits,
														  CoderPropID.LitContextBits,
														  CoderPropID.LitPosBits,
														  CoderPropID.Algorithm,
														  CoderPropID.NumFastBytes,
														  CoderPropID.MatchFinder,
														  CoderPropID.EndMarker
													  };

        /// <summary>
        /// EndMarker is false because AddSnapshot writes the uncompressed length ahead of the
        /// stream, and ExtractSnapshot hands that length to the decoder so it knows where to stop.
        /// </summary>
        private object[] propValues = new object[] {
														  DictionarySize,
														  PosStateBits,
														  LitContextBits,
														  LitPosBits,
														  Algorithm,
														  NumFastBytes,
														  "bt4",
														  false
													  };


        #region Constructors
        /// <summary>
        /// Read the archive at the specified location
        /// </summary>
        /// <param name="sArchivePath">Path to the archive</param>
        public SnapshotArchive(string sArchivePath, ArrayList fileEntries, MainForm form) {
			// Loads an existing archive and adds one FileEntry per distinct path to fileEntries,
			// merging with entries already in that list by case-insensitive path. When the file is
			// missing nothing is read, snapshots stays null and isLoaded stays false. Any
			// exception while reading is swallowed and leaves isLoaded false and archivePath null.
			FileStream fs                = null;
			BinaryReader br = null;
		    mainForm = form;
			if (File.Exists(sArchivePath)) {
				archiveSize = 0;
				try {
					fs = new FileStream(sArchivePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					br = new BinaryReader(fs);
					header = new ArchiveHeader();
					header.ReadFrom(br);
                    // A key matching neither format string means the file is not an archive this
                    // class reads, and the caller sees isLoaded false.
                    if (!header.Key.Equals(PlainFormatKey) &&
                        !header.Key.Equals(EncryptedFormatKey))
                    {
                        fs.Close();
                        br.Close();
                        isLoaded = false;
                        return;
                    }

				    // archiveSize starts at the header size, and each live record adds its header
				    // and data below, the same sum RecalculateSize makes.
				    archiveSize += header.GetSerializedSize();
					snapshots                            = new ArrayList();
					// ReadEntries stops at the first record it cannot read, so a damaged tail is
					// dropped while the records before it are still loaded.
					ReadEntries(br);
					br.Close();

                    // make sure no documents are duped
				    foreach (SnapshotRecord tmpEntry in snapshots)
				    {
                        // Records with IsDeleted set are left out of the file list and out of
                        // archiveSize.
                        if (!tmpEntry.IsDeleted)
				        {
				            // The lookup ignores case, so two records whose paths differ only in
				            // case count toward the same entry.
				            FileEntry fileEntry = FindEntry(tmpEntry.GetFullPath(),fileEntries);

				            if (fileEntry == null)
				            {
				                // The first record for a path creates its entry with SnapshotCount 1.
				                // Every later record raises SnapshotCount, so SnapshotCount counts the live
				                // snapshots of that path. The record's folder ends in a backslash; the entry
				                // takes it without, as FileInfo.DirectoryName gives it when a document is added.
				                fileEntry = new FileEntry(tmpEntry.sName, tmpEntry.FolderPath.TrimEnd('\\'));
                                fileEntry.SnapshotCount = 1;
                                fileEntry.IsActive = tmpEntry.IsActive;
                                // SizeBytes sums StoredSize over live records, which is the bytes
                                // held in the archive and not the document's own length. For
                                // example, records of 400 and 650 stored bytes give 1050.
                                fileEntry.SizeBytes = tmpEntry.StoredSize;
                                fileEntry.FirstSnapshotTime = fileEntry.LastSnapshotTime =  tmpEntry.LastWriteTime;
                                fileEntry.Color = tmpEntry.Color;

				                fileEntries.Add(fileEntry);
				            }
				            else
				            {
                                fileEntry.SnapshotCount++;
                                fileEntry.SizeBytes += tmpEntry.StoredSize;
                                // Records are read in archive order, so LastSnapshotTime ends up as the
                                // LastWriteTime of the last record read for the path.
                                fileEntry.LastSnapshotTime = tmpEntry.LastWriteTime;
				            }
                            // Both the record header and its data are counted. If the header
                            // serialized to 60 bytes and the data were 1000 bytes, archiveSize
                            // would grow by 1060.
                            archiveSize += tmpEntry.GetSerializedSize() + tmpEntry.StoredSize;
				        }

				    }
				    // archivePath is set only here, after every record was merged, so a failure
				    // above leaves it null.
				    archivePath                            = sArchivePath;
					isLoaded                            = true;				    
				} catch (Exception) {
				}
			}
        }
        /// <summary>
        /// Create a blank archive at the specified location
        /// </summary>
        /// <param name="sArchivePath">Where to put the archive</param>
        public SnapshotArchive(string sArchivePath, MainForm form) {
			// Creates an empty archive holding only a header. An existing file at the path is not
			// overwritten but renamed, in the same folder, to dserr plus a random number from 0 to
			// 9999 with the .dsv extension, and the user is told through the message queue and the
			// log. Errors are swallowed, and isLoaded then stays false.
			FileStream fs                = null;
			BinaryWriter bw = null;
		    mainForm = form;

            snapshots = new ArrayList();
			try {

                //destroy existing
                if (File.Exists(sArchivePath))
                {
                    Random r = new Random();
                    // If a file with the chosen name already exists, File.Move throws, and the
                    // catch below leaves the archive unloaded.
                    String badArchName = "dserr" + r.Next(10000) + ".dsv";
                    FileInfo badArch = new FileInfo(sArchivePath);

                    // Clears the read-only attribute that archives carry before the file is moved.
                    File.SetAttributes(sArchivePath,FileAttributes.Normal);
                    File.Move(sArchivePath,(badArch.DirectoryName + "\\" + badArchName));

                    Message msgError = new Message();
                    msgError.Text = "Invalid or corrupt archive at location " + badArch.DirectoryName + ".\nRenamed to " + badArchName;
                    msgError.Caption = "Create Archive";
                    msgError.Buttons = MessageBoxButtons.OK;
                    msgError.Icon = MessageBoxIcon.Information;          
                    mainForm.MessageQueue.Enqueue(msgError);
                    mainForm.AddLogEntry("Invalid or corrupt archive at location " + badArch.DirectoryName + ". Renamed to " + badArchName);
                }

				// FileMode.Create makes a new file, or truncates one of the same name.
				fs                                    = new FileStream(sArchivePath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
				bw                                    = new BinaryWriter(fs);
				header                              =new ArchiveHeader(PlainFormatKey, FormatVersion, 1, 0);
				header.WriteTo(bw);
				bw.Close();

				// The archive is left read-only; every later writer clears the attribute first and
				// sets it again afterwards.
				File.SetAttributes(sArchivePath, FileAttributes.ReadOnly);
				archivePath                        = sArchivePath;
				// An empty archive's size is just its header.
				archiveSize                             = header.GetSerializedSize();
				isLoaded                             = true;
			} catch (Exception) {
			}
        }
        #endregion

        /// <summary>
        /// Rereads the header of archivePath and then, for each record in memory (removed ones
        /// included), the record stored at its EntryOffset, comparing sName and ArchiveOffset with
        /// the in-memory copy. Any mismatch, unreadable record or exception gives false, and so
        /// does a missing file. The stream is closed in finally on every path, the early returns
        /// included.
        /// </summary>
        public bool VerifyIntegrity() {
            bool bPass = false;
            FileStream fs = null;
            BinaryReader br = null;
            if (File.Exists(archivePath)) {
                try {
                    fs                = new FileStream(archivePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    br = new BinaryReader(fs);
                    ArchiveHeader tmpHeader = new ArchiveHeader();
                    tmpHeader.ReadFrom(br);

                    if (!tmpHeader.Key.Equals(PlainFormatKey) &&
                            !tmpHeader.Key.Equals(EncryptedFormatKey))
                    {
                        fs.Close();
                        br.Close();                        
                        return false;
                    }

                    foreach (SnapshotRecord entry in snapshots) {
                        // EntryOffset holds the position of the record itself. The
                        // data starts at ArchiveOffset.
                        fs.Seek(entry.EntryOffset, SeekOrigin.Begin);
                        SnapshotRecord diskEntry = new SnapshotRecord();
                        diskEntry.ReadFrom(br);
                        // String != compares contents in C#, so this checks the stored name and
                        // not object identity.
                        if (diskEntry.sName != entry.sName || diskEntry.ArchiveOffset != entry.ArchiveOffset) {
                            return false;
                        }
                        // Seek returns the new position and does not throw past the end of the
                        // file, so this check fails only for an offset of zero. A negative offset
                        // throws into the catch, which also gives false.
                        if (fs.Seek(entry.ArchiveOffset, SeekOrigin.Begin) <= 0) {
                            return false;
                        }
                    }
                    //all is ok dfor reading this archive
                    bPass = true;
                } catch  {
                } finally {
                    if (fs != null) fs.Close();
                }
            }
            return bPass;
        }

        /// <summary>
        /// Switches the header key between the two formats and writes the header over position 0 of
        /// every destination's copy. The records after it are untouched only if the new header
        /// serializes to the same length as the old one. A destination that fails is skipped
        /// without a message, and the loop goes on to the next.
        /// </summary>
        public void WriteProtectionFlag(bool bEncrypted)
        {
            
            // The in-memory header changes even if no destination can be written.
            header.Key = (bEncrypted) ? EncryptedFormatKey : PlainFormatKey;
            
            foreach (String destination in mainForm.Settings.DS_destinationList)
            {
                FileStream fs = null;
                try
                {
                    File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
                    fs = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.Write);
                    BinaryWriter bw = new BinaryWriter(fs);
                    header.WriteTo(bw);
                    bw.Close();
                    fs.Close();
                    File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
                }
                catch(Exception) {
                    if (fs != null) fs.Close();
                }
            }

        }




        /// <summary>
        /// Asks the header read or created by the constructor, which is the same object whose key
        /// WriteProtectionFlag sets.
        /// </summary>
        public bool IsPasswordProtected() {
            return header.IsPasswordProtected();
        }

        /// <summary>
        /// Recomputes archiveSize from the current list, using the same sum as the loader and
        /// leaving out records with IsDeleted set, instead of adjusting the running total.
        /// </summary>
        public void RecalculateSize() 
        {
		    long tmpLen = header.GetSerializedSize();
            foreach (SnapshotRecord entry in snapshots)
            {
                if (!entry.IsDeleted)
                {
                    tmpLen += entry.GetSerializedSize();
                    tmpLen += entry.StoredSize;
                }
            }
            archiveSize = tmpLen;
        }




        /// <summary>
        /// Linear search that compares lower-cased full paths; the first match wins, and null means
        /// there is none. For example, C:\Docs\A.txt finds an entry for c:\docs\a.txt.
        /// </summary>
        private ZalveNor.FileEntry FindEntry(string sFullPath, ArrayList fileEntries)
        {
            foreach (ZalveNor.FileEntry fileEntry in fileEntries)
            {
                if (fileEntry.FullPath.ToLower().Equals(sFullPath.ToLower())) {
                    return fileEntry;
                }
            }
            return null;
        }

        /// <summary>
        /// Decides by extension alone: false for the fifteen extensions listed, and true for
        /// everything else, including files with no extension. The path is lower-cased first, so
        /// Photo.JPG gives .jpg and is not compressed.
        /// </summary>
        private bool ShouldCompress(string sFilePath)
        {
            sFilePath = sFilePath.ToLower();
            FileInfo tmpFi = new FileInfo(sFilePath);
            if (tmpFi.Extension.Equals(".mp3") ||
                tmpFi.Extension.Equals(".jpg")  ||
                tmpFi.Extension.Equals(".zoo") ||
                tmpFi.Extension.Equals(".bzip2") ||
                tmpFi.Extension.Equals(".gz") ||
                tmpFi.Extension.Equals(".gzip")  ||
                tmpFi.Extension.Equals(".lzma") ||
                tmpFi.Extension.Equals(".sit")  ||
                tmpFi.Extension.Equals(".sitx") ||
                tmpFi.Extension.Equals(".sea") ||
                tmpFi.Extension.Equals(".rar") ||
                tmpFi.Extension.Equals(".7z") ||
                tmpFi.Extension.Equals(".jpeg") ||
                tmpFi.Extension.Equals(".gif") ||
                tmpFi.Extension.Equals(".zip")
                )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sums StoredSize over the live records of exactly this path. The comparison counts case,
        /// unlike FindEntry and GetSnapshotDates. With no match it returns 0.
        /// </summary>
        public long GetActiveSize(string sFilePath)
        {
            long lLen = 0;
            foreach (SnapshotRecord entry in snapshots)
            {
                if (entry.GetFullPath().Equals(sFilePath) &&
                    !entry.IsDeleted)
                {
                    lLen += entry.StoredSize;
                }
            }
            return lLen;
        }


    /// <summary>
    /// Moves the primary index one step with wrap-around, points archivePath at that destination's
    /// copy, and saves the settings. For example, with three destinations index 2 becomes 0. The
    /// error handlers call it after a failed write or read.
    /// </summary>
    private void SwitchPrimaryDestination()
    {
            mainForm.Settings.DS_iPrimaryDestIndex++;
            if (mainForm.Settings.DS_iPrimaryDestIndex >= mainForm.Settings.DS_destinationList.Count)
            {
                mainForm.Settings.DS_iPrimaryDestIndex = 0;
            }
            archivePath = mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + "\\" + ArchiveFileName;
            mainForm.SaveSettings();                    
    }

        /// <summary>
        /// Keeps at most DS_iSnapshotLimit live snapshots of the path, where a limit of 0 means no
        /// limit. Records are queued in list order, which is append order, and removed from the
        /// front, so the earliest added go first. For example, a limit of 3 with five live records
        /// removes the first two. The path match is exact and counts case.
        /// </summary>
        private void EnforceSnapshotLimit(string sFilePath)
        {
	        bool bLimitExceeded = false;
	        if (mainForm.Settings.DS_iSnapshotLimit != 0)
	        {
		        Queue q = new Queue();
		        foreach(Object o in snapshots) {
                    // A stop request leaves the queue partial, and the removal loop below then
                    // works only on what was queued.
                    if (mainForm.stopRequested)
                    {
                        break;
                    }

		            SnapshotRecord tmpSnap = (SnapshotRecord) o;
                    if (!tmpSnap.IsDeleted && sFilePath.Equals(tmpSnap.FolderPath + tmpSnap.sName))
			        {
				        q.Enqueue(tmpSnap);
			        }
		        }
		
		        while(q.Count > mainForm.Settings.DS_iSnapshotLimit)
		        {
                    if (mainForm.stopRequested)
                    {
                        break;
                    }

			        SnapshotRecord tmpSnap = (SnapshotRecord) q.Dequeue();
			        // Passing true makes RemoveSnapshot lower the FileEntry's SnapshotCount and
			        // SizeBytes as well.
			        RemoveSnapshot(tmpSnap, true);
			        bLimitExceeded = true;
		        }
		
		        if (bLimitExceeded)
		        {
			        // This method sets the flag but never clears it.
			        mainForm.SnapshotLimitExceeded = true;
		        }
            }
        }

        /// <summary>
        /// Snapshots one document: reads it whole, LZMA-compresses it when that saves space,
        /// encrypts it when a password hash is set, and appends a record plus data to the end of
        /// every destination's copy. storedSize receives the stored length. On success the record's
        /// LastWriteTime is returned; on any failure DateTime.Now is returned, and the error is
        /// logged and queued as a message. Synchronized locks on this instance, so calls from other
        /// threads wait.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DateTime AddSnapshot(string sFilePath, ref long storedSize, FileEntry fileEntry)
        {
            FileStream fs        = null;
            BinaryReader br;
			BinaryWriter bw      = null;
            byte[] fileData = null;
            long lIntialSize     = 0;
            bool bLZMACompressed = false;

			string sMessage      = null;
			int iCompressionMethod = 1;
			
			
			try
            {
				// FileShare.ReadWrite lets the read go ahead while another process has the
				// document open for writing.
				fs               = new FileStream(sFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite);
				
				lIntialSize      = fs.Length;
            	fileData = new byte[0];
				// An empty document skips reading and compression and is stored as a record with
				// no data.
				if (lIntialSize > 0)
				{
	                br = new BinaryReader(fs);
	                // The whole file is read into memory in one call, with its length cast to int.
	                fileData   = br.ReadBytes((int) fs.Length);
                    br.Close();
				}
				fs.Close();
				
				byte[] compressedData;
				long storedLength;
				if (lIntialSize > 0 && ShouldCompress(sFilePath))
				{
					MemoryStream inStream = new MemoryStream(fileData);
					MemoryStream outStream = new MemoryStream();
					
					Encoder encoder = new Encoder();
					// The settings come from propIds and propValues, and WriteCoderProperties then
					// emits them as the five property bytes that ExtractSnapshot reads first.
					encoder.SetCoderProperties(propIds, propValues);
					
					encoder.WriteCoderProperties(outStream);
					
					
					long fileSize;
					
					fileSize = inStream.Length;
					
					// The uncompressed length is written as 8 bytes, least significant first. For
					// example, 1000 bytes gives E8 03 00 00 00 00 00 00, and ExtractSnapshot
					// rebuilds outSize from these bytes.
					for (int i = 0; i < 8; i++)
						outStream.WriteByte((byte)(fileSize >> (8 * i)));
					
					// Sizes of -1 let the encoder read the input through to its end.
					encoder.Code(inStream, outStream, -1, -1, null);
					compressedData = outStream.ToArray();
					storedLength = compressedData.Length;
					// CompressionMethod is 1 on every path through this method, raw storage
					// included, and IsCompressed is what tells the two cases apart.
					iCompressionMethod = 1;
					// The compressed output includes the 13-byte prefix of properties and length,
					// and it is kept only when strictly shorter than the original. For example,
					// 1000 bytes that compress to 420 are kept compressed, while 1000 that
					// compress to 1010 are stored raw.
					if (storedLength < lIntialSize)
					{
						bLZMACompressed = true;
	                    outStream.Close();
					}
					else
					{
						compressedData = fileData;
						storedLength = lIntialSize;
						outStream.Close();
					}
				}
				else
				{
					compressedData = fileData;
					storedLength = lIntialSize;
				}
				
			    FileInfo tmpFi  = new FileInfo(sFilePath);
                // Encryption runs after compression. The bytes go through code page 1252 to a
                // string and back again. The key is the password hash text followed by the file
                // name without its folder, and ExtractSnapshot and CompactArchive build the key
                // the same way from sName.
                if (mainForm.Settings.DS_bArrPasswordHash.Length > 0)
			    {
				    String tmpData = System.Text.Encoding.GetEncoding(1252).GetString(compressedData, 0, (int) storedLength);
				    String tmpHash = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.Settings.DS_bArrPasswordHash);
				    tmpData = Utilities.Crypto.Encrypt(tmpHash + tmpFi.Name, tmpData, false);
				    compressedData = System.Text.Encoding.GetEncoding(1252).GetBytes(tmpData);
			    }
			
			    // storedLength is the length before encryption; it is what is reported to the
			    // caller, saved as StoredSize and written below.
			    storedSize                 = storedLength;
                SnapshotRecord tmpEntry = new SnapshotRecord(tmpFi.Name, tmpFi.DirectoryName);
                tmpEntry.StoredSize              = storedLength;
                // CompressionMethod 1 marks LZMA. ExtractSnapshot decompresses only when this value is 1
                // and IsCompressed is set.
                tmpEntry.CompressionMethod             = iCompressionMethod;
                tmpEntry.FileSize            = lIntialSize;
    		    tmpEntry.IsCompressed         = bLZMACompressed;
                    
			    String sExtension = tmpEntry.GetExtension().ToLower();
			    // The colour is looked up by the record's extension, lower-case as the Colors
			    // window stores it, in DS_htColorMappings.
			    if (mainForm.Settings.DS_htColorMappings.ContainsKey(sExtension))
			    {
				    tmpEntry.Color = (uint) mainForm.Settings.DS_htColorMappings[sExtension];
					if (fileEntry != null) {
						fileEntry.Color = tmpEntry.Color;
					}
			    }
                // The record joins the in-memory list before any destination is written.
                snapshots.Add(tmpEntry);
                try {
                    foreach (String destination in mainForm.Settings.DS_destinationList)
                    {
	                    // Each destination copy is written in turn. An exception from any of them
	                    // ends the loop and goes to the catch, so later destinations are not
	                    // written.
	                    File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
	                    fs = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.Write);
	                    bw = new BinaryWriter(fs);
	     	            // The record is appended at the end of each file, so EntryOffset and
	     	            // ArchiveOffset are reset for each destination. They keep the last
	     	            // destination's values, which are right for the others only when every
	     	            // copy has the same length.
	     	            long tmpStart = bw.Seek(0, SeekOrigin.End);
	    		        tmpEntry.EntryOffset = tmpStart;
	        		    tmpEntry.ArchiveOffset = tmpStart + tmpEntry.GetSerializedSize();
                        tmpEntry.WriteTo(bw);                                                                
                        if (lIntialSize > 0)
                        {
                            // Exactly storedLength bytes follow the record, which is where
                            // ReadEntries expects the next record to begin.
                            bw.Write(compressedData, 0, (int) storedLength);
                        }
                        bw.Close();
	                    File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
                    }
                    
	                sMessage = "Added snapshot of " + sFilePath + " to archive ";
	                // Sets FtpUploadPending, as RemoveSnapshot also does after each change it
	                // writes to disk.
	                mainForm.FtpUploadPending = true;
					if (bLZMACompressed)
					{
						// Percentage of the original length that was kept, using integer division;
						// for example, 420 of 1000 bytes prints 42%. The divisor is never zero
						// here because compression runs only for non-empty files.
						sMessage += "(compressed to " + (storedLength * 100 / lIntialSize) + "%)";
					}
					else
					{
						sMessage += "(not compressed)";
					}
	                // Same per-record sum as the loader, added only after every destination was
	                // written.
	                archiveSize += tmpEntry.GetSerializedSize() + tmpEntry.StoredSize;
	                mainForm.DiskUsagePanel.Invalidate();
                    mainForm.AddLogEntry(sMessage, true);
                    // Runs after the new record is in the list and on disk, so the new record
                    // counts toward the limit and older ones are the ones removed.
                    EnforceSnapshotLimit(sFilePath);
					return tmpEntry.LastWriteTime;
                }
                catch (Exception e)
                {
                    if (fs != null) fs.Close();
                    // With more than one destination the primary moves on, so later reads use
                    // another copy; the failed copy is not repaired here.
                    if (mainForm.Settings.DS_destinationList.Count > 1)
                    {
                        SwitchPrimaryDestination();
                        mainForm.AddLogEntry("Add Snapshot Error - Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");
                        mainForm.LogDebug("Add snapshot exception: " + e);
                        Message msgError = new Message();
                        msgError.Text = "Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                        msgError.Caption = "Add Snapshot Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);
                        
                    }
                    else
                    {
                        mainForm.AddLogEntry("Fatal archive error adding snapshot - could not switch to new destination because only a single destination is defined");
                        Message msgError = new Message();
                        msgError.Text = "Error when adding snapshot.  Cannot switch to new destination because only a single destination is defined";
                        msgError.Caption = "Fatal Archive Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);
                    }
                }
            }
            catch (Exception e) 
            {
                // Reached for errors up to the point where the record joins the list: opening,
                // reading, compressing or encrypting the document, or looking up its colour.
                sMessage = "There was an error preparing a snapshot of " + sFilePath + " while trying to add to archive";
                mainForm.AddLogEntry(sMessage);
                mainForm.LogDebug("Add snapshot exception: " + e);
                Message msgError = new Message();
                msgError.Text = "There was an error preparing a snapshot of " + sFilePath + " while trying to add to archive";
                msgError.Caption = "Add File Error";
                msgError.Buttons = MessageBoxButtons.OK;
                msgError.Icon = MessageBoxIcon.Error;          
                mainForm.MessageQueue.Enqueue(msgError);                
            }
	        // Returned after either failure path.
	        return DateTime.Now;
        }


        /// <summary>
        /// Marks snapshots last written more than iDays ago as removed in memory only. The newest
        /// snapshot of each document is kept because SnapshotCount must be above 1.
        /// </summary>
        public void RemoveEntriesOlderThan(int iDays)
        {
            bool bLimitReached = false;
            // The cut-off is now minus iDays whole days; for example, iDays 30 selects records
            // written more than 30 × 24 hours before the call.
            TimeSpan tmpSpan = new TimeSpan(iDays, 0, 0, 0);
            DateTime tmpLimitDate = DateTime.Now;
            tmpLimitDate    = tmpLimitDate.Subtract(tmpSpan);

	        mainForm.AddLogEntry("Removing entries older than " + iDays + " days...");

            foreach (SnapshotRecord entry in snapshots)
            {
                if (mainForm.stopRequested)
                {
                    break;
                }

                // CompareTo above zero means the cut-off is later than the record's write time.
                if (tmpLimitDate.CompareTo(entry.LastWriteTime)> 0 && !entry.IsDeleted)
                {
                    ZalveNor.FileEntry fileEntry = mainForm.FindFileEntry(entry.GetFullPath());
                    // SnapshotCount drops with each removal, so the last live record met for a
                    // path is never removed. A path with no FileEntry in the form is skipped.
                    if (fileEntry != null && fileEntry.SnapshotCount > 1)
	                {
                        mainForm.StatusLabel.Text = "Overflow action - deleting old snapshot of " + fileEntry.FullPath;
						fileEntry.SnapshotCount--;
	                    // Only the in-memory flag is set. The file keeps the record live until the
	                    // queued compaction rewrites it without this record.
	                    entry.IsDeleted = true;
	                    archiveSize -= entry.StoredSize + entry.GetSerializedSize();
                        mainForm.DiskUsagePanel.Invalidate();						
						fileEntry.SizeBytes -= entry.StoredSize;

                        if (mainForm.Settings.DS_bLogShowDetail)
                        {
                            mainForm.AddLogEntry("Overflow action - deleted old snapshot of " + fileEntry.FullPath);
                        }
                        mainForm.UpdateDocumentListItem(fileEntry);
	                }
                }
             }
            // Success is judged by the form's size check after processing, not by how many records
            // were removed.
            if (!mainForm.IsArchiveOverLimit())
            {
                bLimitReached = true;
            }
            mainForm.NotifyEvent("ZalveNor Event Notification", "Archive overflow detected.  Processed archive to remove old entries.  Action " + ((bLimitReached) ? "succeeded in reducing the size of the archive" : "failed to reduce the size of the archive"));
            // Queues CompactArchive with no payload, whatever the outcome.
            mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.CompactArchive, null));
        }


        
        /// <summary>
        /// Snapshots the document only when it exists and its last write time, cut to whole
        /// seconds, is later than that of every record of the path, or when the path has no
        /// records. It returns false when nothing was added; true means AddSnapshot was called, and
        /// AddSnapshot's own result is ignored. The lock is re-entrant, so the nested synchronized
        /// AddSnapshot call on the same thread goes ahead.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AddIfModified(string sFilePath, ref long storedSize) {
             int totalDocs = 0;
             int snapDocs = 0;
             if (!File.Exists(sFilePath)) {
                 return false;
             }

             //make sure that every time stamp in this file > every timestamp of every snapshot of this file 
             foreach (SnapshotRecord entry in snapshots) {
                 // Records with IsDeleted set are also counted, so their times still take part
                 // in the check.
                 if (entry.GetFullPath().ToLower().Equals(sFilePath.ToLower())) {
                     totalDocs++;
                                // The file time is read again for each record, and both times are
                                // cut to whole seconds before comparing. For example, a file at
                                // 10:00:05.9 and a record at 10:00:05.1 both become 10:00:05, so
                                // the file does not count as newer.
                                DateTime tmpFileDT = File.GetLastWriteTime(sFilePath);
                                DateTime tmpOrigDT = new DateTime(entry.LastWriteTime.Year, entry.LastWriteTime.Month, entry.LastWriteTime.Day, entry.LastWriteTime.Hour, entry.LastWriteTime.Minute, entry.LastWriteTime.Second, 0);
                                DateTime tmpFileDTWholeSeconds = new DateTime(tmpFileDT.Year, tmpFileDT.Month, tmpFileDT.Day, tmpFileDT.Hour, tmpFileDT.Minute, tmpFileDT.Second, 0);

                                int diff = tmpFileDTWholeSeconds.CompareTo(tmpOrigDT);
                                if (diff > 0) {
                                     snapDocs++;
                                }
                            }
                        }
                        // A path with no records is always snapshotted; otherwise a single record
                        // at the same second or a later one blocks the snapshot.
                        if (totalDocs == 0 || (totalDocs == snapDocs)) {
                            // With a null fileEntry, AddSnapshot still sets the record's colour
                            // but updates no FileEntry.
                            AddSnapshot(sFilePath, ref storedSize, null);
                            return true;
                        } else
                            return false;
            }


        /// <summary>
        /// Returns the LastWriteTime of each live record of the path, matched without regard to
        /// case, in list order; the list is empty when there are none.
        /// </summary>
        public ArrayList GetSnapshotDates(string sFilePath) {
            ArrayList al = new ArrayList();
            foreach (SnapshotRecord entry in snapshots)
            {
                if (!entry.IsDeleted && entry.GetFullPath().ToLower().Equals(sFilePath.ToLower()))
                {
                    al.Add(entry.LastWriteTime);
                }
            }
            return al;
        }

        /// <summary>
        /// Marks one record removed. With bUpdateFileEntry its FileEntry loses one snapshot and the
        /// record's StoredSize. archiveSize drops by the record's full size, and the record header
        /// is then rewritten at EntryOffset in every destination so the flag persists. The data
        /// stays in the file until CompactArchive runs. The rewrite in place assumes the record
        /// serializes to the same length as when it was appended.
        /// </summary>
        private void RemoveSnapshot(SnapshotRecord snapshot, bool bUpdateFileEntry) {

            FileStream fs = null;
            try
            {
            ZalveNor.FileEntry fileEntry;
			if (bUpdateFileEntry) {
				fileEntry = mainForm.FindFileEntry(snapshot.GetFullPath());
				if (fileEntry != null) {
					fileEntry.SnapshotCount--;
					fileEntry.SizeBytes -= snapshot.StoredSize;
				}
			}

            //mark this snapshot as deleted
            archiveSize -= snapshot.StoredSize + snapshot.GetSerializedSize();                
            mainForm.DiskUsagePanel.Invalidate();
            // The flag is set before the writes, so a failing destination still leaves the record
            // removed in memory and in the size totals.
            snapshot.IsDeleted                = true;
            foreach(String destination in mainForm.Settings.DS_destinationList) {
	            File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
	            fs            = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
	            BinaryWriter bw = new BinaryWriter(fs);
	            fs.Seek(snapshot.EntryOffset, SeekOrigin.Begin);
		        snapshot.WriteTo(bw);
	            bw.Close();
                fs.Close();
	            File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
            }
            
            mainForm.FtpUploadPending = true;
            }
            catch (Exception)
            {
                if (fs != null) fs.Close();
                // Errors are not rethrown, so callers such as RemoveSnapshots and
                // EnforceSnapshotLimit carry on with the next record.
                if (mainForm.Settings.DS_destinationList.Count > 1)
                {
                    SwitchPrimaryDestination();
                    mainForm.AddLogEntry("Snapshot Removal Error - Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");
                    Message msgError = new Message();
                    msgError.Text = "Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                    msgError.Caption = "Snapshot Removal Error";
                    msgError.Buttons = MessageBoxButtons.OK;
                    msgError.Icon = MessageBoxIcon.Error;          
                    mainForm.MessageQueue.Enqueue(msgError);

                    
                }
                else
                {
                    mainForm.AddLogEntry("Fatal archive error removing snapshot - could not switch to new destination because only a single destination is defined");
                    Message msgError = new Message();
                    msgError.Text = "Error when removing snapshot.  Cannot switch to new destination because only a single destination is defined";
                    msgError.Caption = "Fatal Archive Error";
                    msgError.Buttons = MessageBoxButtons.OK;
                    msgError.Icon = MessageBoxIcon.Error;          
                    mainForm.MessageQueue.Enqueue(msgError);
                }   
            }         
        }
        
        /// <summary>
        /// Path comparison is exact and counts case. With bRemoveAll every live snapshot of the path is
        /// marked removed. Otherwise only those whose LastWriteTime equals timestamp are.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveSnapshots(string sFilePath, DateTime timestamp, bool bRemoveAll)
        {
            // With bRemoveAll, false is passed so the FileEntry counters stay as they are, while
            // removing a single timestamp updates them. Every live record at a matching timestamp
            // is removed, not only the first one.
            foreach (SnapshotRecord entry in snapshots)
            {
                if (sFilePath.Equals(entry.FolderPath + entry.sName) && !entry.IsDeleted)
                {
                    if (bRemoveAll)
                    {
                        RemoveSnapshot(entry, false);  //remove all time stamps for this file
                    }
                    else if (timestamp.Equals(entry.LastWriteTime))
                    {
                        RemoveSnapshot(entry, true);  //remove specific snapshot
                    }
                }
            }
        }

        /// <summary>
        /// Sets IsActive on every record of the path and rewrites each header in place in all
        /// destinations.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetActiveFlag(string sFilePath, bool bActive)
        {
            // Records with IsDeleted set are updated too. The path match is exact and counts case.
            // A failure on one record is reported, and the loop moves on to the next record.
            foreach (SnapshotRecord entry in snapshots)
            {
                if (sFilePath.Equals(entry.FolderPath + entry.sName))
                {
                    FileStream fs = null;
                    try
                    {
                        // The in-memory flag changes before the writes and is kept even if they
                        // fail.
                        entry.IsActive = bActive;
                        foreach(String destination in mainForm.Settings.DS_destinationList) {
	                        File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
	                        fs                 = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
	                        BinaryWriter bw = new BinaryWriter(fs);
	                        // This is the position of the record header, not of its data at
	                        // ArchiveOffset.
	                        fs.Seek(entry.EntryOffset, SeekOrigin.Begin);
 		                    entry.WriteTo(bw);
	                        bw.Close();
                            fs.Close();
	                        File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
                        }
                    }
                    catch (Exception)
                    {
                        if (fs != null) fs.Close();
                        mainForm.AddLogEntry("Error changing 'active' flag for " + sFilePath + " in archive");
                        if (mainForm.Settings.DS_destinationList.Count > 1)
                        {
                            SwitchPrimaryDestination();
                            mainForm.AddLogEntry("Archive error while toggling 'Active' (Operation Failed) - Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");

                            Message msgError = new Message();
                            msgError.Text = "Operation Failed.  Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                            msgError.Caption = "Archive Error";
                            msgError.Buttons = MessageBoxButtons.OK;
                            msgError.Icon = MessageBoxIcon.Error;          
                            mainForm.MessageQueue.Enqueue(msgError);
                        
                        }
                        else
                        {
                            mainForm.AddLogEntry("Fatal archive error while toggling 'Active' - could not switch to new destination because only a single destination is defined");

                            Message msgError = new Message();
                            msgError.Text = "Error while toggling 'Active'.  Cannot switch to new destination because only a single destination is defined";
                            msgError.Caption = "Fatal Archive Error";
                            msgError.Buttons = MessageBoxButtons.OK;
                            msgError.Icon = MessageBoxIcon.Error;          
                            mainForm.MessageQueue.Enqueue(msgError);


                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sets Color on every record of the path and rewrites each header in
        /// place.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetSnapshotColor(string sFilePath, uint color)
        {
            // Works like SetActiveFlag: the match is exact and counts case, removed records are
            // included, and a failure on one record does not stop the rest.
            foreach (SnapshotRecord entry in snapshots)
            {
                if (sFilePath.Equals(entry.FolderPath + entry.sName))
                {
                    FileStream fs = null;
                    try
                    {
                        // This method does not touch any FileEntry colour, unlike AddSnapshot.
                        entry.Color = color;
                        foreach (String destination in mainForm.Settings.DS_destinationList) {
	                        File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
	                        fs           = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
	                        BinaryWriter bw         = new BinaryWriter(fs);
	                        fs.Seek(entry.EntryOffset, SeekOrigin.Begin);
                            entry.WriteTo(bw);
	                        bw.Close();
                            fs.Close();
	                        File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
                        }
                    }
                    catch (Exception)
                    {
                        if (fs != null) fs.Close();
                        mainForm.AddLogEntry("Error setting color for " + sFilePath + " in archive");
                        if (mainForm.Settings.DS_destinationList.Count > 1)
                        {
                            SwitchPrimaryDestination();
                            mainForm.AddLogEntry("Archive error while setting color (Operation Failed) - Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");

                            Message msgError = new Message();
                            msgError.Text = "Operation Failed.  Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                            msgError.Caption = "Archive Error";
                            msgError.Buttons = MessageBoxButtons.OK;
                            msgError.Icon = MessageBoxIcon.Error;          
                            mainForm.MessageQueue.Enqueue(msgError);
                        }
                        else
                        {
                            mainForm.AddLogEntry("Fatal archive error while setting color - could not switch to new destination because only a single destination is defined");

                            Message msgError = new Message();
                            msgError.Text = "Error while setting color.  Cannot switch to new destination because only a single destination is defined";
                            msgError.Caption = "Fatal Archive Error";
                            msgError.Buttons = MessageBoxButtons.OK;
                            msgError.Icon = MessageBoxIcon.Error;          
                            mainForm.MessageQueue.Enqueue(msgError);


                        }
                    }
                }
            }
        }


        

        /// <summary>
        /// Fills buffer from its start in reads of at most 100 bytes and returns how many bytes it
        /// got. It stops when Read returns 0, which also happens once the buffer is full, because
        /// the count asked for is then 0. For example, a 250-byte buffer over a longer stream reads
        /// 100, 100 and 50, then asks for 0 and returns 250.
        /// </summary>
        public int ReadFully(Stream stream, byte[] buffer)
        {
            int totalBytesRead       = 0;
            int bytesRead=0;
            
            do
            {
                bytesRead = stream.Read(buffer, totalBytesRead, Math.Min(100, buffer.Length - totalBytesRead));
                if (bytesRead == 0)
                {
                    break;
                }
                totalBytesRead += bytesRead;
            } while (true);

            return totalBytesRead;
        }
        
        /// <summary>
        /// Finds one record of the path by matchType and reads its stored bytes from archivePath.
        /// It decrypts them when a password hash is set, decompresses LZMA data, and writes
        /// FileSize bytes to sDestPath, replacing any file there. Returns true on success, and
        /// false when no record matches or a later step fails. Records with IsDeleted set take part
        /// in the match, and the path match is exact and counts case.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ExtractSnapshot(string sFilePath, DateTime timestamp, string sDestPath, int matchType)
        {
            FileStream fs       = null;
            BinaryWriter bw     = null;
            byte[] data = null;
	
            SnapshotRecord toSave    = null;            
            
            foreach (SnapshotRecord entry in snapshots)
            {
		        if (sFilePath.Equals(entry.FolderPath + entry.sName))
		        {
			        // MatchLast has no break, so the last matching record in list order wins.
			        if (matchType == MatchLast)
                    {
                        mainForm.LogDebug("extracting last");
                        toSave = entry;
                    }
			        else if ((matchType == MatchExact) && timestamp.Equals(entry.LastWriteTime))
                    {
                        mainForm.LogDebug("extracting exact");
                        toSave = entry;
				        break;
			        }
			        // MatchClosest keeps the latest record at or before the timestamp.
			        else if ((matchType == MatchClosest) && (timestamp >= entry.LastWriteTime)
				        && (toSave == null || entry.LastWriteTime > toSave.LastWriteTime))
			        {
                        mainForm.LogDebug("extracting closest");
                        toSave = entry;
			        }
		        }
            }
            
            // For example, with MatchClosest and records at 09:00, 11:00 and 13:00, a timestamp of
            // 12:00 selects 11:00; a timestamp of 08:00 selects nothing, and the method returns
            // false.
            if (toSave != null)
            {
                // Opening and reading the archive sit outside the try below, so an error here
                // propagates to the caller instead of switching destinations.
                fs = new FileStream(archivePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                br.BaseStream.Seek(toSave.ArchiveOffset, SeekOrigin.Begin);
                // Reads StoredSize bytes at ArchiveOffset, which is the data right after the
                // record header.
                data = br.ReadBytes((int) toSave.StoredSize);
                br.Close();
                fs.Close();

                // Undoes AddSnapshot's encryption with the current hash. The key uses sName, which
                // is the same file name used when encrypting.
                if (mainForm.Settings.DS_bArrPasswordHash.Length > 0)
			    {
				    String tmpData = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, (int) toSave.StoredSize);
				    String tmpHash = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.Settings.DS_bArrPasswordHash);
				    tmpData = Utilities.Crypto.Decrypt(tmpHash + toSave.sName, tmpData, false);
				    data = System.Text.Encoding.GetEncoding(1252).GetBytes(tmpData);
			    }
			
                
                try
                {
                    if (toSave.IsCompressed)
                    {
		                if (toSave.CompressionMethod == 1)
		                {
			                MemoryStream inStream = new MemoryStream(data);
			                MemoryStream outStream = new MemoryStream();
			                byte[]   properties = new byte[5];
			                // The layout mirrors AddSnapshot: five property bytes, then eight
			                // length bytes least significant first, then the LZMA stream.
			                if (inStream.Read(properties, 0, 5) != 5)
				                throw new Exception("input .lzma is too short");
			                Decoder decoder = new Decoder();
			                decoder.SetDecoderProperties(properties);
			
			                long outSize = 0;
			                // Rebuilds the 64-bit uncompressed length; for example, E8 03 followed
			                // by six zero bytes gives 1000.
			                for (int i = 0; i < 8; i++)
			                {
				                int v = inStream.ReadByte();
				                if (v < 0)
					                throw new Exception("Can't Read 1");
				                outSize |= ((long)(byte)v) << (8 * i);
			                }
			                long compressedSize = inStream.Length - inStream.Position;
			                decoder.Code(inStream, outStream, compressedSize, outSize, null);
			                // GetBuffer returns the stream's whole internal buffer, which can be
			                // longer than the data, so the write below is bounded by FileSize.
			                data = outStream.GetBuffer();
		                }
                    }
                    mainForm.LogDebug("extracting file to " + sDestPath);
                    fs                           = new FileStream(sDestPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    bw                           = new BinaryWriter(fs);
                    // FileSize is the original document length. For raw data it equals the bytes
                    // read, and a FileSize of 0 gives an empty file.
                    bw.Write(data, 0, (int) toSave.FileSize);                    
                    mainForm.LogDebug("extract success");
                    bw.Close();
                    return true;
                }
                catch (Exception)
                {                                        
                    if (fs != null) fs.Close();
                    // A failure to decompress or write is handled like a bad archive copy, and the
                    // primary destination moves on.
                    if (mainForm.Settings.DS_destinationList.Count > 1)
                    {
                        SwitchPrimaryDestination();
                        mainForm.AddLogEntry("Error extracting document from archive (Operation Failed) - Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");

                        Message msgError = new Message();
                        msgError.Text = "Operation Failed.  Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                        msgError.Caption = "Document Extract Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);


                    }
                    else
                    {
                        mainForm.AddLogEntry("Fatal archive error while extracting document from archive - could not switch to new destination because only a single destination is defined");

                        Message msgError = new Message();
                        msgError.Text = "Error while extracting document from archive.  Cannot switch to new destination because only a single destination is defined";
                        msgError.Caption = "Fatal Document Extract Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rewrites every destination without removed records, re-encrypting from OldPasswordHash
        /// to NewPasswordHash, and swaps each rewrite in for the original. A stop requested part-way
        /// leaves the original of that destination and of those after it.
        /// </summary>
        public void CompactArchive() {
        
            // count is the number of destinations rewritten. Only the first of them supplies the
            // new in-memory list, because every copy is written from the same records in the same
            // order.
            int count = 0;
            ArrayList newArray = new ArrayList();
       
            foreach (String destination in mainForm.Settings.DS_destinationList) {
	            Random r = new Random();
	            // The temporary copy goes in the same folder as the archive, so the final
	            // File.Move stays within that folder.
	            String sTempPath                = destination + "\\dstmp" + r.Next(10000) + ".bin";
                FileStream oldStream = null;
                FileStream newStream = null;
                try
                {
                    oldStream = new FileStream(destination + "\\" + ArchiveFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
	                newStream = new FileStream(sTempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    BinaryReader br = new BinaryReader(oldStream);
	                BinaryWriter bw = new BinaryWriter(newStream);
		
					// The new header key follows whether a password hash is set now, not the key
					// in the old file.
					String fmt = (mainForm.Settings.DS_bArrPasswordHash.Length > 0) ? EncryptedFormatKey : PlainFormatKey;
		            ArchiveHeader newHeader = new ArchiveHeader(fmt, FormatVersion, 1,0);
		            newHeader.WriteTo(bw);
		
                    foreach (SnapshotRecord entry in snapshots)
                    {
                        if (mainForm.stopRequested)
                        {
                            break;
                        }

			            if (!entry.IsDeleted)
			            {
				            // Data is read from each destination's own copy, at the offset held in
				            // the shared in-memory list.
				            br.BaseStream.Seek(entry.ArchiveOffset, SeekOrigin.Begin);
				            byte[] tmpCopy	= br.ReadBytes((int) entry.StoredSize);

				            // The old and new hashes are separate, so a password change decrypts
				            // with one and encrypts with the other in the same pass. With neither
				            // set, the bytes are copied unchanged.
				            if (mainForm.OldPasswordHash.Length > 0)
				            {
					            String tmpData = System.Text.Encoding.GetEncoding(1252).GetString(tmpCopy, 0, (int) entry.StoredSize);
					            String tmpHash = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.OldPasswordHash);
					            tmpData = Utilities.Crypto.Decrypt(tmpHash + entry.sName, tmpData, false);
					            tmpCopy = System.Text.Encoding.GetEncoding(1252).GetBytes(tmpData);
				            }

				            if (mainForm.NewPasswordHash.Length > 0)
				            {
					            String tmpData = System.Text.Encoding.GetEncoding(1252).GetString(tmpCopy, 0, (int) entry.StoredSize);
					            String tmpHash = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.NewPasswordHash);
					            tmpData = Utilities.Crypto.Encrypt(tmpHash + entry.sName, tmpData, false);
					            tmpCopy = System.Text.Encoding.GetEncoding(1252).GetBytes(tmpData);
				            }

				            // The copy gets offsets in the new file. Both come from the same
				            // point: the writer is always at the end of the temporary file, so
				            // ArchiveOffset is EntryOffset plus the record's serialized size. For
				            // example, a record that starts at 120 with a 60-byte header has its
				            // data at 180.
				            SnapshotRecord newEntry = new SnapshotRecord(entry);
				            newEntry.EntryOffset = newStream.Position;
				            newEntry.ArchiveOffset  = bw.Seek(0, SeekOrigin.End) + newEntry.GetSerializedSize();
                            // Only the first destination rewritten fills newArray, so each live
                            // record appears in it once.
                            if (count == 0)
                            {
				                newArray.Add(newEntry);
                            }
                            newEntry.WriteTo(bw);
                            bw.Write(tmpCopy);
			            }
                    }
                    br.Close();
                    bw.Close();
                    oldStream.Close();
                    newStream.Close();

                    // A stop part-way keeps the original and drops the unfinished copy.
                    if (mainForm.stopRequested)
                    {
                        File.Delete(sTempPath);
                        break;
                    }

	                // The original is deleted before the move, because File.Move fails when the
	                // target already exists.
	                File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.Normal);
                    File.Delete(destination + "\\" + ArchiveFileName);
                    File.Move(sTempPath, destination + "\\" + ArchiveFileName);
	                File.SetAttributes(destination + "\\" + ArchiveFileName, FileAttributes.ReadOnly);
                    count++;
                    // Cleared after the first destination rewritten, even if later ones fail.
                    needsCompaction = false;
                }
                catch (Exception)
                {
                    if (oldStream != null) oldStream.Close();
                    if (newStream != null) newStream.Close();
                    // Records a failed destination added are dropped, so the next one adds them once.
                    if (count == 0)
                    {
                        newArray.Clear();
                    }
                    if (mainForm.Settings.DS_destinationList.Count > 1)
                    {
                        SwitchPrimaryDestination();
                        mainForm.AddLogEntry("Archive maintenance error.  Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location");

                        Message msgError = new Message();
                        msgError.Text = "Switching to use destination " + mainForm.Settings.DS_destinationList[mainForm.Settings.DS_iPrimaryDestIndex] + " as primary archive location";
                        msgError.Caption = "Archive Maintenance Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);


                    }
                    else
                    {
                        mainForm.AddLogEntry("Fatal archive maintenance error - cannot correct because only a single destination is defined");

                        Message msgError = new Message();
                        msgError.Text = "Cannot switch to new destination because only a single destination is defined";
                        msgError.Caption = "Fatal Archive Maintenance Error";
                        msgError.Buttons = MessageBoxButtons.OK;
                        msgError.Icon = MessageBoxIcon.Error;          
                        mainForm.MessageQueue.Enqueue(msgError);
                    }
                }
            }
            // snapshots is replaced only when a destination was rewritten.
            if (count > 0)
            {
                // The new list holds only the records that were live, with the first rewritten
                // destination's offsets.
                snapshots = newArray;
            }
            // Both hashes are reset to empty arrays after every run, whether or not it succeeded.
            mainForm.OldPasswordHash = new byte[0];
            mainForm.NewPasswordHash = new byte[0];
        }

        /// <summary>
        /// Reads records back to back from the reader's position after the header. Each record's
        /// EntryOffset is its starting position, and its data is skipped by seeking StoredSize
        /// bytes. The loop ends at the first exception, normally the read past the end of the file,
        /// and a record that fails part-way is not added.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ReadEntries(BinaryReader reader) {
            needsCompaction                   = false;
            while (true) {
                try
                {
                    SnapshotRecord tmpEntry      = new SnapshotRecord();
                    tmpEntry.EntryOffset     = reader.BaseStream.Position;
                    tmpEntry.ReadFrom(reader);
		            if (tmpEntry.IsDeleted)
		            {
			            // Any record with IsDeleted set means there is dead space, so a
			            // compaction is flagged.
			            needsCompaction        = true;
		            }
                    snapshots.Add(tmpEntry);
                    // Seeking past the end does not throw; the next ReadFrom then fails, and that
                    // ends the loop.
                    reader.BaseStream.Seek(tmpEntry.StoredSize, System.IO.SeekOrigin.Current);
                } catch (Exception) {
                    return;
                }
            }
        }
    }
}
