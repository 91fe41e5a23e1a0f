using System;
using System.Windows.Forms;
using System.Collections;
using System.IO;
using SevenZip.Compression.LZMA;
using Cryptography;

namespace ZalveNor.Archive
{
	public class ArchiveFile
	{
		private static int dictionarySize = (1 << 23);
		private static int posStateBits = 2;
		private static int litContextBits = 3;
		private static int litPosBits = 0;
		private static int algorithm = 2;
		private static int numFastBytes = (1 << 7);

		private SevenZip.CoderPropID[] propIds = new SevenZip.CoderPropID[] 
		{
			SevenZip.CoderPropID.DictionarySize, 
			SevenZip.CoderPropID.PosStateBits,
			SevenZip.CoderPropID.LitContextBits, 
			SevenZip.CoderPropID.LitPosBits, 
			SevenZip.CoderPropID.Algorithm, 
			SevenZip.CoderPropID.NumFastBytes, 
			SevenZip.CoderPropID.MatchFinder, 
			SevenZip.CoderPropID.EndMarker
		};
		private object[] properties = new object[] { dictionarySize, posStateBits, litContextBits, litPosBits, algorithm, numFastBytes, "bt4", false };
		private System.Collections.ArrayList entries;			// file entries in the archive
		public string ArchivePath;				// the location of the archive
		public long TotalSize;				// the total size of all entries in the archive
		private ArchiveHeader header = null;		// archive version
		public bool HasDeletedEntries = false;		// if there are any deleted entries
		public bool IsLoaded = false;		// if the archive is valid
		private ZalveNor.Form1 mainForm;

		public ArchiveFile(string archivePath, System.Collections.ArrayList documentList, ZalveNor.Form1 form)
		{
			FileStream stream = null;
			BinaryReader reader = null;		// a reader to read data to

			mainForm = form;

			if(File.Exists(archivePath))
			{
				TotalSize = 0;
				try
				{
					stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read);

					reader = new BinaryReader(stream);

					header = new ArchiveHeader();

					header.Read(reader);

					if(!(header.Signature.Equals("4m46-u454371-u533") || header.Signature.Equals("6916-l3l11sa-p821")))
					{
						stream.Close();
						reader.Close();
						IsLoaded = false;
						return;
					}
					TotalSize += header.GetSize();

					entries = new ArrayList();

					ReadDirectory(reader);

					reader.Close();

					ZalveNor.ProtectedDocumentInfo info = null;
					foreach(ArchiveEntry entry in entries)
					{
						if(!entry.IsDeleted)
						{
							info = FindDocumentInfo(entry.GetPathName(), documentList);

							if (info == null)
							{
								info = new ZalveNor.ProtectedDocumentInfo(entry.sName, entry.DirectoryName);
								info.SnapshotCount = 1;
								info.IsActive = entry.Active;
								info.ArchivedSize = entry.DataLength;
								info.FirstSnapshotTime = info.LastSnapshotTime = entry.Timestamp;
								info.Color = entry.Color;
								documentList.Add(info);
							}
							else
							{
								info.SnapshotCount++;
								info.ArchivedSize += entry.DataLength;
								info.LastSnapshotTime = entry.Timestamp;
							}
							TotalSize += entry.GetSize() + entry.DataLength;
						}
					}
					ArchivePath = archivePath;
					IsLoaded = true;
				}

				catch(Exception)
				{
				}
			}
		}

	    /// <summary>
	    /// Create a new archive at the specified location
	    /// </summary>
	    /// <param name="archivePath">Archive location</param>
		public ArchiveFile(string archivePath, ZalveNor.Form1 form, bool overwrite)
		{
			FileStream stream = null;		// a stream to read data from
			BinaryWriter writer = null;		// a writer to write data to

			mainForm = form;

			entries = new System.Collections.ArrayList();
			try
			{
				if(File.Exists(archivePath))
				{
					File.SetAttributes(archivePath, FileAttributes.Normal);		// the archive is kept read-only
					if(!overwrite)
					{
						System.Random random = new System.Random();
						string newName = "dserr" + random.Next(10000) + ".dsv";
						FileInfo archiveInfo = new FileInfo(archivePath);
						File.Move(archivePath, Path.Combine(archiveInfo.DirectoryName, newName));		// file already exists and is to be overwritten

						ZalveNor.Message message = new ZalveNor.Message();
						message.Text = "Invalid or corrupt archive at location " + archiveInfo.DirectoryName + ".\nRenamed to " + newName;
						message.Caption = "Create Archive";
						message.Buttons = MessageBoxButtons.OK;
						message.Icon = MessageBoxIcon.Asterisk;
						mainForm.Notifier.Enqueue(message);

						mainForm.addToLog("Invalid or corrupt archive at location " + archiveInfo.DirectoryName + ". Renamed to " + newName);
					}
				}
				stream = new FileStream(archivePath, FileMode.Create, FileAccess.Write);		// OR archive does not exist

				writer = new BinaryWriter(stream);

				header = new ArchiveHeader("4m46-u454371-u533", "2.0", 1, 0);
				header.Write(writer);

				writer.Close();
				
				// explicitly set the archive header as read only
				File.SetAttributes(archivePath, FileAttributes.ReadOnly);

				ArchivePath = archivePath;
				TotalSize = header.GetSize();
				IsLoaded = true;
			}
			catch(Exception)
			{
			}
		}

