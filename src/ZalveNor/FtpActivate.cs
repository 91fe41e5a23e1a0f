namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Asks for an ID (the FTP subscription ID or the commercial licence ID). OK with an empty
	/// ID shows the invalid-entry message and keeps the dialog open.
	/// </summary>
	public class FtpActivate : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.TextBox idTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private string invalidMessage;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Controls exist only after InitializeComponent, so the title, prompt and message are set
		/// afterwards, replacing the designer defaults.
		/// </summary>
		public FtpActivate(string title, string prompt, string invalidMessage)
		{
			InitializeComponent();
			this.Text = title;
			promptLabel.Text = prompt;
			this.invalidMessage = invalidMessage;
		}

		/// <summary>
		/// The ID the user entered, trimmed.
		/// </summary>
		public string EnteredId
		{
			// Whitespace-only input counts as empty.
			get { return idTextBox.Text.Trim(); }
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
			this.idTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(12, 12);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(336, 32);
			this.promptLabel.TabIndex = 0;
			this.promptLabel.Text = "ID:";
			// 
			// idTextBox
			// 
			this.idTextBox.Location = new System.Drawing.Point(12, 48);
			this.idTextBox.Name = "idTextBox";
			this.idTextBox.Size = new System.Drawing.Size(336, 20);
			this.idTextBox.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(192, 84);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(273, 84);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// FtpActivate
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(360, 119);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.idTextBox);
			this.Controls.Add(this.promptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FtpActivate";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Activate";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// The OK button has no DialogResult, so this handler alone decides whether the dialog
		/// closes.
		/// </summary>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			// An empty ID keeps the dialog open with focus back in the box.
			if (EnteredId.Length == 0)
			{
				MessageBox.Show(this, invalidMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				idTextBox.Focus();
				return;
			}
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
