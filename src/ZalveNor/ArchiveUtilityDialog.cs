namespace ZalveNor
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Copies the primary archive docshld2.dsv, and when asked the USB utility ObteRix.exe from the
	/// program folder, into a folder on a USB drive.
	/// </summary>
	public class ArchiveUtilityDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label folderLabel;
		private System.Windows.Forms.TextBox folderTextBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Label infoLabel;
		private System.Windows.Forms.Button copyButton;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		private MainForm mainForm;
		private bool copyUtility;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// includeUtility decides whether CopyTo also copies ObteRix.exe, and the info text is set
		/// to match.
		/// </summary>
		public ArchiveUtilityDialog(MainForm owner, string title, bool includeUtility)
		{
			InitializeComponent();
			mainForm = owner;
			copyUtility = includeUtility;
			this.Text = title;
			if(copyUtility)
			{
				infoLabel.Text = "The archive docshld2.dsv and the USB utility ObteRix.exe are copied to this folder.";
			}
			else
			{
				infoLabel.Text = "The archive docshld2.dsv is copied to this folder.";
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.folderLabel = new System.Windows.Forms.Label();
			this.folderTextBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.infoLabel = new System.Windows.Forms.Label();
			this.copyButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// folderLabel
			// 
			this.folderLabel.Location = new System.Drawing.Point(8, 8);
			this.folderLabel.Name = "folderLabel";
			this.folderLabel.Size = new System.Drawing.Size(384, 16);
			this.folderLabel.TabIndex = 0;
			this.folderLabel.Text = "USB drive folder:";
			// 
			// folderTextBox
			// 
			this.folderTextBox.Location = new System.Drawing.Point(8, 28);
			this.folderTextBox.Name = "folderTextBox";
			this.folderTextBox.Size = new System.Drawing.Size(300, 20);
			this.folderTextBox.TabIndex = 1;
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(316, 27);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(75, 23);
			this.browseButton.TabIndex = 2;
			this.browseButton.Text = "Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// infoLabel
			// 
			this.infoLabel.Location = new System.Drawing.Point(8, 60);
			this.infoLabel.Name = "infoLabel";
			this.infoLabel.Size = new System.Drawing.Size(384, 32);
			this.infoLabel.TabIndex = 3;
			// 
			// copyButton
			// 
			this.copyButton.Location = new System.Drawing.Point(236, 100);
			this.copyButton.Name = "copyButton";
			this.copyButton.Size = new System.Drawing.Size(75, 23);
			this.copyButton.TabIndex = 4;
			this.copyButton.Text = "Copy";
			this.copyButton.Click += new System.EventHandler(this.copyButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(316, 100);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 23);
			this.closeButton.TabIndex = 5;
			this.closeButton.Text = "Close";
			// 
			// folderBrowserDialog
			// 
			this.folderBrowserDialog.Description = "Choose the USB drive folder";
			// 
			// ArchiveUtilityDialog
			// 
			this.AcceptButton = this.copyButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(400, 132);
			this.Controls.Add(this.folderLabel);
			this.Controls.Add(this.folderTextBox);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.infoLabel);
			this.Controls.Add(this.copyButton);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ArchiveUtilityDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Copy Archive to USB Drive";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void browseButton_Click(object sender, System.EventArgs e)
		{
			if(folderTextBox.Text.Trim().Length > 0 && Directory.Exists(folderTextBox.Text.Trim()))
			{
				folderBrowserDialog.SelectedPath = folderTextBox.Text.Trim();
			}
			if(folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				folderTextBox.Text = folderBrowserDialog.SelectedPath;
			}
		}

		private void copyButton_Click(object sender, System.EventArgs e)
		{
			CopyTo(folderTextBox.Text);
		}

		/// <summary>
		/// Copies the primary archive (and the utility when this dialog includes it) into folder.
		/// Every outcome is reported with a message box while the dialog is on screen. Returns true
		/// when the archive was copied.
		/// </summary>
		public bool CopyTo(string folder)
		{
			// Nothing is copied unless an archive is loaded and at least one destination folder
			// exists, because the source path is taken from the destination list.
			if(mainForm.Archive == null || mainForm.Settings == null || mainForm.Settings.DS_destinationList == null
				|| mainForm.Settings.DS_destinationList.Count == 0)
			{
				Report("There is no archive to copy yet. Add a destination folder first.", MessageBoxIcon.Information);
				return false;
			}
			if(folder == null || folder.Trim().Length == 0)
			{
				Report("Please choose the USB drive folder to copy to.", MessageBoxIcon.Information);
				return false;
			}
			// Trailing separators are dropped so the file name joins with exactly one backslash.
			// For example, " E:\Backup\ " becomes "E:\Backup" and the target
			// "E:\Backup\docshld2.dsv".
			folder = folder.Trim().TrimEnd('\\', '/');
			if(folder.Length == 0)
			{
				// A folder given only as separators, such as "\", is empty after trimming, so it
				// is set back to the root "\".
				folder = "\\";
			}

			// A primary index outside the destination list falls back to the first destination
			// instead of throwing.
			int index = mainForm.Settings.DS_iPrimaryDestIndex;
			if(index < 0 || index >= mainForm.Settings.DS_destinationList.Count)
			{
				index = 0;
			}
			string source = (string)mainForm.Settings.DS_destinationList[index] + "\\docshld2.dsv";
			string target = folder + "\\docshld2.dsv";

			try
			{
				// A missing source is reported by name and logged before any folder is created.
				if(!File.Exists(source))
				{
					mainForm.AddLogEntry("Copy to " + folder + ": the archive " + source + " was not found");
					Report("The archive " + source + " was not found.", MessageBoxIcon.Error);
					return false;
				}
				if(!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				// File.Copy with overwrite fails on a read-only target, so that flag is cleared
				// first. Other attributes are kept.
				if(File.Exists(target))
				{
					FileAttributes attributes = File.GetAttributes(target);
					if((attributes & FileAttributes.ReadOnly) != 0)
					{
						File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
					}
				}
				File.Copy(source, target, true);
			}
			catch(Exception ex)
			{
				mainForm.AddLogEntry("Copy of the archive to " + folder + " failed");
				Report("The archive could not be copied to " + folder + ":\n" + ex.Message, MessageBoxIcon.Error);
				return false;
			}
			// From here on the archive is in place, so every later path returns true, even when
			// the utility is missing or fails to copy.
			mainForm.AddLogEntry("Archive copied to " + folder);

			if(!copyUtility)
			{
				Report("The archive was copied to " + target + ".", MessageBoxIcon.Information);
				return true;
			}

			string utility = mainForm.ProgramFolder + "\\ObteRix.exe";
			if(!File.Exists(utility))
			{
				mainForm.AddLogEntry("USB utility ObteRix.exe not found; only the archive was copied to " + folder);
				Report("The USB utility ObteRix.exe was not found in the program folder; only the archive was copied.\n\nThe archive was copied to " + target + ".", MessageBoxIcon.Warning);
				return true;
			}
			try
			{
				string utilityTarget = folder + "\\ObteRix.exe";
				if(File.Exists(utilityTarget))
				{
					FileAttributes attributes = File.GetAttributes(utilityTarget);
					if((attributes & FileAttributes.ReadOnly) != 0)
					{
						File.SetAttributes(utilityTarget, attributes & ~FileAttributes.ReadOnly);
					}
				}
				File.Copy(utility, utilityTarget, true);
			}
			catch(Exception ex)
			{
				mainForm.AddLogEntry("Copy of the USB utility to " + folder + " failed");
				Report("The archive was copied to " + target + ", but the USB utility ObteRix.exe could not be copied:\n" + ex.Message, MessageBoxIcon.Error);
				return true;
			}
			mainForm.AddLogEntry("USB utility ObteRix.exe copied to " + folder);
			Report("The archive and the USB utility ObteRix.exe were copied to " + folder + ".", MessageBoxIcon.Information);
			return true;
		}

		/// <summary>
		/// Shows a message while the dialog is on screen. Called on a dialog that is not shown (as
		/// a test does), CopyTo reports only through its result and the activity log.
		/// </summary>
		private void Report(string text, MessageBoxIcon icon)
		{
			if(this.Visible)
			{
				MessageBox.Show(this, text, this.Text, MessageBoxButtons.OK, icon);
			}
		}
	}
}