	    /// <summary>
	    /// Verify that this archive is valid by comparing the offsets of all data entries
	    /// </summary>
		public bool VerifyIntegrity()
		{
			// find out whether all of the offsets and lengths in this archive are correct
			bool isValid = false;

			System.IO.FileStream stream = null;			// a stream to read data from
			System.IO.BinaryReader reader = null;		// a reader to read data to

			if(File.Exists(ArchivePath))
			{
				try
				{
					stream = new System.IO.FileStream(ArchivePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

					reader = new System.IO.BinaryReader(stream);

					ArchiveHeader fileHeader = new ArchiveHeader();

					fileHeader.Read(reader);

					if(!(fileHeader.Signature.Equals("4m46-u454371-u533") || fileHeader.Signature.Equals("6916-l3l11sa-p821")))
					{
						stream.Close();
						reader.Close();
						return false;
					}

					
					foreach(ArchiveEntry entry in entries)
					{
						stream.Seek(entry.EntryOffset, System.IO.SeekOrigin.Begin);
						ArchiveEntry storedEntry = new ArchiveEntry();
						storedEntry.Read(reader);
						if(storedEntry.sName != entry.sName || storedEntry.DataOffset != entry.DataOffset)
						{
							return false;
						}
						if(stream.Seek(entry.DataOffset, System.IO.SeekOrigin.Begin) <= 0)
						{
							return false;
						}
					}

					isValid = true;
				}
				catch
				{
				}
				finally
				{
					if(stream != null)
					{
						stream.Close();
					}
				}
			}
			return isValid;
		}

	    /// <summary>
	    /// Update the header file with the password state data
	    /// </summary>
		public void SetEncryption(bool passwordEnabled)
		{
			String signature = passwordEnabled == true ? "6916-l3l11sa-p821" : "4m46-u454371-u533";

			header.Signature = signature;

			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;

			foreach(string destination in mainForm.AppSettings.DS_destinationList)
			{
				FileStream stream = null;
				try
				{
					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);

					stream = new FileStream(Path.Combine(destination, "docshld2.dsv"), FileMode.Open, FileAccess.Write);		// overwrite with new header

					BinaryWriter writer = new BinaryWriter(stream);

					header.Write(writer);

					writer.Close();
					stream.Close();

					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);
					destResults[destIndex] = true;
					destIndex++;
				}

				catch(Exception ex)
				{
					if(stream != null)
					{
						stream.Close();
					}
					destResults[destIndex] = false;
					destIndex++;
					allSucceeded = false;
					mainForm.WriteDebugLog("setPassword() exception on destination " + destination + ": " + ex.Message);
					mainForm.addToLog("Error setting password for destination: " + destination);
				}
			}
			if(!allSucceeded)
			{
				RecoverFailedDestinations(destResults, "Fatal archive maintenance error");
			}
		}

	    /// <summary>
	    /// Returns true if the archive has password enabled
	    /// </summary>
		public bool CheckHeader()
		{
			// return true if the archive has password enabled
			return header.CheckHeader();
		}

	    /// <summary>
	    /// Calculate the total size of all data in the archive
	    /// </summary>
		public void RecalculateSize()
		{
			// calculate the total size of all data in the archive

			long size = header.GetSize();			// the header size

			foreach(ArchiveEntry entry in entries)
			{
				if(!entry.IsDeleted)
				{
					size += entry.GetSize();
					size += entry.DataLength;
				}
			}

			TotalSize = size;
		}

		/// <summary>
		/// Find the master archive entry for a specific pathname
		/// </summary>
		/// <param name="pathName">Find by this pathname</param>
		private ZalveNor.ProtectedDocumentInfo FindDocumentInfo(string pathName, System.Collections.ArrayList documentList)
		{
			foreach(ZalveNor.ProtectedDocumentInfo info in documentList)
			{
				if(info.PathName.ToLower().Equals(pathName.ToLower()))
				{
					return info;
				}
			}
			return null;
		}

	    /// <summary>
	    /// Find if the snapshot specified by this pathname should be compressed
	    /// </summary>
		private bool ShouldCompress(string fileName)
		{
			fileName = fileName.ToLower();
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
			if(fileInfo.Extension.Equals(".mp3") ||
			   fileInfo.Extension.Equals(".jpg") ||
			   fileInfo.Extension.Equals(".zoo") ||
			   fileInfo.Extension.Equals(".bzip2") ||
			   fileInfo.Extension.Equals(".gz") ||
			   fileInfo.Extension.Equals(".gzip") ||
			   fileInfo.Extension.Equals(".lzma") ||
			   fileInfo.Extension.Equals(".sit") ||
			   fileInfo.Extension.Equals(".sitx") ||
			   fileInfo.Extension.Equals(".sea") ||
			   fileInfo.Extension.Equals(".rar") ||
			   fileInfo.Extension.Equals(".7z") ||
			   fileInfo.Extension.Equals(".jpeg") ||
			   fileInfo.Extension.Equals(".gif")  ||
			   fileInfo.Extension.Equals(".zip")
				)
			{
				// don't try to compress the above as there will be no benefit

				return false;
			}
			return true;
		}

	    /// <summary>
	    /// Get the size of all data in the archive for this pathname
	    /// </summary>
		public long GetTotalSizeFor(string pathName)
		{
			// get the size of all data in the archive for this pathname

			long size = 0;

			foreach(ArchiveEntry entry in entries)
			{
				if(entry.GetPathName().Equals(pathName) && !entry.IsDeleted)
				{
					size += entry.DataLength;
				}
			}

			return size;
		}

		private void SwitchPrimaryDestination()
		{
			mainForm.AppSettings.DS_iPrimaryDestIndex++;

			if(mainForm.AppSettings.DS_iPrimaryDestIndex >= mainForm.AppSettings.DS_destinationList.Count)
			{
				mainForm.AppSettings.DS_iPrimaryDestIndex = 0;
			}

			ArchivePath = Path.Combine((string)mainForm.AppSettings.DS_destinationList[mainForm.AppSettings.DS_iPrimaryDestIndex], "docshld2.dsv");
			mainForm.SaveSettings();
		}

		/// <summary>
		/// Check to see if we have reached the maximum number of snapshots for this pathname.  
		/// If so remove the oldest one.
		///
		/// Note- Immediately reflects changes back to the live archives in synch mode.  Similarly to 
		/// addFile().
		///
		/// Precondition - archive exists and has 1 or more snapshots of this pathname
		/// </summary>
		private void CheckSnapshotLimit(string fileName)
		{
			mainForm.WriteDebugLog(" in checkSnapshotLimit()");
			bool removed = false;
			if(mainForm.AppSettings.DS_iSnapshotLimit != 0)
			{
				// archive iterated fwd through date
				System.Collections.Queue snapshots = new System.Collections.Queue();

				ArchiveEntry entry;
				foreach(object item in entries)
				{
					entry = (ArchiveEntry)item;

					if(mainForm.StopRequested)
					{
						break;
					}

					// find all snapshots of this pathname
					if(!entry.IsDeleted && fileName.Equals(entry.DirectoryName + entry.sName))
					{
						snapshots.Enqueue(entry);
					}
				}

				while(snapshots.Count > mainForm.AppSettings.DS_iSnapshotLimit)
				{
					if(mainForm.StopRequested)
					{
						break;
					}

					// remove the snapshots (change to deleted state)
					entry = (ArchiveEntry)snapshots.Dequeue();
					RemoveSnapshot(entry, true);			// update the current archive also
					removed = true;
				}

				if(removed)
				{
					mainForm.maintenancePending = true;
				}

				mainForm.WriteDebugLog("checkSnapshotLimit() - exiting");
			}
		}

		/// <summary>
		/// Add a file to all of the archives (primary and all alternates)
		///
		/// Note- Immediately reflects changes back to the live archives as well as the
		/// master archive object.  Should be inexpensive.
		///
		/// Precondition - the file exists and could be added to the archive sucessfully,
		/// Notify the user that the file could not be added (snapshot could not be created) if 
		/// this is not the case.
		///
		/// Precondition - the file exists in the receiveQueue of the archiveQueueServer
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public System.DateTime AddSnapshot(string fileName, ref long storedSize, ZalveNor.ProtectedDocumentInfo documentInfo)
		{
			FileStream stream = null;
			BinaryReader reader = null;
			BinaryWriter writer = null;
			long originalLength = 0;			// original length of file on disk
			long storedLength = 0;			// length of the data in the archive
			bool compressed = false;
			byte[] rawData = null;
			byte[] data = null;
			string message = null;
			int algorithmCode = 1;			// algorithm code (0 = stored (no compression, 1 = lzma compression, etc.)
			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;
			System.DateTime snapshotTime = System.DateTime.Now;

			try
			{
				stream = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

				originalLength = stream.Length;

				rawData = new byte[0];

				if(originalLength > 0)
				{
					reader = new BinaryReader(stream);

					rawData = reader.ReadBytes((int)stream.Length);

					reader.Close();
				}

				stream.Close();
				
				if(originalLength > 0 && ShouldCompress(fileName))
				{
					MemoryStream input = new MemoryStream(rawData);
					MemoryStream output = new MemoryStream();
					Encoder encoder = new Encoder();

					encoder.SetCoderProperties(propIds, properties);

					encoder.WriteCoderProperties(output);

					// Write the decompressed file size.
					long inputLength = input.Length;

					int i;
					for (i = 0; i < 8; i++) output.WriteByte((Byte)(inputLength >> (8*i)));

					encoder.Code(input, output, -1, -1, null);

					data = output.ToArray();

					storedLength = data.Length;
					algorithmCode = 1;

					if(storedLength < originalLength)
					{
						compressed = true;
					}
					else
					{
						data = rawData;
						storedLength = originalLength;
					}
				}
				else
				{
					data = rawData;
					storedLength = originalLength;
				}

				FileInfo fileInfo = new FileInfo(fileName);

				// If this is a password-enabled archive, encrypt the data
				if(mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
				{
					string dataText = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, (int)storedLength);
					string passwordText = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.AppSettings.DS_bArrPasswordHash);
					dataText = StringCipher.Rc4Transform(passwordText + fileInfo.Name, dataText, false);				// use file name as IV
					data = System.Text.Encoding.GetEncoding(1252).GetBytes(dataText);
				}

				storedSize = storedLength;

				ArchiveEntry entry = new ArchiveEntry(fileInfo.Name, fileInfo.DirectoryName);
				entry.DataLength = storedLength;
				entry.Algorithm = algorithmCode;
				entry.OriginalSize = originalLength;
				entry.IsCompressed = compressed;

				string colorKey = entry.GetColorKey();

				if (mainForm.AppSettings.DS_htColorMappings.ContainsKey(colorKey))
				{
					entry.Color = (uint)mainForm.AppSettings.DS_htColorMappings[colorKey];

					if(documentInfo != null)
					{
						documentInfo.Color = entry.Color;
					}
				}

				entries.Add(entry);

				foreach(string destination in mainForm.AppSettings.DS_destinationList)
				{
					try
					{
						File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);

						stream = new FileStream(Path.Combine(destination, "docshld2.dsv"), FileMode.Open, FileAccess.Write);		// append
						writer = new BinaryWriter(stream);

						long endPosition = writer.Seek(0, System.IO.SeekOrigin.End);
						entry.EntryOffset = endPosition;

						entry.DataOffset = endPosition + entry.GetSize();

						entry.Write(writer);

						if(originalLength > 0)
						{
							writer.Write(data, 0, (int)storedLength);
						}

						writer.Close();
						File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);

						mainForm.ArchiveChanged = true;
						snapshotTime = entry.Timestamp;
						destResults[destIndex] = true;
						destIndex++;
					}
					catch(Exception ex)
					{
						if(stream != null)
						{
							stream.Close();
						}
						destResults[destIndex] = false;
						destIndex++;
						allSucceeded = false;
						mainForm.WriteDebugLog("addfile() exception on destination " + destination + ": " + ex.Message);
						mainForm.addToLog("Error adding file to destination: " + destination);
					}
				}

				message = "Added snapshot of " + fileName + " to archive ";

				if(compressed)
				{
					message += "(compressed to " + (storedLength * 100/originalLength) + "%)";
				}
				else
				{
					message += "(not compressed)";
				}

				TotalSize += entry.GetSize() + entry.DataLength;
				
				mainForm.DiskUsagePanel.Invalidate();

				mainForm.addToLog(message, true);

				CheckSnapshotLimit(fileName);

				if(!allSucceeded)
				{
					RecoverFailedDestinations(destResults, "Fatal Archive Error while adding file");
				}
			}
			catch(Exception ex)	
			{
				message = "There was an error preparing a snapshot of " + fileName + " while trying to add to archive"; 
				mainForm.addToLog(message);
				mainForm.WriteDebugLog("Add snapshot exception: " + ex);

				if(!mainForm.ReportedErrors.Contains(fileName))
				{
					mainForm.ReportedErrors.Add(fileName, fileName);

					ZalveNor.Message errorMessage = new ZalveNor.Message();
					errorMessage.Text = "There was an error preparing a snapshot of " + fileName + " while trying to add to archive"; 
					errorMessage.Caption = "Add File Error";
					errorMessage.Buttons = MessageBoxButtons.OK;
					errorMessage.Icon = MessageBoxIcon.Stop;
					mainForm.Notifier.Enqueue(errorMessage);
				}
			}
			return snapshotTime;
		}

		/// <summary>
		/// Reduce the size of this archive by removing entries that are older than
		/// the number of days in days
		/// </summary>
		public void PruneEntriesOlderThan(int days)
		{
			bool succeeded = false;
			
			System.TimeSpan age = new System.TimeSpan(days, 0, 0, 0);		// age of the item to delete
			System.DateTime cutoff = System.DateTime.Now;
			cutoff = cutoff.Subtract(age);

			mainForm.addToLog("Removing entries older than " + days + " days...");

			foreach(ArchiveEntry entry in entries)
			{
				ZalveNor.ProtectedDocumentInfo info;

				if(mainForm.StopRequested)
				{
					break;
				}

				if(cutoff.CompareTo(entry.Timestamp) > 0 && !entry.IsDeleted)
				{
					info = mainForm.FindFileEntry(entry.GetPathName());

					// we have reached an entry that is older than specified period

					if(info != null && info.SnapshotCount > 1)
					{
						// don't remove those entries where there is only one entry left
						mainForm.ActivityBox.Text = "Overflow action - deleting old snapshot of " + info.PathName;
						info.SnapshotCount--;
						entry.IsDeleted = true;			// set this entry to Deleted state
						TotalSize -= entry.DataLength + entry.GetSize();		// update the total size of the master archive
						mainForm.DiskUsagePanel.Invalidate();
						info.ArchivedSize -= entry.DataLength;
						// remove the snapshots (change to deleted state)
						if(mainForm.AppSettings.DS_bLogShowDetail)
						{
							mainForm.addToLog("Overflow action - deleted old snapshot of " + info.PathName);
						}
						mainForm.UpdateFileListItem(info);
					}
				}
			}

			// remove entries from the disk if total size is still exceeded
			if(!mainForm.IsArchiveOverLimit())
			{
				succeeded = true;
			}

			mainForm.NotifyUser("ZalveNor Event Notification", "Archive overflow detected.  Processed archive to remove old entries.  Action " + ((succeeded == true)?"succeeded in reducing the size of the archive":"failed to reduce the size of the archive"));

			mainForm.ActionQueue.Enqueue(new ZalveNor.FtpOperation(5, null));			// signal archiveQueueServer to clean out deleted files
		}

		/// <summary>
		/// Show whether the archive is up to date for a specific entry
		///
		/// True if all entries match (file has been added), false otherwise
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public bool AddIfChanged(string pathName, ref long originalSize)
		{
			int matchCount = 0;
			int newerCount = 0;

			if(!File.Exists(pathName))
			{
				return false;
			}

			foreach(ArchiveEntry entry in entries)
			{
				if(entry.GetPathName().ToLower().Equals(pathName.ToLower()))
				{
					matchCount++;

					System.DateTime lastWrite = File.GetLastWriteTime(pathName);

					// new code to take into account that file write time may contain fractional seconds
					// and thus wouldn't match an archive snapshot
					System.DateTime snapshotTime = new System.DateTime(entry.Timestamp.Year, entry.Timestamp.Month, entry.Timestamp.Day, entry.Timestamp.Hour, entry.Timestamp.Minute, entry.Timestamp.Second, 0);
					System.DateTime fileTime = new System.DateTime(lastWrite.Year, lastWrite.Month, lastWrite.Day, lastWrite.Hour, lastWrite.Minute, lastWrite.Second, 0);

					int comparison = fileTime.CompareTo(snapshotTime);

					if (comparison > 0)
					{
						newerCount++;
					}
				}
			}

			if(matchCount == 0 || matchCount == newerCount)
			{
				AddSnapshot(pathName, ref originalSize, null);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Return a time-ascending array of all history for a specific pathname
		/// 
		/// Note - will not return entries where the state is Deleted
		/// </summary>
		public System.Collections.ArrayList GetSnapshotDates(string pathName)
		{
			System.Collections.ArrayList dates = new System.Collections.ArrayList();

			foreach(ArchiveEntry entry in entries)
			{
				if(!entry.IsDeleted && entry.GetPathName().ToLower().Equals(pathName.ToLower()))
				{
					dates.Add(entry.Timestamp);
				}
			}
			return dates;
		}

	    /// <summary>
	    /// Remove a snapshot based on its offset in the archive
	    /// </summary>
		private void RemoveSnapshot(ArchiveEntry entry, bool updateDocumentInfo)
		{
			mainForm.WriteDebugLog("In removeSnapshot()");

			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;

			if(updateDocumentInfo)
			{
				ZalveNor.ProtectedDocumentInfo info = mainForm.FindFileEntry(entry.GetPathName());

				if(info != null)
				{
					info.SnapshotCount--;
					info.ArchivedSize -= entry.DataLength;
				}
			}
			TotalSize -= entry.DataLength + entry.GetSize();		// update the total size of the master archive

			mainForm.DiskUsagePanel.Invalidate();

			entry.IsDeleted = true;		// make this item in the archive deleted

			foreach(string destination in mainForm.AppSettings.DS_destinationList)
			{
				FileStream stream = null;
				try
				{
					mainForm.WriteDebugLog("removeSnapshot() - changing archive attribute to Normal");
					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);

					stream = new FileStream(Path.Combine(destination, "docshld2.dsv"), FileMode.Open, FileAccess.ReadWrite);

					BinaryWriter writer = new BinaryWriter(stream);
					mainForm.WriteDebugLog("removeSnapshot() - seeking...");
					stream.Seek(entry.EntryOffset, System.IO.SeekOrigin.Begin);
					mainForm.WriteDebugLog("removeSnapshot() - writing...");
					entry.Write(writer);
					writer.Close();
					stream.Close();
					mainForm.WriteDebugLog("removeSnapshot() - changing archive attribute to ReadOnly");
					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);

					mainForm.ArchiveChanged = true;
					destResults[destIndex] = true;
					destIndex++;
				}
				catch(Exception ex)
				{
					if(stream != null)
					{
						stream.Close();
					}
					destResults[destIndex] = false;
					destIndex++;
					allSucceeded = false;
					mainForm.WriteDebugLog("removeSnapshot() exception on destination " + destination + ": " + ex.Message);
					mainForm.addToLog("Error removing snapshot from destination: " + destination);
				}
			}
			if(!allSucceeded)
			{
				RecoverFailedDestinations(destResults, "Fatal archive maintenance error");
			}
		}

		/// <summary>
		/// Delete a file by changing its state to deleted in all archives.  
		///
		/// Note - immediately reflects changes back to the all archives and the
		/// master archive object.
		///
		/// Precondition - the archive exists and contains 1 or more snapshots of
		/// this pathname
		///
		/// Precondition - If deleteAll = false, then timestamp exists in archive
		/// for this pathname
		///
		/// If deleteAll = true, all snapshots of this pathname will be
		/// marked for deletion.
		///
		/// Precondition - the file exists in the receiveQueue of the archiveQueueServer
		///
		/// Precondition - the file is already marked for deletion in the master archive
		/// object.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void DeleteFile(string fileName, System.DateTime timestamp, bool deleteAll)
		{
			mainForm.WriteDebugLog("Entered deleteFile");

			foreach(ArchiveEntry entry in entries)
			{
				if(fileName.Equals(entry.DirectoryName + entry.sName) && !entry.IsDeleted)
				{
					if(deleteAll)
					{
						RemoveSnapshot(entry, false);
					}
					else
					{
						if(timestamp.Equals(entry.Timestamp))
						{
							RemoveSnapshot(entry, true);
						}
					}
				}
			}

			mainForm.WriteDebugLog("exiting deleteFile()");
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void CreateAllDestinations()
		{
			foreach(string destination in mainForm.AppSettings.DS_destinationList)
			{
				try
				{
					mainForm.Archive = new ArchiveFile(Path.Combine(destination, "docshld2.dsv"), mainForm, true);
				}
				catch(Exception)
				{
				}
			}
			mainForm.ArchiveChanged = true;
		}

		/// <summary>
		/// Change the active state of an entry in the archive
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void SetActive(string fileName, bool active)
		{
			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;

			foreach(ArchiveEntry entry in entries)
			{
				if(fileName.Equals(entry.DirectoryName + entry.sName))
				{
					entry.Active = active;
					destIndex = 0;

					foreach(string destination in mainForm.AppSettings.DS_destinationList)
					{
						FileStream stream = null;
						try
						{
							File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);

							stream = new FileStream(Path.Combine(destination, "docshld2.dsv"), FileMode.Open, FileAccess.ReadWrite);

							BinaryWriter writer = new BinaryWriter(stream);
							stream.Seek(entry.EntryOffset, System.IO.SeekOrigin.Begin);
							entry.Write(writer);
							writer.Close();
							stream.Close();

							File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);
							destResults[destIndex] = true;
							destIndex++;
						}
						catch(Exception ex)
						{
							if(stream != null)
							{
								stream.Close();
							}
							destResults[destIndex] = false;
							destIndex++;
							allSucceeded = false;
							mainForm.WriteDebugLog("setActive() exception on destination " + destination + ": " + ex.Message);
							mainForm.addToLog("Error setting active flag at destination: " + destination);
						}
					}
				}
			}
			if(!allSucceeded)
			{
				RecoverFailedDestinations(destResults, "Fatal archive maintenance error");
			}
		}

		/// <summary>
		/// Set an entry to a certain color
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void SetColor(string fileName, uint color)
		{
			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;

			foreach(ArchiveEntry entry in entries)
			{
				if(fileName.Equals(entry.DirectoryName + entry.sName))
				{
					entry.Color = color;
					destIndex = 0;

					foreach(string destination in mainForm.AppSettings.DS_destinationList)
					{
						FileStream stream = null;
						try
						{
							File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);

							stream = new FileStream(Path.Combine(destination, "docshld2.dsv"), FileMode.Open, FileAccess.ReadWrite);

							BinaryWriter writer = new BinaryWriter(stream);
							stream.Seek(entry.EntryOffset, System.IO.SeekOrigin.Begin);
							entry.Write(writer);
							writer.Close();
							stream.Close();

							File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);
							destResults[destIndex] = true;
							destIndex++;
						}
						catch(Exception ex)
						{
							if(stream != null)
							{
								stream.Close();
							}
							destResults[destIndex] = false;
							destIndex++;
							allSucceeded = false;
							mainForm.WriteDebugLog("setColor() exception on destination " + destination + ": " + ex.Message);
							mainForm.addToLog("Error setting color at destination: " + destination);
						}
					}
				}
			}
			if(!allSucceeded)
			{
				RecoverFailedDestinations(destResults, "Fatal archive maintenance error");
			}
		}

		public int ReadFully(System.IO.Stream stream, byte[] buffer)
		{
			int offset = 0;
			while(true)
			{
				int read = stream.Read(buffer, offset, Math.Min(100, buffer.Length - offset));
				if(read == 0)
				{
					break;
				}
				offset += read;
			}
			return offset;
		}

		/// <summary>
		/// Extract a file to a specific location
		/// 
		///    -- look at first archive in list
		///    -- get bytes for the snapshot
		///    -- write bytes to destinationPath location
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public bool ExtractFile(string fileName, System.DateTime timestamp, string destinationPath, int extractMode)
		{
			FileStream stream = null;
			BinaryReader reader = null;
			BinaryWriter writer = null;
			byte[] data = null;
			ArchiveEntry selected = null;
			int destIndex = 0;
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			bool allSucceeded = true;

			foreach(ArchiveEntry entry in entries)
			{
				if(fileName.Equals(entry.DirectoryName + entry.sName))
				{
					if(extractMode == ExtractLast)
					{
						mainForm.WriteDebugLog("extracting last");
						selected = entry;
					}
					else if(extractMode == ExtractExact && timestamp.Equals(entry.Timestamp))
					{
						mainForm.WriteDebugLog("extracting exact");
						selected = entry;
						break;
					}
					else if(extractMode == ExtractClosest && timestamp >= entry.Timestamp && (selected == null || entry.Timestamp > selected.Timestamp))
					{
						// the latest snapshot at or before the timestamp
						mainForm.WriteDebugLog("extracting closest");
						selected = entry;
					}
				}
			}
			if(selected != null)
			{
				foreach(string destination in mainForm.AppSettings.DS_destinationList)
				{
					try
					{
						stream = new FileStream(Path.Combine (destination, "docshld2.dsv"), FileMode.Open, FileAccess.Read);

						reader = new BinaryReader(stream);

						reader.BaseStream.Seek(selected.DataOffset, System.IO.SeekOrigin.Begin);

						data = reader.ReadBytes((int)selected.DataLength);

						reader.Close();
						stream.Close();

						// If this is a password-enabled archive, decrypt the data
						if(mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
						{
							string dataText = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, (int)selected.DataLength);
							string passwordText = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.AppSettings.DS_bArrPasswordHash);
							dataText = StringCipher.Rc4Process(passwordText + selected.sName, dataText, false);				// use file name as IV
							data = System.Text.Encoding.GetEncoding(1252).GetBytes(dataText);
						}

						if(selected.IsCompressed == true)
						{
							if(selected.Algorithm == 1)
							{
								MemoryStream input = new MemoryStream(data);

								MemoryStream output = new MemoryStream();

								byte[] coderProperties = new byte[5];
								if(input.Read(coderProperties, 0, 5) != 5)
									throw(new Exception("input .lzma is too short"));
								Decoder decoder = new Decoder();

								decoder.SetDecoderProperties(coderProperties);

								long outSize = 0;

								int i;
								for(i = 0; i < 8; i++)
								{
									int value = input.ReadByte();
									if(value < 0)
										throw(new Exception("Can't Read 1"));
									outSize |= ((long)(byte)value) << (8 * i);
								}

								long inSize = input.Length - input.Position;

								decoder.Code(input, output, inSize, outSize, null);		// uncompress the stream

								data = output.GetBuffer();
							}
						}

						mainForm.WriteDebugLog("extracting file to " + destinationPath);
						stream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
						writer = new BinaryWriter(stream);
						writer.Write(data, 0, (int)selected.OriginalSize);
						mainForm.WriteDebugLog("extract success");
						writer.Close();
						destResults[destIndex] = true;
						destIndex++;
						break;
					}
					catch(Exception ex)
					{
						if(stream != null)
						{
							stream.Close();
						}
						destResults[destIndex] = false;
						destIndex++;
						allSucceeded = false;
						mainForm.WriteDebugLog("extractFile() exception on destination " + destination + ": " + ex.Message);
						mainForm.addToLog("Error extracting file from destination: " + destination);
					}
				}
				if(!allSucceeded)
				{
					RecoverFailedDestinations(destResults, "Fatal error extracting from archive");
				}
			}
			return Array.IndexOf(destResults, true) >= 0;		// false when nothing was written
		}

		/// <summary>
		/// Clean out deleted entries
		/// </summary>
		public void CompactArchive()
		{
			ArrayList newEntries = new ArrayList();
			bool[] destResults = new bool[mainForm.AppSettings.DS_destinationList.Count];
			int destIndex = 0;
			int succeededCount = 0;			// destinations rewritten so far
			bool allSucceeded = true;

			foreach(string destination in mainForm.AppSettings.DS_destinationList)
			{
				System.Random random = new System.Random();
				string tempPath = Path.Combine(destination, "dstmp") + random.Next(10000) + ".bin";		// create a temp binary file
				FileStream inputStream = null;
				FileStream outputStream = null;

				try
				{
					inputStream = new FileStream(Path.Combine (destination, "docshld2.dsv"), FileMode.Open, FileAccess.Read);
					outputStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);

					BinaryReader reader = new BinaryReader(inputStream);
					BinaryWriter writer = new BinaryWriter(outputStream);
					byte[] data;				// temp buffer

					string signature = mainForm.AppSettings.DS_bArrPasswordHash.Length > 0 ? "6916-l3l11sa-p821" : "4m46-u454371-u533";

					ArchiveHeader newHeader = new ArchiveHeader(signature, "2.0", 1, 0);				// add the version header to the temp archive

					newHeader.Write(writer);

					foreach(ArchiveEntry entry in entries)
					{
						if(mainForm.StopRequested)
						{
							break;
						}
						if(!entry.IsDeleted)			// skip deleted entries
						{
							reader.BaseStream.Seek(entry.DataOffset, System.IO.SeekOrigin.Begin);

							data = reader.ReadBytes((int)entry.DataLength);

							// If this is a password-enabled archive, decrypt the data
							if(mainForm.PreviousPasswordHash.Length > 0)
							{
								string dataText = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, (int)entry.DataLength);
								string passwordText = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.PreviousPasswordHash);
								dataText = StringCipher.Rc4Process(passwordText + entry.sName, dataText, false);				// use file name as IV
								data = System.Text.Encoding.GetEncoding(1252).GetBytes(dataText);
							}

							// If archive was password-enabled and there is at least
							// 1 active entry upgrade from old password hash to new
							if(mainForm.NewPasswordHash.Length > 0)
							{
								string dataText = System.Text.Encoding.GetEncoding(1252).GetString(data, 0, (int)entry.DataLength);
								string passwordText = System.Text.Encoding.GetEncoding(1252).GetString(mainForm.NewPasswordHash);
								dataText = StringCipher.Rc4Transform(passwordText + entry.sName, dataText, false);				// use file name as IV
								data = System.Text.Encoding.GetEncoding(1252).GetBytes(dataText);
							}

							ArchiveEntry newEntry = new ArchiveEntry(entry);		// copy the attributes of this file

							newEntry.EntryOffset = outputStream.Position;

							long endPosition = writer.Seek(0, System.IO.SeekOrigin.End);
							newEntry.DataOffset = endPosition + newEntry.GetSize();

							if(succeededCount == 0)
							{
								newEntries.Add(newEntry);
							}

							newEntry.Write(writer);

							writer.Write(data);
						}
					}
					reader.Close();
					writer.Close();
					inputStream.Close();
					outputStream.Close();

					if(mainForm.StopRequested)
					{
						// stopped part-way: keep the original and drop the unfinished copy
						File.Delete(tempPath);
						break;
					}

					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.Normal);
					File.Delete(Path.Combine(destination, "docshld2.dsv"));
					File.Move(tempPath, Path.Combine(destination, "docshld2.dsv"));
					File.SetAttributes(Path.Combine(destination, "docshld2.dsv"), FileAttributes.ReadOnly);
					destResults[destIndex] = true;
					destIndex++;
					succeededCount++;
				}
				catch(Exception ex)
				{
					if(inputStream != null)
					{
						inputStream.Close();
					}
					if(outputStream != null)
					{
						outputStream.Close();
					}
					if(succeededCount == 0)
					{
						newEntries.Clear();			// drop the entries of a failed destination
					}
					mainForm.WriteDebugLog("Maintenance exception on destination " + destination + ": " + ex.Message);
					mainForm.addToLog("Error performing maintenance on destination: " + destination);
					allSucceeded = false;
					destResults[destIndex] = false;
					destIndex++;
				}
			}
			if(!allSucceeded)
			{
				RecoverFailedDestinations(destResults, "Fatal archive maintenance error");
			}
			if(succeededCount > 0)
			{
				entries = newEntries;
			}
			mainForm.PreviousPasswordHash = new byte[0];
			mainForm.NewPasswordHash = new byte[0];
			HasDeletedEntries = false;
		}

		/// <summary>
		/// Checks to see if all archives have been updated
		///
		/// Restores the backup of the non-updated archive with a backup of an updated archive
		/// If no alternate valid locations exist the move the item to end of the queue
		///
		/// If there is no valid alternative, a message window is shown to the user indicating that the operation failed.
		/// </summary>
		private void RecoverFailedDestinations(bool[] destResults, string errorTitle)
		{
			int attempts = 0;
			while(!destResults[mainForm.AppSettings.DS_iPrimaryDestIndex])
			{
				SwitchPrimaryDestination();
				attempts++;
				if(attempts > mainForm.AppSettings.DS_destinationList.Count)
				{
					mainForm.addToLog(errorTitle + " - no alternate valid archive destination found");
					ZalveNor.Message message = new ZalveNor.Message();
					message.Text = "No alternate valid archive destination found"; 
					message.Caption = errorTitle;
					message.Buttons = MessageBoxButtons.OK;
					message.Icon = MessageBoxIcon.Stop;
					mainForm.Notifier.Enqueue(message);
					return;
				}
			}

			for(int i = 0; i < destResults.Length; i ++)
			{
				if(!destResults[i])
				{
					// use the oldest backup of the destination's archive
					// to replace the newest archive there
					mainForm.ActionQueue.Enqueue(new ZalveNor.FtpOperation(4, Path.Combine((string)mainForm.AppSettings.DS_destinationList[i], "docshld2.dsv")));		// signal archiveQueueServer to reset this archive to the oldest backup
				}
			}
		}

		/// <summary>
		/// Reads the header and the directory structure of the archive
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		private void ReadDirectory(System.IO.BinaryReader reader)
		{
			HasDeletedEntries = false;

			while(true)
			{
				try
				{
					ArchiveEntry entry = new ArchiveEntry();

					entry.EntryOffset = reader.BaseStream.Position;
					entry.Read(reader);

					if(entry.IsDeleted)		// is deleted
					{
						HasDeletedEntries = true;
					}

					entries.Add(entry);

					reader.BaseStream.Seek(entry.DataLength, System.IO.SeekOrigin.Current);
				}
				catch(Exception)
				{
					return;
				}
			}
		}

		public static int ExtractExact = 1;
		public static int ExtractClosest = 2;
		public static int ExtractLast = 3;
	}
}
