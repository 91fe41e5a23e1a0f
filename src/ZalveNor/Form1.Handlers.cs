/*
 * Handles the main window's startup, its buttons and option fields, the activity log, saved
 * settings, a background monitor loop and shutdown. Most work is not done in the handlers: they
 * put FtpOperation requests, tagged with the action codes below, on ActionQueue, and they put user
 * messages on Notifier. MonitorLoop runs on its own thread and passes once a second. It shares
 * flags and countdown fields with the handlers, such as IsProcessing, StopRequested,
 * secondsToNextCheck and shieldingInProgress. On closing, HandleFormClosing cancels the close,
 * sets StopRequested, queues a stop request and starts ExitApplicationThread. That thread ends the
 * other threads and then calls Application.Exit on the window's thread.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.CodeDom;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using ZalveNor;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

using ZalveNor.Archive;

namespace ZalveNor {
    /// <summary>
    /// Main ZalveNor form
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form {

        /// <summary>
        /// Codes for the requests this file puts on ActionQueue as the first argument of an
        /// FtpOperation. Each code here is enqueued by at least one method in this file, so
        /// changing a value changes which request the queue's reader receives.
        /// </summary>
        private const int ActionAddFile = 1;
        private const int ActionOverflowTrim = 9;
        private const int ActionCheckNow = 10;
        private const int ActionRemoveDestination = 11;
        private const int ActionFtpUpload = 12;
        private const int ActionOverflowPurgeDays = 13;
        private const int ActionStopAll = 19;
        private const int ActionAddDestination = 21;
        private const int ActionDeletePending = 22;
        private const int ActionOverflowDialogOpened = 23;
        private const int ActionCheckVersion = 25;

        /// <summary> 
        /// Main Function. Check for other instance first, then start
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // Both flags come only from the command line and are handed to the Form1 constructor.
            bool enableAutoMinimize = false;  // minimize app at startup
            bool debugMode = false;

            // Arguments are compared exactly and case-sensitively, so "/MIN" is ignored. Any
            // argument other than "/min", "/debug" or "-debug" has no effect.
            foreach (string arg in args) {
                if (arg.Equals("/min")) {
                    enableAutoMinimize = true;
                }
                else if (arg.Equals("/debug") || arg.Equals("-debug")) {
                    debugMode = true;
                }
            }

            // Check for other instance already existing.  - if so cause focus on other one.  If not, start this one.
            Process[] processes = Process.GetProcessesByName(Application.ProductName);
            // The name lookup also finds this process, so a count above one means another copy is
            // running. The second lookup uses this process's own name, and the loop skips this
            // process's Id.
            if (processes.Length > 1) {
                Process thisProc = Process.GetCurrentProcess();
                Process [] similarProcesses = Process.GetProcessesByName(thisProc.ProcessName);
                for(int i = 0; i < similarProcesses.Length; i++) {
                    Process aProcess = similarProcesses[i];
                    if (aProcess.Id != thisProc.Id) {
                        // The first process with a different Id is brought to the front, and Main
                        // returns at once, so no second form is started. If no such process is
                        // found, this copy goes on to run.
                        SetForegroundWindow(aProcess.MainWindowHandle);
                        ShowWindow(aProcess.MainWindowHandle, 9);
                        return;
                    }
                }
            }
            // Application.Run blocks until the window's message loop ends. Only then are the
            // static flags below tested.
            Application.Run(new Form1(enableAutoMinimize, debugMode));
            // ShutdownComplete is set at the end of ExitApplicationThread, so a normal exit
            // through HandleFormClosing also calls Exit here.
            if ( ExitWithoutConfirm || ShutdownComplete ) {
                Application.Exit();
            }
        }
        
       
        /// <summary>
        /// Clear the listview and reload it with log entries from the settings structure
        /// </summary>
        public void RefreshLogView() {
            // DS_logEntryList is always kept oldest first, because addToLog appends to it.
            // Inserting each entry at index 0 therefore reverses the order: stored A, B, C is
            // shown as C, B, A.
            LogListBox.Items.Clear();
            for (int i = 0; i < AppSettings.DS_logEntryList.Count; i++) {
                string refStr = (string)AppSettings.DS_logEntryList[i];
                if (logRecentFirstCheckbox.Checked) {
                    LogListBox.Items.Insert(0, refStr);
                }
                else {
                    LogListBox.Items.Add(refStr);
                }
            }
        }
        
        
        /// <summary>
        /// User wishes to view the stored versions of a registered file
        /// </summary>
        private void ShowSelectedFileDetails(object sender, System.EventArgs e) {

            // The details dialog opens only when exactly one row is selected. The row's Tag holds
            // its ArchiveEntry.
            if (FileListView.SelectedItems.Count == 1) {
                RecoverSnapshotForm DocProperties = new RecoverSnapshotForm(this, (ArchiveEntry)FileListView.SelectedItems[0].Tag);
                DocProperties.ShowDialog();   // synchronous dialog
            }
            
        }

        /// <summary>
        /// Copy the archive and the USB utility to a USB drive
        /// </summary>
        private void CopyArchiveToUsb(object sender, System.EventArgs e) {
            // HasArchiveLoaded decides whether there is anything to copy. When it returns false,
            // no dialog opens.
            if (!HasArchiveLoaded())
                return;

            UsbCopyForm usbCopyDlg = new UsbCopyForm(this, "Copy Archive and USB Utility to USB Drive", true);
            usbCopyDlg.ShowDialog();
        }

        /// <summary>
        /// Rebuild the detail columns of a registered file list view entry from stored values
        /// </summary>
        public void UpdateFileListItem(ArchiveEntry entry) {
            // The item must already have at least eight sub-items (indexes 0 to 7). They are
            // removed from index 7 down to 3, so earlier indexes do not shift while removing.
            // Indexes 0 to 2 are kept. The five Adds then refill 3 to 7 in column order: versions,
            // percent, size, first archived, last archived. Only an active entry is given image 0
            // and a tick; an inactive one keeps its current icon and check state.
            ListViewItem listItem = entry.lvItem;
            if (entry.isActive) {
                listItem.ImageIndex = 0;
                listItem.Checked = true;
            }
            listItem.SubItems.RemoveAt(7);
            listItem.SubItems.RemoveAt(6);
            listItem.SubItems.RemoveAt(5);
            listItem.SubItems.RemoveAt(4);
            listItem.SubItems.RemoveAt(3);
            listItem.SubItems.Add(string.Format("{0,5}", entry.numVersions));
            // The percent column is sub-item 4. RefreshFileSizes later replaces only this index.
            listItem.SubItems.Add(FormatPercent(entry.fileSize, Archive.TotalSize));
            // Sizes are whole kilobytes, rounded down: 500 bytes shows "<1" and 5000 bytes shows
            // "4", from 5000 / 1024 = 4.
            listItem.SubItems.Add(string.Format("{0,10}Kb", entry.fileSize < 1024L ? "<1" : (entry.fileSize / 1024L).ToString()));
            // Year.month.day hour:minute:second, with a 24-hour hour and zero padding, so the text
            // sorts in time order.
            listItem.SubItems.Add(string.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", entry.firstArchived));
            listItem.SubItems.Add(string.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", entry.lastArchived));
            // A textColor of zero keeps the item's current colour. Any other value is taken as a
            // packed ARGB int.
            if (entry.textColor != 0u) {
                listItem.ForeColor = Color.FromArgb((int)entry.textColor);
            }
            // RefreshFileSizes also sets doRedisplay after changing an item.
            entry.doRedisplay = true;
        }

        /// <summary>
        /// Show the dialog that lets the user decide what to do about an archive over its size limit
        /// </summary>
        private void ShowOverflowDialog() {
            // Runs on a thread of its own, started by HandleOverflowAction or MonitorLoop, because
            // ShowDialog blocks until the dialog closes. IsProcessing is set first. This makes
            // HandleOverflowAction return early, and it makes MonitorLoop count down toward its
            // recheck while the dialog is open.
            IsProcessing = true;
            ActionQueue.enqueue(new FtpOperation(ActionOverflowDialogOpened, null));
            overflowForm = new OverflowForm(this, Archive);
            overflowForm.ShowDialog();
        }

        /// <summary>
        /// Find the first archive file name dsa001.dsv .. dsa999.dsv that does not exist in the folder
        /// </summary>
        private string FindFreeArchiveName(string folder) {
            // Names are three digits with zero padding: i = 7 gives dsa007.dsv, 42 gives
            // dsa042.dsv and 123 gives dsa123.dsv. The search returns the lowest free name. If all
            // 999 names exist, it returns null, and AddDestinationFolder then reports that the
            // rename failed.
            string freeName = null;
            for (int i = 1; i < 1000; i++) {
                string name = "dsa";
                if (i < 10) {
                    name += "00";
                }
                else if (i < 100) {
                    name += "0";
                }
                name = name + i + ".dsv";
                if (!File.Exists(Path.Combine(folder, name))) {
                    freeName = name;
                    break;
                }
            }
            return freeName;
        }

        /// <summary>
        /// Log the text and show it to the user in a message box
        /// </summary>
        public void ShowNotification(string title, string text) {
            // Unlike NotifyUser, this method always queues a message box, whatever the
            // notification options say. Message here is the type with messageTitle and related
            // fields; WndProc spells out System.Windows.Forms.Message to reach the other type.
            addToLog(text);
            Message aMessage = new Message();
            aMessage.messageTitle = title;
            aMessage.messageText = text;
            aMessage.messageButtons = MessageBoxButtons.OK;
            aMessage.messageIcon = MessageBoxIcon.Asterisk;
            Notifier.enqueue(aMessage);
        }

        /// <summary>
        /// Log the text and notify the user by message box and/or e-mail as set in the options
        /// </summary>
        public void NotifyUser(string title, string text) {
            // The text is always logged. A message box is queued only if DS_bNotifyOverflow is on.
            // An e-mail is sent only if an address is set and DS_bNotifyEmail is on, so the user
            // may get both, either or neither.
            addToLog(text);
            if (AppSettings.DS_bNotifyOverflow) {
                Message aMessage = new Message();
                aMessage.messageTitle = title;
                aMessage.messageText = text;
                aMessage.messageButtons = MessageBoxButtons.OK;
                aMessage.messageIcon = MessageBoxIcon.Asterisk;
                Notifier.enqueue(aMessage);
            }
            if (AppSettings.DS_sEmail.Length > 0 && AppSettings.DS_bNotifyEmail) {
                SendEmail(AppSettings.DS_sEmail, title, text);
            }
        }

        /// <summary>
        /// Carry out the action chosen in the options for an archive over its size limit
        /// </summary>
        private void HandleOverflowAction() {
            // While IsProcessing is set, an earlier overflow response is still under way, so
            // nothing new is started. MonitorLoop clears the flag after its recheck countdown.
            if (IsProcessing)
                return;

            // Index 0 opens the dialog on a new thread, so a caller such as MonitorLoop is not
            // blocked by the modal dialog. ShowOverflowDialog sets IsProcessing itself. Any index
            // other than 0, 1 or 2 does nothing.
            if (AppSettings.DS_iOverflowActionIndex == 0) {
                overflowThread = new Thread(new ThreadStart(ShowOverflowDialog));
                overflowThread.Start();
            }
            else if (AppSettings.DS_iOverflowActionIndex == 1) {
                ActionQueue.enqueue(new FtpOperation(ActionOverflowTrim, null));
                IsProcessing = true;
            }
            else if (AppSettings.DS_iOverflowActionIndex == 2) {
                // int.Parse throws FormatException if the day count is not a whole number, and
                // this method does not catch it.
                int days = int.Parse(AppSettings.DS_sNumDays);
                ActionQueue.enqueue(new FtpOperation(ActionOverflowPurgeDays, days));
                IsProcessing = true;
            }
        }

        /// <summary>
        /// True when the archive is bigger than the disk limit (in Mb) set by the user
        /// </summary>
        public bool IsArchiveOverLimit() {
            if (Archive != null) {
                // The limit is stored as a number of megabytes. The parsed int is widened to long
                // before it is multiplied by 1048576 (1024 × 1024). With "500", the limit is
                // 524,288,000 bytes, so an archive of 600,000,000 bytes returns true. With no
                // archive loaded, the method returns false.
                long diskLimitMb = int.Parse(AppSettings.DS_sDiskLimitSpace);
                if (Archive.TotalSize > diskLimitMb * 1048576L) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Add files and the contents of folders to the archive, skipping filtered and oversized files
        /// </summary>
        private void AddFilesRecursively(string[] paths) {
            // Each call, including each recursive one, has its own lenOfArchivedFile. AddSnapshot
            // fills it by ref for the file just added.
            long lenOfArchivedFile = 0L;
            WriteDebugLog("Entered addFilesRecursively()");
            foreach (string path in paths) {
                WriteDebugLog("addFilesRecursively() - processing file " + path);
                // Both stop flags are tested before each path. A stop ends the loop at the current
                // level, and each level above breaks the same way at its next path.
                if (StopRequested) {
                    WriteDebugLog("addFilesRecursively() - bAllThreadStop is true");
                    break;
                }
                if (abortRequested) {
                    WriteDebugLog("addFilesRecursively() - bUserStop is true");
                    break;
                }
                // In a folder, its files are added first and then its subfolders. The try also
                // covers the recursive calls, so any exception below this folder is caught here.
                // It sets dragDropFailed and skips the rest of this folder's items.
                if (Directory.Exists(path)) {
                    WriteDebugLog("addFilesRecursively() - Item is folder " + path);
                    try {
                        string[] files = Directory.GetFiles(path);
                        if (files != null && files.Length > 0) {
                            AddFilesRecursively(files);
                        }
                        string[] folders = Directory.GetDirectories(path);
                        if (folders != null && folders.Length > 0) {
                            AddFilesRecursively(folders);
                        }
                    }
                    catch {
                        dragDropFailed = true;
                    }
                }
                else {
                    bool skipFile = false;
                    FileInfo aFileInfo = new FileInfo(path);
                    // Filters and file names are both lowercased before WildcardMatch, so matching
                    // ignores case. The first filter that matches skips the file.
                    if (AppSettings.DS_excludeFilters.Count > 0) {
                        foreach (string filter in AppSettings.DS_excludeFilters) {
                            if (WildcardMatch(filter.ToLower(), aFileInfo.Name.ToLower())) {
                                WriteDebugLog("addFilesRecursively() - Filtered out " + aFileInfo.Name);
                                skipFile = true;
                                break;
                            }
                        }
                    }
                    // A file gone since it was dropped is skipped.
                    if (!skipFile && (!aFileInfo.Exists || (maxDocumentBytes > 0L && aFileInfo.Length > maxDocumentBytes))) {
                        // A maxDocumentBytes of zero or less means no size limit.
                        skipFile = true;
                    }
                    if (!skipFile) {
                        // A file that already has an entry is left alone. Only files not yet in
                        // DocumentList are added.
                        ArchiveEntry entry = FindFileEntry(path);
                        if (entry == null) {
                            WriteDebugLog("addFilesRecursively() - file " + path + "has no entry in archive");
                            FileInfo newFileInfo = new FileInfo(path);
                            // The new entry starts at one version. It is added to DocumentList
                            // before AddSnapshot, and its size is set from the length that
                            // AddSnapshot reports.
                            entry = new ArchiveEntry(newFileInfo.Name, newFileInfo.DirectoryName);
                            ActivityBox.Text = "Adding " + entry.fullFilename;
                            entry.numVersions = 1;
                            DocumentList.Add(entry);
                            Archive.AddSnapshot(entry.fullFilename, ref lenOfArchivedFile, entry);
                            entry.fileSize = lenOfArchivedFile;
                            AddFileToList(entry);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Add a single document to shielded documents
        /// </summary>
        private void AddSingleDocument(object sender, System.EventArgs e) {
            // Two things are required before a file can be added: a loaded archive and at least
            // one destination folder.
            if (!HasArchiveLoaded())
                return;
         
            if (DestinationListBox.Items.Count == 0) {
                MessageBox.Show("You have not specified any folders to hold the archive of shielded files.\nYou must specify at least one such folder before adding files.\nAdd archive folders from the 'Options' Tab", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            
            PendingPathDialog = new SpecificFileForm("Add Single Document", "Enter below the document file that you want to add to your shielded document list", false);
            
            DialogResult result = PendingPathDialog.ShowDialog(); 
            if (result.Equals(DialogResult.OK)) {
                
                // The path is checked only for existence. A file that is already registered is
                // still queued after the notice, so ActionAddFile is enqueued in both cases.
                if (!File.Exists(PendingPathDialog.FileTextBox.Text) ) { 
                    MessageBox.Show("The document does not exist", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                ArchiveEntry registeredItem = FindFileEntry(PendingPathDialog.FileTextBox.Text);
                if (registeredItem != null) {  
                    MessageBox.Show("The document is already in the archive.  Setting to 'active'", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                ActionQueue.enqueue(new FtpOperation(ActionAddFile, PendingPathDialog.FileTextBox.Text));
            }
            return;
        }

        private void OnReservedClickOne(object sender, EventArgs e)
        {
        }

        private void OnReservedClickTwo(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Update the size column of every registered file list view entry
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]  
        public void RefreshFileSizes() {
            // Synchronized takes the lock on this form instance, so this method never runs at the
            // same time as the other Synchronized methods here, such as addToLog and
            // FindFileEntry. Entries with no list item are skipped.
            foreach (ArchiveEntry entry in DocumentList) {
                ListViewItem listItem = entry.lvItem;
                if (listItem != null) {
                    entry.doRedisplay = true;
                    // Only sub-item 4, the percent column, is replaced, and in place: Insert at 4
                    // puts the new value where the old one was. The other columns stay as
                    // UpdateFileListItem built them.
                    listItem.SubItems.RemoveAt(4);
                    
                    string sSize = FormatPercent(entry.fileSize, Archive.TotalSize);
                    listItem.SubItems.Insert(4, new ListViewItem.ListViewSubItem(listItem, sSize));
                }
            }
        }

        /// <summary>
        /// Add a log entry; detail entries are only logged when detailed logging is on
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void addToLog(string text, bool isDetail) {
            // A detail entry is dropped unless DS_bLogShowDetail is on. Calling the other
            // Synchronized overload while holding the lock works because the monitor lock is
            // re-entrant on the same thread.
            if (isDetail) {
                if (AppSettings.DS_bLogShowDetail) {
                    addToLog(text);
                }
            }
            else {
                addToLog(text);
            }
        }

        private void RefreshIfFlagged() {
            // Unlike MonitorLoop, which queues ActionCheckVersion, this calls CheckLatestVersion
            // directly on the calling thread.
            if (checkForUpdates) {
                CheckLatestVersion();
            }
        }

        /// <summary>
        /// Add a time stamped entry to the activity log, trimming it to the maximum number of entries
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void addToLog(string text) {
            // The stored list always receives the new entry at its end, oldest first. Only the
            // list box order follows the checkbox.
            DateTime now = DateTime.Now;
            string timeStamp = now.ToShortDateString() + " " + now.ToLongTimeString() + " - ";
            AppSettings.DS_logEntryList.Add(timeStamp + text);
            // In the newest-first view, the oldest entry is the last item in the box and index 0
            // of the stored list. Each trimming step removes one from each, so the two stay the
            // same length. For example, with a maximum of 3 and a 4th entry added, one item is
            // dropped from each.
            if (logRecentFirstCheckbox.Checked) {
                LogListBox.Items.Insert(0, timeStamp + text);
                // An empty box means no trimming. A value that does not parse throws inside the
                // try, and trimming stops silently. The limit is read from the box text, not from
                // DS_iMaxLogEntries.
                if (MaxLogEntriesBox.Text.Length > 0) {
                    try {
                        while (LogListBox.Items.Count > int.Parse(MaxLogEntriesBox.Text)) {
                            LogListBox.Items.RemoveAt(LogListBox.Items.Count - 1);
                            AppSettings.DS_logEntryList.RemoveAt(0);
                        }
                    }
                    catch (System.Exception) {
                    }
                }
            }
            else {
                LogListBox.Items.Add(timeStamp + text);
                int maxEntries;
                // In oldest-first order, both the box and the stored list lose from index 0. If
                // the box text does not parse, TryParse fails and no trimming happens.
                while (int.TryParse(MaxLogEntriesBox.Text, out maxEntries) && LogListBox.Items.Count > maxEntries) {
                    LogListBox.Items.RemoveAt(0);
                    AppSettings.DS_logEntryList.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Find a registered file by its full file name, ignoring case
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public ArchiveEntry FindFileEntry(string fullFilename) {
            // The comparison ignores case by lowercasing both names, and the first match is
            // returned. Any exception during the scan is swallowed, so null means either no match
            // or a failed scan.
            try {
                foreach (ArchiveEntry entry in DocumentList) {
                    if (entry.fullFilename.ToLower().Equals(fullFilename.ToLower())) {
                        return entry;
                    }
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Runs once a second: handles startup warnings, periodic checks, the shielding countdown and scheduled FTP uploads
        /// </summary>
        private void MonitorLoop() {
            // Each pass does its work and then sleeps one second, so every countdown field below
            // drops by one per pass, and its period is measured in passes. The loop ends only at
            // the StopRequested test at the top of a pass.
            while (true) {
                if (StopRequested) {
                    return;
                }
                // The flag is cleared before acting, so a startup overflow is handled once.
                // HandleOverflowAction itself does nothing while IsProcessing is set.
                if (overflowAtStartup) {
                    addToLog("At startup, ZalveNor detected that the archive size limit was exceeded");
                    overflowAtStartup = false;
                    HandleOverflowAction();
                }
                // This loop runs on its own thread: the controls change on the window's thread,
                // once the window exists.
                if (noDestinationsAtStartup && IsHandleCreated) {
                    // The flag is cleared first, so the warning is shown once. Invoke blocks this
                    // thread until the window's thread has updated the controls.
                    noDestinationsAtStartup = false;
                    Invoke((MethodInvoker)delegate {
                        StatusLabel.ForeColor = Color.OrangeRed;
                        StatusLabel.Text = "DISABLED - NO DESTINATIONS";
                        ShieldCheckBox.Enabled = false;
                    });
                    ShowNotification("ZalveNor Notification", "ZalveNor cannot protect your documents because there are no archive destination folders defined. Please go to the Options tab and add at least one destination folder");
                }
                // When the countdown reaches exactly zero, it is reset to updateCheckPeriod and a
                // version check is queued. A period of 3600 therefore queues a check about once an
                // hour of passes.
                if (checkForUpdates) {
                    updateCheckCountdown--;
                    if (updateCheckCountdown == 0) {
                        updateCheckCountdown = updateCheckPeriod;
                        ActionQueue.enqueue(new FtpOperation(ActionCheckVersion, null));
                    }
                }
                // This countdown runs whatever the settings are. It is reset each time it reaches
                // zero, but a delete request is queued only while DS_filesToDeleteList has
                // entries.
                deleteRetryCountdown--;
                if (deleteRetryCountdown == 0) {
                    deleteRetryCountdown = deleteRetryPeriod;
                    if (AppSettings.DS_filesToDeleteList.Count > 0) {
                        ActionQueue.enqueue(new FtpOperation(ActionDeletePending, null));
                    }
                }
                if (ShieldCheckBox.Checked && Archive != null) {
                    // The remaining seconds are split for display. For 3725: hours = 1, minutes =
                    // (3725 − 3600) / 60 = 2 and seconds = 3725 % 60 = 5, which shows "1 h 2 m 5
                    // s".
                    int hours = secondsToNextCheck / 3600;
                    int minutes = (secondsToNextCheck - hours * 3600) / 60;
                    int seconds = secondsToNextCheck % 60;
                    if (IsHandleCreated) Invoke((MethodInvoker)delegate { StatusLabel.Text = "Next check: " + hours + " h " + minutes + " m " + seconds + " s"; });
                    // The count stops at zero, so a check that falls due during a shielding run is
                    // queued once the run ends.
                    if (secondsToNextCheck > 0)
                        secondsToNextCheck--;
                    // When a check is queued, ComputeCheckInterval reloads the full interval from
                    // the settings. While shieldingInProgress is set, the count waits at zero.
                    if (secondsToNextCheck == 0 && !shieldingInProgress) {
                        ActionQueue.enqueue(new FtpOperation(ActionCheckNow, null));
                        ComputeCheckInterval();
                    }
                }
                // IsProcessing is set by the overflow handling. When its countdown runs out, the
                // flag is cleared and the limit is tested again. If the archive is still over the
                // limit, the dialog opens again on a new thread, whatever overflow action the
                // options choose, and ShowOverflowDialog sets IsProcessing again, which restarts
                // this cycle.
                if (IsProcessing) {
                    overflowRecheckCountdown--;
                    if (overflowRecheckCountdown == 0) {
                        IsProcessing = false;
                        overflowRecheckCountdown = overflowRecheckPeriod;
                        if (IsArchiveOverLimit()) {
                            overflowThread = new Thread(new ThreadStart(ShowOverflowDialog));
                            overflowThread.Start();
                        }
                    }
                }
                // A NextAutoRun year of 99 turns the schedule off here. NextAutoRun is compared
                // with the current hour cut to zero minutes and seconds, so it matches on any pass
                // during that hour.
                if (NextAutoRun.Year != 99 && HasFtpCredentials()) {
                    DateTime now = DateTime.Now;
                    DateTime thisHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                    if (NextAutoRun.Equals(thisHour)) {
                        WriteDebugLog("FTP scheduled now");
                        addToLog("Automatic FTP scheduled for now");
                        // AdvanceFtpSchedule is called before the busy and changed tests, so the
                        // schedule moves on in all three cases. If it left NextAutoRun at this
                        // hour, this block would run again on the next pass.
                        AdvanceFtpSchedule();
                        if (FtpBusy) {
                            addToLog("FTP upload already in progress... rescheduling");
                        }
                        else if (archiveChangedSinceUpload) {
                            ActionQueue.enqueue(new FtpOperation(ActionFtpUpload, null));
                            archiveChangedSinceUpload = false;
                            addToLog("Archive has changed since last FTP upload...  automatic FTP upload started");
                        }
                        else {
                            addToLog("Archive has not changed since last FTP upload... rescheduling");
                        }
                        addToLog("Next automatic FTP upload scheduled for " + NextAutoRun.ToShortDateString() + " " + NextAutoRun.ToShortTimeString());
                    }
                }
                // Because the sleep follows the work, a pass takes one second plus the time the
                // work took.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Convert the check frequency setting into seconds until the next check
        /// </summary>
        private void ComputeCheckInterval() {
            // The interval text is in the unit picked in the combo box: index 0 is seconds, 1 is
            // minutes and 2 is hours. For example, "15" with index 1 gives 900 seconds. Any other
            // index leaves secondsToNextCheck unchanged. int.Parse throws if the text is not a
            // whole number.
            int interval = int.Parse(AppSettings.DS_sInterval);
            if (IntervalUnitComboBox.SelectedIndex == 0) {
                secondsToNextCheck = interval;
            }
            else if (IntervalUnitComboBox.SelectedIndex == 1) {
                secondsToNextCheck = interval * 60;
            }
            else if (IntervalUnitComboBox.SelectedIndex == 2) {
                secondsToNextCheck = interval * 3600;
            }
        }

        /// <summary>
        /// Add an archive destination folder.  The first folder holds the primary archive; an archive already
        /// present there may be used or renamed.  Further folders receive a copy of the archive.
        /// </summary>
        private void AddDestinationFolder(object sender, EventArgs e) {
            // A Cancel in the folder dialog leaves everything unchanged.
            FolderEntryDialog folderDlg = new FolderEntryDialog("Add Archive Folder", "In the field below, enter the name of a folder that ZalveNor can use to store a copy of the archive file");
            DialogResult result = folderDlg.ShowDialog();
            if (!result.Equals(DialogResult.OK))
                return;

            string folder = folderDlg.FolderTextBox.Text;
            // Every destination holds its archive under this same file name.
            string archivePath = Path.Combine(folder, "docshld2.dsv");
            // The Contains test compares the exact text. A folder already in the list adds
            // nothing, but the closing steps still run: the panel is redrawn, the checkbox is
            // enabled if there is an archive, and settings are saved.
            if (!AppSettings.DS_destinationList.Contains(folder)) {
                // With no destinations yet, this folder becomes the primary one at index 0. If an
                // archive file is already there, Yes loads it, No renames it and creates a new
                // one, and Cancel adds nothing.
                if (AppSettings.DS_destinationList.Count == 0) {
                    AppSettings.DS_iPrimaryDestIndex = 0;
                    if (File.Exists(archivePath)) {
                        result = MessageBox.Show("There is a ZalveNor archive already present at this destination.\nDo you want to use this as the archive?", "Add Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                        if (result.Equals(DialogResult.Yes)) {
                            // This constructor is given DocumentList, so the existing archive's
                            // entries are loaded into it. When CheckHeader returns true, the user
                            // is asked for the password.
                            Archive = new ArchiveFile(archivePath, DocumentList, this);
                            if (Archive.IsLoaded) {
                                if (Archive.CheckHeader()) {
                                    PasswordForm passwordDlg = new PasswordForm(this, "The files in the archive that you want to use as your primary archive are protected with a password.  If you wish to use this archive, you must now set the matching application password.  If the password that you enter does not match that of the archived documents, you will not be able to again view or extract those documents.");
                                    DialogResult passwordResult = passwordDlg.ShowDialog();
                                    // Without the password the archive is not used: the window keeps
                                    // no archive and none of its entries.
                                    if (passwordResult != DialogResult.OK) {
                                        Archive = null;
                                        DocumentList.Clear();
                                        return;
                                    }
                                    // Only the MD5 hash of the password is stored. The password's
                                    // bytes are taken in code page 1252. The hash is saved and is
                                    // not compared with the archive here.
                                    MD5 md5 = MD5.Create();
                                    AppSettings.DS_bArrPasswordHash = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(passwordDlg.Password));
                                    SaveSettings();
                                }
                                DestinationListBox.Items.Add(folder);
                                AppSettings.DS_destinationList.Add(folder);
                                addToLog("Added destination folder and using existing primary archive at '" + folder + "'");
                                RefreshFileList();
                            }
                            else {
                                Archive = null;
                                MessageBox.Show("The ZalveNor archive already present at this destination is\ninvalid or corrupt. Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                        else if (result.Equals(DialogResult.No)) {
                            // The old archive is moved aside to the first free dsaNNN.dsv name,
                            // and a new empty archive is created under the usual name. The file
                            // list is then cleared.
                            string freeName = FindFreeArchiveName(folder);
                            if (freeName != null) {
                                File.Move(archivePath, Path.Combine(folder, freeName));
                                string renameText = "Renamed existing archive found at destination '" + folder + "' to '" + freeName + "'";
                                addToLog(renameText);
                                Message aMessage = new Message();
                                aMessage.messageText = renameText;
                                aMessage.messageTitle = "ZalveNor New Archive Created";
                                aMessage.messageButtons = MessageBoxButtons.OK;
                                aMessage.messageIcon = MessageBoxIcon.Asterisk;
                                Notifier.enqueue(aMessage);
                                Archive = new ArchiveFile(archivePath, this, false);
                                if (Archive.IsLoaded) {
                                    FileListView.Items.Clear();
                                    DestinationListBox.Items.Add(folder);
                                    AppSettings.DS_destinationList.Add(folder);
                                    addToLog("Added destination and created new primary archive at '" + folder + "'");
                                }
                                else {
                                    Archive = null;
                                    MessageBox.Show("Could not create primary archive at destination '" + folder + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }
                            }
                            else {
                                Archive = null;
                                MessageBox.Show("Could not rename existing archive found at destination '" + folder + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                    }
                    else {
                        Archive = new ArchiveFile(archivePath, this, false);
                        if (Archive.IsLoaded) {
                            DestinationListBox.Items.Add(folder);
                            AppSettings.DS_destinationList.Add(folder);
                            addToLog("Added destination and created new primary archive at '" + folder + "'");
                        }
                        else {
                            Archive = null;
                            MessageBox.Show("Could not create primary archive at destination '" + folder + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }
                else {
                    // A later destination gets a copy of the primary archive. An archive already
                    // there is overwritten only after the user answers Yes. Here only the list box
                    // receives the folder; the copy is left to the queued ActionAddDestination
                    // request.
                    if (File.Exists(archivePath)) {
                        result = MessageBox.Show("There is a ZalveNor archive already present at this destination.\nIf you continue, it will be overwritten with a copy of the new archive\n\nDo you want to continue and lose the data in the old archive?", "Add Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                        if (!result.Equals(DialogResult.Yes))
                            return;
                    }
                    DestinationListBox.Items.Add(folder);
                    ActionQueue.enqueue(new FtpOperation(ActionAddDestination, folder));
                }
            }
            // From here on, the steps run for every path that did not return early, including a
            // duplicate folder and a Cancel on the existing-archive question.
            DiskUsagePanel.Invalidate();
            // Shielding is offered only once there is a primary archive.
            if (Archive != null) {
                ShieldCheckBox.Enabled = true;
                StatusLabel.ForeColor = Color.LightGreen;
            }
            SaveSettings();
        }
        
        /// <summary>
        /// Serialize settings structure to file - called everytime we change something
        /// </summary>
        public void SaveSettings() {

            // Nothing is written before appStarted is set, or while AppSettings or FileListView is
            // missing. The widths of columns 0 to 7 are copied into the settings first, so they
            // are saved together with everything else.
            if (appStarted && AppSettings != null && FileListView != null) {

                try {
                    AppSettings.DS_iColWidth0 = FileListView.Columns[0].Width;                    
                    AppSettings.DS_iColWidth1 = FileListView.Columns[1].Width;
                    AppSettings.DS_iColWidth2 = FileListView.Columns[2].Width;
                    AppSettings.DS_iColWidth3 = FileListView.Columns[3].Width;
                    AppSettings.DS_iColWidth4 = FileListView.Columns[4].Width;
                    AppSettings.DS_iColWidth5 = FileListView.Columns[5].Width;
                    AppSettings.DS_iColWidth6 = FileListView.Columns[6].Width;
                    AppSettings.DS_iColWidth7 = FileListView.Columns[7].Width;
                    IFormatter formatter = new BinaryFormatter();
                    // FileMode.Create replaces any existing dsdata2.bin. Errors are only written
                    // to the debug log, and the caller is not told.
                    Stream stream = new FileStream(System.IO.Path.Combine(DataFolder, "dsdata2.bin"), FileMode.Create, FileAccess.Write, FileShare.None);
                    formatter.Serialize(stream, AppSettings);
                    stream.Close();
                }
                catch (SerializationException s) {
                    WriteDebugLog("saveSettings - SerializationException: " + s.Message);
                }
                catch (System.Exception e) {
                    WriteDebugLog("saveSettings - Exception: " + e.Message);
                }
            }
        }
                
        
        /// <summary>
        /// Intercepts the registered end session message so that exiting does not ask the user for confirmation.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m) {
            // When the registered end-session message arrives, bEndingSession is set, so
            // HandleFormClosing skips its confirmation question. base.WndProc is still called, so
            // the message is processed as usual.
            if ( gRegisterWM_ENDSESSIONAppMessage == m.Msg ) {
                bEndingSession = true;  // do not ask user to confirm exit
            }
            base.WndProc(ref m);

        }

        /// <summary>
        /// Saves settings, stops the other threads and exits the application
        /// </summary>
        private void ExitApplicationThread() {
            // Runs on its own thread, started by HandleFormClosing. Settings are saved before any
            // thread is stopped.
            WriteDebugLog("Exit app thread - begin - saving settings");
            SaveSettings();
            if (messageThread != null) {
                WriteDebugLog("Exit app thread - aborting message thread");
                messageThread.Abort();
            }
            // Every 100 ms, the first live thread in this fixed order is handled: background,
            // auxiliary, message, work, monitor. Only one thread is handled per pass, and an
            // aborted thread can stay alive until it unwinds, so it may be aborted on several
            // passes. The archive work thread is never aborted; the loop only waits for it to end.
            // The loop leaves only when none of these threads is alive.
            while (true) {
                Thread.Sleep(100);
                if (backgroundThread != null && backgroundThread.IsAlive) {
                    backgroundThread.Abort();
                }
                else if (auxiliaryThread != null && auxiliaryThread.IsAlive) {
                    auxiliaryThread.Abort();
                }
                else if (messageThread != null && messageThread.IsAlive) {
                    messageThread.Abort();
                }
                else if (workThread != null && workThread.IsAlive) {
                    WriteDebugLog("Exit app thread - waiting on archive work thread");
                }
                else if (monitorThread != null && monitorThread.IsAlive) {
                    monitorThread.Abort();
                }
                else {
                    break;
                }
            }
            WriteDebugLog("Exit app thread - finished");
            // With ShutdownComplete set, HandleFormClosing lets the next close go through without
            // a question.
            ShutdownComplete = true;
            // The tray icon goes and Exit runs on the window's own thread, which owns the message
            // loop (if it still runs) and the icon.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { trayIcon.Visible = false; trayIcon.Icon = null; Application.Exit(); });
        }
  
        /// <summary>
        /// Starts stopping the worker threads on a separate thread, then cancels this close; that thread exits the application.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleFormClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            // skip confirmation stuff if app is exiting on its own
            if ( !ShutdownComplete ) {
                // Once ShutdownComplete is set, this handler does nothing and the close proceeds.
                // Otherwise the user is asked to confirm, unless ExitWithoutConfirm is set or the
                // session is ending.
                DialogResult result;
                if ( !ExitWithoutConfirm ) {
                    if ( !bEndingSession ) {
                        result = MessageBox.Show(null, "If you exit ZalveNor, your documents will no longer be protected\nand will be vulnerable to accidental erasure/overwrite.\n\nAre you sure you want to exit?", "Exit ZalveNor", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                        if (!result.Equals(DialogResult.Yes) ) {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                // StopRequested is read by MonitorLoop and AddFilesRecursively.
                StatusMessage = "Exiting ZalveNor...";
                StatusThread = new Thread(new ThreadStart(exitUpdateThreadRun));
                StatusThread.Start();
                StopRequested = true;
                if ( ActionQueue != null ) 
                    ActionQueue.enqueue(new FtpOperation(ActionStopAll, null));
                cTimer.Stop();
                Thread aThread = new Thread(new ThreadStart(this.ExitApplicationThread));
                aThread.Start();
                // Even a confirmed exit cancels this close. The application ends later, when
                // ExitApplicationThread calls Application.Exit on the window's thread.
                e.Cancel = true;
            }
            
        }
       
        /// <summary>
        /// User changed folder check frequency
        /// </summary>
        private void ApplyIntervalText(object sender, System.EventArgs e) {
            // Only a whole number greater than zero is saved.
            int interval;
            // Text such as "0", "-5" or "abc" is ignored: the box keeps it, but the setting and
            // countdown stay as they were. "30" is saved and restarts the countdown at the full
            // new interval.
            if (int.TryParse(IntervalTextBox.Text, out interval) && interval > 0) {
                AppSettings.DS_sInterval = IntervalTextBox.Text;
                ComputeCheckInterval();
                SaveSettings();
            }
        }
        
        /// <summary>
        /// User changed folder check frequency index
        /// </summary>
        private void ApplyIntervalIndex(object sender, System.EventArgs e) {
            // The new unit takes effect at once: ComputeCheckInterval restarts the countdown from
            // the full interval in that unit.
            AppSettings.DS_iIntervalIndex = IntervalUnitComboBox.SelectedIndex;
            ComputeCheckInterval();
            SaveSettings();
        }
        
        /// <summary>
        /// Show the About dialog
        /// </summary>
        private void ShowAboutDialog(object sender, EventArgs e) {
            aboutForm = new AboutForm();
            aboutForm.ShowDialog();
        }
        
        
        /// <summary>
        /// Load information file on About tab of notebook
        /// </summary>
        private void ShowOverview(object sender, EventArgs e) {
            // This Navigate takes four further arguments by reference; all four are given the same
            // null object. The page is loaded from AppFolder as a file URL.
            object url = null;
            HelpBrowser.Navigate("file:///" + System.IO.Path.Combine(AppFolder, "overview.htm"), ref url, ref url, ref url, ref url);
        }
        
        /// <summary>
        /// Load help file on About tab of notebook
        /// </summary>
        private void ShowHowTo(object sender, EventArgs e) {
            object url = null;
            HelpBrowser.Navigate("file:///" + System.IO.Path.Combine(AppFolder, "howto.htm"), ref url, ref url, ref url, ref url);
        }

        /// <summary>
        /// Load license file on About tab of notebook
        /// </summary>
        private void ShowLicense(object sender, EventArgs e) {
            object url = null;
            HelpBrowser.Navigate("file:///" + System.IO.Path.Combine(AppFolder, "license.htm"), ref url, ref url, ref url, ref url);
        }
        
        /// <summary>
        /// Remove the selected destination directory from the listbox (registered archive destination directories).
        /// The archive file in that directory is deleted if the user asks for it
        /// </summary>
        private void RemoveDestinationFolder(object sender, System.EventArgs e) {

            // Nothing happens without a selection. The folder and index are kept in fields for the
            // queued ActionRemoveDestination request, and deleteArchiveFile is reset to false each
            // time.
            if (DestinationListBox.SelectedIndex < 0)
                return;
            deleteArchiveFile = false;
            // record the info needed to delete archive files at the folder being removed
            removedDestination = (string)DestinationListBox.SelectedItem;
            removedDestinationIndex = DestinationListBox.SelectedIndex;           
            // warn user if last directory in destination list box      
            if (removedDestination != null && DestinationListBox.Items.Count == 1) {                    
                DialogResult result = MessageBox.Show("Removing your last archive destination will destroy your archive contents\n and leave your documents unprotected.\n\nAre you sure you want to remove this archive destination?", "Remove Destination Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result.Equals(DialogResult.No))
                    return;
            }
            
            DialogResult delFilesResult = MessageBox.Show(null, "Do you want to delete the archive at the destination folder you are removing?", "Remove Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
            // Cancel returns before anything is queued, although the fields above are already set.
            // Yes asks for the archive file to be deleted; No keeps it.
            if (delFilesResult.Equals(DialogResult.Cancel))
                return;
            if (delFilesResult.Equals(DialogResult.Yes))
                deleteArchiveFile = true;
            
            // remove the destination folder from the LB, delete the files if that option was chosen, then save settings
            ActionQueue.enqueue(new FtpOperation(ActionRemoveDestination, null));           
            // The list box is not changed here. SaveSettings runs right after the request is
            // queued, so it saves the settings as they are at that moment.
            SaveSettings();
        }

        /// <summary>
        /// User clicked on the Log Entries tab 'Clear Log' button
        /// </summary>
        private void ClearActivityLog(object sender, System.EventArgs e) {
            DialogResult result = MessageBox.Show("Are you sure you want to clear the activity log?", "Clear Activity Log", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result.Equals(DialogResult.No))
                return;
            // Both the display and the stored list are emptied, so the log stays cleared after a
            // restart.
            LogListBox.Items.Clear();
            AppSettings.DS_logEntryList.Clear();   // delete settings too
            SaveSettings();
        }
        
        /// <summary>
        /// User has requested that the currently enabled watched directories be shielded, right now
        /// </summary>       
        private void ShieldNow(object sender, System.EventArgs e) {
            if (!HasArchiveLoaded())
                return;
            
            addToLog("User initiated shielding action");
            // This queues a check at once. The countdown in MonitorLoop is not reset, so the next
            // scheduled check still falls when it would have.
            ActionQueue.enqueue(new FtpOperation(ActionCheckNow, null));
            return;
        }

        /// <summary>
        /// Handle check option to view most recent log entry first
        /// </summary>
        private void SetLogMostRecentFirst(object sender, System.EventArgs e) {
            // The order is stored, then the log view is rebuilt from DS_logEntryList in that
            // order.
            AppSettings.DS_bLogMostRecentFirst = logRecentFirstCheckbox.Checked;
            RefreshLogView();
            SaveSettings();
            return;
        }
        
        
        /// <summary>
        /// Handle user changing max number of log entries recorded.
        /// </summary>
        private void ApplyMaxLogEntries(object sender, System.EventArgs e) {
            // Empty text is ignored. Text that does not parse puts the stored value back in the
            // box. A new maximum does not trim the log at once; trimming happens in addToLog on
            // the next entry, and it reads this box.
            if (MaxLogEntriesBox.Text.Length > 0) {
                try {
                    int i = int.Parse(MaxLogEntriesBox.Text);                    
                    AppSettings.DS_iMaxLogEntries = i;
                    SaveSettings();
                }
                catch (System.Exception) {
                    MaxLogEntriesBox.Text = "" + AppSettings.DS_iMaxLogEntries;  // revert, data in box is bad
                }
            }
            return;
        }

        private void OnUnusedClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Show the archive options dialog, then refresh the file sizes shown
        /// </summary>
        private void ShowOptionsDialog(object sender, EventArgs e) {
            // The percent column is recomputed after the options dialog closes.
            if (!HasArchiveLoaded())
                return;

            optionsForm = new ArchiveOptionsForm(this);
            optionsForm.ShowDialog();
            RefreshFileSizes();
        }
        
   
        /// <summary>
        /// Handle check box that enables or disables shielding
        /// </summary>
        private void ToggleShielding(object sender, System.EventArgs e) {
            DialogResult result;

            result = DialogResult.None;
            // Unchecking the box while the overflow dialog is visible disables shielding without
            // asking the user. Otherwise the user must answer Yes, and any other answer ticks the
            // box again.
            if (!ShieldCheckBox.Checked) {
                if ( (overflowForm == null) || !overflowForm.Visible ) {
                    result = MessageBox.Show(null, "If you disable ZalveNor, your documents will no longer be protected\nand will be vulnerable to accidental erasure/overwrite.\n\nAre you sure you want to disable?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                }
                
                if (result.Equals(DialogResult.Yes) || ( (overflowForm != null) && overflowForm.Visible) ) {
                    StatusLabel.ForeColor = System.Drawing.Color.OrangeRed;
                    StatusLabel.Text = "SHIELDING IS DISABLED!!!";
                    if (appStarted)
                        addToLog("Shielding DISABLED by user");
                }
                else {
                    ShieldCheckBox.Checked = true;    // user answered No, stays enabled
                }
            }
            else {
                if (appStarted)
                    addToLog("Shielding ENABLED by user");                
                StatusLabel.ForeColor = System.Drawing.Color.LightGreen;
            }            
            if (Archive != null) {
                // The limit is stored in megabytes, and the multiplication is done in long.
                long diskLimitBytes = int.Parse(AppSettings.DS_sDiskLimitSpace) * 1024L * 1024L;
                
                // The archive size is multiplied by 100 in long before the division, and the
                // result is truncated to an int. For example, 262,144,000 bytes against a "500"
                // limit (524,288,000 bytes) gives 50. An archive over its limit gives a value
                // above 100.
                float pct = (float)(Archive.TotalSize * 100L) / diskLimitBytes;
                int ipct = (int)pct;
                UpdateTrayText(ipct);
                // The enabled state is saved only when an archive exists; without one, the
                // checkbox changes but nothing is stored.
                AppSettings.DS_bEnabled = ShieldCheckBox.Checked;
                SaveSettings();
            }
            
        }

    }
    
}
