namespace ZalveNor
{
	using System;
	using System.IO;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Asks for one folder path, typed or picked with Browse.
	/// </summary>
	public class AddFolderDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		public System.Windows.Forms.TextBox FolderTextBox;
		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public AddFolderDialog(string title, string prompt)
		{
			InitializeComponent();
			this.Text = title;
			promptLabel.Text = prompt;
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
		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.FolderTextBox = new System.Windows.Forms.TextBox();
			this.browseButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(12, 12);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(416, 32);
			this.promptLabel.TabIndex = 0;
			this.promptLabel.Text = "Folder:";
			// 
			// FolderTextBox
			// 
			this.FolderTextBox.Location = new System.Drawing.Point(12, 52);
			this.FolderTextBox.Name = "FolderTextBox";
			this.FolderTextBox.Size = new System.Drawing.Size(332, 20);
			this.FolderTextBox.TabIndex = 1;
			this.FolderTextBox.TextChanged += new System.EventHandler(this.FolderTextBox_TextChanged);
			// 
			// browseButton
			// 
			this.browseButton.Location = new System.Drawing.Point(352, 50);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(76, 23);
			this.browseButton.TabIndex = 2;
			this.browseButton.Text = "Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_Click);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Enabled = false;
			this.okButton.Location = new System.Drawing.Point(272, 92);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(353, 92);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			// 
			// AddFolderDialog
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(440, 127);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.FolderTextBox);
			this.Controls.Add(this.promptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddFolderDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Folder";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void FolderTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// Whitespace alone keeps OK disabled.
			okButton.Enabled = FolderTextBox.Text.Trim().Length > 0;
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// The Click handler runs before the dialog closes, so the caller reads the trimmed
			// path.
			FolderTextBox.Text = FolderTextBox.Text.Trim();
		}

		private void browseButton_Click(object sender, System.EventArgs e)
		{
			using (FolderBrowserDialog folderBrowser = new FolderBrowserDialog())
			{
				// The prompt is reused as the browser's description.
				folderBrowser.Description = promptLabel.Text;
				string current = FolderTextBox.Text.Trim();
				// The path is preset only when the folder exists. Otherwise the browser opens at
				// its default.
				if (current.Length > 0 && Directory.Exists(current))
				{
					folderBrowser.SelectedPath = current;
				}
				if (folderBrowser.ShowDialog(this) == DialogResult.OK)
				{
					FolderTextBox.Text = folderBrowser.SelectedPath;
				}
			}
		}
	}
}
