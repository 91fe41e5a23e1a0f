using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZalveNor
{
	/// <summary>
	/// MainForm's fields, its job queue consumer and its message and status threads.
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
		public DS_DSSettings20 Settings;
		public ArchiveStore.SnapshotArchive Archive;
		public ArrayList fileEntries;
		public WorkQueue JobQueue;
		public WorkQueue MessageQueue;
		public string ProgramFolder;
		public volatile bool stopRequested;
		public bool CancelAdding;
		public bool OverflowActionPending;
		public bool FtpUploadPending;
		public bool SnapshotLimitExceeded;
		public bool NeedPassword;
		public byte[] OldPasswordHash = new byte[0];
		public byte[] NewPasswordHash = new byte[0];
		public uint markColor;
		public string extensionFilter;
		public ArchiveOptionsForm AddGroupDialog;
		public string StatusMessage;

		private Thread queueThread;
		private Thread MessageThread;
		private Thread ExpiryCheckThread;
		private Thread searchThread;
		private Thread backupThread;
		private Thread StatusThread;
		private Thread FtpUpdateThread;
		private Thread FtpTransferThread;
		private ArrayList filesToAutoAdd;
		private ArrayList foundFiles;
		private ArrayList queuedFiles;
		private Hashtable ReportedErrors = new Hashtable();
		private bool archiveOverLimit;
		private bool noDestinations;
		private bool Initialized;
		private bool debugMode;
		private int expiryCheckInterval;
		private int ExpiryCheckCountdown;
		private int dailyCheckInterval;
		private int FtpUpdateCountdown;
		private int overflowRecheckInterval;
		private int OverflowRecheckCountdown;
		private int searchSleepSeconds;
		private int SecondsUntilCheck;
		private DateTime ScheduledTime;
		private bool SubscriptionActive;
		private DateTime SubscriptionExpiry;
		private string SubscriptionId;
		private bool IsPremium;
		private int ShutdownMessageId;
		private bool SystemShuttingDown;
		private string RemovedDestination;
		private int RemovedDestinationIndex;
		private bool DeleteRemovedArchive;
		private OverflowWarningForm OverflowWarningPanel;
		private AddDocumentDialog ArchiveDialog;
		private OptionsForm AboutDialog;
		private ColorForm colorsDialog;
		private SplashForm splash;
		private ListViewColumnSorter ListSorter;
		private Bitmap CheckImage;
		private FolderBrowserDialog folderBrowser;
		private byte[] readBuffer;
		private byte[] writeBuffer;
		private string versionString;
		private volatile bool FtpBusy;
		private volatile bool FtpAbortRequested;
		private bool OverviewLoaded;
		private string[] DroppedFiles;
		private string FtpHost = "";
		private string FtpUser = "";
		private string FtpPassword = "";
		private string FtpTempFile;
		private string FtpDownloadPath;
		private bool dragDropFailed;
		private bool autoAddRunning;
		private bool shieldingInProgress;
		private MenuItem viewMenuItem;
		private MenuItem removeMenuItem;
		private MenuItem extractMenuItem;
		private MenuItem toggleActiveMenuItem;
		private MenuItem markColorMenuItem;
		private MenuItem selectAllMenuItem;
		private MenuItem addSingleMenuItem;
		private MenuItem addGroupMenuItem;
		private int intervalValue;
		private int intervalSeconds;
		private bool trayNotified;
		private bool closing;
		private object selectedEntry;
		private bool suspendUpdates;
		private int tickCount;
		private bool settingsDirty;
		private bool firstRun;
		private bool exiting;

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Operation codes carried by each FtpOperation on JobQueue and switched on in
        /// ProcessQueue. Each value must stay unique, because the switch matches on the number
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
            public const int OPER_REMOVE_DEST = 11;
            public const int OPER_FTP_PUSH = 12;
            public const int OPER_REMOVE_OLD_SNAPSHOTS = 13;
            public const int OPER_COLOR_SELECTED_EXTENSION = 14;
            public const int OPER_ADDDOCS = 15;
            public const int OPER_DEL_SNAPSHOT = 16;
            public const int OPER_EXTRACT = 17;
            public const int OPER_FTP_PULL = 18;
            public const int OPER_FTP_WIPE_DSV = 20;
            public const int OPER_ADD_DEST = 21;
            public const int OPER_WIPE_TEMP_FILES = 22;
            public const int OPER_DISABLE_SHIELD = 23;
            public const int OPER_ENABLE_SHIELD = 24;
            public const int OPER_START_MONITOR = 25;
        }
        /// <summary>
        /// Runs the queued jobs one at a time, in the order they were enqueued. A job that enqueues
        /// further work (OPER_COPY, OPER_MAINT) therefore sees that work run only after the current
        /// job has finished. The loop ends only when stopRequested is seen at the top of an
        /// iteration.
        /// </summary>
        private void ProcessQueue()
        {
	        while (true)
	        {
		        {
					if(stopRequested)
						break;
			        FtpOperation jobTicket = (FtpOperation)JobQueue.Dequeue();

                    // allow the event handlers and the user to trigger actions during long running events
                    // by resetting this flag, a long running event, which checks it periodically can stop itself
			        CancelAdding = false;

			        // A case that ends with "continue" skips the overflow check and the
			        // OverflowActionPending reset at the bottom of the loop. Only cases that end with
			        // "break" reach them.
			        switch (jobTicket.OperationCode)
			        {
				        case JobOperations.OPER_START_MONITOR:
					        ExpiryCheckThread = new Thread(new ThreadStart(CheckSubscriptionExpiry));
					        ExpiryCheckThread.Start();
					        break;
				        case JobOperations.OPER_DISABLE_SHIELD:
					        // The handler is detached first so that clearing Checked does not
					        // raise OnShieldToggled. It is reattached so that later user clicks
					        // still reach it.
					        ShieldCheckBox.CheckedChanged -= new EventHandler(OnShieldToggled);
					        ShieldCheckBox.Enabled = false;
					        ShieldCheckBox.Checked = false;
					        ShieldCheckBox.CheckedChanged += new EventHandler(OnShieldToggled);
					        break;
				        case JobOperations.OPER_ENABLE_SHIELD:
					        // Here the handler stays attached, so setting Checked to true does
					        // raise OnShieldToggled.
					        ShieldCheckBox.Enabled = true;
					        ShieldCheckBox.Checked = true;
					        break;
				        case JobOperations.OPER_OVERFLOW:
					        // Overflow handling renames the current archive in every destination
					        // to the same free name. It then rebuilds a fresh archive in the
					        // primary destination only and queues copies of that archive to the
					        // other destinations.
					        String primaryPath = (String)DestinationListBox.Items[Settings.DS_iPrimaryDestIndex];
					        String newPath = GetNextArchiveFileName(primaryPath);
					        // A null name means no free archive name was found, so no archive is
					        // renamed or rebuilt.
					        if(newPath == null)
					        {
						        NotifyEvent("ZalveNor Archive Event Notification",
							        "ZalveNor attempted to create a new archive to deal with an overflow situation, but did not succeed because too many old archives already exist.\nPlease move or delete old archives (named dsa001.dsv to dsa999.dsv) from\nyour destination folders");
					        }
					        else
					        {
						        for(int i = 0 ; i < DestinationListBox.Items.Count ; i++)
						        {
							        String sDestination = (String)DestinationListBox.Items[i];
							        // Every move must come before the new archive is created under
							        // the old name, or the creation would target the file still in
							        // place. AddSnapshot writes to every destination, so each other
							        // one starts the same empty archive as the primary.
							        File.Move(Path.Combine(sDestination, "docshld2.dsv"),
								        Path.Combine(sDestination, newPath));
							        if(i != Settings.DS_iPrimaryDestIndex)
								        new ArchiveStore.SnapshotArchive(Path.Combine(sDestination, "docshld2.dsv"), this);
						        }
						        for(int i = 0 ; i < DestinationListBox.Items.Count ; i++)
						        {
							        String sDestination = (String)DestinationListBox.Items[i];
							        if(i == Settings.DS_iPrimaryDestIndex)
							        {
								        // The new primary archive is refilled with one current
								        // snapshot of every document still on disk. Version counts
								        // restart at 1 and sizes restart at the single snapshot's
								        // length.
								        Archive = new ArchiveStore.SnapshotArchive(Path.Combine(sDestination, "docshld2.dsv"), this);
								        if(Archive.isLoaded)
								        {
									        // With a password set the snapshots below are encrypted, and the
									        // header of the new archive says so.
									        if(Settings.DS_bArrPasswordHash.Length > 0)
										        Archive.WriteProtectionFlag(true);
									        ArrayList badFileList = new ArrayList();
									        foreach(Object docObj in fileEntries)
									        {
										        FileEntry dEntry = (FileEntry) docObj;
										        long lUncompressedOldFileLength = 0;
										        if(File.Exists(dEntry.FullPath))
										        {
											        dEntry.LastSnapshotTime = Archive.AddSnapshot(dEntry.FullPath, ref lUncompressedOldFileLength, dEntry);
											        dEntry.SnapshotCount = 1;
											        dEntry.SizeBytes = lUncompressedOldFileLength;
											        UpdateDocumentListItem(dEntry);
										        }
										        else
										        {
											        // read of old file from disk failed
											        DocumentListView.Items.Remove(dEntry.ListItem);
											        // Missing documents are collected here and removed
											        // after the loop. Removing them from fileEntries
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
									        NotifyEvent("ZalveNor Archive Event Notification", sOverflowMessage);

									        foreach(Object docObj in badFileList)
									        {
										        fileEntries.Remove(docObj);
									        }

							                RefreshArchiveSizes();
							                DiskUsagePanel.Invalidate();
									        AddLogEntry("Overflow action - Created new archive.  Old archive(s) renamed to " + newPath);
								        }
								        else
								        {
									        // With Archive null, later jobs guarded by
									        // IsArchiveAvailable or an Archive null check do no
									        // archive work.
									        Archive = null;
									        AddLogEntry("Overflow action - Error creating new primary archive");
									        NotifyEvent("ZalveNor Archive Event Notification",
										        "There was an error when attempting to create a new primary archive in response to an overflow condition");
								        }
							        }
							        else
							        {
								        // The secondary copies are queued rather than made now.
								        // They run after this job ends, so they copy the rebuilt
								        // primary archive, whatever the position of the primary in
								        // the list.
								        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, Path.Combine((String)DestinationListBox.Items[i], "docshld2.dsv")));
							        }
						        }
					        }
					        // notify but do not interrupt
					        if(Settings.DS_bNotifyOverflow)
					        {
						        Message message = new Message();
						        message.Text = "A new archive was automatically created";
                                message.Caption = "ZalveNor Overflow Action Notification";
						        message.Buttons = MessageBoxButtons.OK;
						        message.Icon = MessageBoxIcon.Information;
						        MessageQueue.Enqueue(message);
					        }
                            // send mail
                            if (Settings.DS_sEmail.Length > 0 && (Settings.DS_bNotifyEmail == true))
                            {
                                SendEmail(Settings.DS_sEmail,
                                    "ZalveNor Overflow Action Notification",
                                    "A new archive was automatically created");
                            }
                            break;
				        case JobOperations.OPER_ADD_DEST:
					        // The new folder is recorded in the settings list, and the current
					        // primary archive is then mirrored into it by a queued copy.
					        String sNewDestination = (String)jobTicket.Payload;
					        Settings.DS_destinationList.Add(sNewDestination);
					        AddLogEntry("Added new destination at '" + sNewDestination + "'");
					        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_COPY, Path.Combine(sNewDestination, "docshld2.dsv")));
					        break;
				        case JobOperations.OPER_COPY:
					        // The source is always the primary destination's archive. The payload
					        // gives only the target file.
					        String sSourceFile = Path.Combine((String)Settings.DS_destinationList[Settings.DS_iPrimaryDestIndex], "docshld2.dsv");
					        String sDestPath = (String)jobTicket.Payload;
					        StatusLabel.Text = "Copying archive to destination " + sDestPath;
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
						        AddLogEntry("Copied archive to destination " + sDestPath);
					        }
					        catch(Exception)
					        {
					        }
					        StatusLabel.Text = "Idle";
					        LogDebug("Copy end");
					        break;
				        case JobOperations.OPER_MAINT:
					        if(Archive != null)
					        {
						        AddLogEntry("Performing maintenance on archive... ");
						        Archive.CompactArchive();
					        }
					        LogDebug("Maintenance end");
					        break;
				        case JobOperations.OPER_ADDDOC:
					        // This job runs only while the auto-add box is checked. Otherwise it
					        // is dropped without reaching the overflow check.
					        if(ShieldCheckBox.Checked)
					        {
						        if(IsArchiveAvailable())
						        {
							        long lUncompressedOldFileLength = 0;
							        String filename = (String)jobTicket.Payload;
							        // A document already known is not snapshotted again. It is
							        // only marked active.
							        FileEntry dEntry = FindFileEntry(filename);
							        if(dEntry == null)
							        {
								        FileInfo fi = new FileInfo(filename);
								        dEntry = new FileEntry(fi.Name, fi.DirectoryName);
								        StatusLabel.Text = "Adding " + dEntry.FullPath;
								        dEntry.SnapshotCount = 1;
								        // The entry joins fileEntries once its row exists, as
								        // RefreshArchiveSizes reads the row of every entry.
								        dEntry.FirstSnapshotTime = dEntry.LastSnapshotTime = Archive.AddSnapshot(filename, ref lUncompressedOldFileLength, dEntry);
								        dEntry.SizeBytes = lUncompressedOldFileLength;
								        AddListEntry(dEntry);
								        fileEntries.Add(dEntry);
								        AddLogEntry("User added file " + dEntry.FullPath + " to archive", true);
								        StatusLabel.Text = "Idle";
							        }
							        else
							        {
								        AddLogEntry("User added file " + dEntry.FullPath + " to archive (already in archive, set to 'active'", true);
								        dEntry.IsActive = true;
								        UpdateDocumentListItem(dEntry);
							        }
					                DiskUsagePanel.Invalidate();
					                RefreshArchiveSizes();
							        LogDebug("Add doc thread end");
							        StatusLabel.Text = "Idle";
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_ADDDOCS:
					        if(ShieldCheckBox.Checked)
					        {
						        if(IsArchiveAvailable())
						        {
							        // This job reports progress through AddGroupDialog, so that form
							        // must already exist when the job is queued.
							        AddGroupDialog.OperationLabel.Text = "Adding document group...";
							        ArrayList groupFiles = (ArrayList)jobTicket.Payload;
							        long lUncompressedOldFileLength = 0;
							        foreach(Object o in groupFiles)
							        {
								        String filename = (String) o;
								        AddGroupDialog.DetailTextBox.Text = filename;
								        // Stop on the progress form is a one-shot request. It is
								        // cleared here and turned into CancelAdding for the rest
								        // of this job.
								        if(AddGroupDialog.StopPressed || stopRequested)
								        {
									        AddGroupDialog.StopPressed = false;
									        CancelAdding = true;
									        break;
								        }
								        FileEntry dEntry = FindFileEntry(filename);
								        if(dEntry == null)
								        {
									        FileInfo fi = new FileInfo(filename);
									        dEntry = new FileEntry(fi.Name, fi.DirectoryName);
									        dEntry.SnapshotCount = 1;
									        dEntry.FirstSnapshotTime = dEntry.LastSnapshotTime = Archive.AddSnapshot(dEntry.FullPath, ref lUncompressedOldFileLength, dEntry);
									        dEntry.SizeBytes = lUncompressedOldFileLength;
									        AddListEntry(dEntry);
									        fileEntries.Add(dEntry);
								        }
								        else
								        {
									        UpdateDocumentListItem(dEntry);
								        }
							        }
							        AddLogEntry("User added file group to archive", true);
							        AddGroupDialog.OperationLabel.Text = "Done";
							        AddGroupDialog.DetailTextBox.Text = "";
							        StatusLabel.Text = "Idle";
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_DEL_SNAPSHOT:
					        // Payload layout: [0] the FileEntry, [1] the SnapshotDetailForm
					        // that asked for the deletion, [2] an ArrayList of the snapshot
					        // DateTimes to delete.
					        Object[] deleteArgs = (Object[]) jobTicket.Payload;
					        FileEntry dEntryA = (FileEntry)deleteArgs[0];
					        SnapshotDetailForm snapshotForm = (SnapshotDetailForm)deleteArgs[1];
					        ArrayList snapshotDates = (ArrayList)deleteArgs[2];
					        LogDebug("OPER_REMOVE_SNAPSHOT - before deleting");
					        foreach(DateTime delDate in snapshotDates)
					        {
						        LogDebug("OPER_REMOVE_SNAPSHOT - deleting file " + dEntryA.FullPath);
						        this.Archive.RemoveSnapshots(dEntryA.FullPath, delDate, false);
					        }
					        // If snapshots remain, the entry's size is recomputed from the archive
					        // and the form's list is rebuilt. If the last one went, the document
					        // leaves the list and the form is closed.
					        if(snapshotForm.removeLastSnapshot == false)
					        {
						        LogDebug("OPER_REMOVE_SNAPSHOT - didn't remove last snapshot");
						        dEntryA.SizeBytes = Archive.GetActiveSize(dEntryA.FullPath);
						        LogDebug("OPER_REMOVE_SNAPSHOT - notlast - calling updateShieldedListEntry()");
						        UpdateDocumentListItem(dEntryA);
						        LogDebug("OPER_REMOVE_SNAPSHOT - notlast - calling updateArchivePercentages()");
						        RefreshArchiveSizes();
						        LogDebug("OPER_REMOVE_SNAPSHOT - notlast - calling buildTimeList()");
						        snapshotForm.LoadSnapshots();
					        }
					        else
					        {
						        Invoke((MethodInvoker)delegate { DocumentListView.Items.Remove(dEntryA.ListItem); });
						        fileEntries.Remove(dEntryA);
						        RefreshArchiveSizes();
						        snapshotForm.Close();
					        }
					        AddLogEntry("User removed snapshot(s) of file " + dEntryA.FullPath, true);
					        // Maintenance is queued directly here, so any pending request raised
					        // by a shield action is cleared to avoid compacting twice.
					        SnapshotLimitExceeded = false;
					        LogDebug("OPER_REMOVE_SNAPSHOT - issuing OPER_MAINT");
					        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
					        break;
				        case JobOperations.OPER_DROP:
					        if(ShieldCheckBox.Checked)
					        {
						        if(IsArchiveAvailable())
						        {
							        AddLogEntry("User dragged and dropped files to archive", true);
							        // AddPaths sets this flag when a dropped folder
							        // cannot be read. It is reset before and after so that each
							        // drop reports its own failure only.
							        dragDropFailed = false;
							        AddPaths(this.DroppedFiles);
							        if(dragDropFailed)
							        {
								        dragDropFailed = false;
								        String sPathInfo = "At least one dragged folder is not accessible by ZalveNor";
								        ShowNotification("ZalveNor Drag/Drop Error", sPathInfo);
							        }
							        if(CancelAdding)
							        {
								        AddLogEntry("User stopped drag drop action");
								        StatusLabel.Text = "";
								        CancelAdding = false;
							        }
							        if(stopRequested)
							        {
								        // This break leaves only the switch. The loop itself ends
								        // on its next check of stopRequested.
								        break;      // stop any further events that we may have started
							        }
							        DiskUsagePanel.Invalidate();
					                RefreshArchiveSizes();
							        StatusLabel.Text = "Idle";
						        }
						        else
						        {
							        LogDebug("archive not ready on DROP");
						        }
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_EXTRACT:
					        if(IsArchiveAvailable())
					        {
						        // The payload's fields are reused as extract options. Name is the
						        // target folder, Modified the snapshot time, IsArchived chooses
						        // last vs closest snapshot, IsReadOnly keeps each document's
						        // folder path under the target, and IsFolder allows overwriting
						        // existing files.
						        FtpFileEntry extractOptions = (FtpFileEntry) jobTicket.Payload;
						        AddLogEntry("User extracted files to " + extractOptions.Name, true);
						        StatusMessage = "ZalveNor extracting files...";
						        // ShowStatusMessage is started on its own thread with StatusMessage as the
						        // text to show. StatusMessage must therefore be set before each
						        // start.
						        StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
						        StatusThread.Start();
						        foreach(Object o in DocumentListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(CancelAdding)
							        {
								        AddLogEntry("User stopped extract action");
								        StatusLabel.Text = "";
								        CancelAdding = false;
								        break;
							        }
							        if(stopRequested)
							        {
								        break;      // stop any further events that we may have started
							        }
							        FileEntry dEntry = (FileEntry)lvItem.Tag;
							        int iMode;
							        if(extractOptions.IsArchived == true)
							        {
								        iMode = ArchiveStore.SnapshotArchive.MatchLast;
							        }
							        else
							        {
								        iMode = ArchiveStore.SnapshotArchive.MatchClosest;
							        }
							        if(extractOptions.IsReadOnly == true)
							        {
								        String final_dir = Path.Combine(extractOptions.Name, dEntry.LocalPath); 
								        if(!Directory.Exists(final_dir))
								        {
									        Directory.CreateDirectory(final_dir);
								        }
								        // Unless overwriting is allowed, a file already at the
								        // target keeps its contents and this document is skipped.
								        if(File.Exists(Path.Combine(final_dir, dEntry.sName)) && extractOptions.IsFolder == false)
								        {
									        // don't extract, since something like this already exists
									        continue;
								        }
								        LogDebug("Extracting " + dEntry.FullPath + " to subfolder");
								        Archive.ExtractSnapshot(dEntry.FullPath,
									        extractOptions.Modified,
									        Path.Combine(final_dir, dEntry.sName),
									        iMode);
							        }
							        else
							        {
								        if(File.Exists(Path.Combine(extractOptions.Name, dEntry.sName)) && extractOptions.IsFolder == false)
								        {
									        // don't extract, since something like this already exists
									        continue;
								        }
								        // extract to target supplied
								        LogDebug("Extracting " + dEntry.FullPath + " to folder");
								        Archive.ExtractSnapshot(dEntry.FullPath,
									        extractOptions.Modified,
									        Path.Combine(extractOptions.Name, dEntry.sName),
									        iMode);
							        }
						        }
						        StatusMessage = "ZalveNor extraction complete";
						        StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
						        StatusThread.Start();
					        }
					        break;
				        case JobOperations.OPER_COLOR_SELECTED_EXTENSION:
					        if(IsArchiveAvailable())
					        {
						        LogDebug("Set extension color thread begin");
						        AddLogEntry("User color-marked files with extension " + extensionFilter, true);
						        foreach(Object o in DocumentListView.Items)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(stopRequested)
							        {
								        break;      // stop any further events that we may have started
							        }
							        if(CancelAdding)
							        {
								        StatusLabel.Text = "";
								        CancelAdding = false;
								        AddLogEntry("User aborted document color marking");
								        break;
							        }
							        FileEntry dEntry = (FileEntry)lvItem.Tag;
							        // Only the file name is lowercased. extensionFilter must
							        // therefore be lowercase and without the dot; for example,
							        // "docx" matches "Report.DOCX".
							        if(dEntry.sName.ToLower().EndsWith("." + extensionFilter))
							        {
								        dEntry.Color = markColor;
								        Archive.SetSnapshotColor(dEntry.FullPath, dEntry.Color);
								        UpdateDocumentListItem(dEntry);
							        }
							        // The update request is set for every listed entry, not just
							        // those whose colour changed.
							        dEntry.NeedsRedraw = true;
						        }
						        LogDebug("Set extension color thread end");
					        }
					        break;
				        case JobOperations.OPER_AUTO_ADD:
					        // Both guards drop the job rather than wait, so a skipped auto-add is
					        // not retried by this code.
					        if(!ShieldCheckBox.Checked)
					        {
						        continue;
					        }
					        if(Archive == null)
					        {
						        continue;
					        }
					        // autoAddRunning stays true for the whole batch and is reset only
					        // after the loop, including after a stop or abort.
					        autoAddRunning = true;
					        long lAutoAddLength = 0;
					        AddLogEntry("Beginning document auto-add");
					        // Every path is added as a new entry without a lookup, so the paths in
					        // filesToAutoAdd are expected not to be in fileEntries already.
					        foreach(Object o in filesToAutoAdd)
					        {
						        String autoPath = (String) o;
						        if(stopRequested)
						        {
							        break;
						        }
						        if(CancelAdding)
						        {
							        StatusLabel.Text = "";
							        CancelAdding = false;
							        break;
						        }
						        FileInfo autoInfo = new FileInfo(autoPath);
						        FileEntry autoEntry = new FileEntry(autoInfo.Name, autoInfo.DirectoryName);
						        StatusLabel.Text = "Auto-adding " + autoEntry.FullPath;
						        autoEntry.SnapshotCount = 1;
						        autoEntry.FirstSnapshotTime = autoEntry.LastSnapshotTime = Archive.AddSnapshot(autoPath, ref lAutoAddLength, autoEntry);
						        autoEntry.SizeBytes = lAutoAddLength;
						        DiskUsagePanel.Invalidate();
						        AddListEntry(autoEntry);
						        fileEntries.Add(autoEntry);
					        }
					        RefreshArchiveSizes();
					        StatusLabel.Text = "";
					        autoAddRunning = false;
					        AddLogEntry("Finished document auto-add");
					        break;
				        case JobOperations.OPER_REMOVE_DOCS:
					        if(IsArchiveAvailable())
					        {
						        foreach(Object o in DocumentListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(stopRequested)
							        {
								        break;
							        }
							        if(CancelAdding)
							        {
								        StatusLabel.Text = "";
								        CancelAdding = false;
								        AddLogEntry("User aborted document removal");
								        break;
							        }
							        FileEntry dEntry = (FileEntry)lvItem.Tag;
							        // The list item is removed before the archive call. Removing
							        // from SelectedItems while iterating it is what the loop
							        // relies on, so the order of these two steps matters. The row
							        // goes on the window's thread, which paints the list.
							        Invoke((MethodInvoker)delegate { DocumentListView.Items.Remove(lvItem); });
							        // The final true removes all snapshots of the document, not
							        // only the one at DateTime.Now.
							        Archive.RemoveSnapshots(dEntry.FullPath, DateTime.Now, true);
							        StatusLabel.Text = "Removing all snapshots of " + dEntry.FullPath;
							        AddLogEntry("Removing all snapshots of " + dEntry.FullPath, true);
							        fileEntries.Remove(dEntry);
						        }
						        RefreshArchiveSizes();
						        StatusLabel.Text = "Idle";
						        // Removing documents leaves unused space, so compaction is queued
						        // to run after this job.
						        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
					        }
					        break;
				        case JobOperations.OPER_TOGGLE_ACTIVE:
					        if(IsArchiveAvailable())
					        {
						        LogDebug("Set active thread begin");
						        foreach(Object o in DocumentListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(stopRequested)
							        {
								        break;
							        }
							        if(CancelAdding)
							        {
								        CancelAdding = false;
								        StatusLabel.Text = "";
								        AddLogEntry("User aborted document activate/inactivate");
								        break;
							        }
							        FileEntry dEntry = (FileEntry)lvItem.Tag;
							        if(dEntry.IsActive)
							        {
								        dEntry.IsActive = false;
								        Archive.SetActiveFlag(dEntry.FullPath, false);
							        }
							        else
							        {
								        dEntry.IsActive = true;
								        Archive.SetActiveFlag(dEntry.FullPath, true);
							        }
							        AddLogEntry("Changed document status to " + (dEntry.IsActive ? "ACTIVE - " : "INACTIVE - ") + dEntry.FullPath, true);
							        if(dEntry.IsActive)
							        {
								        // Image 0 marks an active document. -1 shows no image.
								        lvItem.ImageIndex = 0;
							        }
							        else
							        {
								        lvItem.ImageIndex = -1;
							        }
							        DocumentListView.Invalidate();
						        }
						        LogDebug("Set active thread end");
					        }
					        break;
				        case JobOperations.OPER_COLOR_SELECTED:
					        if(IsArchiveAvailable())
					        {
						        LogDebug("Set color thread begin");
						        foreach(Object o in DocumentListView.SelectedItems)
						        {
							        ListViewItem lvItem = (ListViewItem)o;
							        if(stopRequested)
							        {
								        break;
							        }
							        if(CancelAdding)
							        {
								        CancelAdding = false;
								        StatusLabel.Text = "";
								        AddLogEntry("User aborted color marking operation");
								        break;
							        }
							        FileEntry dEntry = (FileEntry)lvItem.Tag;
							        dEntry.Color = markColor;
							        Archive.SetSnapshotColor(dEntry.FullPath, dEntry.Color);
							        UpdateDocumentListItem(dEntry);
							        dEntry.NeedsRedraw = true;
						        }
						        AddLogEntry("User color-marked selected files", true);
						        LogDebug("Set color thread end");
					        }
					        break;
				        case JobOperations.OPER_SHIELD_ACTION:
					        if(ShieldCheckBox.Checked)
					        {
						        FileEntry dEntry;
						        // shieldingInProgress is true for the duration of this pass. It is
						        // cleared at the end even when the pass is aborted.
						        shieldingInProgress = true;
						        long lUncompressedOldFileLength = 0;
						        Boolean updateViewFlag = false;
						        if(Archive != null)
						        {
							        foreach(Object docObj in fileEntries)
							        {
								        dEntry = (FileEntry) docObj;
								        if(CancelAdding)
								        {
									        StatusLabel.Text = "";
									        CancelAdding = false;
									        AddLogEntry("User aborted shielding action");
									        break;
								        }
								        if(stopRequested)
								        {
									        break;
								        }
								        if(dEntry.IsActive)
								        {
									        // A snapshot is added only when AddIfModified reports
									        // the document changed. The returned length is added
									        // to the entry's running total, which is why it is
									        // "+=" here.
									        if(Archive.AddIfModified(dEntry.FullPath, ref lUncompressedOldFileLength))
									        {
										        StatusLabel.Text = "Adding new snapshot of " + dEntry.FullPath;
										        updateViewFlag = true;
										        dEntry.SnapshotCount++;
										        dEntry.SizeBytes += lUncompressedOldFileLength;
										        // The snapshot time recorded is the time of this
										        // pass, not the file's own modification time.
										        dEntry.LastSnapshotTime = DateTime.Now;
										        UpdateDocumentListItem(dEntry);
									        }
								        }
							        }
							        if(updateViewFlag)
							        {
								        DiskUsagePanel.Invalidate();
								        StatusLabel.Text = "Idle";
							        }
						        }
						        if(updateViewFlag)
						        {
					                RefreshArchiveSizes();
						        }
						        // Maintenance requested while shielding ran is deferred to this
						        // point and queued once.
						        if(SnapshotLimitExceeded)
						        {
							        SnapshotLimitExceeded = false;
							        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
						        }
						        shieldingInProgress = false;
						        LogDebug("Shield action end");
					        }
					        else
					        {
						        continue;
					        }
					        break;
				        case JobOperations.OPER_REMOVE_DEST:
					        if(IsArchiveAvailable())
					        {
						        LogDebug("Remove dest thread begin");
						        // RemovedDestination and RemovedDestinationIndex are set by the
						        // caller before this job is queued. The index must still match the
						        // position in DS_destinationList.
						        if(RemovedDestination != null)
						        {
							        AddLogEntry("Removing destination folder " + RemovedDestination);
							        DestinationListBox.Items.Remove(RemovedDestination);
							        Settings.DS_destinationList.RemoveAt(RemovedDestinationIndex);
							        // With no destination left there is nowhere to keep an
							        // archive. The list is emptied, auto-add is disabled, and
							        // Archive is dropped.
							        if(Settings.DS_destinationList.Count == 0)
							        {
								        DocumentListView.Items.Clear();
								        fileEntries.Clear();
								        ShieldStatusLabel.ForeColor = Color.OrangeRed;
								        ShieldStatusLabel.Text = "DISABLED - NO DESTINATIONS";
								        ShieldCheckBox.Enabled = false;
								        Archive = null;
							        }
							        else if(RemovedDestinationIndex == Settings.DS_iPrimaryDestIndex)
							        {
								        // When the primary goes, the first remaining folder
								        // becomes primary and receives a copy of the removed
								        // folder's archive. This copy must happen before the
								        // optional delete below, which removes that source file.
								        AddLogEntry("Primary destination folder removed, assigning new primary, " + Settings.DS_destinationList[0]);
								        Settings.DS_iPrimaryDestIndex = 0;
								        String newPrimaryArchive = Path.Combine((String)Settings.DS_destinationList[0], "docshld2.dsv");
								        if(File.Exists(newPrimaryArchive))
								        {
									        // make sure it's not read only
									        File.SetAttributes(newPrimaryArchive, FileAttributes.Normal);
								        }
								        File.Copy(Path.Combine(RemovedDestination, "docshld2.dsv"), newPrimaryArchive, true);
								        File.SetAttributes(newPrimaryArchive, FileAttributes.ReadOnly);
								        Archive.archivePath = newPrimaryArchive;
							        }
							        else if(RemovedDestinationIndex < Settings.DS_iPrimaryDestIndex)
							        {
								        // A folder listed before the primary moves the primary up by one.
								        Settings.DS_iPrimaryDestIndex--;
							        }
							        if(DeleteRemovedArchive == true)
							        {
								        if(File.Exists(Path.Combine(RemovedDestination, "docshld2.dsv")))
								        {
									        // The delete request is consumed only when a file was
									        // actually there to delete.
									        DeleteRemovedArchive = false;
									        File.SetAttributes(Path.Combine(RemovedDestination, "docshld2.dsv"), FileAttributes.Normal);
									        File.Delete(Path.Combine(RemovedDestination, "docshld2.dsv"));
								        }
							        }
						        }
						        LogDebug("Remove dest thread end");
					        }
					        break;
				        case JobOperations.OPER_WIPE_TEMP_FILES:
					        try
					        {
						        foreach(object tempFile in Settings.DS_filesToDeleteList)
						        {
							        String sPath = (String)tempFile;
							        if(File.Exists(sPath))
							        {
								        File.SetAttributes(sPath, FileAttributes.Normal);
								        // Each temporary file is overwritten with writeBuffer
								        // before deletion. The list is cleared only if every file
								        // succeeded; any exception leaves the whole list for a
								        // later run.
								        FileStream wipeStream = File.OpenWrite(sPath);
								        wipeStream.Write(writeBuffer, 0, writeBuffer.Length);
								        wipeStream.Close();
								        File.Delete(sPath);
							        }
						        }
						        Settings.DS_filesToDeleteList.Clear();
					        }
					        catch(Exception)
					        {
					        }
					        break;
				        case JobOperations.OPER_FTP_WIPE_DSV:
					        try
					        {
						        FtpBusy = true;
						        AddLogEntry("Starting FTP delete");
						        FtpTransferThread = new Thread(new ThreadStart(DeleteFtpArchive));
						        FtpTransferThread.Start();
					        }
					        catch(Exception)
					        {
						        AddLogEntry("FTP delete error");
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
						        FtpTempFile = Path.Combine(Path.GetTempPath(), "ftp" + random.Next(1000, 10000) + ".dsv");
						        String primaryArchive = Path.Combine((String)Settings.DS_destinationList[Settings.DS_iPrimaryDestIndex], "docshld2.dsv");
						        File.Copy(primaryArchive, FtpTempFile, true);
						        File.SetAttributes(FtpTempFile, FileAttributes.ReadOnly);
						        FtpTransferThread = new Thread(new ThreadStart(UploadToFtp));
						        FtpTransferThread.Start();
					        }
					        catch(Exception)
					        {
						        AddLogEntry("FTP upload error");
						        FtpBusy = false;
					        }
					        break;
				        case JobOperations.OPER_FTP_PULL:
					        // The payload is the local file that receives the FTP archive.
					        FtpDownloadPath = (String)jobTicket.Payload;
					        AddLogEntry("Starting FTP download");
					        FtpTransferThread = new Thread(new ThreadStart(DownloadFromFtp));
					        FtpTransferThread.Start();
					        break;
				        case JobOperations.OPER_REMOVE_OLD_SNAPSHOTS:
					        // The payload is the int age limit passed to RemoveEntriesOlderThan.
					        Archive.RemoveEntriesOlderThan((int)jobTicket.Payload);
					        break;
			        }
			        // The size limit is checked after every job that ends with break. OverflowActionPending
			        // is cleared only when no overflow handling is needed.
			        if(IsArchiveOverLimit())
			        {
				        HandleOverflowAction();
			        }
			        else
			        {
				        OverflowActionPending = false;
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
                if (Settings.DS_sSMTPServer.Length > 0)
                {
                    oClient = new SmtpClient(Settings.DS_sSMTPServer);
                }

                oClient.Send(oMail);
            }
            catch (System.Exception)
            {
                // drop exception
            }
        }
		/// <summary>
		/// Shows each queued Message as a message box, one at a time.
		/// </summary>
		private void ProcessMessages()
		{
			while (!stopRequested)
			{
				Message message = (Message)MessageQueue.Dequeue();
				MessageBox.Show(message.Text, message.Caption, message.Buttons, message.Icon);
			}
		}

		/// <summary>
		/// Shows StatusMessage in the tray and the status text. It runs on a thread of its own,
		/// so the balloon is handed to the window's thread: shown from this thread it deadlocks
		/// Mono's window system.
		/// </summary>
		private void ShowStatusMessage()
		{
			string text = StatusMessage;
			StatusLabel.Text = text;
			BeginInvoke((MethodInvoker)delegate
			{
				if (TrayIcon.Visible)
				{
					TrayIcon.ShowBalloonTip(3000, "ZalveNor", text, ToolTipIcon.Info);
				}
			});
		}
	}
}
