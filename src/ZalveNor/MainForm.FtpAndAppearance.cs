using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.ComponentModel;
using AxSHDocVw;
using Microsoft.Win32;
using ZalveNor.com.zalvenor.www;

namespace ZalveNor
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		public static bool ExitWithoutConfirm=false;
		public static bool ShutdownComplete=false;

		private void OnAutoPrefChanged(object sender, System.EventArgs e)
		{
			Settings.DS_iFtpAutoPref=AutoPrefComboBox.SelectedIndex;
			DateTime now = DateTime.Now;

			// Indices above 3 mean a fixed daily hour and show the hour picker, while lower ones
			// hide it.
			if(AutoPrefComboBox.SelectedIndex>3)
			{
				AutoHourComboBox.Visible=true;
				AutoHourLabel.Visible=true;
				// The combo index is the hour, so index 14 schedules 14:00 today. DateTime throws
				// for an index outside 0 to 23, including -1 when nothing is selected. This time
				// is not advanced, so an hour already past today stays in the past.
				ScheduledTime=new DateTime(now.Year, now.Month, now.Day, AutoHourComboBox.SelectedIndex, 0, 0);
			}
			else
			{
				AutoHourComboBox.Visible=false;
				AutoHourLabel.Visible=false;
				// Every N hours from this hour; "Never" (0) keeps the unset year 99.
				ScheduledTime=AutoPrefComboBox.SelectedIndex>0 ? new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0) : new DateTime(99, 1, 1);
				AdvanceFtpTime();
			}
			SaveSettings();
		}

		private void OnAutoHourChanged(object sender, System.EventArgs e)
		{
			Settings.DS_iFtpAutoHour=AutoHourComboBox.SelectedIndex;
			DateTime now = DateTime.Now;

			// The index becomes the hour of today, as in OnAutoPrefChanged.
			ScheduledTime=new DateTime(now.Year, now.Month, now.Day, AutoHourComboBox.SelectedIndex, 0, 0);

			SaveSettings();
		}

		private void OnOverviewTabSelected(object sender, System.EventArgs e)
		{
			// Tab 3 holds the overview, loaded once on first selection. The flag is set first, so
			// a later selection does not navigate again.
			if(MainTabs.SelectedIndex == 3 && !OverviewLoaded)
			{
				OverviewLoaded=true;
				// The COM Navigate call takes its optional arguments by reference, so one null
				// object is passed for all four.
				Object missing=null;
				OverviewBrowser.Navigate("file:///" + ProgramFolder + "\\overview.htm",ref missing,ref missing,ref missing,ref missing);
			}
		}

		private void OnTestNotificationClick(object sender, System.EventArgs e)
		{
			NotifyEvent("ZalveNor Event Notification Test", "This is a test of the ZalveNor event notification system");
		}

		private void OnSpacerClick(object sender, System.EventArgs e)
		{
		}

		private void OnRemoveWildcardClick(object sender, System.EventArgs e)
		{
			string fileName;

			fileName=(string)WildcardListBox.SelectedItem;
			
			if(fileName!=null)
			{
				if(Settings.FtpPaths.Contains(fileName))
				{
					Settings.FtpPaths.Remove(fileName);
				}
				// The entry leaves the list box even when Settings.FtpPaths does not contain it.
				WildcardListBox.Items.Remove(fileName);
				SaveSettings();
			}

		}

		private void OnAddWildcardClick(object sender, System.EventArgs e)
		{
			PathPickerDialog picker=new PathPickerDialog();
			DialogResult result=picker.ShowDialog();

			if(result.Equals(DialogResult.OK))
			{
				// Duplicates are matched as exact strings and ignored, so the list box and
				// Settings.FtpPaths stay in step.
				if(!Settings.FtpPaths.Contains(picker.Wildcard))
				{
					Settings.FtpPaths.Add(picker.Wildcard);
					WildcardListBox.Items.Add(picker.Wildcard);
					SaveSettings();
				}
			}
		}

		private void OnDocumentListMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			System.Windows.Forms.ListViewItem item;
			FileEntry entry;
			item=DocumentListView.GetItemAt(e.X,e.Y);
			if(item!=null)
			{
				// Every item's Tag is expected to be a FileEntry, and this cast throws otherwise.
				// Only an item flagged NeedsRedraw is repainted, and clearing the flag makes that
				// happen once.
				entry = (FileEntry)item.Tag;
				if(entry.NeedsRedraw)
				{
					DocumentListView.Invalidate(item.Bounds);
					entry.NeedsRedraw = false;
				}
			}
		}

		/// <summary>
		/// Owner-drawn header. Left alignment keeps the StringFormat default of Near.
		/// </summary>
		private void OnDrawColumnHeader(object sender, System.Windows.Forms.DrawListViewColumnHeaderEventArgs e)
		{
			using(System.Drawing.StringFormat format= new System.Drawing.StringFormat())
			{
				switch (e.Header.TextAlign)
				{
					case HorizontalAlignment.Center:
						format.Alignment = StringAlignment.Center;
						break;
					case HorizontalAlignment.Right:
						format.Alignment = StringAlignment.Far;
						break;
				}

				format.FormatFlags |= StringFormatFlags.NoWrap;
				e.DrawBackground();
				using(Font headerFont= new Font("System", 10, FontStyle.Bold))
					e.Graphics.DrawString(e.Header.Text, headerFont,Brushes.Black, e.Bounds, format);
			}
		}

		private void OnDrawListItem(object sender, System.Windows.Forms.DrawListViewItemEventArgs e)
		{
		}

		private void OnDrawSubItem(object sender, System.Windows.Forms.DrawListViewSubItemEventArgs e)
		{
			System.Windows.Forms.ListViewItem item = e.Item;
			if (item!=null && item.Selected)
			{
				e.Graphics.FillRectangle(Brushes.Gray, e.Bounds);
			}
			else
			{
				using(SolidBrush backBrush = new SolidBrush(DocumentListView.BackColor))
					e.Graphics.FillRectangle(backBrush, e.Bounds);	
			}

			using(System.Drawing.StringFormat format= new System.Drawing.StringFormat())
			{
				switch (e.Header.TextAlign)
				{
					case HorizontalAlignment.Center:
						format.Alignment = StringAlignment.Center;
						break;
					case HorizontalAlignment.Right:
						format.Alignment = StringAlignment.Far;
						break;
				}

				System.Drawing.Rectangle textBounds = e.Bounds;
				FileEntry entry;
				
				if(e.ColumnIndex==0)
				{
					entry=(FileEntry)e.Item.Tag;
					if(entry !=null && entry.IsActive)
					{
						e.Graphics.DrawImage(CheckImage, e.Bounds.X, e.Bounds.Y);
					}

					// Column 0 always reserves the check image width plus 5 pixels, drawn or not,
					// so the text lines up. A 16-pixel image moves the text 21 pixels right.
					textBounds.X+=CheckImage.Width+5;
					textBounds.Width-=(CheckImage.Width + 5);
				}
				// A selected row is filled gray above, so its text is drawn white. The first brush
				// is disposed before it is replaced.
				System.Drawing.SolidBrush textBrush = new SolidBrush(e.Item.ForeColor);
				if (item!=null && item.Selected)
				{
					textBrush.Dispose();
					textBrush = new SolidBrush(Color.White);
				}

				e.Graphics.DrawString(e.SubItem.Text, DocumentListView.Font, textBrush, textBounds, format);
				textBrush.Dispose();
			}
		}

		private void OnExtractClick(object sender, System.EventArgs e)
		{
			bool allowed=false;

			// An empty stored hash means no password is set, and the options dialog opens at once.
			if(Settings.DS_bArrPasswordHash.Length>0)
			{
				PasswordPromptDialog passwordDialog=new PasswordPromptDialog(this);
				DialogResult result=passwordDialog.ShowDialog();
			
				if(result.Equals(DialogResult.OK))
				{
					allowed=true;
				}
			}
			else
			{
				allowed=true;
			}

			if(allowed)
			{
				OptionsDialog options=new OptionsDialog(this);

				options.ShowDialog();
			}
		}

		private void OnWhyFtpLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("IExplore.exe","http://www.vendor.example/whyftp.html");
		}

		private void OnFtpSignupLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start("IExplore.exe","http://www.vendor.example/ftpsignup.html");
		}

		/// <summary>
		/// Fills the FTP tab from one of two sources. One is a hosted subscription recorded in the
		/// registry, which hides the manual FTP fields. The other is the server, user and password
		/// kept in Settings.
		/// </summary>
		private void LoadFtpSettings()
		{		
			AutoHourComboBox.SelectedIndex=Settings.DS_iFtpAutoHour;
			AutoPrefComboBox.SelectedIndex=Settings.DS_iFtpAutoPref;
			if(AutoPrefComboBox.SelectedIndex>3)
			{
				AutoHourComboBox.Visible=true;
				AutoHourLabel.Visible=true;
			}
			else
			{
				AutoHourComboBox.Visible=false;
				AutoHourLabel.Visible=false;
			}
			
			RegistryKey key=Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
			if(key!=null)
			{
				object account=key.GetValue("extended1");
				object accountKey=key.GetValue("extended2");
				object expiry=key.GetValue("extended3");

				// The hosted service replaces the FTP fields on this tab only when all three
				// values exist. Otherwise the settings below are used.
				if(account!=null && accountKey!=null && expiry!=null)
				{
					ActivationStatusTextBox.Visible=true;
					
					FtpServerLabel.Visible=false;
					FtpServerTextBox.Visible=false;
					FtpPasswordLabel.Visible=false;
					FtpUserTextBox.Visible=false;
					FtpUserLabel.Visible=false;
					FtpPasswordTextBox.Visible=false;
					FtpConfirmLabel.Visible=false;
					ConfirmPasswordTextBox.Visible=false;
					CopyFromFtpButton.Visible=false;
					CopyToFtpButton.Visible=false;

					byte[] accountBytes=(byte [])account;
					byte[] keyBytes=(byte [])accountKey;
					string accountData;
					string keyText;
					// Both values are decoded with code page 1252, the same one the activation
					// path uses to encode them.
					accountData=System.Text.Encoding.GetEncoding(1252).GetString(accountBytes, 0, accountBytes.Length);
					keyText=System.Text.Encoding.GetEncoding(1252).GetString(keyBytes, 0, keyBytes.Length);

					accountData = Utilities.Crypto.Decrypt(keyText,accountData,false);
					// Decrypted data is "host,user,password,flag". Only a flag of exactly "1"
					// marks the premium tier, and a comma inside the password would shift the
					// fields.
					String[] parts=accountData.Split(new Char[]{','});
					FtpHost=parts[0];
					FtpUser=parts[1];
					FtpPassword=parts[2];
					IsPremium=parts[3].Equals("1")?true:false;
					ActivationStatusTextBox.Text=Environment.NewLine + "ZalveNor " + (IsPremium?"Premium":"Basic") + " FTP Service";

					string expiryText;
					expiryText=(string)expiry;
					parts=expiryText.Split(new Char[]{'?'});
					// The stored order is year, month, day, while the status text below shows it
					// as month/day/year.
					SubscriptionExpiry=new System.DateTime(int.Parse(parts[0]),int.Parse(parts[1]),int.Parse(parts[2]));
					byte[] idBytes;
					idBytes=(byte [])key.GetValue("extended4");
					SubscriptionId=System.Text.Encoding.GetEncoding(1252).GetString(idBytes, 0, idBytes.Length);
					ActivationStatusTextBox.Text += Environment.NewLine + "Subscribed until " + parts[1] + "/" + parts[2] + "/" + parts[0] + Environment.NewLine + Environment.NewLine  + "Subscription ID: " + SubscriptionId;

					SubscriptionActive=true;

					key.Close();
					return;
				}
			}

			SubscriptionActive=false;

			FtpServerTextBox.Text=FtpHost=Settings.DS_sFtpServer;
			FtpUserTextBox.Text=FtpUser=Settings.DS_sFtpUsername;
			FtpPassword=System.Text.Encoding.GetEncoding(1252).GetString(Settings.DS_bArrFtpPassword);

			// A fixed placeholder stands for the stored password. The save and test handlers
			// compare against this exact string, so the three must change together.
			FtpPasswordTextBox.Text="**************";
			ConfirmPasswordTextBox.Text="**************";

			ActivationStatusTextBox.Visible=false;
			FtpServerLabel.Visible=true;
			FtpServerTextBox.Visible=true;
			FtpPasswordLabel.Visible=true;
			FtpUserTextBox.Visible=true;
			FtpUserLabel.Visible=true;
			FtpPasswordTextBox.Visible=true;
			FtpConfirmLabel.Visible=true;
			ConfirmPasswordTextBox.Visible=true;
			CopyFromFtpButton.Visible=true;
			CopyToFtpButton.Visible=true;
		}

		/// <summary>
		/// When the registry holds an active subscription, this only offers to remove it. Otherwise
		/// it asks the web service to activate an entered ID.
		/// </summary>
		private void OnFtpActivateClick(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				DialogResult result;
				RegistryKey key=Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				if(key!=null)
				{
					object account=key.GetValue("extended1");
					object accountKey=key.GetValue("extended2");
					object expiry=key.GetValue("extended3");
				
					if(account!=null && accountKey!=null && expiry!=null)
					{
						result = MessageBox.Show("ZalveNor FTP service is active on this system. You can add more time to your\nsubscription by purchasing more months at www.vendor.example.\n\nDo you want keep ZalveNor FTP active on this system?", "ZalveNor FTP Service",
							MessageBoxButtons.YesNo, MessageBoxIcon.Question);

						if(result.Equals(DialogResult.No))
						{
							result = MessageBox.Show("If you disable ZalveNor FTP service, your account will be closed and you will\npermanently lose access to any archives in that account. Before inactivating,\nplease save the archive to your local system by using the \"Copy From FTP\"\nbutton on the ZalveNor window.\n\nAre you sure you want to disable ZalveNor FTP on this system?", "Disable ZalveNor FTP Service",
								MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
							if(result.Equals(DialogResult.Yes))
							{
								// Deleting the four values and reloading brings back the manual
								// FTP fields.
								key.DeleteValue("extended1");
								key.DeleteValue("extended2");
								key.DeleteValue("extended3");
								key.DeleteValue("extended4");
								LoadFtpSettings();
							}
						}

						key.Close();
						return;
					}
				}
				else
				{
					key=Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor",true);
				}				
				
				Service service=new Service();

				FtpActivate activateDialog=new FtpActivate("Activate ZalveNor FTP", "Enter your ZalveNor FTP Storage subscription ID", "Please enter a valid subscription ID");
				result=activateDialog.ShowDialog();

				if(result.Equals(DialogResult.OK))
				{
					bool canActivate=service.FtpCanActivate(activateDialog.EnteredId);

					if(!canActivate)
					{
						MessageBox.Show("ZalveNor FTP activation failed.  Make sure you have properly entered the activation key", "Activation Error",
							MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						byte[] randomBytes=new byte[4];
						using(System.Security.Cryptography.RandomNumberGenerator rng=System.Security.Cryptography.RandomNumberGenerator.Create())
						{
							rng.GetBytes(randomBytes);
						}
						// The remainder is 0 to 28,999,999, so keyNumber runs from 1,000,000 to
						// 29,999,999 and always fits an int. A remainder of 5 gives keyNumber
						// 1,000,005.
						int keyNumber=1000000 + (int)(BitConverter.ToUInt32(randomBytes,0) % 29000000u);
						string accountKey="sl23-db" + keyNumber;
						// The service encrypts its reply with this per-activation key. The reply
						// is stored as received in extended1 and the key in extended2, so
						// LoadFtpSettings can decrypt it again.
						byte[] response=service.FtpActivate(activateDialog.EnteredId,System.Text.Encoding.GetEncoding(1252).GetBytes(accountKey));
						string accountData=System.Text.Encoding.GetEncoding(1252).GetString(response,0,response.Length);
						
						string decryptKey=accountKey;
						accountData = Utilities.Crypto.Decrypt(decryptKey,accountData,false);
						String[] parts=accountData.Split(new Char[]{','});
						try
						{
							System.DateTime expiryDate;
							// The expiry is parsed before anything is written. A reply without
							// fields 4 to 6, or with non-numbers in them, leaves the registry as
							// it was.
							expiryDate=new System.DateTime(int.Parse(parts[4]),int.Parse(parts[5]),int.Parse(parts[6]));
							key=Registry.LocalMachine.CreateSubKey("SOFTWARE\\DraviNo\\ZalveNor");
							key.SetValue("extended1",response,RegistryValueKind.Binary);
							key.SetValue("extended2",System.Text.Encoding.GetEncoding(1252).GetBytes(accountKey),RegistryValueKind.Binary);
							// Stored as year?month?day, and LoadFtpSettings splits it on '?' in
							// that order.
							key.SetValue("extended3",parts[4] + "?" + parts[5] + "?" + parts[6]);
							key.SetValue("extended4",System.Text.Encoding.GetEncoding(1252).GetBytes(activateDialog.EnteredId));
							key.Close();
							LoadFtpSettings();
							MessageBox.Show("FTP Activation successful!", "",
								MessageBoxButtons.OK, MessageBoxIcon.None);
						}
						catch(System.Exception)
						{
							MessageBox.Show("There was an error activating your FTP account. Please try again.\nIf you continue having problems, contact ZalveNor support", "Error",
								MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				}
			}
			catch(System.Exception)
			{
				MessageBox.Show("There was an error activating your FTP account. Please try again.\nIf you continue having problems, contact ZalveNor support", "Error",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}		
		}

		private void OnCopyFromFtpClick(object sender, System.EventArgs e)
		{
			if(FtpHost.Length==0 || FtpUser.Length==0 || FtpPassword.Length==0)
			{
				MessageBox.Show("Cannot copy from FTP because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy From FTP",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// Only one FTP operation runs at a time. The transfer methods clear FtpBusy when they
			// end.
			if(FtpBusy)
			{
				MessageBox.Show("Cannot copy from FTP because you have another FTP operation in progress", "Copy From Ftp",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			ArchiveDialog=new AddDocumentDialog("Copy Archive from FTP", "Enter the file that will receive the archive from your FTP storage",true);
			DialogResult result = ArchiveDialog.ShowDialog();

			if(result.Equals(DialogResult.OK))
			{
				if(File.Exists(ArchiveDialog.PathTextBox.Text))
				{
					result = MessageBox.Show(null,"The file you specified already exists.  Do you want to overwrite it?", "FTP Download", 
						MessageBoxButtons.YesNo, MessageBoxIcon.Question);
					if(! result.Equals(DialogResult.Yes))
					{
						return;
					}
				}

				StatusMessage="ZalveNor starting FTP download...";
				StatusThread=new Thread(new ThreadStart(ShowStatusMessage));
				StatusThread.Start();
				
				// The download runs on the job queue; this handler only checks the preconditions
				// and picks the target file.
				JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_FTP_PULL, ArchiveDialog.PathTextBox.Text));
			}
		}

		private void OnCommercialLicenseLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			FtpActivate licenseDialog=new FtpActivate("Activate Commercial License", "Enter your ZalveNor commercial license ID", "Please enter a valid license ID");
			DialogResult result=licenseDialog.ShowDialog();

			if(result.Equals(DialogResult.OK))
			{
				Service service=new Service();
				byte[] license=service.GetCommLicense(licenseDialog.EnteredId);

				// A null reply means the service refused the ID.
				if(license==null)
				{
					MessageBox.Show("ZalveNor commercial license activation failed.  Make sure you have properly entered\nthe activation key and that you have not exceeded the number of activations", "Activation Error",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				else
				{
					RegistryKey key=Registry.LocalMachine.OpenSubKey("SOFTWARE\\JalvoTix\\oemg",true);
					if(key==null)
					{
						key=Registry.LocalMachine.CreateSubKey("SOFTWARE\\JalvoTix\\oemg");
					}

					if(key!=null)
					{
						// The license goes under its own registry key, apart from the FTP values.
						key.SetValue("licstr",license);
						key.Close();
					}
					MessageBox.Show("ZalveNor commercial license activation SUCCESFUL!", "Commercial License Activation",
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
		}

		private void OnDeleteFtpArchiveClick(object sender, System.EventArgs e)
		{
			if(FtpHost.Length==0 || FtpUser.Length==0 || FtpPassword.Length==0)
			{
				MessageBox.Show("Operation not valid because you have not set up your FTP information.\n Please go to the Options tab and configure FTP settings", "Copy To FTP",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			if(FtpBusy)
			{
				MessageBox.Show("Cannot copy to FTP because you have another FTP operation in progress", "Copy To Ftp",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			StatusMessage="Deleting ZalveNor FTP archive...";
			StatusThread=new Thread(new ThreadStart(ShowStatusMessage));
			StatusThread.Start();
				
			JobQueue.Enqueue(new FtpOperation(JobOperations.OPER_FTP_WIPE_DSV, null));
		}

		private void OnChooseTabColorClick(object sender, System.EventArgs e)
		{
			DialogResult result =ColorPicker.ShowDialog();
			if(result.Equals(DialogResult.OK))
			{
				// Four tab pages are coloured by index, so MainTabs must hold at least four.
				MainTabs.TabPages[0].BackColor=ColorPicker.Color;
				MainTabs.TabPages[1].BackColor=ColorPicker.Color;
				MainTabs.TabPages[2].BackColor=ColorPicker.Color;
				MainTabs.TabPages[3].BackColor=ColorPicker.Color;

				DocumentButtonPanel.BackColor=ColorPicker.Color;
				// ToArgb keeps alpha too, so the saved int restores the exact colour.
				Settings.l1010111011=ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		/// <summary>
		/// ApplyForeColor lists the same controls, so a control added to one list belongs in the
		/// other as well.
		/// </summary>
		private void ApplyBackColor(System.Drawing.Color color)
		{
			DestinationListBox.BackColor=color;
			IntervalTextBox.BackColor=color;
			IntervalUnitComboBox.BackColor=color;
			ActivityLogListBox.BackColor=color;
			DiskLimitTextBox.BackColor=color;
			MaxLogEntriesTextBox.BackColor=color;
			DocumentListView.BackColor=color;
			NumDaysTextBox.BackColor=color;
			MonitoredFolderListBox.BackColor=color;
			DocumentTypeCheckList.BackColor=color;
			NewPasswordTextBox.BackColor=color;
			ConfirmNewPasswordTextBox.BackColor=color;
			EmailTextBox.BackColor=color;
			SmtpServerTextBox.BackColor=color;
			CurrentPasswordTextBox.BackColor=color;
			SnapshotLimitComboBox.BackColor=color;
			AutoPrefComboBox.BackColor=color;
			ConfirmPasswordTextBox.BackColor=color;
			FtpPasswordTextBox.BackColor=color;
			FtpServerTextBox.BackColor=color;
			FtpUserTextBox.BackColor=color;
			ExcludedFolderListBox.BackColor=color;
			AutoHourComboBox.BackColor=color;
			WildcardListBox.BackColor=color;
		}

		private void ApplyForeColor(System.Drawing.Color color)
		{
			DestinationListBox.ForeColor=color;
			IntervalTextBox.ForeColor=color;
			IntervalUnitComboBox.ForeColor=color;
			ActivityLogListBox.ForeColor=color;
			DiskLimitTextBox.ForeColor=color;
			MaxLogEntriesTextBox.ForeColor=color;
			DocumentListView.ForeColor=color;
			NumDaysTextBox.ForeColor=color;
			MonitoredFolderListBox.ForeColor=color;
			DocumentTypeCheckList.ForeColor=color;
			NewPasswordTextBox.ForeColor=color;
			ConfirmNewPasswordTextBox.ForeColor=color;
			EmailTextBox.ForeColor=color;
			SmtpServerTextBox.ForeColor=color;
			CurrentPasswordTextBox.ForeColor=color;
			SnapshotLimitComboBox.ForeColor=color;
			AutoPrefComboBox.ForeColor=color;
			ConfirmPasswordTextBox.ForeColor=color;
			FtpPasswordTextBox.ForeColor=color;
			FtpServerTextBox.ForeColor=color;
			FtpUserTextBox.ForeColor=color;
			ExcludedFolderListBox.ForeColor=color;
			AutoHourComboBox.ForeColor=color;
			WildcardListBox.ForeColor=color;
		}

		private void OnChooseBackColorClick(object sender, System.EventArgs e)
		{
			DialogResult result =ColorPicker.ShowDialog();
			if(result.Equals(DialogResult.OK))
			{
				ApplyBackColor(ColorPicker.Color);
				Settings.l1010111101=ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		private void OnChooseForeColorClick(object sender, System.EventArgs e)
		{
			DialogResult result =ColorPicker.ShowDialog();
			if(result.Equals(DialogResult.OK))
			{
				ApplyForeColor(ColorPicker.Color);
				Settings.l1010111111=ColorPicker.Color.ToArgb();
				SaveSettings();
			}
		}

		private void OnEmptyClick(object sender, System.EventArgs e)
		{
		}
	}
}
