/*
 * Handles the options panel, the file-list commands and the FTP transfers of the main form. Most
 * handlers copy a control's value into AppSettings and call SaveSettings at once, so each change
 * is stored as soon as it is made. Remove, deactivate and password maintenance are not done here:
 * they are queued as FtpOperation items on ActionQueue. Remove, deactivate and the options panel
 * first pass a password prompt whenever a hash is stored and no UnlockedKey is present. The FTP
 * methods report progress through ftpOperationString and FTPPercent, which PaintProgressBar draws.
 * They stop on abortRequested or StopRequested, clear FtpBusy when done and start a status thread
 * running BackgroundTask.
 */
namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Security.Cryptography;

	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{
        // All change-checked status settings are now saved
        private void UpdateDiskUsageAndTray(object sender, System.EventArgs e)
        {
            // Tray icon visibility follows the checkbox at once, even before Archive exists; the
            // tray setting is only stored and saved once an archive is loaded.
            if (OptionSysTray.Checked)
            {
                TrayIcon.Visible = true;
            }
            else
            {
                TrayIcon.Visible = false;
            }

            // this is so the settings look good during startup
            if (Archive != null)
            {

                // set the archive values in case the limit was changed
                    long size = (long)System.Int32.Parse(AppSettings.DS_sDiskLimitSpace) * 1024 * 1024;
                    // The cast to long comes before the two multiplications, so a limit such as
                    // 4096 MB (4,294,967,296 bytes) does not overflow int. Example: limit "100"
                    // gives 104,857,600 bytes, and an archive of 52,428,800 bytes gives 50
                    // percent.
                    float percent = (float)(Archive.LengthInBytes * 100) / size;

                    // The percent is truncated toward zero for the tooltip, so 49.9 shows as 49.
                    UpdateTrayText((int)percent);

                // set other values
                AppSettings.DS_bSysTray = OptionSysTray.Checked;

                // save settings
                SaveSettings();
            }
        }


		// check to see which autostart option was selected and make appropriate
		// registry entry
		private bool ApplyAutoStartRegistry()
		{
			Microsoft.Win32.RegistryKey rk;
			// The Run value starts the executable from AppFolder with the "/min" argument.
			string runStr = Path.Combine(AppFolder, "ZalveNor.exe")+" /min";
			bool isSuccess = true;
			// Type 0 removes the Run entry if present, and type 1 creates the Run key if needed
			// and writes the entry. Any other value leaves the registry untouched.
			if (AppSettings.DS_iAutoStartType == 0)
			{
				// OpenSubKey with true opens the key writable; it returns null when the key is
				// missing, and then there is nothing to remove.
				rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",true);
				if (rk != null)
				{
					if (rk.GetValue("ZalveNor")!=null)
					{
						rk.DeleteValue("ZalveNor");
					}
					rk.Close();
				}
			}
			else if (AppSettings.DS_iAutoStartType == 1)
			{
				rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
				if (rk != null)
				{
					rk.SetValue("ZalveNor",runStr);
					rk.Close();
				}
			}
			// isSuccess is never changed, so the result is true on every path; registry exceptions
			// pass to the caller.
			return isSuccess;
		}

        private void PaintDiskUsageBar(object sender, PaintEventArgs e)
        {
            if ((AppSettings != null) && (Archive != null))
            {
                // Same size and percent formula as UpdateDiskUsageAndTray; keep the two in step
                // when changing either.
                long size = (long)System.Int32.Parse(AppSettings.DS_sDiskLimitSpace) * 1024 * 1024;
                float percent = (float)(Archive.LengthInBytes * 100) / size;
                // Bar width example: a 300 px panel at 50 percent gives 150 - 2 = 148 px. Above
                // 100 percent, the Min on the next lines clamps the bar to the panel width.
                int max = (int)(DiskUsagePanel.Width * percent / 100) - 2;
                int height = DiskUsagePanel.Height;
                max = Math.Min(max, DiskUsagePanel.Width);
                SolidBrush brush, fontBrush;
                float fontStart = max + 5;

                fontBrush = new SolidBrush(Color.Gray);
                // Text starts 5 px past the bar's end but no further right than 100 px from the
                // panel's edge. In a 300 px panel, a 250 px bar puts the text at x = 200.
                if (max > DiskUsagePanel.Width - 100)
                {
                    fontStart = DiskUsagePanel.Width - 100;
                }

                // Green below 75 percent, yellow from 75 to below 90, red from 90 up.
                if (percent < 75)
                    brush = new SolidBrush(Color.Green);
                else if (percent < 90)
                    brush = new SolidBrush(Color.Yellow);
                else
                    brush = new SolidBrush(Color.Red);

                e.Graphics.FillRectangle(brush, 0, 0, max, height);
                // Size is shown in megabytes with two decimals from "{0:f}", so 52,428,800 bytes
                // shows as "50.00 Mb".
                float sizeMb= ((float) Archive.LengthInBytes) / (1024*1024);
                Font font = new Font("Arial",8,FontStyle.Bold);
                e.Graphics.DrawString(((int)percent) + "%  (" + String.Format("{0:f}",sizeMb) + " Mb)", 
                    font, fontBrush, fontStart, 0);

                // The brushes and font are created on every paint, so they are released here each
                // time.
                brush.Dispose();
                fontBrush.Dispose();
                font.Dispose();

                // set the icon change
                UpdateTrayText((int)percent);

                // The item-count label is refreshed on each paint of the bar.
                NumItemsLabel.Text = "" + FileListView.Items.Count;
            }
        }

        private void UpdateTrayText(int i)
        {
            // Tooltip text is the active or disabled state, a line break, then the truncated
            // percent from the caller.
            if (ShieldCheckBox.Checked)
                TrayIcon.Text = "ZalveNor (Active)" + Environment.NewLine + "Archive at " + i + "%";
            else
                TrayIcon.Text = "ZalveNor (Disabled)" + Environment.NewLine + "Archive at " + i + "%";
        }

		private void LayoutControlsOnResize(object sender, System.EventArgs e)
        {
            // Example: form width 800 and FTPBox width 200 give ActivityBox 525. The label sits 15
            // px right of the box and 6 px down, and FTPBox sits 30 px right of the label and 5 px
            // up.
            ActivityBox.Width = this.Width - (75 + FTPBox.Width);
            FtpLabel.Location = new Point(ActivityBox.Location.X + ActivityBox.Width + 15, ActivityBox.Location.Y + 6);
            FTPBox.Location = new Point(FtpLabel.Location.X + 30, FtpLabel.Location.Y - 5);

            // AppSettings can still be null for resize events during startup. Once it exists,
            // every resize step writes and saves the window size.
            if (AppSettings != null)
            {
                AppSettings.DS_iWindowWidth = this.Width;
                AppSettings.DS_iWindowHeight = this.Height;
                SaveSettings();
            }
		}

        private void RestoreFromTray(object sender, EventArgs e)
        {
            // Show comes before restoring the state because MinimizeToTrayOrTaskbar may have
            // hidden the form entirely.
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }

		/// <summary>
		/// Returns true for an empty string. Char.IsDigit accepts any Unicode decimal digit, not
		/// just 0 to 9, and a null argument throws.
		/// </summary>
		public bool IsAllDigits(string parseStr)
		{
			for (int i=0;i<parseStr.Length;i++)
			{
				if (!Char.IsDigit(parseStr[i]))
				{
					return false;
				}
			}
			return true;
		}

        // the disk limit value was changed
        private void OnDiskLimitChanged(object sender, System.EventArgs e)
        {
            // Only a whole number greater than zero is saved.
            int limit;
            // The text is saved rather than the parsed number, so "007" is stored as typed. Every
            // valid keystroke triggers a save.
            if (int.TryParse(DiskLimitTextBox.Text, out limit) && limit > 0)
            {
                AppSettings.DS_sDiskLimitSpace = DiskLimitTextBox.Text;
                SaveSettings();
            }
        }

        // the number of days was changed
        private void OnNumDaysChanged(object sender, System.EventArgs e)
        {
			// Only a whole number is saved.
			int days;
			// Unlike the disk limit, zero and negative numbers pass this check and are saved.
			if (int.TryParse(NumDaysTextBox.Text, out days))
			{
				AppSettings.DS_sNumDays = NumDaysTextBox.Text;
				SaveSettings();
            }
        }

		private void SelectOverflowActionFirst(object sender, System.EventArgs e)
		{
			// Only the index is stored here; of the three choices, only the third also acts at
			// once.
			AppSettings.DS_iOverflowActionIndex = 0;
			SaveSettings();
		}

		private void SelectOverflowActionSecond(object sender, System.EventArgs e)
		{
			AppSettings.DS_iOverflowActionIndex = 1;
			SaveSettings();
		}

		private void SelectOverflowActionThird(object sender, System.EventArgs e)
		{
			AppSettings.DS_iOverflowActionIndex = 2;
			// Choosing the third action runs HandleOverflowAction immediately when the archive is
			// already over its limit, before saving.
			if (IsArchiveOverLimit())
			{
				HandleOverflowAction();
			}
			SaveSettings();
		}

        private void MinimizeToTrayOrTaskbar(object sender, System.EventArgs e)
        {
            // Reads the stored tray setting rather than the checkbox.
            if (AppSettings.DS_bSysTray)
                this.Visible = false;
            else
                this.WindowState = FormWindowState.Minimized;
        }

        private void OnShowDetailsClick(object sender, System.EventArgs e)
        {
            // Nulls are passed, so ShowSelectedFileDetails gets no sender or event data from this
            // path.
            ShowSelectedFileDetails(null, null);
        }

        private void OnPlaceholderClick(object sender, EventArgs e)
        {
        }

		// clear all of the sort icons
		private void ClearColumnSortImages()
		{
			// Assumes at least eight columns; an ImageIndex of -1 removes the header image.
			FileListView.Columns[0].ImageIndex = -1;
			FileListView.Columns[1].ImageIndex = -1;
			FileListView.Columns[2].ImageIndex = -1;
			FileListView.Columns[3].ImageIndex = -1;
			FileListView.Columns[4].ImageIndex = -1;
			FileListView.Columns[5].ImageIndex = -1;
			FileListView.Columns[6].ImageIndex = -1;
			FileListView.Columns[7].ImageIndex = -1;
		}
		
		// sort the columns, also set the correct images in the headers
		private void OnColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
		{
			ClearColumnSortImages();
			// Clicking the sorted column again flips the order, with image 2 for descending and 1
			// for ascending. A different column always starts ascending with image 1.
			if (e.Column == LVItemSorter.ColumnToSort) 
			{
				if (LVItemSorter.Order == SortOrder.Ascending) 
				{
					FileListView.Columns[e.Column].ImageIndex = 2;
					LVItemSorter.Order = SortOrder.Descending;
				}
				else 
				{
					FileListView.Columns[e.Column].ImageIndex = 1;
					LVItemSorter.Order = SortOrder.Ascending;
				}
			} 
			else 
			{
				FileListView.Columns[e.Column].ImageIndex = 1;
				LVItemSorter.ColumnToSort = e.Column;
				LVItemSorter.Order = SortOrder.Ascending;
			}
			// Sort runs last, after the column and order have been updated.
			FileListView.Sort();
		}

        // remove selected item
        private void OnRemoveDocumentsClick(object sender, System.EventArgs e)
        {
			if (!HasArchiveLoaded())
			{
				return;
			}
			// The prompt appears only when no key is unlocked and a password hash is stored;
			// anything but OK stops the removal.
			if ((UnlockedKey==null) && (AppSettings.DS_bArrPasswordHash.Length>0))
			{
                PasswordDialog passwordDlg = new PasswordDialog(this);
                DialogResult result = passwordDlg.ShowDialog();
                if (!result.Equals(DialogResult.OK))
				{
					return;
				}
			}
			if (FileListView.SelectedItems.Count > 0)
			{
				// The warning is shown only with a selection, and only after the password step has
				// passed.
				DialogResult result=MessageBox.Show("Removal of documents will leave you no snapshots of"+
					" those documents and thus unable to recover them.\n\nIf you simply do not want"+
					" new snapshots, you may use 'De-Activate' instead.\n\nAre you sure you want to remove?",
					"Remove Document",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Warning);
				if (result.Equals(DialogResult.Yes))
				{
					// The removal is only queued, with a null argument; nothing is removed in this
					// method.
					ActionQueue.Enqueue(new FtpOperation(CommandEnum.REMOVE_DOCUMENT_PATH,null));
				}
			}
		}

        private void OnDeactivateDocumentsClick(object sender, EventArgs e)
        {
			if (!this.HasArchiveLoaded())
			{
				return;
			}
			// Same password gate as removal, but there is no confirmation step before queuing.
			if ((UnlockedKey==null) && (AppSettings.DS_bArrPasswordHash.Length>0))
			{
                PasswordDialog passwordDlg = new PasswordDialog(this);
                DialogResult result = passwordDlg.ShowDialog();
                if (!result.Equals(DialogResult.OK))
				{
					return;
				}
			}
			if (FileListView.SelectedItems.Count > 0)
			{
				ActionQueue.Enqueue(new FtpOperation(CommandEnum.DE_ACTIVATE_DOCUMENT,null));
			}
        }

		private void OnBlankEventHandler(object sender, EventArgs e)
		{
		}

		private void OnDetailsButtonClick(object sender, EventArgs e)
		{
			ShowSelectedFileDetails(sender,e);
		}

		private void OnRemoveButtonClick(object sender, EventArgs e)
		{
			OnRemoveDocumentsClick(sender,e);
		}

		private void OnSettingsButtonClick(object sender, EventArgs e)
		{
			OpenSettingsDialog(sender,e);
		}


		private void OnShowOptionsPanelClick(object sender, EventArgs e)
		{
			RequirePasswordThenShowPanel(sender,e);
		}

		private void OnSelectAllClick(object sender, EventArgs e)
		{
			// Selection is set item by item across all items in FileListView.
			foreach (ListViewItem lv in FileListView.Items)
			{
				lv.Selected = true;
			}
		}

		private void OnDeactivateButtonClick(object sender, EventArgs e)
		{
			this.OnDeactivateDocumentsClick(sender,e);
		}

		private void OnAddDocumentButtonClick(object sender, EventArgs e)
		{
			this.AddSingleDocument(sender,e);
		}

		private void OnArchiveOptionsButtonClick(object sender, EventArgs e)
		{
			this.ShowOptionsDialog(sender,e);
		}

		// copy the log entries to the clipboard
		private void CopyLogToClipboard(object sender, EventArgs e)
		{
			
			// Each entry is followed by a line break. An empty log puts an empty string on the
			// clipboard.
			string s = "";
			foreach (string ss in AppSettings.DS_logEntryList)
			{
				s += ss + Environment.NewLine;
			}
			Clipboard.SetDataObject(s);
		}

		// the disk limit text was changed
		private void OnDiskLimitLeave(object sender, System.EventArgs e)
		{
			// Refills the interval box, not the disk limit box, from the stored setting when it is
			// empty, as OnIntervalEnter does.
			if (IntervalTextBox.Text.Length == 0)
				IntervalTextBox.Text = AppSettings.DS_sInterval;
			try
			{
				// Empty text raises FormatException and too large a number raises
				// OverflowException. Zero or negative numbers are turned into a FormatException
				// here, so every bad entry ends in the same catch.
				if (Int32.Parse(DiskLimitTextBox.Text) <= 0)
				{
					throw new FormatException();
				}
				// Stored before IsArchiveOverLimit so the check uses the new limit. Lowering 100
				// to 40 with a 50 MB archive triggers the overflow action at once.
				AppSettings.DS_sDiskLimitSpace = DiskLimitTextBox.Text;
				if (IsArchiveOverLimit())
				{
					HandleOverflowAction();
				}
			}
			catch (Exception)
			{
				// Restores the last stored value; SaveSettings below still runs after an invalid
				// entry.
				DiskLimitTextBox.Text = AppSettings.DS_sDiskLimitSpace;
				MessageBox.Show("Invalid entry - must be a number greater than zero","Error",
					MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
			SaveSettings();
		}

		private void OnShowGridChanged(object sender, System.EventArgs e)
		{
			// Grid lines on the list and the stored setting both follow the checkbox.
			if (OptionShowGrid.Checked)
			{
				FileListView.GridLines = true;
				AppSettings.DS_bShowGrid = true;
			}
			else
			{
				FileListView.GridLines = false;
				AppSettings.DS_bShowGrid = false;
			}
			SaveSettings();
		}

		private void OnDigitKeyPressInterval(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Setting Handled drops the typed character, while Backspace and other control
			// characters still pass. The next three handlers use the same filter.
			if (!(Char.IsControl(e.KeyChar) || Char.IsDigit(e.KeyChar)))
			{
				e.Handled = true;
			}
		}

		private void OnDigitKeyPressDays(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (!(Char.IsControl(e.KeyChar) || Char.IsDigit(e.KeyChar)))
			{
				e.Handled = true;
			}
		}

		private void OnDigitKeyPressLimit(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (!(Char.IsControl(e.KeyChar) || Char.IsDigit(e.KeyChar)))
			{
				e.Handled = true;
			}
		}

		private void OnIntervalEnter(object sender, System.EventArgs e)
		{
			// An empty box is refilled from the stored value when it gains focus.
			if (IntervalTextBox.Text.Length == 0)
				IntervalTextBox.Text = AppSettings.DS_sInterval;
		}

		private void OnNumDaysEnter(object sender, System.EventArgs e)
		{
			if (NumDaysTextBox.Text.Length == 0)
				NumDaysTextBox.Text = AppSettings.DS_sNumDays;
		}

		private void OnMaxLogEntriesEnter(object sender, System.EventArgs e)
		{
			if (MaxLogEntriesBox.Text.Length == 0)
				MaxLogEntriesBox.Text = ""+AppSettings.DS_iMaxLogEntries;
		}


		private void OnDigitKeyPressCount(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (!(Char.IsControl(e.KeyChar) || Char.IsDigit(e.KeyChar)))
			{
				e.Handled = true;
			}
		}

		// the event handler for the Options button
		private void RequirePasswordThenShowPanel(object sender, System.EventArgs e)
		{
			if (!this.HasArchiveLoaded())
			{
				return;
			}
			// Same password gate as removal; the panel is shown only once it passes.
			if ((UnlockedKey==null) && (AppSettings.DS_bArrPasswordHash.Length>0))
			{
                PasswordDialog passwordDlg = new PasswordDialog(this);
                DialogResult result = passwordDlg.ShowDialog();
                if (!result.Equals(DialogResult.OK))
				{
					return;
				}
			}
			OptionPanel.Visible = true;
		}

		private void OnLogDetailCheckedChanged(object sender, System.EventArgs e)
		{
			AppSettings.DS_bLogShowDetail = OptionShowDetail.Checked;
			SaveSettings();
		}

		// add a doc type
		private void OnAddDocumentTypeClick(object sender, System.EventArgs e)
		{
			DocTypeForm docTypeDlg = new DocTypeForm();
			DialogResult result = docTypeDlg.ShowDialog();
			if (result.Equals(DialogResult.OK))
			{
				// The extension gets a leading dot if missing, so description "Text" with "txt"
				// becomes "Text (.txt)". An empty extension ends the method without adding
				// anything.
				string str = docTypeDlg.ExtensionTextBox.Text;
				if (str==null || str.Length==0)  return;
				if (!str.StartsWith(".")) str = "."+str;
				DocumentTypeList.Items.Add(docTypeDlg.DescriptionTextBox.Text+" ("+str+")", true);
				if (!AppSettings.DS_documentTypeList.Contains(docTypeDlg.DescriptionTextBox.Text+" ("+str+")"))
				{
					AppSettings.DS_documentTypeList.Add(docTypeDlg.DescriptionTextBox.Text+" ("+str+")");
					// Checked flags are kept by position, so index Count-1 is the entry just
					// appended.
					AppSettings.DS_bDocumentTypeChecked[AppSettings.DS_documentTypeList.Count-1] = true;
					SaveSettings();
				}
			}
		}

		private void OnRemoveDocumentTypeClick(object sender, System.EventArgs e)
		{
			object obj = DocumentTypeList.SelectedItem;
			// The first entry, at index 0, cannot be removed, and nothing happens without a
			// selection.
			if ((obj!=null) && (DocumentTypeList.SelectedIndex!=0))
			{
				string str = (string) DocumentTypeList.SelectedItem;
				if (AppSettings.DS_documentTypeList.Contains(str))
				{
					// The checked flags are kept by position, so those after the removed type move up one.
					int index = AppSettings.DS_documentTypeList.IndexOf(str);
					// Example: flags [T,F,T,T], removing index 1, become [T,T,T,T]. The last slot
					// keeps its old value.
					Array.Copy(AppSettings.DS_bDocumentTypeChecked, index + 1, AppSettings.DS_bDocumentTypeChecked, index, AppSettings.DS_bDocumentTypeChecked.Length - index - 1);
					AppSettings.DS_documentTypeList.Remove(str);
					SaveSettings();
				}
				// The list item is removed even when the settings did not hold that text.
				DocumentTypeList.Items.Remove(str);
			}
		}

		private void OnAddMonitoredFolderClick(object sender, System.EventArgs e)
		{
			FolderEntryDialog folderDlg = new FolderEntryDialog("Add Monitored Folder","In the field below, enter the name of a folder that ZalveNor will monitor to automatically add documents to the archive");
			DialogResult result = folderDlg.ShowDialog();
			if (result.Equals(DialogResult.OK))
			{
				// Duplicates are compared by exact, case-sensitive text here, unlike excluded
				// folders, which are lowercased first.
				if (!AppSettings.DS_autoFoldersList.Contains(folderDlg.filename.Text))
				{
					AppSettings.DS_autoFoldersList.Add(folderDlg.filename.Text);
					MonitoredFolderList.Items.Add(folderDlg.filename.Text);
					SaveSettings();
				}
			}
		}

		private void OnRemoveMonitoredFolderClick(object sender, System.EventArgs e)
		{
			// SelectedItem is null when nothing is selected, and then nothing is changed.
			string str = (string) MonitoredFolderList.SelectedItem;
			if (str != null)
			{
				if (AppSettings.DS_autoFoldersList.Contains(str))
				{
					AppSettings.DS_autoFoldersList.Remove(str);
				}
				MonitoredFolderList.Items.Remove(str);
				SaveSettings();
			}
		}

		// clicked change box for add subfolders
		private void OnAutoAddSubfoldersChanged(object sender, System.EventArgs e)
		{
			// The four exclude-folder controls are enabled only while subfolders are included.
			AppSettings.DS_bAutoAddSubfolders = includeSubfoldersCheck.Checked;
			if (AppSettings.DS_bAutoAddSubfolders) 
			{
				OptionAutoFolderAdd.Enabled = true;
				OptionAutoFolderView.Enabled = true;
				OptionAutoFolderExclude.Enabled = true;
				ExcludedFolderList.Enabled = true;
			}
			else
			{
				OptionAutoFolderAdd.Enabled = false;
				OptionAutoFolderView.Enabled = false;
				OptionAutoFolderExclude.Enabled = false;
				ExcludedFolderList.Enabled = false;
			}
			SaveSettings();
		}

		private void OnDocumentTypeItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			// ItemCheck fires before the state changes, so NewValue holds the coming state. An
			// Indeterminate value leaves the flag as it was but still saves.
			if (e.NewValue.Equals(System.Windows.Forms.CheckState.Checked))
			{
				AppSettings.DS_bDocumentTypeChecked[e.Index]=true;
			}
			else if (e.NewValue.Equals(System.Windows.Forms.CheckState.Unchecked))
			{
				AppSettings.DS_bDocumentTypeChecked[e.Index]=false;
			}
			SaveSettings();
		}

		// url is changed go weblink in IE instead
		private void OnBrowserBeforeNavigate(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			string url = (string) e.uRL;
			if (url.Equals("http://www.vendor-site.example/purchase.html"))
			{
				System.Diagnostics.Process.Start("IExplore.exe", "http://www.vendor-site.example/purchase.html");
				e.cancel = true;
			}
			else if (!url.StartsWith(AppFolder))
			{
				if (!url.StartsWith("file://"))
				{
					e.cancel =true;
				}
			}
		}

		private void OnNotifyOverflowChanged(object sender, System.EventArgs e)
		{
			AppSettings.DS_bNotifyOverflow = OptionNotifyOverflow.Checked;
			SaveSettings();
		}


		// test to see if byte arrays of equal in length and content
		private bool AreHashesEqual(byte[] b1, byte[] b2)
		{
			// Lengths are compared first; two empty arrays count as equal, and a null argument
			// throws.
			if (b1.Length != b2.Length) return false;
			for (int i=0;i<b1.Length;i++)
			{
				if (b1[i] != b2[i])
					return false;
			}
			return true;
		}

		// checks to be sure that the archive is not null
		private bool HasArchiveLoaded()
		{
			if (Archive == null)
				return false;
			else return true;
		}

		// event for setting password options
		private void OnApplyPasswordClick(object sender, System.EventArgs e)
		{
			MD5 md5 = MD5.Create();
			// When all three boxes hold the same text, for example all empty, the method returns
			// without any message.
			if (NewPasswordBox.Text.Equals(ConfirmNewPasswordBox.Text) &&
				NewPasswordBox.Text.Equals(CurrentPasswordBox.Text))
				return;
			// Rejects an empty current password when one is stored, and a non-empty one when none
			// is stored.
			if ((CurrentPasswordBox.Text.Length == 0) && (AppSettings.DS_bArrPasswordHash.Length != 0) 
				|| (CurrentPasswordBox.Text.Length != 0) && (AppSettings.DS_bArrPasswordHash.Length == 0))
			{
				MessageBox.Show("Sorry, incorrect password","Apply Password",
					MessageBoxButtons.OK,MessageBoxIcon.Warning);
				return;
			}
			byte[] oldHash = AppSettings.DS_bArrPasswordHash;
			// The current text is hashed with MD5 over its Windows-1252 bytes, as the new password
			// is below, so equal text gives equal hashes. The result is only compared when a hash
			// is stored.
			byte[] oldHashToCompare = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(CurrentPasswordBox.Text));
			if ( (!AreHashesEqual(oldHash,oldHashToCompare)) && (AppSettings.DS_bArrPasswordHash.Length!=0) )
			{
				MessageBox.Show("Sorry, incorrect password","Apply Password",
					MessageBoxButtons.OK,MessageBoxIcon.Warning);
				return;
			}
			else if (NewPasswordBox.Text != ConfirmNewPasswordBox.Text)
			{
				MessageBox.Show("New passwords don't match","Apply Password",
					MessageBoxButtons.OK,MessageBoxIcon.Warning);
				return;
			}
			// PreviousPasswordHash and NewPasswordHash are both set before the maintenance
			// operation is queued.
			PreviousPasswordHash = AppSettings.DS_bArrPasswordHash;
			// An empty new password stores an empty hash, which the password gates treat as no
			// password set.
			if (NewPasswordBox.Text.Length == 0)
			{
				NewPasswordHash = new byte[0];
				AppSettings.DS_bArrPasswordHash = new byte[0];
				Archive.PrintArchive(false);
			}
			else
			{
				NewPasswordHash = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(NewPasswordBox.Text));
				AppSettings.DS_bArrPasswordHash = NewPasswordHash;
				Archive.PrintArchive(true);
			}
			// All three boxes are cleared after a successful change.
			NewPasswordBox.Text="";
			ConfirmNewPasswordBox.Text="";
			CurrentPasswordBox.Text="";
			SaveSettings();
			addToLog("Password reset successfully");
						
			// Maintenance (code 5) rewrites the archive from the old password to the new one.
			ActionQueue.Enqueue(new FtpOperation(5,null));
			MessageBox.Show("Password reset successfully!","Apply Password",
				MessageBoxButtons.OK,MessageBoxIcon.Information);
		}

		private void OnEmailChanged(object sender, System.EventArgs e)
		{
			// Saved on each text change, so every keystroke writes the settings; the next two
			// handlers behave the same way.
			AppSettings.DS_sEmail = EmailTextBox.Text;
			SaveSettings();
		}


		private void OnNotifyEmailChanged(object sender, System.EventArgs e)
		{
			AppSettings.DS_bNotifyEmail = OptionEmailNotify.Checked;
			SaveSettings();
		}

		private void OnSmtpServerChanged(object sender, System.EventArgs e)
		{
			AppSettings.DS_sSMTPServer = SmtpServerBox.Text;
			SaveSettings();
		}


		private void OnAbortFtpClick(object sender, System.EventArgs e)
		{
			// The question is asked only while a transfer runs; answering No leaves everything
			// unchanged.
			if (FtpBusy)
			{
				DialogResult result=MessageBox.Show(
					"There is an FTP transfer active.  If you abort it, the\ndestination archive file will be incomplete and corrupt.\n\nDo you want to abort the FTP transfer?",
					"Warning",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Warning);
				if (result.Equals(DialogResult.No))
				{
					return;
				}
			}
			// The flag is set only while a transfer runs; set at any other time, it would stop the
			// next transfer.
			if (FtpBusy)
			{
				abortRequested = true;
			}
		}

		private void OnSnapshotLimitChanged(object sender, System.EventArgs e)
		{
			// Indices 0 to 5 store the same number, and 6 to 10 store 10, 20, 50, 100 and 200, so
			// index 8 stores 50. Any other index, such as -1, leaves the setting unchanged but
			// still saves.
			switch (SnapshotLimitComboBox.SelectedIndex)
			{
				case 0: AppSettings.DS_iSnapshotLimit = 0;
					break;
				case 1: AppSettings.DS_iSnapshotLimit = 1;
					break;
				case 2: AppSettings.DS_iSnapshotLimit = 2;
					break;
				case 3:AppSettings.DS_iSnapshotLimit = 3;
					break;
				case 4:AppSettings.DS_iSnapshotLimit = 4;
					break;
				case 5: AppSettings.DS_iSnapshotLimit = 5;
					break;
				case 6: AppSettings.DS_iSnapshotLimit = 10;
					break;
				case 7: AppSettings.DS_iSnapshotLimit = 20;
					break;
				case 8: AppSettings.DS_iSnapshotLimit = 50;
					break;
				case 9: AppSettings.DS_iSnapshotLimit = 100;
					break;
				case 10:AppSettings.DS_iSnapshotLimit = 200;
					break;
			}
			SaveSettings();
		}


		private void OnEmptyKeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
		}

		
		private void OnListKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if ( FileListView.SelectedItems.Count > 0 )
			{
				// The Delete key goes through the same archive check, password gate and
				// confirmation as the remove button.
				if (e.KeyCode.Equals(System.Windows.Forms.Keys.Delete))
				{
					OnRemoveDocumentsClick(null,null);
				}
			}
		}

        private void BringListToFront(object sender, System.EventArgs e)
        {
            FileListView.BringToFront();
        }

		private void OnAddExcludedFolderClick(object sender, System.EventArgs e)
		{
			FolderEntryDialog folderDlg = new FolderEntryDialog("Add Excluded Folder","In the field below, enter the name of a folder that ZalveNor will exclude when automatically adding documents to the archive");
			DialogResult result = folderDlg.ShowDialog();
			if (result.Equals(DialogResult.OK))
			{
				// Lowercased before the duplicate check and storage, so "C:\Temp" and "c:\temp"
				// count as one folder.
				string folder = folderDlg.filename.Text.ToLower();
				if (!AppSettings.DS_autoExcludeFoldersList.Contains(folder))
				{
					AppSettings.DS_autoExcludeFoldersList.Add(folder);
					ExcludedFolderList.Items.Add(folder);
					SaveSettings();
				}
			}
		}

		private void OnRemoveExcludedFolderClick(object sender, System.EventArgs e)
		{
			string str = (string) ExcludedFolderList.SelectedItem;
			if (str != null)
			{
				if (AppSettings.DS_autoExcludeFoldersList.Contains(str))
				{
					AppSettings.DS_autoExcludeFoldersList.Remove(str);
				}
				ExcludedFolderList.Items.Remove(str);
				SaveSettings();
			}
		}

		// draw the ftp progress with the current operation and percentage
		private void PaintProgressBar(object sender, PaintEventArgs e)
		{
			// Nothing is drawn while the operation string is empty, which is its state after each
			// transfer ends.
			if (ftpOperationString.Length > 0)
			{
				SolidBrush brush = new SolidBrush(Color.LightGreen);
				// Integer arithmetic: a 200 px box at 37 percent fills 74 px.
				e.Graphics.FillRectangle(brush, 0, 0, FTPBox.Width * FTPPercent / 100, FTPBox.Height);
				brush.Dispose();
				string text = ftpOperationString + " " + FTPPercent.ToString() + "%";
				SizeF textSize = e.Graphics.MeasureString(text, SystemFonts.DefaultFont);
				// The measured text size centres the label both ways in the box.
				e.Graphics.DrawString(text, SystemFonts.DefaultFont, Brushes.DimGray,
					new PointF(FTPBox.Width / 2 - textSize.Width / 2, FTPBox.Height / 2 - textSize.Height / 2));
			}
		}

		// upload the archive file to the ftp server, with a progress bar
		private void UploadArchiveToFtp()
		{
			try
			{
				// The local file's length is the denominator for the upload percent.
				FileInfo localFile = new FileInfo(ftpTempPath);

                FtpTransfer.FtpConnection ftpClientMan = new FtpTransfer.FtpConnection(FtpHost, FtpUser, FtpPassword);
				ftpClientMan.Connect();
				string destDir = AppSettings.DS_sFtpFolder;
				// The upload goes to a temporary name and is renamed to the final name only when
				// not aborted, so that name is only replaced by a complete upload.
				string tmpFile = "docshld2_tmp.dsv";
				ftpClientMan.UploadFTP(ftpTempPath,Path.Combine(destDir,tmpFile));
				ftpOperationString = "Uploading";
				FTPPercent = 0;
				totalTransferred = 0;
				bool abortFlag = false;
				while (true)
				{
					// Both flags are checked before each chunk; an abort ends the loop and skips
					// the rename.
					if (abortRequested || StopRequested)
					{
						abortFlag = true;
						break;
					}
					long bytesUploaded = ftpClientMan.UploadOneK();
					totalTransferred += bytesUploaded;
					// Example: 512,000 of 2,048,000 bytes gives 25. The loop ends on a chunk of
					// zero or less, after that pass has also repainted the box.
					FTPPercent = (int)((totalTransferred * 100)/localFile.Length);
					FTPBox.Invalidate();
					if (bytesUploaded <= 0)
						break;
				}
				if (!abortFlag)
					ftpClientMan.RenameFTPFile(Path.Combine(destDir,tmpFile), Path.Combine(destDir,"docshld2.dsv"));
				ftpClientMan.FTPDisconnect();
				if (abortFlag)
				{
					// abortRequested is reset so the next transfer starts clean; StopRequested is
					// not reset here.
					abortRequested = false;
					addToLog("FTP upload aborted by user");
					StatusMessage = "ZalveNor FTP upload aborted";
				}
				else
				{
					addToLog("FTP upload finished without errors");
					StatusMessage = "ZalveNor FTP upload complete";
				}
				// A new status thread runs BackgroundTask with the StatusMessage just set, after
				// an abort as well as after success.
				StatusThread = new Thread(new ThreadStart(this.BackgroundTask));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				// Errors are queued on Notifier rather than shown directly.
				Message em = new Message();
				em.Caption="FTP error";
				em.Content="Error copying to FTP server";
				em.Buttons = MessageBoxButtons.OK;
				em.Icon = MessageBoxIcon.Asterisk;
				Notifier.Enqueue(em);
				WriteDebugLog("FTP send error: "+ex.Message);
				addToLog("Failed FTP upload");
			}
			// The temporary file is not deleted here. Its path is added to DS_filesToDeleteList
			// and saved, whether the upload succeeded or failed.
			if (File.Exists(ftpTempPath))
			{
				AppSettings.DS_filesToDeleteList.Add(ftpTempPath);
				SaveSettings();
			}
			// Cleared on both the success and error paths, so PaintProgressBar stops drawing;
			// FtpBusy is released last.
			ftpOperationString = "";
			FTPBox.Invalidate();
            FtpBusy = false;
		}

		// delete archive on ftp
		private void DeleteArchiveFromFtp()
		{
			try
			{
                FtpTransfer.FtpConnection ftpClientMan = new FtpTransfer.FtpConnection(FtpHost, FtpUser, FtpPassword);
				ftpClientMan.Connect();
				string destDir = AppSettings.DS_sFtpFolder;
				// Deletes only the final archive name on the server, not the temporary upload
				// name.
				ftpClientMan.DeleteFTP(Path.Combine(destDir,"docshld2.dsv"));
				ftpClientMan.FTPDisconnect();
				addToLog("Archive on FTP server deleted");
				StatusMessage = "ZalveNor FTP deletion complete";
				StatusThread = new Thread(new ThreadStart(this.BackgroundTask));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				Message em = new Message();
				em.Caption="FTP error";
				em.Content="Error deleting archive file from FTP server";
				em.Buttons = MessageBoxButtons.OK;
				em.Icon = MessageBoxIcon.Asterisk;
				Notifier.Enqueue(em);
				WriteDebugLog("FTP delete error: "+ex.Message);
				addToLog("Failed FTP delete");
			}
            FtpBusy = false;
		}

		// Open up the FTP server and grab a copy of the file
		private void DownloadArchiveFromFtp()
		{
			// Download sets FtpBusy itself; the upload and delete methods only clear it.
			FtpBusy = true;

			Random r = new Random();
			FileInfo localFile = new FileInfo(FtpLocalPath);
			// Next(1000, 10000) yields 1000 to 9999, giving a name such as "ftp4821.dsv" in the
			// temp folder.
			ftpTempPath = Path.GetTempPath()+"ftp"+r.Next(1000,10000)+".dsv";
			long byteSize;
			try
			{
                FtpTransfer.FtpConnection ftpClientMan = new FtpTransfer.FtpConnection(FtpHost, FtpUser, FtpPassword);
                ftpClientMan.Connect();
				string destDir = AppSettings.DS_sFtpFolder;
				// The server-side size is read first as the percent denominator: 256,000 bytes of
				// 1,024,000 gives 25.
				byteSize = ftpClientMan.getFileSize(Path.Combine(destDir,"docshld2.dsv"));
				ftpClientMan.DownloadFTP(Path.Combine(destDir,"docshld2.dsv"),ftpTempPath);
				ftpOperationString = "Downloading";
				FTPPercent = 0;
				totalTransferred = 0;
				bool abortFlag = false;
				while (true)
				{
					if (abortRequested || StopRequested)
					{
						abortFlag = true;
						break;
					}
					long bytesDownloaded = ftpClientMan.DownloadOneK();
					totalTransferred += bytesDownloaded;
					FTPPercent = (int)((totalTransferred * 100)/byteSize);
					FTPBox.Invalidate();
					if (bytesDownloaded <= 0)
						break;
				}
				ftpClientMan.FTPDisconnect();
				// Only a finished download replaces the local file.
				if (!abortFlag && File.Exists(FtpLocalPath))
				{
					// Setting Normal clears read-only so Delete succeeds. The delete is needed
					// because File.Move throws when the destination exists.
					File.SetAttributes(FtpLocalPath,FileAttributes.Normal);
					File.Delete(FtpLocalPath);
				}
				if (abortFlag)
				{
					abortRequested = false;
					addToLog("FTP download aborted by user");
					StatusMessage = "ZalveNor FTP download aborted";
				}
				else
				{
					// Only a download that was not aborted moves the temporary file into place.
					File.Move(ftpTempPath,FtpLocalPath);
					addToLog("FTP download finished without errors");
					StatusMessage = "ZalveNor FTP download complete";
				}
				StatusThread = new Thread(new ThreadStart(this.BackgroundTask));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				Message em = new Message();
				em.Caption="FTP error";
				em.Content="Error copying archive file from FTP server";
				em.Buttons = MessageBoxButtons.OK;
				em.Icon = MessageBoxIcon.Asterisk;
				Notifier.Enqueue(em);
				WriteDebugLog("FTP download error: "+ex.Message);
				addToLog("Failed FTP download");
			}
			ftpOperationString = "";
			FTPBox.Invalidate();
            FtpBusy = false;
		}

		// event for applying all of the ftp settings
		private void OnSaveFtpSettingsClick(object sender, System.EventArgs e)
		{
			// The server, user and both password boxes are required; the FTP folder may be empty.
			if ((FtpServerBox.Text.Length == 0) || (UserNameBox.Text.Length == 0) ||
				(ConfirmBox.Text.Length == 0) || (PasswordBox.Text.Length == 0))
			{
				MessageBox.Show("You must enter information in all FTP fields");
				return;
			}
			else if (!PasswordBox.Text.Equals(ConfirmBox.Text))
			{
				MessageBox.Show("Passwords don't match");
				return;
			}
			AppSettings.DS_sFtpServer = FtpServerBox.Text;
			AppSettings.DS_sFtpUsername = UserNameBox.Text;
			// SelectedIndex is stored as-is, so it is -1 when nothing is chosen.
			AppSettings.DS_iFtpAutoPref = AutoFtpCombo.SelectedIndex;
			AppSettings.DS_iFtpAutoHour = AutoHourCombo.SelectedIndex;
			AppSettings.DS_sFtpFolder = FtpFolderBox.Text;
			// The FTP password is stored as the Windows-1252 bytes of the text, and both password
			// boxes are then cleared.
			AppSettings.DS_bArrFtpPassword = Encoding.GetEncoding(1252).GetBytes(PasswordBox.Text);
			PasswordBox.Text = "";
			ConfirmBox.Text = "";
			SaveSettings();
			// LoadFtpSettings runs after SaveSettings, so it sees the values just stored.
			LoadFtpSettings();
			MessageBox.Show("FTP settings saved!");

		}
	}
}
