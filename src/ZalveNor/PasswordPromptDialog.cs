namespace ZalveNor
{
	using System;
	using System.Text;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;
	using System.Security.Cryptography;

	/// <summary>
	/// Asks for the archive password. OK closes the dialog only when the MD5 of the typed
	/// password's code-page-1252 bytes equals the stored hash.
	/// </summary>
	public class PasswordPromptDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label promptLabel;
		private System.Windows.Forms.TextBox passwordTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private MainForm mainForm;
		private System.ComponentModel.Container components = null;

		public PasswordPromptDialog(MainForm owner)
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
		private void InitializeComponent()
		{
			this.promptLabel = new System.Windows.Forms.Label();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// promptLabel
			// 
			this.promptLabel.Location = new System.Drawing.Point(12, 12);
			this.promptLabel.Name = "promptLabel";
			this.promptLabel.Size = new System.Drawing.Size(276, 20);
			this.promptLabel.TabIndex = 0;
			this.promptLabel.Text = "Enter the ZalveNor password:";
			// 
			// passwordTextBox
			// 
			this.passwordTextBox.Location = new System.Drawing.Point(12, 36);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.PasswordChar = '*';
			this.passwordTextBox.Size = new System.Drawing.Size(276, 20);
			this.passwordTextBox.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(132, 72);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(213, 72);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// PasswordPromptDialog
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(300, 107);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.passwordTextBox);
			this.Controls.Add(this.promptLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PasswordPromptDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Password";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			byte[] enteredHash;
			using (MD5 md5 = MD5.Create())
			{
				// The typed text must be turned into the same bytes the stored hash was made from,
				// or a correct password never matches.
				enteredHash = md5.ComputeHash(Encoding.GetEncoding(1252).GetBytes(passwordTextBox.Text));
			}
			byte[] storedHash = mainForm.Settings.DS_bArrPasswordHash;
			// A null stored hash, or one of another length, never matches, so every password is
			// refused.
			bool equal = storedHash != null && storedHash.Length == enteredHash.Length;
			for (int i = 0; equal && i < enteredHash.Length; i++)
			{
				equal = storedHash[i] == enteredHash[i];
			}
			if (equal)
			{
				// OK has no DialogResult of its own, so only this line closes the dialog with OK.
				// Pressing Enter runs the check too.
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
			else
			{
				MessageBox.Show(this, "Sorry, incorrect password", "Password", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				// On a wrong password the dialog stays open and the box is cleared for another
				// try.
				passwordTextBox.Text = "";
				passwordTextBox.Focus();
			}
		}
	}
}
