namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Modeless window shown while the archive is over its size limit (shielding is off meanwhile).
	/// It offers a new archive (code 9), removing snapshots older than N days (code 13) or going on
	/// as before. Each choice turns shielding back on and hides the window, which is kept for reuse.
	/// </summary>
	public class OverflowWarningForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.Button newArchiveButton;
		private System.Windows.Forms.Button removeOldButton;
		private System.Windows.Forms.TextBox daysTextBox;
		private System.Windows.Forms.Label daysLabel;
		private System.Windows.Forms.Button continueButton;
		private MainForm mainForm;
		private ArchiveStore.SnapshotArchive archive;
		private System.ComponentModel.Container components = null;

		public OverflowWarningForm(MainForm owner, ArchiveStore.SnapshotArchive archive)
		{
			InitializeComponent();
			mainForm = owner;
			this.archive = archive;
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
			this.messageLabel = new System.Windows.Forms.Label();
			this.newArchiveButton = new System.Windows.Forms.Button();
			this.removeOldButton = new System.Windows.Forms.Button();
			this.daysTextBox = new System.Windows.Forms.TextBox();
			this.daysLabel = new System.Windows.Forms.Label();
			this.continueButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// messageLabel
			// 
			this.messageLabel.Location = new System.Drawing.Point(8, 8);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(344, 60);
			this.messageLabel.TabIndex = 0;
			this.messageLabel.Text = "The archive is over its size limit.";
			// 
			// newArchiveButton
			// 
			this.newArchiveButton.Location = new System.Drawing.Point(8, 76);
			this.newArchiveButton.Name = "newArchiveButton";
			this.newArchiveButton.Size = new System.Drawing.Size(200, 23);
			this.newArchiveButton.TabIndex = 1;
			this.newArchiveButton.Text = "Create New Archive";
			this.newArchiveButton.Click += new System.EventHandler(this.newArchiveButton_Click);
			// 
			// removeOldButton
			// 
			this.removeOldButton.Location = new System.Drawing.Point(8, 106);
			this.removeOldButton.Name = "removeOldButton";
			this.removeOldButton.Size = new System.Drawing.Size(200, 23);
			this.removeOldButton.TabIndex = 2;
			this.removeOldButton.Text = "Remove Snapshots Older Than";
			this.removeOldButton.Click += new System.EventHandler(this.removeOldButton_Click);
			// 
			// daysTextBox
			// 
			this.daysTextBox.Location = new System.Drawing.Point(216, 107);
			this.daysTextBox.Name = "daysTextBox";
			this.daysTextBox.Size = new System.Drawing.Size(48, 20);
			this.daysTextBox.TabIndex = 3;
			this.daysTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// daysLabel
			// 
			this.daysLabel.Location = new System.Drawing.Point(270, 110);
			this.daysLabel.Name = "daysLabel";
			this.daysLabel.Size = new System.Drawing.Size(80, 16);
			this.daysLabel.TabIndex = 4;
			this.daysLabel.Text = "Days";
			// 
			// continueButton
			// 
			this.continueButton.Location = new System.Drawing.Point(8, 136);
			this.continueButton.Name = "continueButton";
			this.continueButton.Size = new System.Drawing.Size(200, 23);
			this.continueButton.TabIndex = 5;
			this.continueButton.Text = "Continue";
			this.continueButton.Click += new System.EventHandler(this.continueButton_Click);
			// 
			// OverflowWarningForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 168);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.newArchiveButton);
			this.Controls.Add(this.removeOldButton);
			this.Controls.Add(this.daysTextBox);
			this.Controls.Add(this.daysLabel);
			this.Controls.Add(this.continueButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OverflowWarningForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ZalveNor Archive Size Limit";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OverflowWarningForm_FormClosing);
			this.VisibleChanged += new System.EventHandler(this.OverflowWarningForm_VisibleChanged);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void OverflowWarningForm_VisibleChanged(object sender, System.EventArgs e)
		{
			if(this.Visible)
			{
				// A new archive (code 9) replaces the owner's archive, so its current one is read
				// first; the one given at creation is used when the owner has none.
				ArchiveStore.SnapshotArchive current = mainForm.Archive != null ? mainForm.Archive : archive;
				double megabytes = current != null ? current.archiveSize / (1024.0 * 1024.0) : 0;
				messageLabel.Text = "The archive is over its size limit: it holds " + megabytes.ToString("0.0") + " MB.\n"
					+ "Shielding is off until you choose what to do.";
				daysTextBox.Text = mainForm.Settings.DS_sNumDays;
			}
		}

		/// <summary>
		/// Every choice ends here: the window hides and shielding is switched back on.
		/// </summary>
		private void ResumeShielding()
		{
			this.Visible = false;
			mainForm.ShieldCheckBox.Enabled = true;
			mainForm.ShieldCheckBox.Checked = true;
		}

		private void newArchiveButton_Click(object sender, System.EventArgs e)
		{
			mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.HandleOverflow, null));
			ResumeShielding();
		}

		private void removeOldButton_Click(object sender, System.EventArgs e)
		{
			int days;
			if(!Int32.TryParse(daysTextBox.Text.Trim(), out days) || days < 0)
			{
				MessageBox.Show(this, "Please enter the number of days as a whole number, for example 30.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.RemoveOldSnapshots, days));
			ResumeShielding();
		}

		private void continueButton_Click(object sender, System.EventArgs e)
		{
			ResumeShielding();
		}

		/// <summary>
		/// Closing by the title bar works like Continue; the window is hidden, not closed. Other
		/// closes (such as the program ending) go ahead.
		/// </summary>
		private void OverflowWarningForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if(e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				ResumeShielding();
			}
		}
	}
}
