/*
 * Handles the option and document controls of the main window. Most setting handlers write the
 * control's value into the shared Settings object and then call SaveSettings, so the stored
 * settings follow the controls. Some handlers also act at once: the auto-start choice rewrites the
 * Run registry values, a new disk limit or the remove-old overflow choice can call
 * HandleOverflowAction, and a password change queues a maintenance job. Document actions such as
 * remove, deactivate, drop and FTP upload are put on JobQueue as FtpOperation jobs rather than
 * done here. The FTP transfer methods touch the progress bar only through Invoke, check
 * FtpAbortRequested between chunks and clear FtpBusy on both their success and error paths.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO;

using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ZalveNor
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Makes the Run value named ZalveNor match DS_iAutoStartType. Type 0 removes it from both
		/// the current-user and machine keys. Type 1 writes it for the current user and removes the
		/// machine one. Type 2 writes it for the machine and removes the user one. Any other type
		/// changes nothing.
		/// </summary>
		private void UpdateAutoStartRegistry()
		{
			RegistryKey key;
			// Windows runs this command at logon. For a ProgramFolder of C:\App it is
			// C:\App\ZalveNor.exe /min.
			string command = ProgramFolder + "\\ZalveNor.exe /min";
			if (Settings.DS_iAutoStartType == 0)
			{
				// Passing true opens the key for writing. OpenSubKey returns null when the key
				// does not exist, and the check below handles that case.
				key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
				if (key != null)
				{
					if (key.GetValue("ZalveNor") != null)
					{
						key.DeleteValue("ZalveNor");
					}
					key.Close();
				}
				try
				{
					key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
				}
				catch (System.Security.SecurityException)
				{
					// A user who is not an administrator cannot write the machine key; its value stays.
					key = null;
				}
				if (key != null)
				{
					if (key.GetValue("ZalveNor") != null)
					{
						key.DeleteValue("ZalveNor");
					}
					key.Close();
				}
			}
			else if (Settings.DS_iAutoStartType == 1)
			{
				// CreateSubKey opens the key, or creates it if it is missing, so the value can be
				// set even when the profile has no Run key yet.
				key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
				if (key != null)
				{
					key.SetValue("ZalveNor", command);
					key.Close();
				}
				try
				{
					key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
				}
				catch (System.Security.SecurityException)
				{
					// A user who is not an administrator cannot write the machine key; its value stays.
					key = null;
				}
				if (key != null)
				{
					if (key.GetValue("ZalveNor") != null)
					{
						key.DeleteValue("ZalveNor");
					}
					key.Close();
				}
			}
			else if (Settings.DS_iAutoStartType == 2)
			{
				// A value under the machine Run key is started at logon for every user, not only
				// the current one.
				key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
				if (key != null)
				{
					key.SetValue("ZalveNor", command);
					key.Close();
				}
				key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
				if (key != null)
				{
					if (key.GetValue("ZalveNor") != null)
					{
						key.DeleteValue("ZalveNor");
					}
					key.Close();
				}
			}
		}
    
		/// <summary>
		/// Each of the three auto-start handlers sets the type before calling
		/// UpdateAutoStartRegistry, because that method reads the type from Settings. The handler
		/// then saves.
		/// </summary>
		private void OnAutoStartMachineSelected(object sender, EventArgs e)
		{
			Settings.DS_iAutoStartType = 2;
			UpdateAutoStartRegistry();

			SaveSettings();
		}
    
		private void OnAutoStartUserSelected(object sender, EventArgs e)
		{
			Settings.DS_iAutoStartType = 1;
			UpdateAutoStartRegistry();
            
			SaveSettings();
		}
    
		private void OnAutoStartDisabledSelected(object sender, EventArgs e)
		{
			Settings.DS_iAutoStartType = 0;
			UpdateAutoStartRegistry();

			SaveSettings();
		}

		/// <summary>
		/// Draws the archive size as a bar showing its share of the disk limit, with a text label.
		/// For example, a limit of "500" gives 524,288,000 bytes. An archive of 393,216,000 bytes
		/// then gives percent 75.0 and a yellow bar. On a 300-pixel panel the bar is 300*75/100-2 =
		/// 223 wide.
		/// </summary>
		private void OnDiskUsagePaint(object sender, PaintEventArgs e)
		{
			if  (Settings != null && Archive != null)
			{
				// The limit is stored in megabytes. It is cast to long before the multiplication
				// so that limits above 2047 MB do not overflow int. int.Parse needs numeric text,
				// and the handlers in this file only store text that parsed as a positive number.
				long limitBytes = ((long)int.Parse(Settings.DS_sDiskLimitSpace) * 1024 * 1024);
				float percent = (float)(Archive.archiveSize * 100L) / limitBytes;
				int barWidth = (int)(DiskUsagePanel.Width * percent / 100.0f) - 2;
				int barHeight = DiskUsagePanel.Height;
				
				// Over the limit, percent passes 100. At 150% the width would be 448 on a
				// 300-pixel panel, so it is capped at 300.
				barWidth = Math.Min(barWidth, DiskUsagePanel.Width);
				
				float textX;
				SolidBrush barBrush;
				SolidBrush textBrush;
				
				textX = barWidth + 5;
				textBrush = new SolidBrush(Color.Gray);
				
				// The text normally starts 5 pixels after the bar. A long bar would push it past
				// the edge, so it is held 100 pixels from the right. In the 223-pixel example, 228
				// becomes 200.
				if (barWidth > (DiskUsagePanel.Width - 100)) 
				{
					textX = DiskUsagePanel.Width - 100; 
				}

				// Below 75% the bar is green, from 75% up to just under 90% it is yellow, and from
				// 90% it is red.
				if (percent < 75.0)
				{
					barBrush = new SolidBrush(Color.Green);
				}
				else if (percent < 90.0)
				{
					barBrush = new SolidBrush(Color.Yellow);
				}
				else
				{
					barBrush = new SolidBrush(Color.Red);
				}
				
				e.Graphics.FillRectangle(barBrush, 0, 0, barWidth, barHeight);

				// The size is divided by 1024*1024, the same megabyte unit the limit uses, and
				// shown with {0:f} fixed-point formatting.
				float sizeMb = (Archive.archiveSize / (float)(1048576));

				using (Font font = new Font("Arial", 8, FontStyle.Bold))
				{
					e.Graphics.DrawString((int)percent + "%  (" + string.Format("{0:f}", sizeMb) + " Mb)" , font, textBrush, textX, 0);
				}

				barBrush.Dispose();
				textBrush.Dispose();

				// The tray tooltip is refreshed on every repaint with the truncated percent, so
				// 75.9 shows as 75.
				UpdateTrayText((int)percent);
			}
		}

		/// <summary>
		/// The tooltip shows Active or Disabled from the shield checkbox, then the archive percent
		/// on a second line.
		/// </summary>
		private void UpdateTrayText(int percentUsed)
		{
			if (ShieldCheckBox.Checked)
			{
				TrayIcon.Text = "ZalveNor (Active)" + System.Environment.NewLine + "Archive at " + percentUsed + "%";
			}
			else
			{
				TrayIcon.Text = "ZalveNor (Disabled)" + System.Environment.NewLine + "Archive at " + percentUsed + "%";				
			}
		}

		/// <summary>
		/// Sizes the status label to the window width minus 75 pixels and the progress bar width.
		/// It places the FTP label 15 pixels to the label's right and the bar 30 pixels right of
		/// that label. The window size is saved on every resize event, and the Settings null check
		/// lets this run before Settings is set.
		/// </summary>
		private void OnFormResize(object sender, EventArgs e)
		{
			StatusLabel.Width = this.Width - (75 + FtpProgressBar.Width);
			FtpLabel.Location = new Point(StatusLabel.Location.X + StatusLabel.Width + 15, StatusLabel.Location.Y + 6);
			FtpProgressBar.Location = new Point(FtpLabel.Location.X + 30, FtpLabel.Location.Y - 2);
			
			if (Settings != null)
			{
				Settings.DS_iWindowWidth = this.Width;
				Settings.DS_iWindowHeight = this.Height;

				SaveSettings();
			}
		}

		private void RestoreFromTray(object sender, EventArgs e)
		{
			// Show reverses the Visible = false that OnMinimizeToTray sets, and the Normal state
			// reverses a plain minimize.
			this.Show();
			this.WindowState = FormWindowState.Normal;
		}

		/// <summary>
		/// Returns true for an empty string. char.IsDigit also accepts Unicode decimal digits
		/// outside 0-9.
		/// </summary>
		public bool IsAllDigits(string value)
		{
			for (int i = 0; i < value.Length; i++)
			{
				if (!char.IsDigit(value[i])) 
				{
					return false;
				}
			}
			return true;
		}

		private void OnDiskLimitChanged(object sender, EventArgs e)
		{
			// Only a whole number greater than zero is saved.
			int limit;
			// TryParse fails on empty text and on values above int.MaxValue, such as 3000000000.
			// Text that fails stays in the box, but the stored limit keeps its previous value.
			if (int.TryParse(DiskLimitTextBox.Text, out limit) && limit > 0)
			{
				Settings.DS_sDiskLimitSpace = DiskLimitTextBox.Text;

				SaveSettings();
			}
		}
		
		private void OnNumDaysChanged(object sender, EventArgs e)
		{
			// Only a whole number greater than zero is saved: the queue thread parses it.
			int days;
			// For example, "0", "" and "99999999999" are all left unsaved.
			if (int.TryParse(NumDaysTextBox.Text, out days) && days > 0)
			{
				Settings.DS_sNumDays = NumDaysTextBox.Text;

				SaveSettings();
			}
		}
		
		/// <summary>
		/// The overflow action is stored as an index: 0 warn, 1 new archive, 2 remove old.
		/// </summary>
		private void OnOverflowWarnSelected(object sender, EventArgs e)
		{
			Settings.DS_iOverflowActionIndex = 0;
			SaveSettings();
		}
		
		
		private void OnOverflowNewArchiveSelected(object sender, EventArgs e)
		{
			Settings.DS_iOverflowActionIndex = 1;
			SaveSettings();
		}
		
		/// <summary>
		/// Only this overflow choice acts at once, and only when the archive is already over its
		/// limit.
		/// </summary>
		private void OnOverflowRemoveOldSelected(object sender, EventArgs e)
		{
			Settings.DS_iOverflowActionIndex = 2;

			if (IsArchiveOverLimit())
			{
				HandleOverflowAction();
			}

			SaveSettings();
		}

		private void OnMinimizeToTray(object sender, EventArgs e)
		{
			// With tray mode on, the window is hidden so only the tray icon remains, and
			// RestoreFromTray brings it back. Otherwise the window is minimized normally.
			if (Settings.DS_bSysTray)
			{
				this.Visible = false;
			}
			else
			{
				this.WindowState = FormWindowState.Minimized;
			}
		}

		private void OnDocumentListDoubleClick(object sender, EventArgs e)
		{
			// A double click opens details for the selection, the same as the View menu.
			OpenSelectedDocumentDetails(null, null);
		}

		private void OnNoOpClicked(object sender, EventArgs e)
		{
			
		}

		/// <summary>
		/// Clicking the current sort column flips its order, while a different column starts
		/// ascending. The list is then re-sorted.
		/// </summary>
		private void OnListColumnClick(object sender, ColumnClickEventArgs e)
		{
			if (e.Column == ListSorter.SortColumn)
			{
				if (ListSorter.Order == SortOrder.Ascending)
				{
					ListSorter.Order = SortOrder.Descending;
				}
				else
				{
					ListSorter.Order = SortOrder.Ascending;
				}
			}
			else
			{
				ListSorter.SortColumn = e.Column;
				ListSorter.Order = SortOrder.Ascending;
			}
			DocumentListView.Sort();
		}

		private void OnRemoveDocumentsClicked(object sender, EventArgs e)
		{
			// Removal asks for confirmation first. The queued job carries only the operation code;
			// its data argument is null.
			if (DocumentListView.SelectedItems.Count > 0)
			{
				DialogResult result = MessageBox.Show("Removal of documents will leave you no snapshots of those documents and thus unable to recover them.\nIf you simply do not want new snapshots, you may use 'De-Activate' instead.\n\nAre you sure you want to remove?", "Remove Document", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

				if (result.Equals(DialogResult.Yes))
				{
					JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_REMOVE_DOCS, null));
				}
			}
		}

		private void OnDeactivateDocumentsClicked(object sender, EventArgs e)
		{
			// Deactivation is queued without confirmation, unlike removal.
			if (DocumentListView.SelectedItems.Count > 0)
			{
				JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_TOGGLE_ACTIVE, null));
			}
		}

		private void OnPlaceholderClicked(object sender, EventArgs e)
		{
		}

		private void OnPlaceholderEventB(object sender, EventArgs e)
		{
		}

		private void OnViewMenuClicked(object sender, EventArgs e)
		{
			OpenSelectedDocumentDetails(sender, e);			
		}

		/// <summary>
		/// Each menu handler here forwards to the matching button handler, so menu and button
		/// behave the same.
		/// </summary>
		private void OnRemoveMenuClicked(object sender, EventArgs e)
		{
			OnRemoveDocumentsClicked(sender, e);
		}

		private void OnExtractMenuClicked(object sender, EventArgs e)
		{
			OnExtractClick(sender, e);
		}

		private void OnMarkColorMenuClicked(object sender, EventArgs e)
		{
			ShowColorsDialog(sender, e);
		}

		private void OnSelectAllClicked(object sender, EventArgs e)
		{
			foreach (ListViewItem item in DocumentListView.Items)
			{
				item.Selected = true;
			}
		}

		private void OnDeactivateMenuClicked(object sender, EventArgs e)
		{
			OnDeactivateDocumentsClicked(sender, e);
		}

		private void OnAddSingleMenuClicked(object sender, EventArgs e)
		{
			OnAddFileClick(sender, e);
		}

		private void OnAddGroupMenuClicked(object sender, EventArgs e)
		{
			OnAddGroupClick(sender, e);
		}

		/// <summary>
		/// Each log entry is followed by a newline, so the copied text ends with one. An empty log
		/// copies an empty string.
		/// </summary>
		private void CopyLogToClipboard(object sender, EventArgs e)
		{
			string logText = "";

			foreach(string entry in Settings.DS_logEntryList)
			{
				logText = logText + entry + System.Environment.NewLine;
			}
			
			System.Windows.Forms.Clipboard.SetDataObject(logText);
		}

		/// <summary>
		/// Runs when the disk limit box is validated. An empty interval box is first refilled from
		/// the stored interval.
		/// </summary>
		private void OnDiskLimitValidating(object sender, EventArgs e)
		{
			if (IntervalTextBox.Text.Length == 0)
			{
				IntervalTextBox.Text = Settings.DS_sInterval;
			}

			try
			{
				// A value of zero or less throws FormatException, so it shares the catch with
				// unparseable text. Both cases restore the last stored limit and show the error.
				if (int.Parse(DiskLimitTextBox.Text) <= 0)
				{
					throw new FormatException();
				}
                
				// The new limit is stored before the archive is checked against it and overflow
				// handling runs.
				Settings.DS_sDiskLimitSpace = DiskLimitTextBox.Text;

				if (IsArchiveOverLimit())
				{
					HandleOverflowAction();
				}
			}
			catch (Exception)
			{
				DiskLimitTextBox.Text = Settings.DS_sDiskLimitSpace;
				MessageBox.Show("Invalid entry - must be a number greater than zero", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			// Settings are saved whether or not the entry was accepted.
			SaveSettings();
		}

		private void OnGridLinesToggled(object sender, EventArgs e)
		{
			if (showGridCheckBox.Checked)
			{
				DocumentListView.GridLines = true;
				Settings.DS_bShowGrid = true;
			}
			else
			{
				DocumentListView.GridLines = false;
				Settings.DS_bShowGrid = false;
			}
			
			SaveSettings();
		}
		
		/// <summary>
		/// Blocks printable keys other than digits, while control keys such as Backspace still
		/// pass. Pasted text does not come through KeyPress, so the change and validating handlers
		/// still parse what is in the box.
		/// </summary>
		private void OnDiskLimitKeyPress(object sender, KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		private void OnIntervalKeyPress(object sender, KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}
		
		private void OnNumDaysKeyPress(object sender, KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// When focus enters an empty box, it is refilled with the stored value. The two handlers
		/// below do the same for their boxes.
		/// </summary>
		private void OnIntervalEnter(object sender, EventArgs e)
		{
			if (IntervalTextBox.Text.Length == 0)
			{
				IntervalTextBox.Text = Settings.DS_sInterval;
			}
		}
		
		private void OnNumDaysEnter(object sender, EventArgs e)
		{
			if (NumDaysTextBox.Text.Length == 0)
			{
				NumDaysTextBox.Text = Settings.DS_sNumDays;
			}
		}
		
		private void OnMaxLogEntriesEnter(object sender, EventArgs e)
		{
			if (MaxLogEntriesTextBox.Text.Length == 0)
			{
				MaxLogEntriesTextBox.Text = "" + Settings.DS_iMaxLogEntries;
			}
		}

		private void OnMaxLogEntriesKeyPress(object sender, KeyPressEventArgs e)
		{
			if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
			{
				e.Handled = true;
			}
		}

		private void ShowColorsDialog(object sender, EventArgs e)
		{
			// The colors dialog is shown by making it visible, not modally.
			colorsDialog.Visible = true;
		}

		private void OnLogShowDetailChanged(object sender, EventArgs e)
		{
			Settings.DS_bLogShowDetail = logShowDetailCheckBox.Checked;

			SaveSettings();
		}

		/// <summary>
		/// Adds a type as "Description (.ext)" and adds a missing leading dot to the extension, so
		/// "Notes" and "txt" give "Notes (.txt)". Duplicates are checked on the whole string, so
		/// one extension with two descriptions can be added twice.
		/// </summary>
		private void OnAddDocumentTypeClicked(object sender, EventArgs e)
		{
			AddDocumentTypeDialog dialog = new AddDocumentTypeDialog();
			DialogResult result = dialog.ShowDialog();
			
			if (result.Equals(DialogResult.OK))
			{
				string extension = dialog.ExtensionTextBox.Text;

				if (!extension.StartsWith("."))
				{
					extension = "." + extension;
				}

				if (!Settings.DS_documentTypeList.Contains(dialog.DescriptionTextBox.Text + " (" + extension + ")"))
				{
					DocumentTypeCheckList.Items.Add(dialog.DescriptionTextBox.Text + " (" + extension + ")", true);
					Settings.DS_documentTypeList.Add(dialog.DescriptionTextBox.Text + " (" + extension + ")");
					// Checked flags are kept by list position, so the new type's flag goes at
					// Count - 1.
					Settings.DS_bDocumentTypeChecked[Settings.DS_documentTypeList.Count-1] = true;

					SaveSettings();
				}
			}
		}

		private void OnRemoveDocumentTypeClicked(object sender, EventArgs e)
		{
			if (DocumentTypeCheckList.SelectedItem != null)
			{
				string documentType = (string)DocumentTypeCheckList.SelectedItem;
				if (Settings.DS_documentTypeList.Contains(documentType))
				{
					// The checked flags are kept by position, so those after the removed type move up one.
					int index = Settings.DS_documentTypeList.IndexOf(documentType);
					// With flags [T,F,T,T], removing index 1 copies 4-1-1 = 2 flags from index 2
					// to index 1, giving [T,T,T,T]. The last slot keeps its old value.
					Array.Copy(Settings.DS_bDocumentTypeChecked, index + 1, Settings.DS_bDocumentTypeChecked, index, Settings.DS_bDocumentTypeChecked.Length - index - 1);
					Settings.DS_documentTypeList.Remove(documentType);
					SaveSettings();
				}
				// The list box item is removed even when the type was not in the settings list.
				DocumentTypeCheckList.Items.Remove(documentType);
			}
		}
		
		private void OnAddMonitoredFolderClicked(object sender, EventArgs e)
		{
			AddFolderDialog dialog = new AddFolderDialog("Add Monitored Folder", "In the field below, enter the name of a folder that ZalveNor will monitor to automatically add documents to the archive");
			DialogResult result = dialog.ShowDialog();

			if (result.Equals(DialogResult.OK))
			{
				// Duplicates are found by exact, case-sensitive text, so "C:\Docs" and "c:\docs"
				// can both be added here. Excluded folders are lowercased before their check.
				if (!Settings.DS_autoFoldersList.Contains(dialog.FolderTextBox.Text))
				{
					Settings.DS_autoFoldersList.Add(dialog.FolderTextBox.Text);
					MonitoredFolderListBox.Items.Add(dialog.FolderTextBox.Text);

					SaveSettings();
				}
			}
		}

		private void OnRemoveMonitoredFolderClicked(object sender, EventArgs e)
		{
			string folder = (string)MonitoredFolderListBox.SelectedItem;
			if (folder != null)
			{
				Settings.DS_autoFoldersList.Remove(folder);
				MonitoredFolderListBox.Items.Remove(folder);

				SaveSettings();
			}
		}

		private void OnAutoAddSubfoldersToggled(object sender, EventArgs e)
		{
			Settings.DS_bAutoAddSubfolders = autoSubfoldersCheckBox.Checked;
			// The excluded-folder controls are enabled only while subfolders are added
			// automatically.
			if (Settings.DS_bAutoAddSubfolders)
			{
				ExcludedFoldersLabel.Enabled = true;
				AddExcludedFolderButton.Enabled = true;
				RemoveExcludedFolderButton.Enabled = true;
				ExcludedFolderListBox.Enabled = true;
			}
			else
			{
				ExcludedFoldersLabel.Enabled = false;
				AddExcludedFolderButton.Enabled = false;
				RemoveExcludedFolderButton.Enabled = false;
				ExcludedFolderListBox.Enabled = false;
			}
			SaveSettings();
		}

		/// <summary>
		/// ItemCheck fires before the box changes, so the new state comes from e.NewValue. An
		/// Indeterminate state leaves the flag as it is. e.Index is used as the settings position,
		/// which relies on the add and remove handlers keeping the check list and
		/// DS_documentTypeList in the same order.
		/// </summary>
		private void OnDocumentTypeItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (e.NewValue.Equals(CheckState.Checked))
			{
				Settings.DS_bDocumentTypeChecked[e.Index] = true;
			}
			else if (e.NewValue.Equals(CheckState.Unchecked))
			{
				Settings.DS_bDocumentTypeChecked[e.Index] = false;
			}
			SaveSettings();
		}

		private void OnBrowserBeforeNavigate(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			string url = (string)e.uRL;
			
			// The purchase page is opened in a separate browser process, and navigation inside the
			// embedded control is cancelled.
			if (url.Equals("http://www.vendor.example/purchase.html"))
			{
				Process.Start("IExplore.exe","http://www.vendor.example/purchase.html");
				e.cancel = true;
			}
			else if (!url.StartsWith(ProgramFolder))
			{
				if (!url.StartsWith("file://"))
				{
					e.cancel = true;
				}
			}	
		}

		private void OnFileDragEnter(object sender, DragEventArgs e) 
		{
			// Dropping is refused while the shield is off or no archive is loaded. Data that is
			// not a file drop gets no effect set here.
			if (!ShieldCheckBox.Checked)
			{
				e.Effect = DragDropEffects.None;
			}
			else
			{
				if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
				{
					if (Archive == null)
					{
						e.Effect = DragDropEffects.None;
					}
					else
					{
						e.Effect = DragDropEffects.All;
					}
				}
			}
		}

		private void OnFileDragDrop(object sender, DragEventArgs e) 
		{
			// The dropped paths are stored before the job is queued, because the job carries null
			// and the paths are kept on the form.
			this.DroppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
			JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_DROP, null));
		}

		private void OnNotifyOverflowToggled(object sender, EventArgs e)
		{
			Settings.DS_bNotifyOverflow = notifyOverflowCheckBox.Checked;
			
			SaveSettings();
		}

		/// <summary>
		/// Compares lengths first, then byte by byte, and returns at the first difference.
		/// </summary>
		private bool AreBytesEqual(byte[] first, byte[] second)
		{
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int i = 0; i < first.Length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}

		private bool IsArchiveAvailable()
		{
			// The archive counts as unavailable while none is loaded or a password is still
			// required.
			if (Archive == null || NeedPassword)
			{
				return false;
			}
			return true;
		}

		private void OnApplyPasswordClicked(object sender, EventArgs e)
		{
			MD5 md5 = MD5.Create();

			// When all three boxes hold the same text, including all empty, nothing changes and no
			// message is shown.
			if (NewPasswordTextBox.Text.Equals(ConfirmNewPasswordTextBox.Text) && NewPasswordTextBox.Text.Equals(CurrentPasswordTextBox.Text))
			{
				return;
			}

			// The attempt fails when exactly one side is empty. For example, with no password set,
			// typing anything as the current password is rejected.
			if ((CurrentPasswordTextBox.Text.Length == 0 && Settings.DS_bArrPasswordHash.Length != 0) || (CurrentPasswordTextBox.Text.Length != 0 && Settings.DS_bArrPasswordHash.Length == 0))
			{
				MessageBox.Show("Sorry, incorrect password", "Apply Password", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				return;
			}

			byte[] storedHash = Settings.DS_bArrPasswordHash;
			// The stored and entered hashes are both MD5 digests of the password's Windows-1252
			// bytes.
			byte[] enteredHash = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(CurrentPasswordTextBox.Text));

			// With no stored hash the comparison is skipped; the check above has already required
			// an empty current password in that case.
			if (!AreBytesEqual(storedHash, enteredHash) && Settings.DS_bArrPasswordHash.Length != 0)
			{
				MessageBox.Show("Sorry, incorrect password", "Apply Password", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else if (NewPasswordTextBox.Text != ConfirmNewPasswordTextBox.Text)
			{
				MessageBox.Show("New passwords don't match", "Apply Password", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				// OldPasswordHash and NewPasswordHash are both set before the OPER_MAINT job is
				// queued below.
				OldPasswordHash = Settings.DS_bArrPasswordHash;

				// An empty new password removes protection: the stored hash becomes empty and the
				// archive's protection flag is cleared.
				if (NewPasswordTextBox.Text.Length == 0)
				{
					NewPasswordHash = new byte[0];
					Settings.DS_bArrPasswordHash = new byte[0];
					Archive.WriteProtectionFlag(false);
				}
				else
				{
					NewPasswordHash = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(NewPasswordTextBox.Text));
					Settings.DS_bArrPasswordHash = NewPasswordHash;
					// An archive found with a password is already encrypted with it: compaction keeps its key.
					if (NeedPassword) OldPasswordHash = NewPasswordHash;
					// Clearing NeedPassword lets IsArchiveAvailable report the archive as usable
					// again.
					NeedPassword = false;
					Archive.WriteProtectionFlag(true);
				}

				NewPasswordTextBox.Text = "";
				ConfirmNewPasswordTextBox.Text = "";
				CurrentPasswordTextBox.Text = "";

				JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_MAINT, null));
				SaveSettings();

				AddLogEntry("Password reset successfully");
				MessageBox.Show("Password reset successfully!", "Apply Password", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		private void OnEmailChanged(object sender, EventArgs e)
		{
			Settings.DS_sEmail = EmailTextBox.Text;

			SaveSettings();
		}

		private void OnNotifyEmailToggled(object sender, EventArgs e)
		{
			Settings.DS_bNotifyEmail = notifyEmailCheckBox.Checked;

			SaveSettings();
		}

		private void OnSmtpServerChanged(object sender, EventArgs e)
		{
			Settings.DS_sSMTPServer = SmtpServerTextBox.Text;

			SaveSettings();
		}

		private void OnAbortFtpClicked(object sender, EventArgs e)
		{
			if (FtpBusy)
			{
				DialogResult result = MessageBox.Show(null, "There is an FTP transfer active.  If you abort it, the\ndestination archive file will be incomplete and corrupt.\n\nDo you want to abort the FTP transfer?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

				if (result.Equals(DialogResult.No))
				{
					return;
				}
			}
			// The flag is set only while a transfer runs, as only an aborted transfer clears it.
			if (FtpBusy)
			{
				FtpAbortRequested = true;
			}
		}

		private void OnSnapshotLimitChanged(object sender, EventArgs e)
		{
			// Indices 0 to 5 store the same number. Indices 6 to 10 store 10, 20, 50, 100 and 200,
			// so index 7 stores 20. Any other index, such as -1 with nothing selected, keeps the
			// old limit but still saves.
			switch (SnapshotLimitComboBox.SelectedIndex)
			{
				case 0:
					Settings.DS_iSnapshotLimit = 0;
					break;
				case 1:
					Settings.DS_iSnapshotLimit = 1;
					break;
				case 2:
					Settings.DS_iSnapshotLimit = 2;
					break;
				case 3:
					Settings.DS_iSnapshotLimit = 3;
					break;
				case 4:
					Settings.DS_iSnapshotLimit = 4;
					break;
				case 5:
					Settings.DS_iSnapshotLimit = 5;
					break;
				case 6:
					Settings.DS_iSnapshotLimit = 10;
					break;
				case 7:
					Settings.DS_iSnapshotLimit = 20;
					break;
				case 8:
					Settings.DS_iSnapshotLimit = 50;
					break;
				case 9:
					Settings.DS_iSnapshotLimit = 100;
					break;
				case 10:
					Settings.DS_iSnapshotLimit = 200;
					break;
			}

			SaveSettings();
		}

		private void OnPlaceholderKeyPress(object sender, KeyPressEventArgs e)
		{
		}

		private void OnListKeyDown(object sender, KeyEventArgs e)
		{
			// The Delete key goes through the same confirmation as the Remove button.
			if (DocumentListView.SelectedItems.Count > 0 && e.KeyCode.Equals(Keys.Delete))
			{
				OnRemoveDocumentsClicked(null, null);
			}
		}

		private void OnPlaceholderEventC(object sender, EventArgs e)
		{
		}

		private void OnAddExcludedFolderClicked(object sender, EventArgs e)
		{
			AddFolderDialog dialog = new AddFolderDialog("Add Excluded Folder", "In the field below, enter the name of a folder that ZalveNor will exclude when automatically adding documents to the archive");
			DialogResult result = dialog.ShowDialog();

			if (result.Equals(DialogResult.OK))
			{
				// Excluded folders are stored lowercased, so the duplicate check ignores case.
				string folder = dialog.FolderTextBox.Text.ToLower();

				if (!Settings.DS_autoExcludeFoldersList.Contains(folder))
				{
					Settings.DS_autoExcludeFoldersList.Add(folder);
					ExcludedFolderListBox.Items.Add(folder);

					SaveSettings();
				}
			}
		}

		private void OnRemoveExcludedFolderClicked(object sender, EventArgs e)
		{
			string folder = (string)ExcludedFolderListBox.SelectedItem;
			if (folder != null)
			{
				// The list box item is removed even when the settings list does not contain it.
				if (Settings.DS_autoExcludeFoldersList.Contains(folder))
				{
					Settings.DS_autoExcludeFoldersList.Remove(folder);
				}
				ExcludedFolderListBox.Items.Remove(folder);

				SaveSettings();
			}
		}

		/// <summary>
		/// Uploads FtpTempFile as docshld2.dsv in chunks until a chunk returns zero or less or an
		/// abort is requested. The temp file is deleted in both of those cases. The progress bar's
		/// maximum is the file length cast to int.
		/// </summary>
		private void UploadToFtp()
		{
			FtpTools.FtpConnection connection = null;
			try
			{
				FileInfo fileInfo = new FileInfo(FtpTempFile);
				FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Maximum = (int)fileInfo.Length; });

				connection = new FtpTools.FtpConnection(FtpHost, FtpUser, FtpPassword);
				connection.Connect();
				connection.BeginUpload(FtpTempFile, "docshld2.dsv");

				while (!FtpAbortRequested)
				{
					long sent = connection.UploadChunk();
					FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Increment((int)sent); });
					if (sent <= 0)
					{
						break;
					}
				}

				connection.Disconnect();

				// The attributes are set to Normal first because File.Delete fails on a read-only
				// file.
				File.SetAttributes(FtpTempFile, FileAttributes.Normal);
				File.Delete(FtpTempFile);

				if (FtpAbortRequested)
				{
					FtpAbortRequested = false;
					AddLogEntry("FTP upload aborted by user");
					StatusMessage = "ZalveNor FTP upload aborted";
				}
				else
				{
					AddLogEntry("FTP upload finished without errors");
					StatusMessage = "ZalveNor FTP upload complete";
				}

				// Each status message is shown on its own new thread.
				StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				Message message = new Message();
				message.Caption = "FTP error";
				message.Text = "Error copying to FTP server";
				message.Buttons = MessageBoxButtons.OK;
				message.Icon = MessageBoxIcon.Asterisk;
				MessageQueue.Enqueue(message);

				LogDebug("FTP send error: " + ex.Message);
				AddLogEntry("Failed FTP upload");
				// A failed transfer also ends its connection and leaves no copy behind.
				if (connection != null) connection.Disconnect();
				if (File.Exists(FtpTempFile))
				{
					File.SetAttributes(FtpTempFile, FileAttributes.Normal);
					File.Delete(FtpTempFile);
				}
			}

			// This runs after the try and its catch, so the bar is reset and FtpBusy cleared on
			// both paths.
			FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Value = 0; });
			FtpBusy = false;
		}

		/// <summary>
		/// Deletes /docshld2.dsv on the server. FtpBusy is cleared whether or not the deletion
		/// worked.
		/// </summary>
		private void DeleteFtpArchive()
		{
			try
			{
				FtpTools.FtpConnection connection = new FtpTools.FtpConnection(FtpHost, FtpUser, FtpPassword);
				connection.Connect();
				connection.DeleteFile("/docshld2.dsv");
				connection.Disconnect();

				AddLogEntry("Archive on FTP server deleted");
				StatusMessage = "ZalveNor FTP deletion complete";

				StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				Message message = new Message();
				message.Caption = "FTP error";
				message.Text = "Error deleting archive file from FTP server";
				message.Buttons = MessageBoxButtons.OK;
				message.Icon = MessageBoxIcon.Asterisk;
				MessageQueue.Enqueue(message);

				LogDebug("FTP delete error: " + ex.Message);
				AddLogEntry("Failed FTP delete");
			}

			FtpBusy = false;
		}

		/// <summary>
		/// Marks FTP busy itself, then downloads into a temp file next to FtpDownloadPath. Only
		/// when the whole file has arrived is the old file replaced.
		/// </summary>
		private void DownloadFromFtp()
		{
			FtpBusy = true;

			Random random = new Random();
			FileInfo archiveInfo = new FileInfo(FtpDownloadPath);
			// Random.Next excludes its upper bound, so names run from ftp1000.dsv to ftp9999.dsv.
			// Keeping the temp file in the same folder lets File.Move act as a rename.
			this.FtpTempFile = archiveInfo.DirectoryName + "\\ftp" + random.Next(1000, 10000) + ".dsv";

			FtpTools.FtpConnection connection = null;
			try
			{
				connection = new FtpTools.FtpConnection(FtpHost, FtpUser, FtpPassword);
				connection.Connect();
				connection.BeginDownload("docshld2.dsv", FtpTempFile);
				FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Maximum = (int)connection.DownloadSize; });

				while (!FtpAbortRequested)
				{
					long received = connection.DownloadChunk();
					FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Increment((int)received); });
					if (received <= 0)
					{
						break;
					}
				}

				connection.Disconnect();

				if (FtpAbortRequested)
				{
					// The part received goes; the file it was to replace is kept.
					File.Delete(FtpTempFile);
					FtpAbortRequested = false;
					AddLogEntry("FTP download aborted by user");
					StatusMessage = "ZalveNor FTP download aborted";
				}
				else
				{
					// The old archive is deleted only after a complete download. Its read-only
					// attribute is cleared first, because File.Move will not overwrite an existing
					// file.
					if (File.Exists(FtpDownloadPath))
					{
						File.SetAttributes(FtpDownloadPath, FileAttributes.Normal);
						File.Delete(FtpDownloadPath);
					}
					File.Move(FtpTempFile, FtpDownloadPath);
					AddLogEntry("FTP download finished without errors");
					StatusMessage = "ZalveNor FTP download complete";
				}

				StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
				StatusThread.Start();
			}
			catch (Exception ex)
			{
				Message message = new Message();
				message.Caption = "FTP error";
				message.Text = "Error copying archive file from FTP server";
				message.Buttons = MessageBoxButtons.OK;
				message.Icon = MessageBoxIcon.Asterisk;
				MessageQueue.Enqueue(message);

				LogDebug("FTP download error: " + ex.Message);
				AddLogEntry("Failed FTP download");
				if (connection != null) connection.Disconnect();
				if (File.Exists(FtpTempFile))
				{
					File.Delete(FtpTempFile);
				}
			}

			FtpProgressBar.Invoke((MethodInvoker)delegate { FtpProgressBar.Value = 0; });
			FtpBusy = false;
		}

		private void OnSaveFtpSettingsClicked(object sender, EventArgs e)
		{
			// All four fields must be filled and the two passwords must match before anything is
			// stored.
			if (FtpServerTextBox.Text.Length == 0 || FtpUserTextBox.Text.Length == 0 || ConfirmPasswordTextBox.Text.Length == 0 || FtpPasswordTextBox.Text.Length == 0)
			{
				MessageBox.Show("You must enter information in all FTP fields");
			}
			else if (!FtpPasswordTextBox.Text.Equals(ConfirmPasswordTextBox.Text))
			{
				MessageBox.Show("Passwords don't match");
			}
			else
			{
				Settings.DS_sFtpServer = FtpServerTextBox.Text;
				Settings.DS_sFtpUsername = FtpUserTextBox.Text;
				// The auto preference and hour are stored as combo box indices, not as values.
				Settings.DS_iFtpAutoPref = AutoPrefComboBox.SelectedIndex;
				Settings.DS_iFtpAutoHour = AutoHourComboBox.SelectedIndex;
				// The placeholder LoadFtpSettings shows keeps the stored password.
				if (FtpPasswordTextBox.Text != "**************")
				{
					// The password is stored as its Windows-1252 bytes, and the test handler
					// decodes it with the same code page.
					Settings.DS_bArrFtpPassword = Encoding.GetEncoding(1252).GetBytes(FtpPasswordTextBox.Text);
				}

				SaveSettings();
				LoadFtpSettings();

				MessageBox.Show("FTP settings saved!");
			}
		}

		private void OnCopyToFtpClicked(object sender, EventArgs e)
		{
			// This checks the loaded FtpHost, FtpUser and FtpPassword values, not the text boxes,
			// so only saved settings can be used.
			if (FtpHost.Length == 0 || FtpUser.Length == 0 || FtpPassword.Length == 0)
			{
				MessageBox.Show("Cannot copy to FTP because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy To FTP", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else if (!FtpBusy)
			{
				StatusMessage = "ZalveNor starting FTP upload...";
				StatusThread = new Thread(new ThreadStart(ShowStatusMessage));
				StatusThread.Start();

				AddLogEntry("User initiated an FTP upload");
				// FtpBusy is not set here; the queued OPER_FTP_PUSH job runs the upload.
				JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_FTP_PUSH, null));
			}
			else
			{
				MessageBox.Show("Cannot copy to FTP because you have another FTP operation in progress", "Copy To Ftp", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		private void OnTestFtpConnectionClicked(object sender, EventArgs e)
		{
			if (FtpServerTextBox.Text.Length == 0 || FtpUserTextBox.Text.Length == 0 || ConfirmPasswordTextBox.Text.Length == 0 || FtpPasswordTextBox.Text.Length == 0)
			{
				MessageBox.Show("You must enter information in all FTP fields");
			}
			else if (!FtpPasswordTextBox.Text.Equals(ConfirmPasswordTextBox.Text))
			{
				MessageBox.Show("Passwords don't match");
			}
			else
			{
				string password = "";

				// The placeholder means the password box was not edited, so the stored password is
				// decoded and used.
				if (FtpPasswordTextBox.Text == "**************")
				{
					password = Encoding.GetEncoding(1252).GetString(Settings.DS_bArrFtpPassword);
				}
				else
				{
					password = FtpPasswordTextBox.Text;
				}

				FtpTools.FtpConnection connection = new FtpTools.FtpConnection(FtpServerTextBox.Text, FtpUserTextBox.Text, password);

				// The test uses the values in the boxes and saves nothing. Any exception from
				// connecting or disconnecting counts as a failure.
				try
				{
					connection.Connect();
					connection.Disconnect();
					MessageBox.Show("FTP connection SUCCESS!");
				}
				catch (Exception)
				{
					MessageBox.Show("FTP connection FAILED");
				}
			}
		}
	}
}
