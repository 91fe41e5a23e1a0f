namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Asks for a file-name wildcard, such as ~* or *.tmp. Files whose names match it are not
	/// added automatically from monitored folders.
	/// </summary>
	public class PathPickerDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.TextBox wildcardTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public PathPickerDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The wildcard the user entered, trimmed.
		/// </summary>
		public string Wildcard
		{
			// Trimmed the same way as the check that enables OK, so a dialog closed with OK always
			// gives a non-empty value.
			get { return wildcardTextBox.Text.Trim(); }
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
			this.wildcardTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(12, 12);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(336, 44);
			this.promptLabel.TabIndex = 0;
			this.promptLabel.Text = "Enter a file name or wildcard to exclude when automatically adding documents. " +
				"* matches any characters and ? one character, for example ~* or *.tmp";
			// 
			// wildcardTextBox
			// 
			this.wildcardTextBox.Location = new System.Drawing.Point(12, 60);
			this.wildcardTextBox.Name = "wildcardTextBox";
			this.wildcardTextBox.Size = new System.Drawing.Size(336, 20);
			this.wildcardTextBox.TabIndex = 1;
			this.wildcardTextBox.TextChanged += new System.EventHandler(this.wildcardTextBox_TextChanged);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Enabled = false;
			this.okButton.Location = new System.Drawing.Point(192, 96);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(273, 96);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// PathPickerDialog
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(360, 131);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.wildcardTextBox);
			this.Controls.Add(this.promptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PathPickerDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Excluded File Name";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void wildcardTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// OK starts disabled in the designer. Blank or all-space text keeps it disabled, so
			// Enter cannot accept an empty wildcard.
			okButton.Enabled = wildcardTextBox.Text.Trim().Length > 0;
		}
	}
}
