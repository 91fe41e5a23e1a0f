/*
 * Handles the main window's startup, user actions and periodic work. Main lets only one copy run,
 * then runs the form. The handlers update the document list view, the activity log and the
 * Settings object. Most archive work is not done inline: it is handed off as FtpOperation jobs on
 * JobQueue. A timer handler treats each tick as one second and runs countdowns for shielding
 * checks, overflow rechecks, subscription checks and scheduled uploads, starting short worker
 * threads for the network checks. Settings are written to disk after most changes, and closing
 * runs on a separate thread that saves, stops the workers and then exits on the window's thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;

using ZalveNor.com.zalvenor.www;

namespace ZalveNor
{
    public partial class MainForm : Form
    {		
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
            // Only an exact, case-sensitive "/min" argument asks for a minimized start; any other
            // argument is ignored.
            bool minimized = false;
            foreach(string arg in args)
            {
                if (arg.Equals("/min"))
                {
                    minimized=true;
                }
            }

            // Only allow one instance of this application to run
            Process[] sameName = Process.GetProcessesByName(Application.ProductName);
            // More than one process with the product name means another copy is already running.
            // The copy is then looked up by this process's own name, which need not match the
            // product name, and the new copy returns before any form is made.
            if (sameName.Length > 1)
            {
                Process current = Process.GetCurrentProcess();
                Process[] running = Process.GetProcessesByName(current.ProcessName);
                foreach (Process other in running)
                {
                    // The first process that is not this one gets the focus and is shown again,
                    // and this copy stops. If there are several others, only that first one is
                    // touched.
                    if (other.Id != current.Id)
                    {
                       	MainForm.SetForegroundWindow(other.MainWindowHandle);
                        MainForm.ShowWindow(other.MainWindowHandle, 9);
                        return;
                    }
                }
            }
  
			// Run blocks until the form's message loop ends, so the check below only runs after
			// the window has gone.
			Application.Run(new MainForm(minimized));
            // Exit is called again when the app was closed without a prompt or after the shutdown
            // thread has finished its work.
            if (ExitWithoutConfirm || ShutdownComplete) Application.Exit();
		}

        /// <summary>
        /// The stored entry list always stays oldest-first. With recent-first checked, each entry
        /// is inserted at the top, so the box shows the list reversed without the stored order
        /// changing.
        /// </summary>
        public void RefreshLogList()
        {
            ActivityLogListBox.Items.Clear();
            foreach(String entry in Settings.DS_logEntryList)
            {
                if (logRecentFirstCheckBox.Checked)
                {
                    ActivityLogListBox.Items.Insert(0, entry);
                }
                else
                {
                    ActivityLogListBox.Items.Add(entry);
                }
            }
            
        }

        #region archive file view management

        private void OpenSelectedDocumentDetails(object sender, System.EventArgs e)
        {
            // Details open only when exactly one row is selected. Each row's Tag holds its
            // FileEntry.
            if (DocumentListView.SelectedItems.Count == 1)
            {
                SnapshotDetailForm filePropsUI = new SnapshotDetailForm(this, (FileEntry)DocumentListView.SelectedItems[0].Tag);
                filePropsUI.ShowDialog();
            }
        }
     
        private void OnCopyUtilityClick(object sender, System.EventArgs e)
        {
            ArchiveUtilityDialog usbUI = new ArchiveUtilityDialog(this, "Copy Archive and USB Utility to USB Drive", true);
            usbUI.ShowDialog();
        }

        /// <summary>
        /// Rebuilds columns 3 to 7 of the entry's existing row. The old sub-items are removed from
        /// the highest index down, so each RemoveAt still finds its index; removing 3 first would
        /// shift the others. The new ones are then appended in column order: count, share of
        /// archive, size, last time, first time. The row must already have at least eight
        /// sub-items.
        /// </summary>
        public  void UpdateDocumentListItem(FileEntry entry)
        {
            ListViewItem item = entry.ListItem;

            // Active entries get image 0 and a check mark. Inactive entries keep whatever image
            // and check they had before.
            if (entry.IsActive)
            {
                item.ImageIndex = 0;
                item.Checked = true;
            }

            item.SubItems.RemoveAt(7);
            item.SubItems.RemoveAt(6);
            item.SubItems.RemoveAt(5);
            item.SubItems.RemoveAt(4);
            item.SubItems.RemoveAt(3);
            // The snapshot count is right-aligned in a five-character field.
            item.SubItems.Add(String.Format("{0,5}","" + entry.SnapshotCount));
            item.SubItems.Add(FormatSizePercent(entry.SizeBytes, Archive.archiveSize));

            // Sizes under 1024 bytes show as "<1". Larger sizes use integer division, so 1536
            // bytes shows as "1" Kb and 2047 bytes also shows as "1".
            if (entry.SizeBytes < 1024)
            {
                item.SubItems.Add(String.Format("{0,10}Kb", "<1"));
            }
            else
            {
                item.SubItems.Add(String.Format("{0,10}Kb", "" + entry.SizeBytes / 1024));
            }
            
            // Times are written as four-digit year, month and day separated by dots, then 24-hour
            // time with colons, so the column sorts as text in time order.
            item.SubItems.Add(String.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", entry.LastSnapshotTime));
            item.SubItems.Add(String.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", entry.FirstSnapshotTime));

            // A stored colour of 0 keeps the row's default text colour. Any other value is used as
            // a packed ARGB integer.
            if (entry.Color != 0)
            {
                item.ForeColor = Color.FromArgb((int)entry.Color);
            }
            entry.NeedsRedraw = true;

        }

        #endregion archive file view management

        #region destination overflow management

        public void ShowOverflowPanel()
        {
            // The panel is made once, on first use, and is then reused and only shown again.
            if (OverflowWarningPanel == null) OverflowWarningPanel = new OverflowWarningForm(this, Archive);
            OverflowWarningPanel.Visible = true;

            // Shielding is switched off and the box locked while the overflow panel is up, so the
            // user must deal with the panel first.
            ShieldCheckBox.Checked = false;
            ShieldCheckBox.Enabled = false;

            OverflowWarningPanel.BringToFront();
        }
        #endregion destination overflow management   


        #region event notification

        /// <summary>
        /// Returns the first name from dsa001.dsv to dsa999.dsv that does not yet exist in the
        /// folder. The index is zero-padded to three digits: 7 gives dsa007.dsv and 42 gives
        /// dsa042.dsv. Returns null when all 999 names are taken.
        /// </summary>
        private string GetNextArchiveFileName(string folder)
        {
            string fileName = null;
            for (int index = 1; index < 1000; index++)
            {
                string candidate = "dsa";
                if (index < 10) candidate+="00";
                else if (index < 100) candidate+="0";
                candidate += index + ".dsv";

                if (!System.IO.File.Exists(folder + "\\" + candidate))
                {
                    fileName = candidate;
                    break;
                }
            }
            return fileName;
        }

        //! Init a User notification dialog for a given occurance.
        /*! 
            \param title The message title.
            \param message The message body. 
        */
        public void ShowNotification(string title, string message)
        {
            // Worker threads (the expiry check, the FTP account update) log on the window's thread, which owns the log box.
            if (InvokeRequired) Invoke((MethodInvoker)delegate { AddLogEntry(message); }); else AddLogEntry(message);
            // The dialog is not shown here. A Message with an OK button and an information icon is
            // queued on MessageQueue instead.
            Message notification = new Message();
            notification.Caption = title;
            notification.Text = message;
            notification.Buttons = MessageBoxButtons.OK;
            notification.Icon = MessageBoxIcon.Asterisk;
            MessageQueue.Enqueue(notification);
        }

        //! Init notification of a given occurance, possibly sending Email and asks the User is the notification dialog opts so.
        /*! 
            \param title The message title.
            \param message The message body.
        */
        public void NotifyEvent(string title, string message)
        {
            // Logs the same way ShowNotification does. The dialog is queued only when the
            // overflow-notify setting is on, and an email is sent only when an address is set and
            // email notification is enabled.
            if (InvokeRequired) Invoke((MethodInvoker)delegate { AddLogEntry(message); }); else AddLogEntry(message);
            if (Settings.DS_bNotifyOverflow)
            {
                Message notification = new Message();
                notification.Caption = title;
                notification.Text = message;
                notification.Buttons = MessageBoxButtons.OK;
                notification.Icon = MessageBoxIcon.Asterisk;
                MessageQueue.Enqueue(notification);
            }
            if (Settings.DS_sEmail.Length>0 && Settings.DS_bNotifyEmail)
            {
                SendEmail(Settings.DS_sEmail, title, message);
            }
        }

        #endregion event notification

        #region overflow management

        //! Perform overflow management, based on set preferences.
        /*!
        */
        private void HandleOverflowAction()
        {
            // OverflowActionPending blocks a second job while one is still outstanding. The timer
            // clears it after overflowRecheckInterval ticks. Choice 0 only shows the panel and
            // leaves the flag unset.
            if (!OverflowActionPending)
            {
                if (Settings.DS_iOverflowActionIndex == 0)
                {
                    // ProcessQueue calls this on its own thread: the panel is made on the window's thread.
                    Invoke(new MethodInvoker(ShowOverflowPanel));
                }
                else if (Settings.DS_iOverflowActionIndex == 1)
                {
                    JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_OVERFLOW,null));
                    OverflowActionPending = true;
                }
                else if (Settings.DS_iOverflowActionIndex == 2)
                {
                    // The day count is parsed from its stored text. A value that is not a number
                    // throws here, and the job is not queued.
                    int days = Int32.Parse(Settings.DS_sNumDays);
                    JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_REMOVE_OLD_SNAPSHOTS, days));
                    OverflowActionPending = true;
                }
            }
        }

        //! Inspect various areas of disk use and indicate that overflow has been reached if too much is being used
        /*!
            \return Whether space is overflown
        */
        public bool IsArchiveOverLimit()
        {
            if (Archive != null)
            {
                // The limit is stored in megabytes. It is widened to long so the byte count cannot
                // overflow Int32: 500 gives 524,288,000 bytes. Only a size strictly above the
                // limit counts as over.
                long limit = Int32.Parse(Settings.DS_sDiskLimitSpace);

                if (Archive.archiveSize > limit * 1024 * 1024)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion overflow management
 
        #region folder harvesting

        /// <summary>
        /// Walks the given paths recursively. A folder is expanded to its files first and then its
        /// subfolders. Any path that is not an existing folder is treated as a file and added once;
        /// paths already listed are skipped. The stop flags are checked before each path. A return
        /// leaves only the current level, but each outer level checks the flags again on its next
        /// path.
        /// </summary>
        private void AddPaths(string[] paths)
        {
            long size = 0;
            foreach (string path in paths)
            {
                if (stopRequested) return;
                if (CancelAdding)
                {
                    return;
                }
                
                if (Directory.Exists(path))
                {
                    string[] files = Directory.GetFiles(path);
                    if (files != null && files.Length > 0)
                    {
                        AddPaths(files);
                    }
                    string[] folders = Directory.GetDirectories(path);
                    if (folders != null && folders.Length > 0)
                    {
                        AddPaths(folders);
                    }
                }
                else
                {
                    // The lookup ignores case and slash style, so a path already listed in another
                    // form is not added twice.
                    FileEntry entry = FindFileEntry(path);
                    if (entry == null)
                    {
                        FileInfo info = new FileInfo(path);
                        entry = new FileEntry(info.Name, info.DirectoryName);
                        StatusLabel.Text = "Adding " + entry.FullPath;
                        // A new entry starts with one snapshot. AddSnapshot fills in size through
                        // the ref argument and returns the time, which is stored as both the first
                        // and the last snapshot time.
                        entry.SnapshotCount = 1;

                        entry.FirstSnapshotTime = entry.LastSnapshotTime = Archive.AddSnapshot(entry.FullPath,ref size,entry);
                        entry.SizeBytes = size;

                        AddListEntry(entry);
                        fileEntries.Add(entry);
                    }
                }
                // The usage panel is repainted after each top-level or nested path, so the display
                // grows as files are added.
                DiskUsagePanel.Invalidate();
            }
        }

        #endregion folder harvesting      

        #region handlers

        private void OnAddFileClick(object sender, System.EventArgs e)
        {
            // A file can only be added once at least one destination is listed, because the
            // archive lives in the destinations.
            if (DestinationListBox.Items.Count == 0)
            {
                MessageBox.Show("You have not specified any folders to hold the archive of shielded files.\nYou must specify at least one such folder before adding files.\nAdd archive folders from the 'Options' Tab", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                ArchiveDialog = new AddDocumentDialog("Add Single Document", "Enter below the document file that you want to add to your shielded document list", false);
                DialogResult result = ArchiveDialog.ShowDialog();


                if (result.Equals(DialogResult.OK))
                {
                    if (!File.Exists(ArchiveDialog.PathTextBox.Text))
                    {
                        MessageBox.Show("The document does not exist", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        // A document already in the list only gets a notice. The same ADDDOC job
                        // is queued in both cases, so the work of setting it active is left to the
                        // job.
                        FileEntry existing = FindFileEntry(ArchiveDialog.PathTextBox.Text);
                        if (existing != null)
                        {
                            MessageBox.Show("The document is already in the archive.  Setting to 'active'", "Add File", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_ADDDOC, ArchiveDialog.PathTextBox.Text));
                    }
                }
            }
        }

        private void OnPlaceholderClick1(object sender, System.EventArgs e)
        {
        }

        private void OnPlaceholderClick2(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Synchronized takes a lock on this form, so this method and the other Synchronized
        /// methods here never run at the same time. Column 4 of each row is replaced in place with
        /// the share worked out against the current archive size.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RefreshArchiveSizes()
        {
            foreach (FileEntry entry in fileEntries)
            {
                ListViewItem item = entry.ListItem;
                entry.NeedsRedraw = true;
                item.SubItems.RemoveAt(4);
                item.SubItems.Insert(4, new ListViewItem.ListViewSubItem(item, FormatSizePercent(entry.SizeBytes, Archive.archiveSize)));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddLogEntry(string text, bool isDetail)
        {
            // Detail entries are logged only while the show-detail setting is on. Ordinary entries
            // are always logged.
            if (isDetail)
            {
                if (Settings.DS_bLogShowDetail)
                {
                    AddLogEntry(text);
                }
            }
            else
            {
                AddLogEntry(text);
            }
        }

        //! Warn the User when the FTP subscription has expired or is about to expire
        private void CheckSubscriptionExpiry()
        {
            // Runs on ExpiryCheckThread, which the timer starts. Settings are reloaded first so
            // SubscriptionActive and SubscriptionExpiry are current.
            LoadFtpSettings();
            if (SubscriptionActive)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    TimeSpan remaining = SubscriptionExpiry - now;
                    // One day is added and TimeSpan.Days truncates. So 12 hours left becomes 1 day
                    // 12 hours and is reported as 1 day, and 4.5 days left is reported as 5. Once
                    // the expiry time has passed, Days drops to 0 or below and the expired message
                    // is shown.
                    remaining = remaining.Add(new TimeSpan(1, 0, 0, 0));
                    if (remaining.Days <= 0)
                    {
                        ShowNotification("ZalveNor FTP", "Your ZalveNor FTP account subscription has expired and it can no longer be used\nas an FTP destination.  Please configure another FTP service, or purchase more time\n on the ZalveNor web site");
                    }
                    else if (remaining.Days <= 5)
                    {
                        string text = "Your ZalveNor FTP account subscription expires in " + remaining.Days + " days";
                        if (remaining.Days == 1)
                        {
                            // Drops the final "s" so one day reads "1 day".
                            text = text.Substring(0, text.Length - 1);
                        }
                        ShowNotification("ZalveNor FTP", text);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddLogEntry(string text)
        {
            DateTime now = DateTime.Now;
            // The stamp is the short date, the long time and a dash. The stored entry and the line
            // shown in the box are the same string.
            string stamp = now.ToShortDateString() + " " + now.ToLongTimeString() + " - ";
            Settings.DS_logEntryList.Add(stamp + text);
            // With recent-first order the newest line sits at the top, so trimming removes from
            // the bottom of the box. Index 0 of the stored list is removed, because that list is
            // oldest-first. Both lists shrink together. Empty text skips trimming, and a value
            // that is not a number ends the loop through the caught exception.
            if (logRecentFirstCheckBox.Checked)
            {
                ActivityLogListBox.Items.Insert(0, stamp + text);
                if (MaxLogEntriesTextBox.Text.Length > 0)
                {
                    try
                    {
                        while (ActivityLogListBox.Items.Count > Int32.Parse(MaxLogEntriesTextBox.Text))
                        {
                            ActivityLogListBox.Items.RemoveAt(ActivityLogListBox.Items.Count - 1);
                            Settings.DS_logEntryList.RemoveAt(0);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else
            {
                ActivityLogListBox.Items.Add(stamp + text);
                int maxEntries;
                // In oldest-first order, index 0 is the oldest line in both the box and the stored
                // list. Text that does not parse stops any trimming.
                while (Int32.TryParse(MaxLogEntriesTextBox.Text, out maxEntries) && ActivityLogListBox.Items.Count > maxEntries)
                {
                    ActivityLogListBox.Items.RemoveAt(0);
                    Settings.DS_logEntryList.RemoveAt(0);
                }
            }
        }

        public FileEntry FindFileEntry(string path)
        {
            // A copy is scanned: the search thread calls this while the queue thread adds entries.
            foreach (FileEntry entry in fileEntries.ToArray())
            {
                // Paths are matched case-insensitively by a linear scan, and the first match is
                // returned. Either separator may stand in a path (Mono gives '/', entries hold '\\').
                if (entry.FullPath.ToLower().Replace('/', '\\').Equals(path.ToLower().Replace('/', '\\')))
                {
                    return entry;
                }
            }
            return null;
        }
      
        //! A timer controlling many aspects of the running app, such as overflow management, FTP management, timed file shielding, and the tray icon UI
        /*!
        */
        private void OnTimerTick(object sender, System.EventArgs e)
        {
            //Check if we detected an archive overflow at startup
            if (archiveOverLimit)
            {
                // archiveOverLimit is set when the archive is found over its limit at startup. It
                // is cleared before the overflow action runs, so this block runs only once.
                string message = "At startup, ZalveNor detected that the archive size limit was exceeded";
                AddLogEntry(message);
                NotifyEvent("ZalveNor Event Notification", message);
                archiveOverLimit = false;
                HandleOverflowAction();
            }

            // The flag is cleared at once, so the prompt appears only once. If the user answers
            // No, the rest of this tick is skipped; later ticks go on as normal.
            if (noDestinations)
            {
                noDestinations=false;
                ShieldStatusLabel.ForeColor = Color.OrangeRed;
                ShieldStatusLabel.Text = "DISABLED - NO DESTINATIONS";
                ShieldCheckBox.Enabled = false;

                //Notify user that no destinations have been specified
                DialogResult result = MessageBox.Show(null, "There are no destinations defined.  Without destinations, ZalveNor cannot protect your documents.\nWhould you like to define a destination now?", "Add Destination", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result.Equals(DialogResult.Yes))
                {
                    ShieldStatusLabel.ForeColor = Color.OrangeRed;
                    OnAddDestinationClick(null, null);
                }
                else return;
            }

            // Each countdown counts ticks. When it reaches zero it is reset to its interval and a
            // new thread is started for the check, so the timer itself never waits on the network.
            ExpiryCheckCountdown--;
            if (ExpiryCheckCountdown == 0)
            {
                ExpiryCheckCountdown = expiryCheckInterval;
                ExpiryCheckThread = new Thread(new ThreadStart(CheckSubscriptionExpiry));
                ExpiryCheckThread.Start();
            }

            FtpUpdateCountdown--;
            if (FtpUpdateCountdown == 0)
            {
                // The countdown is reset even when no subscription is active, so the next try
                // waits a full interval.
                FtpUpdateCountdown = dailyCheckInterval;

                if (SubscriptionActive)
                {
                    FtpUpdateThread = new Thread(new ThreadStart(UpdateFtpExpiration));
                    FtpUpdateThread.Start();
                }
            }

            // The shielding countdown, the overflow recheck and scheduled uploads all pause while
            // shielding is off, there is no archive, or a password is still needed.
            if (ShieldCheckBox.Checked && Archive != null && !NeedPassword)
            {
                // Splits the remaining seconds for display: 3725 gives 1 h 2 m 5 s. The label
                // shows the value before this tick's decrement.
                int hours = SecondsUntilCheck / 3600;
                int minutes = (SecondsUntilCheck - (hours * 3600)) / 60;
                int seconds = SecondsUntilCheck % 60;

                ShieldStatusLabel.Text = "Next check: " + hours + " h " + minutes + " m " + seconds + " s";
                SecondsUntilCheck--;

                // At zero a shielding job is queued, and the countdown restarts from the saved
                // interval and unit.
                if (SecondsUntilCheck == 0)
                {
                    JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_SHIELD_ACTION, null));
                    ResetCountdown();
                }

                if (OverflowActionPending)
                {
                    // While an overflow job is pending, the limit is checked again after
                    // overflowRecheckInterval ticks. If the archive is still over, the panel is
                    // shown.
                    OverflowRecheckCountdown--;
                    if (OverflowRecheckCountdown == 0)
                    {
                        OverflowActionPending=false;
                        OverflowRecheckCountdown = overflowRecheckInterval;

                        if (IsArchiveOverLimit())
                        {
                            ShowOverflowPanel();
                        }
                    }
                }

                if (ScheduledTime.Year != 99)//First time = 99
                {
                    DateTime now = DateTime.Now;
                    // The current time is truncated to the hour to match ScheduledTime. When that
                    // hour has come, the upload starts only if the archive changed since the last
                    // upload (FtpUploadPending), and the schedule moves on to the next time either way.
                    DateTime currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
                    if (ScheduledTime <= currentHour)
                    {
                        if (FtpUploadPending)
                        {
                            AddLogEntry("Automatic FTP upload started");
                            JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_FTP_PUSH, null));
                            FtpUploadPending = false;
                        }
                        AdvanceFtpTime();
                    }
                }
            }
        }

        //! Get and verify FTP plan expiration data
        private void UpdateFtpExpiration()
        {
            // Every step of the exchange sits in the try. Any failure, such as a network error, a
            // short reply or a missing registry key, ends in the error notice below.
            try
            {
                // get the service reference
                com.zalvenor.www.Service service = new com.zalvenor.www.Service();

                int nonce;
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    byte[] buffer = new byte[4];
                    rng.GetBytes(buffer);
                    // The random value is taken modulo 29,000,000 while still unsigned, so it is
                    // never negative. The nonce therefore falls between 1,000,000 and 29,999,999.
                    nonce = 1000000 + (int)(BitConverter.ToUInt32(buffer, 0) % 29000000);
                }
                // The same key string is sent to the service as code-page 1252 bytes and then used
                // to decrypt the reply.
                string key = "KEY_PREFIX_PLACEHOLDER" + nonce;

                byte[] puData = Encoding.GetEncoding(1252).GetBytes(key);
                byte[] response = service.FtpGetExpiration(SubscriptionId, puData);

                // The reply bytes are turned back into text with the same code page before they
                // are decrypted.
                string encrypted = Encoding.GetEncoding(1252).GetString(response, 0, response.Length);

                string decrypted = Utilities.Crypto.Decrypt(key, encrypted, false);
                // The decrypted reply is split on commas. Only the first three fields are kept,
                // joined with "?". A reply with fewer than three fields throws and ends in the
                // error notice.
                string[] split = decrypted.Split(',');

                // The key is opened for writing under LocalMachine. If the key is missing,
                // OpenSubKey returns null, and the failure that follows ends in the error notice.
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DraviNo\ZalveNor", true);
               
                string accountData = split[0] + "?" + split[1] + "?" + split[2];

                // The stored value is written, the settings reloaded and the user told only when
                // the account data has changed.
                if (accountData.Equals((String)registryKey.GetValue("extended3")) == false)
                {
                    registryKey.SetValue("extended3", accountData);
                    LoadFtpSettings();
                    ShowNotification("ZalveNor FTP", "Your ZalveNor FTP account subscription information has been updated");
                }
                registryKey.Close();
            }
            catch (Exception)
            {
                NotifyEvent("ZalveNor Event Notification", "There was an error getting an update of your ZalveNor FTP account data");
            }
        }
        #endregion handlers

        #region UI event handlers

        /// <summary>
        /// The first destination decides the primary archive: an existing archive there is either
        /// used or renamed, and otherwise a new one is made. Each later destination is shown at
        /// once, and the copy of the archive is left to an ADD_DEST job.
        /// </summary>
        private void OnAddDestinationClick(object sender, System.EventArgs e)
        {
            AddFolderDialog folderDialog = new AddFolderDialog("Add Archive Folder", "In the field below, enter the name of a folder that ZalveNor can use to store a copy of the archive file");
            DialogResult result = folderDialog.ShowDialog();
            if (result.Equals(DialogResult.OK))
            {
                // A folder already listed, by exact case-sensitive text, is skipped without a
                // message.
                if (!Settings.DS_destinationList.Contains(folderDialog.FolderTextBox.Text))
                {
                    if (Settings.DS_destinationList.Count == 0)
                    {
                        // The first destination becomes the primary, at index 0.
                        Settings.DS_iPrimaryDestIndex = 0;

                        //If there is already an archive present, prompt the user and give a chance to change their mind
                        if (File.Exists(folderDialog.FolderTextBox.Text + "\\docshld2.dsv"))
                        {
                            // Yes uses the existing archive and No renames it and starts a new
                            // one. Cancel matches neither branch, so nothing is added.
                            result = MessageBox.Show("There is a ZalveNor archive already present at this destination.\nDo you want to use this as the archive?", "Add Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                            if (result.Equals(DialogResult.Yes))
                            {
                                // This constructor gets fileEntries so the existing archive's
                                // documents can be loaded into the list. isLoaded false means the
                                // file could not be read as an archive.
                                Archive = new ArchiveStore.SnapshotArchive(folderDialog.FolderTextBox.Text + "\\docshld2.dsv",fileEntries,this);
                                if (Archive.isLoaded)
                                {
                                    // A protected archive is still added, but NeedPassword pauses
                                    // the timer's shielding countdown until a password is set.
                                    if(Archive.IsPasswordProtected()==true)
                                    {
                                        MessageBox.Show("The archive is protected with a password.  You must enter\na valid matching password before adding, opening, or extracting documents\nin this archive.  Use the Options tab to set the password", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        NeedPassword = true;
                                        ShieldStatusLabel.ForeColor = Color.OrangeRed;
                                        ShieldStatusLabel.Text = "DISABLED - NEED PASSWORD";                       
                                    }
                                    DestinationListBox.Items.Add(folderDialog.FolderTextBox.Text);
                                    Settings.DS_destinationList.Add(folderDialog.FolderTextBox.Text);
                                    AddLogEntry("Added destination folder and using existing primary archive at '" + folderDialog.FolderTextBox.Text + "'");
                                    RefreshDocumentList();
                                }
                                else
                                {
                                    Archive = null;
                                    MessageBox.Show("The ZalveNor archive already present at this destination is\ninvalid or corrupt. Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                            else if (result.Equals(DialogResult.No))
                            {
                                //Rename the remote archive
                                string newName = GetNextArchiveFileName(folderDialog.FolderTextBox.Text);
                                if (newName != null)
                                {
                                    // The old archive is moved to the first free dsaNNN.dsv name.
                                    // A new, empty archive is then made under the usual name.
                                    File.Move(folderDialog.FolderTextBox.Text + "\\docshld2.dsv", folderDialog.FolderTextBox.Text + "\\" + newName);
                                    AddLogEntry("Renamed existing archive found at destination '" + folderDialog.FolderTextBox.Text + "' to '" + newName + "'");
                                    Archive = new ArchiveStore.SnapshotArchive(folderDialog.FolderTextBox.Text + "\\docshld2.dsv",this);
                                    if (Archive.isLoaded)
                                    {
                                        // The list is cleared because the new archive holds no
                                        // documents yet.
                                        DocumentListView.Items.Clear();
                                        DestinationListBox.Items.Add(folderDialog.FolderTextBox.Text);
                                        Settings.DS_destinationList.Add(folderDialog.FolderTextBox.Text);
                                        AddLogEntry("Added destination and created new primary archive at '" + folderDialog.FolderTextBox.Text + "'");
                                    }
                                    else
                                    {
                                        Archive = null;
                                        MessageBox.Show("Could not create primary archive at destination '" + folderDialog.FolderTextBox.Text + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }
                                else
                                {
                                    Archive = null;
                                    MessageBox.Show("Could not rename existing archive found at destination '" + folderDialog.FolderTextBox.Text + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                            }
                        }
                        else
                        {
                            Archive = new ArchiveStore.SnapshotArchive(folderDialog.FolderTextBox.Text + "\\docshld2.dsv",this);
                            if (Archive.isLoaded)
                            {
                                DestinationListBox.Items.Add(folderDialog.FolderTextBox.Text);
                                Settings.DS_destinationList.Add(folderDialog.FolderTextBox.Text);
                                AddLogEntry("Added destination and created new primary archive at '" + folderDialog.FolderTextBox.Text + "'");
                            }
                            else
                            {
                                Archive = null;
                                MessageBox.Show("Could not create primary archive at destination '" + folderDialog.FolderTextBox.Text + ". Destination not added", "Add Destination Folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    else
                    {
                        if (File.Exists(folderDialog.FolderTextBox.Text + "\\docshld2.dsv"))
                        {
                            result = MessageBox.Show("There is a ZalveNor archive already present at this destination.\nIf you continue, it will be overwritten with a copy of the new archive\n\nDo you want to continue and lose the data in the old archive?", "Add Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                            // For later destinations, any answer but Yes returns before the shared
                            // steps below, so nothing is added or saved.
                            if (!result.Equals(DialogResult.Yes))
                            {
                                return;
                            }
                        }
                        // The folder is shown in the box at once. The change to the settings list
                        // is left to the job.
                        DestinationListBox.Items.Add(folderDialog.FolderTextBox.Text);
                        JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_ADD_DEST, folderDialog.FolderTextBox.Text));
                    }
                }
                // These steps run after every OK, including when the folder was already listed; the
                // shield box is offered only once there is an archive.
                DiskUsagePanel.Invalidate();
                if (Archive != null)
                {
                    ShieldCheckBox.Enabled = true;
                    ShieldStatusLabel.ForeColor = Color.LightGreen;
                }
                SaveSettings();
            }
        }

        /// <summary>
        /// Saves only after initialization, with settings and list view present. The eight column
        /// widths are copied into Settings, then the whole object is serialized to dsdata2.bin in
        /// the program folder, replacing that file. Failures are written to the debug log only, not
        /// shown to the user.
        /// </summary>
        public void SaveSettings()
        {
            if (Initialized)
            {
                if (Settings != null)
                {
                    if (DocumentListView != null)
                    {
                        try
                        {
                            Settings.DS_iColWidth0 = DocumentListView.Columns[0].Width;
                            Settings.DS_iColWidth1 = DocumentListView.Columns[1].Width;
                            Settings.DS_iColWidth2 = DocumentListView.Columns[2].Width;
                            Settings.DS_iColWidth3 = DocumentListView.Columns[3].Width;
                            Settings.DS_iColWidth4 = DocumentListView.Columns[4].Width;
                            Settings.DS_iColWidth5 = DocumentListView.Columns[5].Width;
                            Settings.DS_iColWidth6 = DocumentListView.Columns[6].Width;
                            Settings.DS_iColWidth7 = DocumentListView.Columns[7].Width;
                            IFormatter formatter = new BinaryFormatter();
                            Stream stream = new FileStream(ProgramFolder + "\\dsdata2.bin", FileMode.Create, FileAccess.Write, FileShare.None);
                            formatter.Serialize(stream, Settings);
                            stream.Close();
                        }
                        catch (SerializationException ex)
                        {
                            LogDebug("saveSettings - SerializationException: " + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            LogDebug("saveSettings - Exception: " + ex.Message);
                        }
                    }
                }
            }
        }

        #endregion UI event handlers

        #region shutdown

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // When the registered shutdown message arrives, SystemShuttingDown is set so closing
            // skips the confirm prompt. The message is still passed on to the base class.
            if (ShutdownMessageId == message.Msg)
            {
                SystemShuttingDown=true;
            }        
            base.WndProc(ref message);
        }

        /// <summary>
        /// Runs on its own thread so the window is not blocked while workers stop. Settings are
        /// saved first.
        /// </summary>
        private void ExitAppThread()
        {
            LogDebug("Exit app thread - begin - saving settings");
            SaveSettings();

            if (MessageThread != null)
            {
                LogDebug("Exit app thread - aborting message thread");
                MessageThread.Abort();
            }
            // Polls every 100 ms. Each pass acts on only the first live thread in the order
            // search, message, queue, expiry. The queue thread is never aborted; the loop waits
            // for it, so the expiry thread is stopped only after the queue thread ends. The loop
            // ends when none of them are alive.
            while (true)
            {
                Thread.Sleep(100);
                if (searchThread != null && searchThread.IsAlive)
                {
                    searchThread.Abort();
                }
                else if (MessageThread != null && MessageThread.IsAlive)
                {
                    MessageThread.Abort();
                }
                else if (queueThread != null && queueThread.IsAlive)
                {
                    LogDebug("Exit app thread - waiting on archive work thread");
                    // don't close archive worker thread directly
                    // let it complete what it is doing
                }
                else if (ExpiryCheckThread != null && ExpiryCheckThread.IsAlive)
                {
                    ExpiryCheckThread.Abort();
                }
                else
                {
                    break;
                }
            }
            LogDebug("Exit app thread - finished");
            // This flag lets the next closing pass without a prompt and tells Main to call Exit
            // again.
            ShutdownComplete = true;
            // The tray icon goes and Exit runs on the window's own thread, which owns the message
            // loop (if it still runs) and the icon.
            if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { TrayIcon.Visible = false; TrayIcon.Icon = null; Application.Exit(); });
        }

        /// <summary>
        /// The first close is always cancelled and the shutdown is done on a thread. The window
        /// really closes later, once ShutdownComplete is true. The prompt is skipped when the app
        /// was set to exit without confirming or the system is shutting down.
        /// </summary>
        private void OnFormClosing(object sender, CancelEventArgs e)
        {
            if (!ShutdownComplete )
            {
                if (ExitWithoutConfirm == false)
                {
                    if (SystemShuttingDown == false)
                    {
                        DialogResult result = MessageBox.Show(null, "If you exit ZalveNor, your documents will no longer be protected\nand will be vulnerable to accidental erasure/overwrite.\n\nAre you sure you want to exit?", "Exit ZalveNor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (!result.Equals(DialogResult.Yes))
                        {
                            e.Cancel=true;
                            return;
                        }
                    }
                }

                StatusMessage = "Exiting ZalveNor...";
                StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
                StatusThread.Start();

                // stopRequested halts AddPaths at its next path. A CancelRun job is queued for the
                // job queue, and the timer is stopped so no new jobs or threads are started.
                stopRequested = true;

                if (JobQueue != null) JobQueue.Enqueue(new FtpOperation(FtpOperation.CancelRun, null));

                mainTimer.Stop();

                Thread exitThread = new Thread(new ThreadStart(ExitAppThread));
                exitThread.Start();
                e.Cancel = true;
            }
        }

        #endregion

        #region more

        private void OnIntervalTextChanged(object sender, System.EventArgs e)
        {

            // Only a whole number above zero is taken; from zero the countdown would never come round.
            int interval;
            if (Int32.TryParse(IntervalTextBox.Text, out interval) && interval > 0)
            {
                Settings.DS_sInterval = IntervalTextBox.Text;
                ResetCountdown();
                SaveSettings();
            }
        }

        private void OnIntervalIndexChanged(object sender, System.EventArgs e)
        {
            // The unit index is saved and the countdown restarted, so a new unit takes effect at
            // once.
            Settings.DS_iIntervalIndex = IntervalUnitComboBox.SelectedIndex;
            ResetCountdown();
            SaveSettings();
        }

        /// <summary>
        /// Converts the saved interval to seconds: 2 with the hours unit gives 7200. Any other unit
        /// index leaves SecondsUntilCheck as it was. Text that does not parse throws here.
        /// </summary>
        private void ResetCountdown()
        {
            int interval = Int32.Parse(Settings.DS_sInterval);
            if (IntervalUnitComboBox.SelectedIndex == 0)//Seconds
            {
                SecondsUntilCheck = interval;
            }
            else if (IntervalUnitComboBox.SelectedIndex == 1)//Minutes
            {
                SecondsUntilCheck = interval * 60;
            }
            else if (IntervalUnitComboBox.SelectedIndex == 2)//Hours
            {
                SecondsUntilCheck = interval * 3600;
            }
        }

       
        #endregion more

        #region Get help

        private void OnAboutClick(object sender, System.EventArgs e)
        {
            AboutDialog = new OptionsForm();
            AboutDialog.ShowDialog();
        }

        private void OnOverviewClick(object sender, System.EventArgs e)
        {
            Object missing = null;
            // Opens a local help page in the embedded browser. The optional navigation arguments
            // are passed as null references.
            OverviewBrowser.Navigate("file:///" + ProgramFolder + "\\overview.htm", ref missing, ref missing, ref missing, ref missing);
        }

        private void OnHowToClick(object sender, System.EventArgs e)
        {
            Object missing = null;
            OverviewBrowser.Navigate("file:///" + ProgramFolder + "\\howto.htm", ref missing, ref missing, ref missing, ref missing);
        }

        private void OnLicenseClick(object sender, System.EventArgs e)
        {
            Object missing = null;
            OverviewBrowser.Navigate("file:///" + ProgramFolder + "\\license.htm", ref missing, ref missing, ref missing, ref missing);
        }

        #endregion Get help

        #region Destinations

        private void OnRemoveDestinationClick(object sender, System.EventArgs e)
        {
            // The chosen folder and its index are kept in fields, because the REMOVE_DEST job
            // reads them rather than taking them as arguments. If nothing is selected,
            // RemovedDestination is null and the last-destination warning is skipped.
            DeleteRemovedArchive = false;
            RemovedDestination = (String)DestinationListBox.SelectedItem;
            RemovedDestinationIndex = DestinationListBox.SelectedIndex;

            if (RemovedDestination != null && DestinationListBox.Items.Count == 1)
            {
                DialogResult confirm = MessageBox.Show("Removing your last archive destination will leave your documents unprotected.\n\nAre you sure you want to remove this archive destination?", "Remove Destination Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm.Equals(DialogResult.No))
                {
                    return;
                }
            }

            // Cancel does nothing. Yes marks the archive at that folder for deletion, and No
            // removes the destination but keeps its archive. Both then queue the job and save.
            DialogResult result = MessageBox.Show(null, "Do you want to delete the archive at the destination folder you are removing?", "Remove Destination Folder", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (result.Equals(DialogResult.Cancel))
            {

            }
            else if (result.Equals(DialogResult.Yes))
            {
                DeleteRemovedArchive = true;
                JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_REMOVE_DEST, null));
                SaveSettings();
            }
            else
            {
                JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_REMOVE_DEST, null));
                SaveSettings();
            }
        }
        #endregion Destinations

        #region 'Log' events

        private void OnClearLogClick(object sender, System.EventArgs e)
        {
            DialogResult result = MessageBox.Show("Are you sure you want to clear the activity log?", "Clear Activity Log", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result.Equals(DialogResult.No))
            {
                //Do nothing
            }
            else
            {
                // The box and the stored list are cleared together so they stay in step.
                ActivityLogListBox.Items.Clear();
                Settings.DS_logEntryList.Clear();
                SaveSettings();
            }
        }

        #endregion 'Log' events

        #region operations events

        private void OnShieldNowClick(object sender, System.EventArgs e)
        {
            AddLogEntry("User initiated shielding action");
            JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_SHIELD_ACTION, null));
        }

        private void OnLogOrderChanged(object sender, System.EventArgs e)
        {
            // The new order is saved and the box rebuilt from the stored list in that order.
            Settings.DS_bLogMostRecentFirst = logRecentFirstCheckBox.Checked;
            RefreshLogList();
            SaveSettings();
        }

        private void OnMaxLogEntriesChanged(object sender, System.EventArgs e)
        {
            // Empty text is ignored while the user is typing. Text that is not a number puts back
            // the last saved value.
            if(MaxLogEntriesTextBox.Text.Length>0)
            {
                try
                {
                    int maxEntries = Int32.Parse(MaxLogEntriesTextBox.Text);
                    Settings.DS_iMaxLogEntries = maxEntries;
                    SaveSettings();
                }
                catch (Exception)
                {
                    MaxLogEntriesTextBox.Text = "" + Settings.DS_iMaxLogEntries;
                }
            }
        }
        #endregion operations events

        #region options events

        private void OnPlaceholderClick3(object sender, System.EventArgs e)
        {
        }

        private void OnAddGroupClick(object sender, System.EventArgs e)
        {
            AddGroupDialog = new ArchiveOptionsForm(this);
            AddGroupDialog.ShowDialog();
            // Sizes are refreshed after the dialog closes, since it may change the archive.
            RefreshArchiveSizes();
        }

        #endregion operations events

        #region Add By Extension

        private void OnShieldToggled(object sender, System.EventArgs e)
        {

            DialogResult result = DialogResult.None;
            // Turning shielding off asks for confirmation unless the overflow panel is showing;
            // the panel itself clears the box, so no prompt is needed there. If the user declines,
            // the box is checked again.
            if (ShieldCheckBox.Checked == false)
            {
                if (OverflowWarningPanel == null || !OverflowWarningPanel.Visible)
                {
                    result = MessageBox.Show(null, "If you disable ZalveNor, your documents will no longer be protected\nand will be vulnerable to accidental erasure/overwrite.\n\nAre you sure you want to disable?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                }
                if (result.Equals(DialogResult.Yes) || (OverflowWarningPanel != null && OverflowWarningPanel.Visible) )
                {
                    ShieldStatusLabel.ForeColor = Color.OrangeRed;
                    ShieldStatusLabel.Text = "SHIELDING IS DISABLED!!!";
                    if(Initialized)AddLogEntry("Shielding DISABLED by user");

                }
                else
                {
                    ShieldCheckBox.Checked = true;
                }
            }
            else
            {
                if (Initialized) AddLogEntry("Shielding ENABLED by user");
                ShieldStatusLabel.ForeColor = Color.LightGreen;
            }
            if (Archive != null)
            {
                // The archive's share of its limit, used for the tray text. A 250 MB archive with
                // a 500 MB limit gives 50. Settings are saved only when an archive exists.
                long limit = (long)Int32.Parse(Settings.DS_sDiskLimitSpace) * 1024 * 1024;
                float percent = (float)(Archive.archiveSize * 100) / (float)limit;
                UpdateTrayText((int)percent);
                Settings.DS_bEnabled = ShieldCheckBox.Checked;
                SaveSettings();
            }
                 
        }
    
        private void OnSysTrayToggled(object sender, System.EventArgs e)
        {
        // The tray icon follows the box. The choice is saved, and the tray text updated, only when
        // an archive exists.
        if (sysTrayCheckBox.Checked)
            {
                TrayIcon.Visible = true;
            }
            else
            {
                TrayIcon.Visible=false;
            }
            if (Archive != null)
            {
                long limit = (long)Int32.Parse(Settings.DS_sDiskLimitSpace) * 1024 * 1024;
                float percent = (float)(Archive.archiveSize * 100) / (float)limit;
                UpdateTrayText((int)percent);
                Settings.DS_bSysTray = sysTrayCheckBox.Checked;
                SaveSettings();
            }
        }
        #endregion Add By Extension
    }
}
