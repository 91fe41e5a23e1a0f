using System;
using System.Collections;
using System.Drawing;
using System.Web;
using System.Web.Services;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using ZalveNor.Archive;
using System.Net.Mail;
using System.Net;

namespace ZalveNor
{
	public partial class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// Operation codes carried by each FtpOperation on ActionQueue and switched on in
        /// RunMessageLoop. Each value must stay unique, because the switch matches on the number
        /// alone.
        /// </summary>
        private static class JobOperations
        {
            public const int OPER_ADDDOC = 1;
            public const int OPER_REMOVE_DOCS = 2;
            public const int OPER_TOGGLE_ACTIVE = 3;
            public const int OPER_COPY = 4;
            public const int OPER_MAINT = 5;
            public const int OPER_COLOR_SELECTED = 6;
            public const int OPER_AUTO_ADD = 7;
            public const int OPER_DROP = 8;
            public const int OPER_OVERFLOW = 9;
            public const int OPER_SHIELD_ACTION = 10;
            public const int OPER_DROP_DATA_DIR = 11;
            public const int OPER_FTP_PUSH = 12;
            public const int OPER_UPD_LOG_DIR = 13;
            public const int OPER_COLOR_SELECTED_EXTENSION = 14;
            public const int OPER_ADDDOCS = 15;
            public const int OPER_DEL_SNAPSHOT = 16;
            public const int OPER_EXTRACT = 17;
            public const int OPER_FTP_WIPE_DSV = 20;
            public const int OPER_ADD_DEST = 21;
            public const int OPER_FTP_CLEAN_TEMP = 22;
            public const int OPER_DISABLE_SHIELD = 23;
            public const int OPER_ENABLE_SHIELD = 24;
            public const int OPER_START_MONITOR = 25;
        }

        public System.Windows.Forms.CheckBox AutoAddCheckBox;
        private System.Windows.Forms.ListBox DestinationListBox;
        private System.Windows.Forms.Label StatusLabel;
        private Boolean dragDropFailed;

        public ArchiveFile Archive;
        public ListView FileListView;
        public DS_DSSettings20 AppSettings;
        public ArrayList DocumentList = new ArrayList();

        private Boolean autoAddDisabled;
        private Boolean shieldingInProgress;

