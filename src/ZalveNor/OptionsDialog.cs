namespace ZalveNor
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// The Extract dialog. It extracts the documents selected in the main list (the last snapshot,
	/// or the one closest to a chosen time) into a folder. The work itself is queued as code 17
	/// with an FtpFileEntry whose fields carry the options: Name = target folder, Modified =
	/// snapshot time, IsFolder = overwrite, IsReadOnly = keep folder paths, IsArchived = last
	/// snapshot.
	/// </summary>
	public class OptionsDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label folderLabel;
		private System.Windows.Forms.TextBox folderTextBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.GroupBox snapshotGroupBox;
		private System.Windows.Forms.RadioButton lastRadioButton;
		private System.Windows.Forms.RadioButton closestRadioButton;
		private System.Windows.Forms.DateTimePicker snapshotDatePicker;
		private System.Windows.Forms.CheckBox keepFoldersCheckBox;
		private System.Windows.Forms.CheckBox overwriteCheckBox;
		private System.Windows.Forms.Button extractButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		private MainForm mainForm;
		private System.ComponentModel.Container components = null;

		public OptionsDialog(MainForm owner)
		{
			InitializeComponent();
			mainForm = owner;
			snapshotDatePicker.Value = DateTime.Now;
			// The picker stays disabled until "Snapshot closest to" is checked, matching the
			// default "Last snapshot" choice.
			snapshotDatePicker.Enabled = false;
			folderLabel.Text = "Extract the selected documents (" + mainForm.DocumentListView.SelectedItems.Count.ToString() + ") to this folder:";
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
			this.snapshotGroupBox = new System.Windows.Forms.GroupBox();
			this.lastRadioButton = new System.Windows.Forms.RadioButton();
			this.closestRadioButton = new System.Windows.Forms.RadioButton();
			this.snapshotDatePicker = new System.Windows.Forms.DateTimePicker();
			this.keepFoldersCheckBox = new System.Windows.Forms.CheckBox();
			this.overwriteCheckBox = new System.Windows.Forms.CheckBox();
			this.extractButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.snapshotGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// folderLabel
			// 
			this.folderLabel.Location = new System.Drawing.Point(8, 8);
			this.folderLabel.Name = "folderLabel";
			this.folderLabel.Size = new System.Drawing.Size(384, 16);
			this.folderLabel.TabIndex = 0;
			this.folderLabel.Text = "Extract the selected documents to this folder:";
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
			// snapshotGroupBox
			// 
			this.snapshotGroupBox.Controls.Add(this.lastRadioButton);
			this.snapshotGroupBox.Controls.Add(this.closestRadioButton);
			this.snapshotGroupBox.Controls.Add(this.snapshotDatePicker);
			this.snapshotGroupBox.Location = new System.Drawing.Point(8, 60);
			this.snapshotGroupBox.Name = "snapshotGroupBox";
			this.snapshotGroupBox.Size = new System.Drawing.Size(384, 80);
			this.snapshotGroupBox.TabIndex = 3;
			this.snapshotGroupBox.TabStop = false;
			this.snapshotGroupBox.Text = "Snapshot";
			// 
			// lastRadioButton
			// 
			this.lastRadioButton.Checked = true;
			this.lastRadioButton.Location = new System.Drawing.Point(12, 20);
			this.lastRadioButton.Name = "lastRadioButton";
			this.lastRadioButton.Size = new System.Drawing.Size(160, 20);
			this.lastRadioButton.TabIndex = 0;
			this.lastRadioButton.TabStop = true;
			this.lastRadioButton.Text = "Last snapshot";
			// 
			// closestRadioButton
			// 
			this.closestRadioButton.Location = new System.Drawing.Point(12, 48);
			this.closestRadioButton.Name = "closestRadioButton";
			this.closestRadioButton.Size = new System.Drawing.Size(136, 20);
			this.closestRadioButton.TabIndex = 1;
			this.closestRadioButton.Text = "Snapshot closest to";
			this.closestRadioButton.CheckedChanged += new System.EventHandler(this.closestRadioButton_CheckedChanged);
			// 
			// snapshotDatePicker
			// 
			this.snapshotDatePicker.CustomFormat = "yyyy-MM-dd  HH:mm:ss";
			this.snapshotDatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.snapshotDatePicker.Location = new System.Drawing.Point(152, 47);
			this.snapshotDatePicker.Name = "snapshotDatePicker";
			this.snapshotDatePicker.Size = new System.Drawing.Size(180, 20);
			this.snapshotDatePicker.TabIndex = 2;
			// 
			// keepFoldersCheckBox
			// 
			this.keepFoldersCheckBox.Location = new System.Drawing.Point(12, 148);
			this.keepFoldersCheckBox.Name = "keepFoldersCheckBox";
			this.keepFoldersCheckBox.Size = new System.Drawing.Size(380, 20);
			this.keepFoldersCheckBox.TabIndex = 4;
			this.keepFoldersCheckBox.Text = "Keep each document's folder path under the target";
			// 
			// overwriteCheckBox
			// 
			this.overwriteCheckBox.Location = new System.Drawing.Point(12, 172);
			this.overwriteCheckBox.Name = "overwriteCheckBox";
			this.overwriteCheckBox.Size = new System.Drawing.Size(380, 20);
			this.overwriteCheckBox.TabIndex = 5;
			this.overwriteCheckBox.Text = "Overwrite existing files";
			// 
			// extractButton
			// 
			this.extractButton.Location = new System.Drawing.Point(236, 204);
			this.extractButton.Name = "extractButton";
			this.extractButton.Size = new System.Drawing.Size(75, 23);
			this.extractButton.TabIndex = 6;
			this.extractButton.Text = "Extract";
			this.extractButton.Click += new System.EventHandler(this.extractButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(316, 204);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 7;
			this.cancelButton.Text = "Cancel";
			// 
			// folderBrowserDialog
			// 
			this.folderBrowserDialog.Description = "Choose the folder to extract the documents to";
			// 
			// OptionsDialog
			// 
			this.AcceptButton = this.extractButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(400, 236);
			this.Controls.Add(this.folderLabel);
			this.Controls.Add(this.folderTextBox);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.snapshotGroupBox);
			this.Controls.Add(this.keepFoldersCheckBox);
			this.Controls.Add(this.overwriteCheckBox);
			this.Controls.Add(this.extractButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionsDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Extract Documents";
			this.snapshotGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void browseButton_Click(object sender, System.EventArgs e)
		{
			// The browser starts in the typed folder only if that folder already exists.
			if(folderTextBox.Text.Trim().Length > 0 && Directory.Exists(folderTextBox.Text.Trim()))
			{
				folderBrowserDialog.SelectedPath = folderTextBox.Text.Trim();
			}
			if(folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				folderTextBox.Text = folderBrowserDialog.SelectedPath;
			}
		}

		private void closestRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			snapshotDatePicker.Enabled = closestRadioButton.Checked;
		}

		private void extractButton_Click(object sender, System.EventArgs e)
		{
			string folder = folderTextBox.Text.Trim();
			if(folder.Length == 0)
			{
				MessageBox.Show(this, "Please choose the folder to extract the documents to.", "Extract Documents", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// This is checked again at click time because the count in the label is taken only
			// once, when the dialog is built.
			if(mainForm.DocumentListView.SelectedItems.Count == 0)
			{
				MessageBox.Show(this, "No documents are selected. Select the documents to extract in the document list first.", "Extract Documents", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// The folder is created here, before anything is queued, so a path that cannot be
			// created stops the extraction with no job left in the queue.
			if(!Directory.Exists(folder))
			{
				try
				{
					Directory.CreateDirectory(folder);
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "The folder " + folder + " could not be created:\n" + ex.Message, "Extract Documents", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			bool last = lastRadioButton.Checked;
			// The picker value is only read for "Snapshot closest to"; with "Last snapshot" the
			// job still gets the current time, so Modified is never left unset.
			DateTime date = last ? DateTime.Now : snapshotDatePicker.Value;
			// FtpFileEntry(name, timestamp, isFolder, isReadOnly, isArchived):
			// IsFolder = overwrite, IsReadOnly = keep folder paths, IsArchived = last snapshot.
			mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.ExtractSnapshots, new FtpFileEntry(folder, date, overwriteCheckBox.Checked, keepFoldersCheckBox.Checked, last)));
			// OK is set only after the job is queued; Cancel or an early return queues nothing.
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
