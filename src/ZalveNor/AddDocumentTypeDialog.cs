namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Asks for a document type: a description and a file extension. The caller adds the dot
	/// when it is missing and lists the type as "Description (.ext)".
	/// </summary>
	public class AddDocumentTypeDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label descriptionLabel;
		public System.Windows.Forms.TextBox DescriptionTextBox;
		private System.Windows.Forms.Label extensionLabel;
		public System.Windows.Forms.TextBox ExtensionTextBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.ComponentModel.Container components = null;

		public AddDocumentTypeDialog()
		{
			InitializeComponent();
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
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.DescriptionTextBox = new System.Windows.Forms.TextBox();
			this.extensionLabel = new System.Windows.Forms.Label();
			this.ExtensionTextBox = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Location = new System.Drawing.Point(12, 15);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(136, 20);
			this.descriptionLabel.TabIndex = 0;
			this.descriptionLabel.Text = "Description (e.g. Word):";
			// 
			// DescriptionTextBox
			// 
			this.DescriptionTextBox.Location = new System.Drawing.Point(152, 12);
			this.DescriptionTextBox.Name = "DescriptionTextBox";
			this.DescriptionTextBox.Size = new System.Drawing.Size(196, 20);
			this.DescriptionTextBox.TabIndex = 1;
			this.DescriptionTextBox.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
			// 
			// extensionLabel
			// 
			this.extensionLabel.Location = new System.Drawing.Point(12, 45);
			this.extensionLabel.Name = "extensionLabel";
			this.extensionLabel.Size = new System.Drawing.Size(136, 20);
			this.extensionLabel.TabIndex = 2;
			this.extensionLabel.Text = "Extension (e.g. .doc):";
			// 
			// ExtensionTextBox
			// 
			this.ExtensionTextBox.Location = new System.Drawing.Point(152, 42);
			this.ExtensionTextBox.Name = "ExtensionTextBox";
			this.ExtensionTextBox.Size = new System.Drawing.Size(196, 20);
			this.ExtensionTextBox.TabIndex = 3;
			this.ExtensionTextBox.TextChanged += new System.EventHandler(this.TextBox_TextChanged);
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Enabled = false;
			this.okButton.Location = new System.Drawing.Point(192, 80);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(273, 80);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			// 
			// AddDocumentTypeDialog
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(360, 115);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.ExtensionTextBox);
			this.Controls.Add(this.extensionLabel);
			this.Controls.Add(this.DescriptionTextBox);
			this.Controls.Add(this.descriptionLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddDocumentTypeDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Add Document Type";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// OK needs both a description and an extension.
		/// </summary>
		private void TextBox_TextChanged(object sender, System.EventArgs e)
		{
			// An extension made only of dots, such as "..", counts as empty and keeps OK disabled.
			okButton.Enabled = DescriptionTextBox.Text.Trim().Length > 0 && ExtensionTextBox.Text.Trim().Trim('.').Length > 0;
		}

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Only whitespace is trimmed. A missing leading dot is left as typed for the caller to
			// add.
			DescriptionTextBox.Text = DescriptionTextBox.Text.Trim();
			ExtensionTextBox.Text = ExtensionTextBox.Text.Trim();
		}
	}
}