        public String CurrentVersion;
        public Boolean IsProcessing;
        private byte[] wipeBuffer;
        public Thread ExtractThread;
        private String removedDestination;
        private int removedDestinationIndex;
        private Boolean deleteArchiveFile;
        private ArchiveOptionsForm progressForm;
        public String StatusMessage;
        public Thread DownloadThread;
        public Thread monitorThread;
        private ArrayList autoAddPaths;
        public CommandQueue Notifier;
        public CommandQueue ActionQueue;
        public uint markColor;
        private String[] DroppedFiles;
        public System.Windows.Forms.Panel DocumentPanel;
        public String extensionFilter;
        public volatile Boolean StopRequested;
        public Boolean abortRequested;
        public Boolean FtpBusy;
        private String ftpTempPath;
        public Boolean maintenancePending;
        public System.Windows.Forms.TextBox ActivityBox;
        private long maxDocumentBytes;
        /// <summary>
        /// Runs the queued jobs one at a time, in the order they were enqueued. A job that enqueues
        /// further work (OPER_COPY, OPER_MAINT) therefore sees that work run only after the current
        /// job has finished. The loop ends only when StopRequested is seen at the top of an
        /// iteration.
        /// </summary>
        private void RunMessageLoop()
        {
	        while (true)
	        {
		        {
					if(StopRequested)
						break;
			        FtpOperation jobTicket = (FtpOperation)ActionQueue.Dequeue();

                    // allow the event handlers and the user to trigger actions during long running events
                    // by resetting this flag, a long running event, which checks it periodically can stop itself
			        abortRequested = false;

			        // A case that ends with "continue" skips the overflow check and the
			        // IsProcessing reset at the bottom of the loop. Only cases that end with
			        // "break" reach them.
			        switch (jobTicket.OperationCode)
			        {
				        case JobOperations.OPER_START_MONITOR:
					        monitorThread = new Thread(new ThreadStart(RefreshIfFlagged));
					        monitorThread.Start();
					        break;
				        case JobOperations.OPER_DISABLE_SHIELD:
					        // The handler is detached first so that clearing Checked does not
					        // raise ToggleShielding. It is reattached so that later user clicks
					        // still reach it.
					        AutoAddCheckBox.CheckedChanged -= new EventHandler(ToggleShielding);
					        AutoAddCheckBox.Enabled = false;
					        AutoAddCheckBox.Checked = false;
					        AutoAddCheckBox.CheckedChanged += new EventHandler(ToggleShielding);
					        break;
				        case JobOperations.OPER_ENABLE_SHIELD:
					        // Here the handler stays attached, so setting Checked to true does
					        // raise ToggleShielding.
					        AutoAddCheckBox.Enabled = true;
					        AutoAddCheckBox.Checked = true;
					        break;
				        case JobOperations.OPER_OVERFLOW:
					        // Overflow handling renames the current archive in every destination
					        // to the same free name. It then rebuilds a fresh archive in the
					        // primary destination only and queues copies of that archive to the
					        // other destinations.
					        String primaryPath = (String)DestinationListBox.Items[AppSettings.DS_iPrimaryDestIndex];
					        String newPath = FindFreeArchiveName(primaryPath);
					        // A null name means no free archive name was found, so no archive is
					        // renamed or rebuilt.
					        if(newPath == null)
					        {
						        NotifyUser("ZalveNor Archive Event Notification",
							        "ZalveNor attempted to create a new archive to deal with an overflow situation, but did not succeed because too many old archives already exist.\nPlease move or delete old archives (named dsa001.dsv to dsa999.dsv) from\nyour destination folders");
					        }
					        else
					        {
						        for(int i = 0 ; i < DestinationListBox.Items.Count ; i++)
						        {
							        String sDestination = (String)DestinationListBox.Items[i];
							        // This move must come before the new archive is created under
							        // the old name, or the creation would target the file still in
							        // place.
							        File.Move(Path.Combine(sDestination, "docshld2.dsv"),
								        Path.Combine(sDestination, newPath));
							        if(i == AppSettings.DS_iPrimaryDestIndex)
							        {
								        // The new primary archive is refilled with one current
								        // snapshot of every document still on disk. Version counts
								        // restart at 1 and sizes restart at the single snapshot's
								        // length.
								        Archive = new ArchiveFile(Path.Combine(sDestination, "docshld2.dsv"), this, false);
								        if(Archive.IsLoaded)
								        {
									        ArrayList badFileList = new ArrayList();
									        foreach(Object docObj in DocumentList)
									        {
										        ArchiveEntry dEntry = (ArchiveEntry) docObj;
										        long lUncompressedOldFileLength = 0;
										        if(File.Exists(dEntry.sPath))
										        {
											        dEntry.DE_LastModTime = Archive.AddSnapshot(dEntry.sPath, ref lUncompressedOldFileLength, dEntry);
											        dEntry.numVersions = 1;
											        dEntry.DE_ArchiveFileSize = lUncompressedOldFileLength;
											        UpdateFileListItem(dEntry);
										        }
										        else
										        {
											        // read of old file from disk failed
											        FileListView.Items.Remove(dEntry.matchingListViewItem);
											        // Missing documents are collected here and removed
											        // after the loop. Removing them from DocumentList
											        // while it is being enumerated would throw
											        // InvalidOperationException.
											        badFileList.Add(dEntry);
										        }
									        }
									        String sOverflowMessage =
"New archives were created as a result of an archive overflow.  The old archives\n" +
"were renamed to '" + newPath + "' and remain in your destination folders.  Because\n" +
"this action does not recover disk space, we encourage you to move or delete old\n" +
"archives (named dsa001.dsv to dsa999.dsv) from your destination folders";
									        NotifyUser("ZalveNor Archive Event Notification", sOverflowMessage);

									        foreach(Object docObj in badFileList)
									        {
										        DocumentList.Remove(docObj);
									        }

							                RefreshFileSizes();
							                DocumentPanel.Invalidate();
									        stampLog("Overflow action - Created new archive.  Old archive(s) renamed to " + newPath);
								        }
								        else
								        {
									        // With Archive null, later jobs guarded by
									        // HasArchiveLoaded or an Archive null check do no
									        // archive work.
									        Archive = null;
									        stampLog("Overflow action - Error creating new primary archive");
									        NotifyUser("ZalveNor Archive Event Notification",
										        "There was an error when attempting to create a new primary archive in response to an overflow condition");
								        }
							        }
							        else
							        {
								        // The secondary copies are queued rather than made now.
								        // They run after this job ends, so they copy the rebuilt
								        // primary archive, whatever the position of the primary in
								        // the list.
								        ActionQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, Path.Combine((String)DestinationListBox.Items[i], "docshld2.dsv")));
							        }
						        }
					        }
					        // notify but do not interrupt
					        if(AppSettings.DS_bNotifyOverflow)
					        {
						        Message message = new Message();
						        message.message1 = "A new archive was automatically created";
                                message.formTitle = "ZalveNor Overflow Action Notification";
						        message.buttonStyle = MessageBoxButtons.OK;
						        message.iconStyle = MessageBoxIcon.Information;
						        Notifier.Enqueue(message);
					        }
                            // send mail
                            if (AppSettings.DS_sEmail.Length > 0 && (AppSettings.DS_bNotifyEmail == true))
                            {
                                SendEmail(AppSettings.DS_sEmail,
                                    "ZalveNor Overflow Action Notification",
                                    "A new archive was automatically created");
                            }
                            break;
				        case JobOperations.OPER_ADD_DEST:
					        // The new folder is recorded in the settings list, and the current
					        // primary archive is then mirrored into it by a queued copy.
					        String sNewDestination = (String)jobTicket.Payload;
					        AppSettings.DS_destinationList.Add(sNewDestination);
					        stampLog("Added new destination at '" + sNewDestination + "'");
					        ActionQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, Path.Combine(sNewDestination, "docshld2.dsv")));
					        break;
				        case JobOperations.OPER_COPY:
					        // The source is always the primary destination's archive. The payload
					        // gives only the target file.
					        String sSourceFile = Path.Combine((String)AppSettings.DS_destinationList[AppSettings.DS_iPrimaryDestIndex], "docshld2.dsv");
					        String sDestPath = (String)jobTicket.Payload;
					        ActivityBox.Text = "Copying archive to destination " + sDestPath;
					        try
					        {
						        // A mirrored archive is left read-only after each copy, and
						        // File.Copy cannot overwrite a read-only file. The attribute is
						        // cleared first.
						        if(File.Exists(sDestPath))
						        {
							        // make sure it's not read only
							        File.SetAttributes(sDestPath, FileAttributes.Normal);
						        }
						        // Any failure here is swallowed, so a destination can silently
						        // keep an older archive.
						        File.Copy(sSourceFile, sDestPath, true);
						        File.SetAttributes(sDestPath, FileAttributes.ReadOnly);
						        stampLog("Copied archive to destination " + sDestPath);
					        }
					        catch(Exception)
					        {
					        }
					        ActivityBox.Text = "Idle";
					        WriteDebugLog("Copy end");
					        break;
				        case JobOperations.OPER_MAINT:
					        if(Archive != null)
					        {
						        stampLog("Performing maintenance on archive... ");
						        Archive.CompactArchive();
					        }
					        WriteDebugLog("Maintenance end");
					        break;
				        case JobOperations.OPER_ADDDOC:
					        // This job runs only while the auto-add box is checked. Otherwise it
					        // is dropped without reaching the overflow check.
					        if(AutoAddCheckBox.Checked)
					        {
						        if(HasArchiveLoaded())
						        {
							        long lUncompressedOldFileLength = 0;
							        String filename = (String)jobTicket.Payload;
							        // A document already known is not snapshotted again. It is
							        // only marked active.
							        ArchiveEntry dEntry = FindFileEntry(filename);
							        if(dEntry == null)
							        {
								        FileInfo fi = new FileInfo(filename);
								        dEntry = new ArchiveEntry(fi.Name, fi.DirectoryName);
								        ActivityBox.Text = "Adding " + dEntry.sPath;
								        dEntry.numVersions = 1;
								        DocumentList.Add(dEntry);
								        // The entry is added to DocumentList before AddSnapshot,
								        // which also receives the entry.
								        dEntry.DE_LastModTime = Archive.AddSnapshot(filename, ref lUncompressedOldFileLength, dEntry);
								        dEntry.DE_ArchiveFileSize = lUncompressedOldFileLength;
								        AddFileToList(dEntry);
								        stampLog("User added file " + dEntry.sPath + " to archive", true);
								        ActivityBox.Text = "Idle";
							        }
							        else
							        {
								        stampLog("User added file " + dEntry.sPath + " to archive (already in archive, set to 'active'", true);
								        dEntry.activeEntry = true;
								        UpdateFileListItem(dEntry);
							        }
					                DocumentPanel.Invalidate();
					                RefreshFileSizes();
							        WriteDebugLog("Add doc thread end");
							        ActivityBox.Text = "Idle";
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_ADDDOCS:
					        if(AutoAddCheckBox.Checked)
					        {
						        if(HasArchiveLoaded())
						        {
							        // This job reports progress through progressForm, so that form
							        // must already exist when the job is queued.
							        progressForm.OperationLabel.Text = "Adding document group...";
							        ArrayList DropFiles = (ArrayList)jobTicket.Payload;
							        long lUncompressedOldFileLength = 0;
							        foreach(Object o in DropFiles)
							        {
								        String filename = (String) o;
								        // Stop on the progress form is a one-shot request. It is
								        // cleared here and turned into abortRequested for the rest
								        // of this job.
								        if(progressForm.StopPressed || StopRequested)
								        {
									        progressForm.StopPressed = false;
									        abortRequested = true;
									        break;
								        }
								        ArchiveEntry dEntry = FindFileEntry(filename);
								        if(dEntry == null)
								        {
									        FileInfo fi = new FileInfo(filename);
									        dEntry = new ArchiveEntry(fi.Name, fi.DirectoryName);
									        dEntry.numVersions = 1;
									        DocumentList.Add(dEntry);
									        Archive.AddSnapshot(dEntry.sPath, ref lUncompressedOldFileLength, dEntry);
									        dEntry.DE_ArchiveFileSize = lUncompressedOldFileLength;
									        AddFileToList(dEntry);
								        }
								        else
								        {
									        UpdateFileListItem(dEntry);
								        }
							        }
							        stampLog("User added file group to archive", true);
							        progressForm.OperationLabel.Text = "Done";
							        progressForm.DetailTextBox.Text = "";
							        ActivityBox.Text = "Idle";
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_DEL_SNAPSHOT:
					        // Payload layout: [0] the ArchiveEntry, [1] the RecoverSnapshotForm
					        // that asked for the deletion, [2] an ArrayList of the snapshot
					        // DateTimes to delete.
					        Object[] OO = (Object[]) jobTicket.Payload;
					        ArchiveEntry dEntryA = (ArchiveEntry)OO[0];
					        RecoverSnapshotForm snapshotForm = (RecoverSnapshotForm)OO[1];
					        ArrayList dateLIst = (ArrayList)OO[2];
					        WriteDebugLog("OPER_REMOVE_SNAPSHOT - before deleting");
					        foreach(DateTime delDate in dateLIst)
					        {
						        WriteDebugLog("OPER_REMOVE_SNAPSHOT - deleting file " + dEntryA.sPath);
						        this.Archive.DeleteFile(dEntryA.sPath, delDate, false);
					        }
					        // If snapshots remain, the entry's size is recomputed from the archive
					        // and the form's list is rebuilt. If the last one went, the document
					        // leaves the list and the form is closed.
					        if(snapshotForm.lastSnapshotRemoved == false)
					        {
						        WriteDebugLog("OPER_REMOVE_SNAPSHOT - didn't remove last snapshot");
						        dEntryA.DE_ArchiveFileSize = Archive.GetTotalSizeFor(dEntryA.sPath);
						        WriteDebugLog("OPER_REMOVE_SNAPSHOT - notlast - calling updateShieldedListEntry()");
						        UpdateFileListItem(dEntryA);
						        WriteDebugLog("OPER_REMOVE_SNAPSHOT - notlast - calling updateArchivePercentages()");
						        RefreshFileSizes();
						        WriteDebugLog("OPER_REMOVE_SNAPSHOT - notlast - calling buildTimeList()");
						        snapshotForm.BuildTimeList();
					        }
					        else
					        {
						        FileListView.Items.Remove(dEntryA.matchingListViewItem);
						        DocumentList.Remove(dEntryA);
						        RefreshFileSizes();
						        snapshotForm.Close();
					        }
					        stampLog("User removed snapshot(s) of file " + dEntryA.sPath, true);
					        // Maintenance is queued directly here, so any pending request raised
					        // by a shield action is cleared to avoid compacting twice.
					        maintenancePending = false;
					        WriteDebugLog("OPER_REMOVE_SNAPSHOT - issuing OPER_MAINT");
					        ActionQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
					        break;
				        case JobOperations.OPER_DROP:
					        if(AutoAddCheckBox.Checked)
					        {
						        if(HasArchiveLoaded())
						        {
							        stampLog("User dragged and dropped files to archive", true);
							        try
							        {
								        // DS_sSingleDocMax holds a size in megabytes. For example,
								        // "5" becomes 5 * 1048576 = 5242880 bytes. Text that does
								        // not parse gives 0.
								        maxDocumentBytes = Int32.Parse(AppSettings.DS_sSingleDocMax);
								        maxDocumentBytes *= 1048576; // convert M -> bytes
							        }
							        catch
							        {
								        maxDocumentBytes = 0;
							        }
							        // AddFilesRecursively sets this flag when a dropped folder
							        // cannot be read. It is reset before and after so that each
							        // drop reports its own failure only.
							        dragDropFailed = false;
							        AddFilesRecursively(this.DroppedFiles);
							        if(dragDropFailed)
							        {
								        dragDropFailed = false;
								        String sPathInfo = "At least one dragged folder is not accessible by ZalveNor";
								        ShowNotification("ZalveNor Drag/Drop Error", sPathInfo);
							        }
							        if(abortRequested)
							        {
								        stampLog("User stopped drag drop action");
								        ActivityBox.Text = "";
								        abortRequested = false;
							        }
							        if(StopRequested)
							        {
								        // This break leaves only the switch. The loop itself ends
								        // on its next check of StopRequested.
								        break;      // stop any further events that we may have started
							        }
							        DocumentPanel.Invalidate();
					                RefreshFileSizes();
							        ActivityBox.Text = "Idle";
						        }
						        else
						        {
							        WriteDebugLog("archive not ready on DROP");
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_EXTRACT:
					        if(HasArchiveLoaded())
					        {
						        // The payload's fields are reused as extract options. Name is the
						        // target folder, Modified the snapshot time, IsArchived chooses
						        // last vs closest snapshot, IsReadOnly keeps each document's
						        // folder path under the target, and IsFolder allows overwriting
						        // existing files.
						        FtpFileEntry mep = (FtpFileEntry) jobTicket.Payload;
						        stampLog("User extracted files to " + mep.Name, true);
						        StatusMessage = "ZalveNor extracting files...";
						        // updateDS is started on its own thread with StatusMessage as the
						        // text to show. StatusMessage must therefore be set before each
						        // start.
						        ExtractThread = new Thread(new ThreadStart(updateDS));
						        ExtractThread.Start();
						        foreach(Object o in FileListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(abortRequested)
							        {
								        stampLog("User stopped extract action");
								        ActivityBox.Text = "";
								        abortRequested = false;
								        break;
							        }
							        if(StopRequested)
							        {
								        break;      // stop any further events that we may have started
							        }
							        ArchiveEntry dEntry = (ArchiveEntry)lvItem.Tag;
							        int iMode;
							        if(mep.IsArchived == true)
							        {
								        iMode = ArchiveFile.ExtractLast;
							        }
							        else
							        {
								        iMode = ArchiveFile.ExtractClosest;
							        }
							        if(mep.IsReadOnly == true)
							        {
								        String final_dir = Path.Combine(mep.Name, dEntry.sFolder); 
								        if(!Directory.Exists(final_dir))
								        {
									        Directory.CreateDirectory(final_dir);
								        }
								        // Unless overwriting is allowed, a file already at the
								        // target keeps its contents and this document is skipped.
								        if(File.Exists(Path.Combine(final_dir, dEntry.sName)) && mep.IsFolder == false)
								        {
									        // don't extract, since something like this already exists
									        continue;
								        }
								        WriteDebugLog("Extracting " + dEntry.sPath + " to subfolder");
								        Archive.ExtractFile(dEntry.sPath,
									        mep.Modified,
									        Path.Combine(final_dir, dEntry.sName),
									        iMode);
							        }
							        else
							        {
								        if(File.Exists(Path.Combine(mep.Name, dEntry.sName)) && mep.IsFolder == false)
								        {
									        // don't extract, since something like this already exists
									        continue;
								        }
								        // extract to target supplied
								        WriteDebugLog("Extracting " + dEntry.sPath + " to folder");
								        Archive.ExtractFile(dEntry.sPath,
									        mep.Modified,
									        Path.Combine(mep.Name, dEntry.sName),
									        iMode);
							        }
						        }
						        StatusMessage = "ZalveNor extraction complete";
						        ExtractThread = new Thread(new ThreadStart(updateDS));
						        ExtractThread.Start();
					        }
					        break;
				        case JobOperations.OPER_COLOR_SELECTED_EXTENSION:
					        if(HasArchiveLoaded())
					        {
						        WriteDebugLog("Set extension color thread begin");
						        stampLog("User color-marked files with extension " + extensionFilter, true);
						        foreach(Object o in FileListView.Items)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(StopRequested)
							        {
								        break;      // stop any further events that we may have started
							        }
							        if(abortRequested)
							        {
								        ActivityBox.Text = "";
								        abortRequested = false;
								        stampLog("User aborted document color marking");
								        break;
							        }
							        ArchiveEntry dEntry = (ArchiveEntry)lvItem.Tag;
							        // Only the file name is lowercased. extensionFilter must
							        // therefore be lowercase and without the dot; for example,
							        // "docx" matches "Report.DOCX".
							        if(dEntry.sName.ToLower().EndsWith("." + extensionFilter))
							        {
								        dEntry.color = markColor;
								        Archive.SetColor(dEntry.sPath, dEntry.color);
								        UpdateFileListItem(dEntry);
							        }
							        // The update request is set for every listed entry, not just
							        // those whose colour changed.
							        dEntry.DE_colorUpdateRequest = true;
						        }
						        WriteDebugLog("Set extension color thread end");
					        }
					        break;
				        case JobOperations.OPER_AUTO_ADD:
					        // Both guards drop the job rather than wait, so a skipped auto-add is
					        // not retried by this code.
					        if(!AutoAddCheckBox.Checked)
					        {
						        continue;
					        }
					        if(Archive == null)
					        {
						        continue;
					        }
					        // autoAddDisabled stays true for the whole batch and is reset only
					        // after the loop, including after a stop or abort.
					        autoAddDisabled = true;
					        long lAutoAddLength = 0;
					        stampLog("Beginning document auto-add");
					        // Every path is added as a new entry without a lookup, so the paths in
					        // autoAddPaths are expected not to be in DocumentList already.
					        foreach(Object o in autoAddPaths)
					        {
						        String autoPath = (String) o;
						        if(StopRequested)
						        {
							        break;
						        }
						        if(abortRequested)
						        {
							        ActivityBox.Text = "";
							        abortRequested = false;
							        break;
						        }
						        FileInfo autoInfo = new FileInfo(autoPath);
						        ArchiveEntry autoEntry = new ArchiveEntry(autoInfo.Name, autoInfo.DirectoryName);
						        ActivityBox.Text = "Auto-adding " + autoEntry.sPath;
						        autoEntry.numVersions = 1;
						        DocumentList.Add(autoEntry);
						        autoEntry.DE_LastModTime = Archive.AddSnapshot(autoPath, ref lAutoAddLength, autoEntry);
						        autoEntry.DE_ArchiveFileSize = lAutoAddLength;
						        DocumentPanel.Invalidate();
						        AddFileToList(autoEntry);
					        }
					        RefreshFileSizes();
					        ActivityBox.Text = "";
					        autoAddDisabled = false;
					        stampLog("Finished document auto-add");
					        break;
				        case JobOperations.OPER_REMOVE_DOCS:
					        if(HasArchiveLoaded())
					        {
						        foreach(Object o in FileListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(StopRequested)
							        {
								        break;
							        }
							        if(abortRequested)
							        {
								        ActivityBox.Text = "";
								        abortRequested = false;
								        stampLog("User aborted document removal");
								        break;
							        }
							        ArchiveEntry dEntry = (ArchiveEntry)lvItem.Tag;
							        // The list item is removed before the archive call. Removing
							        // from SelectedItems while iterating it is what the loop
							        // relies on, so the order of these two steps matters.
							        FileListView.Items.Remove(lvItem);
							        // The final true removes all snapshots of the document, not
							        // only the one at DateTime.Now.
							        Archive.DeleteFile(dEntry.sPath, DateTime.Now, true);
							        ActivityBox.Text = "Removing all snapshots of " + dEntry.sPath;
							        stampLog("Removing all snapshots of " + dEntry.sPath, true);
							        DocumentList.Remove(dEntry);
						        }
						        RefreshFileSizes();
						        ActivityBox.Text = "Idle";
						        // Removing documents leaves unused space, so compaction is queued
						        // to run after this job.
						        ActionQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
					        }
					        break;
				        case JobOperations.OPER_TOGGLE_ACTIVE:
					        if(HasArchiveLoaded())
					        {
						        WriteDebugLog("Set active thread begin");
						        foreach(Object o in FileListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(StopRequested)
							        {
								        break;
							        }
							        if(abortRequested)
							        {
								        abortRequested = false;
								        ActivityBox.Text = "";
								        stampLog("User aborted document activate/inactivate");
								        break;
							        }
							        ArchiveEntry dEntry = (ArchiveEntry)lvItem.Tag;
							        if(dEntry.activeEntry)
							        {
								        dEntry.activeEntry = false;
								        Archive.SetActive(dEntry.sPath, false);
							        }
							        else
							        {
								        dEntry.activeEntry = true;
								        Archive.SetActive(dEntry.sPath, true);
							        }
							        stampLog("Changed document status to " + (dEntry.activeEntry ? "ACTIVE - " : "INACTIVE - ") + dEntry.sPath, true);
							        if(dEntry.activeEntry)
							        {
								        // Image 0 marks an active document. -1 shows no image.
								        lvItem.ImageIndex = 0;
							        }
							        else
							        {
								        lvItem.ImageIndex = -1;
							        }
							        FileListView.Invalidate();
						        }
						        WriteDebugLog("Set active thread end");
					        }
					        break;
				        case JobOperations.OPER_COLOR_SELECTED:
					        if(HasArchiveLoaded())
					        {
						        WriteDebugLog("Set color thread begin");
						        foreach(Object o in FileListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(StopRequested)
							        {
								        break;
							        }
							        if(abortRequested)
							        {
								        abortRequested = false;
								        ActivityBox.Text = "";
								        stampLog("User aborted color marking operation");
								        break;
							        }
							        ArchiveEntry dEntry = (ArchiveEntry)lvItem.Tag;
							        dEntry.color = markColor;
							        Archive.SetColor(dEntry.sPath, dEntry.color);
							        UpdateFileListItem(dEntry);
							        dEntry.DE_colorUpdateRequest = true;
						        }
						        stampLog("User color-marked selected files", true);
						        WriteDebugLog("Set color thread end");
					        }
					        break;
				        case JobOperations.OPER_SHIELD_ACTION:
					        if(AutoAddCheckBox.Checked)
					        {
						        ArchiveEntry dEntry;
						        // shieldingInProgress is true for the duration of this pass. It is
						        // cleared at the end even when the pass is aborted.
						        shieldingInProgress = true;
						        long lUncompressedOldFileLength = 0;
						        Boolean updateViewFlag = false;
						        if(Archive != null)
						        {
							        foreach(Object docObj in DocumentList)
							        {
								        dEntry = (ArchiveEntry) docObj;
								        if(abortRequested)
								        {
									        ActivityBox.Text = "";
									        abortRequested = false;
									        stampLog("User aborted shielding action");
									        break;
								        }
								        if(StopRequested)
								        {
									        break;
								        }
								        if(dEntry.activeEntry)
								        {
									        // A snapshot is added only when AddIfChanged reports
									        // the document changed. The returned length is added
									        // to the entry's running total, which is why it is
									        // "+=" here.
									        if(Archive.AddIfChanged(dEntry.sPath, ref lUncompressedOldFileLength))
									        {
										        ActivityBox.Text = "Adding new snapshot of " + dEntry.sPath;
										        updateViewFlag = true;
										        dEntry.numVersions++;
										        dEntry.DE_ArchiveFileSize += lUncompressedOldFileLength;
										        // The snapshot time recorded is the time of this
										        // pass, not the file's own modification time.
										        dEntry.DE_LastModTime = DateTime.Now;
										        UpdateFileListItem(dEntry);
									        }
								        }
							        }
							        if(updateViewFlag)
							        {
								        DocumentPanel.Invalidate();
								        ActivityBox.Text = "Idle";
							        }
						        }
						        if(updateViewFlag)
						        {
					                RefreshFileSizes();
						        }
						        // Maintenance requested while shielding ran is deferred to this
						        // point and queued once.
						        if(maintenancePending)
						        {
							        maintenancePending = false;
							        ActionQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
						        }
						        shieldingInProgress = false;
						        WriteDebugLog("Shield action end");
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_DROP_DATA_DIR:
					        if(HasArchiveLoaded())
					        {
						        WriteDebugLog("Remove dest thread begin");
						        // removedDestination and removedDestinationIndex are set by the
						        // caller before this job is queued. The index must still match the
						        // position in DS_destinationList.
						        if(removedDestination != null)
						        {
							        stampLog("Removing destination folder " + removedDestination);
							        DestinationListBox.Items.Remove(removedDestination);
							        AppSettings.DS_destinationList.RemoveAt(removedDestinationIndex);
							        // With no destination left there is nowhere to keep an
							        // archive. The list is emptied, auto-add is disabled, and
							        // Archive is dropped.
							        if(AppSettings.DS_destinationList.Count == 0)
							        {
								        FileListView.Items.Clear();
								        DocumentList.Clear();
								        StatusLabel.ForeColor = Color.OrangeRed;
								        StatusLabel.Text = "DISABLED - NO DESTINATIONS";
								        AutoAddCheckBox.Enabled = false;
								        Archive = null;
							        }
							        else if(removedDestinationIndex == AppSettings.DS_iPrimaryDestIndex)
							        {
								        // When the primary goes, the first remaining folder
								        // becomes primary and receives a copy of the removed
								        // folder's archive. This copy must happen before the
								        // optional delete below, which removes that source file.
								        stampLog("Primary destination folder removed, assigning new primary, " + AppSettings.DS_destinationList[0]);
								        AppSettings.DS_iPrimaryDestIndex = 0;
								        String s5 = Path.Combine((String)AppSettings.DS_destinationList[0], "docshld2.dsv");
								        if(File.Exists(s5))
								        {
									        // make sure it's not read only
									        File.SetAttributes(s5, FileAttributes.Normal);
								        }
								        File.Copy(Path.Combine(removedDestination, "docshld2.dsv"), s5, true);
								        File.SetAttributes(s5, FileAttributes.ReadOnly);
								        Archive.ArchivePath = s5;
							        }
							        if(deleteArchiveFile == true)
							        {
								        if(File.Exists(Path.Combine(removedDestination, "docshld2.dsv")))
								        {
									        // The delete request is consumed only when a file was
									        // actually there to delete.
									        deleteArchiveFile = false;
									        File.SetAttributes(Path.Combine(removedDestination, "docshld2.dsv"), FileAttributes.Normal);
									        File.Delete(Path.Combine(removedDestination, "docshld2.dsv"));
								        }
							        }
						        }
						        WriteDebugLog("Remove dest thread end");
					        }
					        break;
				        case JobOperations.OPER_FTP_CLEAN_TEMP:
					        try
					        {
						        foreach(object tempFile in AppSettings.DS_filesToDeleteList)
						        {
							        String sPath = (String)tempFile;
							        if(File.Exists(sPath))
							        {
								        File.SetAttributes(sPath, FileAttributes.Normal);
								        // Each temporary file is overwritten with wipeBuffer
								        // before deletion. The list is cleared only if every file
								        // succeeded; any exception leaves the whole list for a
								        // later run.
								        FileStream sw4 = File.OpenWrite(sPath);
								        sw4.Write(wipeBuffer, 0, wipeBuffer.Length);
								        sw4.Close();
								        File.Delete(sPath);
							        }
						        }
						        AppSettings.DS_filesToDeleteList.Clear();
					        }
					        catch(Exception)
					        {
					        }
					        break;
				        case JobOperations.OPER_FTP_WIPE_DSV:
					        try
					        {
						        FtpBusy = true;
						        stampLog("Starting FTP delete");
						        DownloadThread = new Thread(new ThreadStart(DeleteArchiveFromFtp));
						        DownloadThread.Start();
					        }
					        catch(Exception)
					        {
						        stampLog("FTP delete error");
						        FtpBusy = false;
					        }
					        break;
				        case JobOperations.OPER_FTP_PUSH:
					        // The archive is checked before upload so that a damaged local archive
					        // does not replace the remote one.
					        if(Archive.VerifyIntegrity() == false)
					        {
						        ShowNotification("ZalveNor FTP Upload aborted",
							        "Your main archive data may be corrupt.  FTP upload aborted to protect remote archive");
						        break;
					        }

					        try
					        {
						        FtpBusy = true;
						        Random random = new Random();
						        // The upload reads a temporary copy named ftp1000.dsv to
						        // ftp9999.dsv. The primary archive can keep changing while the
						        // upload thread runs.
						        ftpTempPath = Path.Combine(Path.GetTempPath(), "ftp" + random.Next(1000, 10000) + ".dsv");
						        String s5a = Path.Combine((String)AppSettings.DS_destinationList[AppSettings.DS_iPrimaryDestIndex], "docshld2.dsv");
						        File.Copy(s5a, ftpTempPath, true);
						        File.SetAttributes(ftpTempPath, FileAttributes.ReadOnly);
						        DownloadThread = new Thread(new ThreadStart(UploadArchiveToFtp));
						        DownloadThread.Start();
					        }
					        catch(Exception)
					        {
						        stampLog("FTP upload error");
						        FtpBusy = false;
					        }
					        break;
				        case JobOperations.OPER_UPD_LOG_DIR:
					        // The payload is the int age limit passed to PruneEntriesOlderThan.
					        Archive.PruneEntriesOlderThan((int)jobTicket.Payload);
					        break;
			        }
			        // The size limit is checked after every job that ends with break. IsProcessing
			        // is cleared only when no overflow handling is needed.
			        if(IsArchiveOverLimit())
			        {
				        HandleOverflowAction();
			        }
			        else
			        {
				        IsProcessing = false;
			        }
		        }
	        }
        }
        /// <summary>
        /// The notice is sent from and to the same address. When no SMTP server is set, SmtpClient
        /// uses the host and port from the application's mailSettings configuration. All send
        /// errors are swallowed.
        /// </summary>
        public void SendEmail(String source, String subject, String body)
        {
            try
            {
                // MailMessage throws for an empty or malformed address. The catch below turns that
                // into a silent no-op.
                MailMessage oMail = new MailMessage(source, source);
                oMail.Subject = subject;
                oMail.Body = body;
                oMail.IsBodyHtml = true;

                SmtpClient oClient = new SmtpClient();
                if (AppSettings.DS_sSMTPServer.Length > 0)
                {
                    oClient = new SmtpClient(AppSettings.DS_sSMTPServer);
                }

                oClient.Send(oMail);
            }
            catch (System.Exception)
            {
                // drop exception
            }
        }
        /// <summary>
        /// Sets the window title from three parts: the running version, the result of the online
        /// version check, and the licence text from the registry.
        /// </summary>
        private void CheckLatestVersion()
        {
	        String mainTitle = "ZalveNor " + CurrentVersion;

	        // When this key is absent, the title shows the evaluation wording instead of a
	        // licensee.
	        RegistryKey newReg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\WinZF\\oemg", true);
	        try
	        {
		        WriteDebugLog("Calling web service to get latest version");
		        com.zalvenor.www.Service cWebService = new com.zalvenor.www.Service();
		        cWebService.Proxy = WebRequest.DefaultWebProxy;
		        if(cWebService.Proxy != null)
		        {
			        cWebService.Proxy.Credentials = CredentialCache.DefaultCredentials;
		        }
		        String sLatestVersion = cWebService.GetCurrentVersion();
		        WriteDebugLog("latest version is " + sLatestVersion);
		        // The versions must match as exact strings. Any difference, including formatting,
		        // is reported as a newer version.
		        if(sLatestVersion.Equals(CurrentVersion))
		        {
			        mainTitle = mainTitle + "  [ this is the latest version ]";
		        }
		        else
		        {
			        mainTitle = mainTitle + "  [ newer version available ]";
		        }
		        cWebService.DS3HBeat();
	        }
	        catch(Exception e5)
	        {
		        WriteDebugLog("getLatestVersion() Exception - " + e5.Message);
	        }
	        finally
	        {
		        if(newReg != null)
		        {
			        byte[] b1 = (byte[]) newReg.GetValue("licstr");
			        String licString = DecryptToString(b1);
			        // The decrypted licence text holds fields separated by '?'. Only the first
			        // field is shown as the licensee.
			        String[] ss = licString.Split('?');
			        mainTitle = mainTitle + " Licensed to: " + ss[0];
			        newReg.Close();
		        }
		        else
		        {
			        mainTitle = mainTitle + " Free for personal use or 30 day evaluation - THIS SYSTEM NOT LICENSED FOR COMMERCIAL USE";
		        }
		        this.Text = mainTitle;
	        }
        }
	}
}
