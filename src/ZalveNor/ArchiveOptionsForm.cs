namespace ZalveNor
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Adds a group of documents. The chosen files are queued as code 15 (an ArrayList of paths);
	/// the queue consumer runs on its own thread and reports through OperationLabel and
	/// DetailTextBox, and reads and clears StopPressed, which the Stop button sets.
	/// </summary>
	public class ArchiveOptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label filesLabel;
		private System.Windows.Forms.ListBox fileListBox;
		private System.Windows.Forms.Button addFilesButton;
		private System.Windows.Forms.Button addFolderButton;
		public System.Windows.Forms.Label OperationLabel;
		public System.Windows.Forms.TextBox DetailTextBox;
		private System.Windows.Forms.Button addToArchiveButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		/// <summary>
		/// Volatile because the queue consumer reads and clears it from its own thread.
		/// </summary>
		public volatile bool StopPressed = false;
		private MainForm mainForm;
		private System.ComponentModel.Container components = null;

		public ArchiveOptionsForm(MainForm owner)
		{
			InitializeComponent();
			mainForm = owner;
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
			this.filesLabel = new System.Windows.Forms.Label();
			this.fileListBox = new System.Windows.Forms.ListBox();
			this.addFilesButton = new System.Windows.Forms.Button();
			this.addFolderButton = new System.Windows.Forms.Button();
			this.OperationLabel = new System.Windows.Forms.Label();
			this.DetailTextBox = new System.Windows.Forms.TextBox();
			this.addToArchiveButton = new System.Windows.Forms.Button();
			this.stopButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.SuspendLayout();
			// 
			// filesLabel
			// 
			this.filesLabel.Location = new System.Drawing.Point(8, 8);
			this.filesLabel.Name = "filesLabel";
			this.filesLabel.Size = new System.Drawing.Size(360, 16);
			this.filesLabel.TabIndex = 0;
			this.filesLabel.Text = "Documents to add:";
			// 
			// fileListBox
			// 
			this.fileListBox.HorizontalScrollbar = true;
			this.fileListBox.Location = new System.Drawing.Point(8, 28);
			this.fileListBox.Name = "fileListBox";
			this.fileListBox.Size = new System.Drawing.Size(360, 160);
			this.fileListBox.TabIndex = 1;
			// 
			// addFilesButton
			// 
			this.addFilesButton.Location = new System.Drawing.Point(376, 28);
			this.addFilesButton.Name = "addFilesButton";
			this.addFilesButton.Size = new System.Drawing.Size(96, 23);
			this.addFilesButton.TabIndex = 2;
			this.addFilesButton.Text = "Add Files...";
			this.addFilesButton.Click += new System.EventHandler(this.addFilesButton_Click);
			// 
			// addFolderButton
			// 
			this.addFolderButton.Location = new System.Drawing.Point(376, 58);
			this.addFolderButton.Name = "addFolderButton";
			this.addFolderButton.Size = new System.Drawing.Size(96, 23);
			this.addFolderButton.TabIndex = 3;
			this.addFolderButton.Text = "Add Folder...";
			this.addFolderButton.Click += new System.EventHandler(this.addFolderButton_Click);
			// 
			// OperationLabel
			// 
			this.OperationLabel.Location = new System.Drawing.Point(8, 198);
			this.OperationLabel.Name = "OperationLabel";
			this.OperationLabel.Size = new System.Drawing.Size(464, 16);
			this.OperationLabel.TabIndex = 4;
			this.OperationLabel.Text = "Choose the documents, then press Add to Archive.";
			// 
			// DetailTextBox
			// 
			this.DetailTextBox.Location = new System.Drawing.Point(8, 218);
			this.DetailTextBox.Name = "DetailTextBox";
			this.DetailTextBox.ReadOnly = true;
			this.DetailTextBox.Size = new System.Drawing.Size(464, 20);
			this.DetailTextBox.TabIndex = 5;
			this.DetailTextBox.TabStop = false;
			// 
			// addToArchiveButton
			// 
			this.addToArchiveButton.Location = new System.Drawing.Point(216, 250);
			this.addToArchiveButton.Name = "addToArchiveButton";
			this.addToArchiveButton.Size = new System.Drawing.Size(96, 23);
			this.addToArchiveButton.TabIndex = 6;
			this.addToArchiveButton.Text = "Add to Archive";
			this.addToArchiveButton.Click += new System.EventHandler(this.addToArchiveButton_Click);
			// 
			// stopButton
			// 
			this.stopButton.Location = new System.Drawing.Point(318, 250);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(75, 23);
			this.stopButton.TabIndex = 7;
			this.stopButton.Text = "Stop";
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Location = new System.Drawing.Point(398, 250);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 23);
			this.closeButton.TabIndex = 8;
			this.closeButton.Text = "Close";
			// 
			// openFileDialog
			// 
			this.openFileDialog.Multiselect = true;
			this.openFileDialog.Title = "Choose the documents to add";
			// 
			// folderBrowserDialog
			// 
			this.folderBrowserDialog.Description = "Choose a folder: all the files in it are added";
			// 
			// ArchiveOptionsForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.closeButton;
			this.ClientSize = new System.Drawing.Size(480, 282);
			this.Controls.Add(this.filesLabel);
			this.Controls.Add(this.fileListBox);
			this.Controls.Add(this.addFilesButton);
			this.Controls.Add(this.addFolderButton);
			this.Controls.Add(this.OperationLabel);
			this.Controls.Add(this.DetailTextBox);
			this.Controls.Add(this.addToArchiveButton);
			this.Controls.Add(this.stopButton);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ArchiveOptionsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Add Document Group";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void AddPath(string path)
		{
			// Contains compares strings exactly, so the same path with different case can be
			// listed twice.
			if(!fileListBox.Items.Contains(path))
			{
				fileListBox.Items.Add(path);
			}
		}

		private void addFilesButton_Click(object sender, System.EventArgs e)
		{
			if(openFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				foreach(string path in openFileDialog.FileNames)
				{
					AddPath(path);
				}
			}
		}

		private void addFolderButton_Click(object sender, System.EventArgs e)
		{
			if(folderBrowserDialog.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					// Takes only the files directly in the folder, not those in subfolders.
					// GetFiles fails before anything is added, so an error leaves the list
					// unchanged.
					foreach(string path in Directory.GetFiles(folderBrowserDialog.SelectedPath))
					{
						AddPath(path);
					}
				}
				catch(Exception ex)
				{
					MessageBox.Show(this, "The folder " + folderBrowserDialog.SelectedPath + " could not be read:\n" + ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void addToArchiveButton_Click(object sender, System.EventArgs e)
		{
			if(fileListBox.Items.Count == 0)
			{
				MessageBox.Show(this, "Please choose the documents to add first.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// The paths are copied before Clear, so the queued job does not share the list box's
			// collection.
			ArrayList paths = new ArrayList(fileListBox.Items);
			fileListBox.Items.Clear();
			// Reset before queuing, so a Stop pressed during an earlier run does not cancel this
			// job.
			StopPressed = false;
			OperationLabel.Text = "Waiting to add " + paths.Count.ToString() + " documents...";
			DetailTextBox.Text = "";
			// Returns at once. The job runs later on the consumer thread.
			mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.AddDocuments, paths));
		}

		private void stopButton_Click(object sender, System.EventArgs e)
		{
			// Only sets the flag. The consumer decides when to stop and clears it.
			StopPressed = true;
		}
	}
}
