using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Threading;
using System.Security.Cryptography;
using System.Text;



namespace ZalveNor
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		public static bool ExitWithoutConfirm = false;
		public static bool ShutdownComplete = false;

		/// <summary>
		/// Needs an archive loaded and FTP credentials set. The upload runs on the queue consumer;
		/// this handler only shows status and enqueues.
		/// </summary>
		private void CopyToFtpClick(object sender, EventArgs e)
		{
			if (!HasArchiveLoaded())
				return;

			// FtpHost, FtpUser and FtpPassword must be non-null here, because only Length is
			// checked.
			if ((FtpHost.Length == 0) || (FtpUser.Length == 0) || (FtpPassword.Length == 0))
			{
				MessageBox.Show("Cannot copy to FTP because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy To FTP", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else if (!FtpBusy)
			{
				StatusMessage = "ZalveNor starting FTP upload...";
				StatusThread = new Thread(new ThreadStart(DisplayStatus));
				StatusThread.Start();

				addToLog("User initiated an FTP upload");
				// The upload goes through ActionQueue, so it runs after any work already queued.
				ActionQueue.Enqueue(new FtpOperation(FtpOperation.UploadArchive, null));
			}
			else
			{
                MessageBox.Show("Cannot copy to FTP because you have another FTP operation in progress", "Copy To Ftp", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void TestFtpConnection(object sender, EventArgs e)
		{
			// All four fields are required. The password must match its confirmation before any
			// connection is tried.
			if ((FtpServerBox.Text.Length == 0) || (UserNameBox.Text.Length == 0) || (ConfirmBox.Text.Length == 0) || (PasswordBox.Text.Length == 0))
			{
				MessageBox.Show("You must enter information in all FTP fields");
			}
			else if (!PasswordBox.Text.Equals(ConfirmBox.Text))
			{
				MessageBox.Show("Passwords don't match");
			}
			else
			{
				string password = PasswordBox.Text;
				FtpTransfer.FtpConnection connection = new FtpTransfer.FtpConnection(FtpServerBox.Text, UserNameBox.Text, password);

				// Any exception from Connect or Disconnect counts as failure. Nothing is saved
				// here; saving is left to the Apply button.
				try
				{
					connection.Connect();
					connection.Disconnect();
					MessageBox.Show("FTP connection SUCCESS!  Click Apply button to save settings");
				}
				catch(Exception)
				{
					MessageBox.Show("FTP connection FAILED");
				}
			}
		}

		//
		// Auto Ftp Menu
		//
		private void AutoFtpComboChanged(object sender, EventArgs e)
		{
			// The preference is stored before scheduling. Index 0 means no automatic FTP, and any
			// higher index turns it on.
			AppSettings.DS_iFtpAutoPref = AutoFtpCombo.SelectedIndex;

			if (AutoFtpCombo.SelectedIndex > 0)
			{
				AutoHourLabel.Visible = true; 
				AutoHourCombo.Visible = true;
				
				DateTime now = System.DateTime.Now;
				// The hour comes straight from the hour combo's index, so the index must be 0 to
				// 23 or the DateTime constructor throws. For example, at 14:30 picking index 9
				// gives today 09:00, which is already past.
				this.NextAutoRun = new DateTime(now.Year, now.Month, now.Day, AutoHourCombo.SelectedIndex, 0, 0);

				if (this.NextAutoRun < now)
				{
					// In that case the run moves to tomorrow, giving tomorrow 09:00. A time later
					// today stays as it is.
					NextAutoRun += new TimeSpan(24, 00, 00);
				}

				if (!SuppressLog)
					addToLog("Auto FTP settings changed.  Next automatic FTP scheduled for " + this.NextAutoRun.ToShortDateString() + " " + this.NextAutoRun.ToShortTimeString());
			}
			else
			{
				// This fixed date marks that no automatic run is scheduled.
				this.NextAutoRun = new DateTime(99, 1, 1);
				AutoHourLabel.Visible = false; 
				AutoHourCombo.Visible = false;

				if (!SuppressLog)
					addToLog("Auto FTP settings changed.  Automatic FTP not scheduled");
			}

			SaveSettings();
		}


		private void AutoHourChanged(object sender, EventArgs e)
		{
			AppSettings.DS_iFtpAutoHour = AutoHourCombo.SelectedIndex;

			DateTime now = System.DateTime.Now;
			// This uses the same rule as the auto FTP combo: today at the chosen hour, or tomorrow
			// if that hour has already passed.
			this.NextAutoRun = new DateTime(now.Year, now.Month, now.Day, AutoHourCombo.SelectedIndex, 0, 0);

			if (this.NextAutoRun < now)
			{
				NextAutoRun += new TimeSpan(24, 00, 00);
			}

			if (!SuppressLog)
				addToLog("Auto FTP settings changed.  Next automatic FTP scheduled for " + this.NextAutoRun.ToShortDateString() + " " + this.NextAutoRun.ToShortTimeString());

			SaveSettings();
		}

		private void OverviewTabSelected(object sender, EventArgs e)
		{
			// The overview page is tab index 3. It is navigated only the first time it is
			// selected, and the flag stops it reloading.
			if((MainTabs.SelectedIndex == 3) && (!this.OverviewLoaded))
			{
				this.OverviewLoaded = true;
				
				// Null is passed by ref for each optional ActiveX Navigate argument.
				object missing = null;

				HelpBrowser.Navigate("file:///" + Path.Combine(AppFolder, "overview.htm"), ref missing, ref missing, ref missing, ref missing);
			}
		}

		private void SendTestNotificationClick(object sender, EventArgs e)
		{
			NotifyUser("ZalveNor Event Notification Test", "This is a test of the ZalveNor event notification system");
		}

		private void NoOpHandler(object sender, EventArgs e)
		{
		}

		private void RemoveSelectedItem(object sender, EventArgs e)
		{
			string item = (string)WildcardList.SelectedItem;

		    if (item != null) 
			{
				// The pattern is removed from both the saved list and the visible list so the two
				// stay in step.
				if (AppSettings.autoWildcardList.Contains(item))
											AppSettings.autoWildcardList.Remove(item);

				WildcardList.Items.Remove(item);
				// After a removal the first entry is reselected, but only when entries remain.
				if (WildcardList.Items.Count > 0)
					WildcardList.SelectedIndex = 0;

				SaveSettings();
	               
			}
		}

		private void AddExcludedItem(object sender, EventArgs e)
		{
			ExcludeItemDialog frm = new ExcludeItemDialog();
			DialogResult result = frm.ShowDialog();
            if (result.Equals(DialogResult.OK))
			{
				
				// Duplicates are ignored, so each pattern appears once in the settings and in the
				// list.
				if (!AppSettings.autoWildcardList.Contains(frm.ItemText))
				{
					AppSettings.autoWildcardList.Add(frm.ItemText);
					WildcardList.Items.Add(frm.ItemText);
					SaveSettings();
				}

			}
		}

		private void ClearHoverOnClick(object sender, MouseEventArgs e)
		{
			ListViewItem item = FileListView.GetItemAt(e.X, e.Y);

			if (item != null)
			{
				ArchiveItemTag fItem = (ArchiveItemTag)item.Tag;
				
				// Clearing the hover state and repainting that row's bounds drops the hover look
				// after a click.
				if (fItem.IsHovering)
				{
					FileListView.Invalidate(item.Bounds);
					fItem.IsHovering = false;
				}
			}

		}

		private void DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
		{
			using (StringFormat sf = new StringFormat())
			{
				switch (e.Header.TextAlign)
				{
					case HorizontalAlignment.Center: sf.Alignment = StringAlignment.Center; break;
					case HorizontalAlignment.Right: sf.Alignment = StringAlignment.Far; break;
				}

				// NoWrap keeps a header on one line even when the column is narrow.
				sf.FormatFlags |= StringFormatFlags.NoWrap;
		        e.DrawBackground();

                using (Font fontx = new Font("System", 10, FontStyle.Bold))
			    {
                    e.Graphics.DrawString(e.Header.Text, fontx, Brushes.Black, e.Bounds, sf);
			    }
			}

		}

		private void DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
		{
			ListViewItem item = e.Item;
			if ((item != null) && (item.Selected))
			{
				e.Graphics.FillRectangle(Brushes.Gray, e.Bounds);
			}
			else
			{
				using (SolidBrush backBrush = new SolidBrush(FileListView.BackColor))
				{
					e.Graphics.FillRectangle(backBrush, e.Bounds);
				}
			}

			using (StringFormat sf = new StringFormat())
			{
				switch (e.Header.TextAlign)
				{
					case HorizontalAlignment.Center: sf.Alignment = StringAlignment.Center; break;
					case HorizontalAlignment.Right: sf.Alignment = StringAlignment.Far; break;
				}

				Rectangle rect = e.Bounds;

				if (e.ColumnIndex == 0)
				{
					// Column 0 holds the flag icon. A null tag just means no icon is drawn.
					ArchiveItemTag myTag = (ArchiveItemTag)e.Item.Tag;

					if ((myTag != null) && (myTag.IsFlagged))
					{
						e.Graphics.DrawImage(FlaggedIcon, e.Bounds.X, e.Bounds.Y);
					}

					// Text in column 0 is shifted past the icon width plus 5 pixels even when the
					// item is not flagged, so the names line up.
					rect.X += FlaggedIcon.Width + 5;
					rect.Width -= (FlaggedIcon.Width + 5);
				}

			    SolidBrush brush = new SolidBrush(e.Item.ForeColor);

				// Selected rows get white text over the gray fill drawn above.
				if ((item != null) && (item.Selected))
				{
					brush.Dispose();
					brush = new SolidBrush(Color.White);
				}

				e.Graphics.DrawString(e.SubItem.Text, FileListView.Font, brush, rect, sf);

				brush.Dispose();
			}

		}

		private void OpenSettingsDialog(object sender, EventArgs e)
		{
			if (!HasArchiveLoaded())
				return;

			// The password prompt appears only when a password hash is stored and the key is not
			// yet unlocked. Cancelling the prompt skips the settings dialog.
			if ((this.UnlockedKey == null) && (AppSettings.DS_bArrPasswordHash.Length > 0))
			{
				PasswordDialog frm = new PasswordDialog(this);

				DialogResult result = frm.ShowDialog();

				if (!result.Equals(DialogResult.OK))
				{
					return;
				}
			}

			SettingsDialog advancedDialog = new SettingsDialog(this);
			advancedDialog.ShowDialog();
		}

		private void OpenWhyFtpLink(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("IExplore.exe", "http://www.product-site.example/whyftp.html");
		}

		private void OpenFtpSignupLink(object sender, LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("IExplore.exe", "http://www.product-site.example/ftpsignup.html");
		}

		private bool HasFtpCredentials()
		{
			// A length greater than 1 is required, so a single-character server, user name or
			// password counts as not configured.
			if ((AppSettings.DS_sFtpServer != null) && (AppSettings.DS_sFtpServer.Length > 1) &&
				(AppSettings.DS_sFtpUsername != null) && (AppSettings.DS_sFtpUsername.Length > 1) &&
				(AppSettings.DS_bArrFtpPassword != null) && (AppSettings.DS_bArrFtpPassword.Length > 1))
			{
				return true;
			}

			return false;
		}



		private void LoadFtpSettings()
		{
			// The hour is restored before the auto preference, so the hour combo already holds its
			// index when scheduling code reads it.
			AutoHourCombo.SelectedIndex = AppSettings.DS_iFtpAutoHour;
			AutoFtpCombo.SelectedIndex = AppSettings.DS_iFtpAutoPref;

			if (AutoFtpCombo.SelectedIndex > 0)
			{
				AutoHourCombo.Visible = true; 
				AutoHourLabel.Visible = true;
			}
			else
			{
				AutoHourCombo.Visible = false; 
				AutoHourLabel.Visible = false;
			}

			FtpServerBox.Text = this.FtpHost = AppSettings.DS_sFtpServer;
			UserNameBox.Text = this.FtpUser = AppSettings.DS_sFtpUsername;
			// The stored password bytes are decoded as Windows-1252. The array must be non-null.
			this.FtpPassword = System.Text.Encoding.GetEncoding(1252).GetString(AppSettings.DS_bArrFtpPassword);
			// The password boxes are left blank, so the user must retype the password before
			// testing or applying.
			PasswordBox.Text = "";
			ConfirmBox.Text = "";

			ServerLabel.Visible = true;
			FtpServerBox.Visible = true;  
			PasswordLabel.Visible = true; 
			UserNameBox.Visible = true; 
			UserLabel.Visible = true; 
			PasswordBox.Visible = true;
			ConfirmLabel.Visible = true; 
			ConfirmBox.Visible = true; 
			TestButton.Visible = true; 
			SaveButton.Visible = true; 

		}


		private void CopyFromFtpClick(object sender, EventArgs e) {

			if ((FtpHost.Length == 0) || (FtpUser.Length == 0) || (FtpPassword.Length == 0))
			{
				MessageBox.Show("Cannot copy from FTP because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy From FTP", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else if (FtpBusy)
			{
				MessageBox.Show("Cannot copy from FTP because you have another FTP operation in progress", "Copy From Ftp", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				PendingPathDialog = new SpecificFileForm("Copy Archive from FTP", "Enter the file that will receive the archive from your FTP storage", true);

				DialogResult result = PendingPathDialog.ShowDialog();

				if (result.Equals(DialogResult.OK))
				{
                    // An existing file is overwritten only after a Yes. For a new file, its parent
                    // folder must already exist.
                    if (File.Exists(PendingPathDialog.FileTextBox.Text))
				    {
						result = MessageBox.Show(null, "The file you specified already exists.  Do you want to overwrite it?", "FTP Download", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
						if (!result.Equals(DialogResult.Yes))
						{
							return;
						}
				    }
                    else
                    {
						if (!Directory.Exists(Path.GetDirectoryName(PendingPathDialog.FileTextBox.Text)))
						{
							result = MessageBox.Show(null, "Destination folder does not exist.  You must enter a valid destination", "FTP Download", MessageBoxButtons.OK);
							return;
						}
                    }

					StatusMessage = "ZalveNor starting FTP download...";
					StatusThread = new Thread(new ThreadStart(DisplayStatus));
					StatusThread.Start();

					try
					{
						// FtpBusy is set before the download thread starts, so the other FTP
						// actions refuse to run while it is in progress. Here it is reset only if
						// starting the thread throws.
						FtpBusy = true;

						FtpLocalPath = PendingPathDialog.FileTextBox.Text;
						addToLog("Starting FTP download");

						DownloadThread = new Thread(new ThreadStart(DownloadArchiveFromFtp));
						DownloadThread.Start();
					}
					catch(Exception)
					{
						addToLog("FTP download error");
						FtpBusy = false;
					}
				}
			}
		}

		private void ActivateLicenseClick(object sender, LinkLabelLinkClickedEventArgs e)
		{
			FtpActivate dialog = new FtpActivate("Activate Commercial License", "Enter your ZalveNor commercial license ID", "Please enter a valid license ID");

			DialogResult result = dialog.ShowDialog();

			if (result.Equals(DialogResult.OK))
			{
				com.zalvenor.www.Service service = new com.zalvenor.www.Service();

				// The system default proxy is used, with the logged-on user's credentials, so
				// activation works behind an authenticating proxy.
				service.Proxy = WebRequest.DefaultWebProxy;

				if (service.Proxy != null)
				{
					service.Proxy.Credentials = CredentialCache.DefaultCredentials;
				}

				byte[] returnArray = service.GetCommLicense(dialog.LicenseString);
				
				// A null reply means activation was refused. Nothing is written to the registry in
				// that case.
				if (returnArray == null)
				{
					MessageBox.Show("ZalveNor commercial license activation failed.  Make sure you have properly entered\nthe activation key and that you have not exceeded the number of activations", "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

				}
				else
				{
					// The subkey is created if it is missing. The license bytes are stored as a
					// binary value.
					Microsoft.Win32.RegistryKey oemKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\JalvoTix\\oemg", true);
					if (oemKey == null)
					{
						oemKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\JalvoTix\\oemg");
					}

					if (oemKey != null)
					{
						oemKey.SetValue("licstr", returnArray);
						oemKey.Close();
					}

					// The queue consumer then applies the new license.
					ActionQueue.Enqueue(new FtpOperation(FtpOperation.ActivateLicense, null));
					
					MessageBox.Show("ZalveNor commercial license activation SUCCESFUL!", "Commercial License Activation", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

			}
		}


		private void DeleteFtpArchiveClick(object sender, EventArgs e) {

			if ((FtpHost.Length == 0) || (FtpUser.Length == 0) || (FtpPassword.Length == 0))
			{
				MessageBox.Show("Operation not valid because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy To FTP", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				DialogResult result = MessageBox.Show(null, "Are you sure you want to delete the archive file on the FTP server?", "Delete FTP Archive", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

				if (result.Equals(DialogResult.Yes))
				{
					if (!FtpBusy)
					{
						StatusMessage = "Deleting ZalveNor FTP archive...";
						StatusThread = new Thread(new ThreadStart(DisplayStatus));
						StatusThread.Start();

	                    ActionQueue.Enqueue(new FtpOperation(FtpOperation.DeleteArchive, null));
					}
					else
					{
                        MessageBox.Show("Cannot copy to FTP because you have another FTP operation in progress", "Copy To Ftp", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}

			}
		}

		private void PickBackgroundColor(object sender, EventArgs e)
		{
			DialogResult result=ColorPicker.ShowDialog(); 
			if(result.Equals(DialogResult.OK)) 
			{
				MainTabs.TabPages[0].BackColor=ColorPicker.Color;MainTabs.TabPages[1].BackColor=ColorPicker.Color;MainTabs.TabPages[2].BackColor=ColorPicker.Color;MainTabs.TabPages[3].BackColor=ColorPicker.Color;
				ContentPanel.BackColor=ColorPicker.Color;
				AppSettings.backgroundColor = ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		private void ApplyForeColor(Color c)
		{
			Control[] fields = { DestinationListBox, IntervalTextBox, IntervalUnitComboBox, LogListBox, DiskLimitTextBox, MaxLogEntriesBox,
				FileListView, NumDaysTextBox, MonitoredFolderList, DocumentTypeList, NewPasswordBox, ConfirmNewPasswordBox, EmailTextBox, SmtpServerBox,
				CurrentPasswordBox, SnapshotLimitComboBox, AutoFtpCombo, ConfirmBox, PasswordBox, FtpServerBox, UserNameBox,
				ExcludedFolderList, AutoHourCombo, WildcardList, FtpFolderBox, MaxSizeBox };

			foreach (Control field in fields)
				field.ForeColor = c;
		}

		private void ApplyBackColor(Color c)
		{
			Control[] fields = { DestinationListBox, IntervalTextBox, IntervalUnitComboBox, LogListBox, DiskLimitTextBox, MaxLogEntriesBox,
				FileListView, NumDaysTextBox, MonitoredFolderList, DocumentTypeList, NewPasswordBox, ConfirmNewPasswordBox, EmailTextBox, SmtpServerBox,
				CurrentPasswordBox, SnapshotLimitComboBox, AutoFtpCombo, ConfirmBox, PasswordBox, FtpServerBox, UserNameBox,
				ExcludedFolderList, AutoHourCombo, WildcardList, FtpFolderBox, MaxSizeBox };

			foreach (Control field in fields)
				field.BackColor = c;
		}

		private void PickBackColorClick(object sender, EventArgs e)
		{
			DialogResult result = ColorPicker.ShowDialog();
			if (result.Equals(DialogResult.OK)) 
			{
				ApplyBackColor(ColorPicker.Color);
				AppSettings.fieldColor = ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		private void PickForeColorClick(object sender, EventArgs e)
		{
			DialogResult result = ColorPicker.ShowDialog();
			if (result.Equals(DialogResult.OK)) 
			{
				ApplyForeColor(ColorPicker.Color);
				AppSettings.fieldForeColor = ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		private void PlaceholderHandler(object sender, EventArgs e)
		{
		}

		private void FileDragEnter(object sender, DragEventArgs e)
		{
			if (!ShieldCheckBox.Checked)
			{
				e.Effect = DragDropEffects.None;
			}
			else if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
			{
				if (Archive == null)
					e.Effect = DragDropEffects.None;
				else
					e.Effect = DragDropEffects.All;
			}
		}


		/// <summary>
		/// This XORs each byte with a key that repeats cyclically. For example, a 5-byte buffer
		/// with a 2-byte key uses key bytes 0,1,0,1,0. The output has the same length as the input,
		/// and the key must be non-empty when the input is.
		/// </summary>
		private byte[] XorBytes(byte[] encBuffer, byte[] key)
		{
			byte[] allbytes = new byte[encBuffer.Length];

			byte[] xorKey = key;
			int xorIndex = 0;

			for(int x = 0; x < encBuffer.Length; x++)
			{
				int b = encBuffer[x] ^ xorKey[xorIndex++];

				allbytes[x] = (byte)b;
				
				if (xorIndex >= xorKey.Length)
					xorIndex = 0;
			}

			return allbytes;
		}

		private string DecryptToString(byte[] d_key)
		{
			if (d_key == null)
			{
				return null;
			}

			// The 26 key bytes are taken from KeyTable indices 13 through 38, so KeyTable needs at
			// least 39 entries.
			int idx = 13;
			int passLength = 26;

			Encoding ascii = Encoding.ASCII;

			byte[] newKey = new byte[passLength];

			for(int i = 0; i < passLength; i++)
			{
				newKey[i] = KeyTable[idx + i];
			}

			byte[] decryptdata = XorBytes(d_key, newKey);

			// The result is read as ASCII, so any byte above 127 becomes '?'.
			return ascii.GetString(decryptdata);
		}

		private void FileDrop(object sender, DragEventArgs e)
		{
			// The dropped paths are kept on the form for the queue consumer, which handles the
			// AddFiles operation.
			this.DroppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);

			ActionQueue.Enqueue(new FtpOperation(FtpOperation.AddFiles, null));
		}

		private void AutoStartChanged(object sender, EventArgs e)
		{
			if (AutoStartCheck.Checked)
			{
				AppSettings.DS_iAutoStartType = 1;
				ApplyAutoStartRegistry();
			}
			else
			{
				AppSettings.DS_iAutoStartType = 0;
				ApplyAutoStartRegistry();
			}

			SaveSettings();
		}

		private void MaxSizeChanged(object sender, EventArgs e)
		{
			// An empty value or "0" is not saved, so the previous limit stays in effect.
			if((MaxSizeBox.Text.Length > 0) && (!MaxSizeBox.Text.Equals("0")))
			{
				AppSettings.DS_sSingleDocMax = MaxSizeBox.Text;
				SaveSettings();
			}
		}

		private void CopyrightClick(object sender, EventArgs e)
		{
			object missing = null;

			HelpBrowser.Navigate("file:///" + Path.Combine(AppFolder, "copyrights.htm"), ref missing, ref missing, ref missing, ref missing);
		}

		private void ToggleDebugOnKey(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Ctrl+Shift+D toggles debug mode. Turning it on creates or truncates the debug file.
			if ((e.Shift==true) && (e.Control==true) && (e.KeyCode==Keys.D)) 
			{
				if (this.DebugMode) 
				{
					this.DebugMode = false;
					
					MessageBox.Show("Debug mode OFF");
				}
				else
				{
					this.DebugMode = true;

					FileStream newStream = File.Create(Path.Combine(DataFolder, "dsdebug.txt"));
					newStream.Close();
					MessageBox.Show("Debug mode ON.  Debug file created in " + Path.Combine(DataFolder, "dsdebug.txt"));
				}
			}
		}

		//
		// Output Control
		//

		public class TopmostMessageBox
		{
			public DialogResult Show(string text)
			{
				return Show(text, string.Empty, MessageBoxButtons.OK);
			}

			public DialogResult Show(string text, string caption)
			{
				return Show(text, caption, MessageBoxButtons.OK);
			}

			public DialogResult Show(string text, string caption, MessageBoxButtons buttons)
			{
				// A 1x1 form hidden from the taskbar acts as a topmost owner, so the message box
				// appears above other applications.
				Form f = new Form();
				f.ShowInTaskbar = false;
				f.Size = new Size(1,1);
				f.StartPosition = FormStartPosition.Manual;
				Rectangle rect = SystemInformation.VirtualScreen;
				// The owner is placed 10 pixels beyond the virtual screen's far edges so it is not
				// seen.
				f.Location = new Point(rect.Bottom + 10, rect.Right + 10);
				f.Show();
				f.Focus();
				f.BringToFront();
				f.TopMost = true;
				DialogResult dialogResult = MessageBox.Show(f, text, caption, buttons, MessageBoxIcon.Warning);
				// The owner form is disposed only after the modal box returns.
				f.Dispose();
				return dialogResult;
			}
		}

		public class ContextMenuCommand : MenuItem
		{
			public ContextMenuCommand() : base()
			{
				OwnerDraw = true;
			}

		/// <summary>
		/// This constructor makes a separator. The text argument is ignored.
		/// </summary>
		public ContextMenuCommand(string pText)
		{
			isSeparator = true;

			OwnerDraw = true;
		}
			public System.Drawing.Image Icon2 = null;
			private bool isSeparator = false;

			protected override void OnMeasureItem(MeasureItemEventArgs e)
			{

			// Separators are 5 pixels high and normal items are 28. Both are 165 pixels wide.
			if(isSeparator){
				e.ItemWidth = 165;
				e.ItemHeight = 5;
			} 
			else
			{
				e.ItemWidth = 165;
				e.ItemHeight = 28;
			}

			}

			protected override void OnSelect(EventArgs e)
			{
				base.OnSelect(e);
			}

			protected override void OnDrawItem(System.Windows.Forms.DrawItemEventArgs e)
			{
				base.OnDrawItem(e);

				if((e.State&DrawItemState.Selected) != 0)
				{
					SolidBrush b = new SolidBrush(Color.LightGray);
					e.Graphics.FillRectangle(b,e.Bounds.Location.X,e.Bounds.Location.Y,e.Bounds.Width,e.Bounds.Height);
					b.Dispose();
				}
				else{
					SolidBrush b = new SolidBrush(Color.WhiteSmoke);
					e.Graphics.FillRectangle(b,e.Bounds.Location.X,e.Bounds.Location.Y,e.Bounds.Width,e.Bounds.Height);
					b.Dispose();
				}

			string ItemText = Text;
	
				if(Icon2 != null)
					e.Graphics.DrawImage(Icon2,e.Bounds.Location.X + 3,e.Bounds.Location.Y + 5);
			
			if(isSeparator){

					Pen p = new Pen(Color.DarkGray);
					e.Graphics.DrawLine(p,e.Bounds.Location.X + 2,e.Bounds.Location.Y + 2,e.Bounds.Location.X + e.Bounds.Width - 2,e.Bounds.Location.Y + 2);
					p.Dispose();
				}
				else{
					// The text starts 29 pixels in to clear the icon drawn at X+3. The Y offset
					// centres a line about 20 pixels high.
					Font f = new Font("Arial",9,FontStyle.Regular);
					e.Graphics.DrawString(ItemText,f,Brushes.Black,new PointF(e.Bounds.Location.X + 29,e.Bounds.Location.Y + 2 + (e.Bounds.Height - 20) / 2));
					f.Dispose();
				}


			}
		}

		//
		// Custom Panel
		//
		public class DoubleBufferedPanel : Panel
		{
			public DoubleBufferedPanel()
			{
				// With UserPaint, AllPaintingInWmPaint and DoubleBuffer set, painting is done
				// off-screen, which avoids flicker.
				SetStyle(ControlStyles.UserPaint 
					| ControlStyles.AllPaintingInWmPaint 
					| ControlStyles.DoubleBuffer, true);

				UpdateStyles();
			}


		}

		private class CustomTabControl : TabControl
		{
			public CustomTabControl()
			{
			}
		}

		private class CustomTabPage : TabPage
		{
			public CustomTabPage()
			{
			}
		}

	}

}
