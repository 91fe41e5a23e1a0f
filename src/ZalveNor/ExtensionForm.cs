namespace ZalveNor
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Asks which document type (file extension) the Colors window marks. The list offers the
	/// extensions of the documents in the main list; any other may be typed.
	/// </summary>
	public class ExtensionForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label extensionLabel;
		private System.Windows.Forms.ComboBox extensionComboBox;
		private System.Windows.Forms.CheckBox futureCheckBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		/// <summary>The chosen extension, lower-case and without the dot (for example "docx").</summary>
		public string SelectedExtension = "";
		/// <summary>True when documents of this type added later are to be marked as well.</summary>
		public bool ApplyToFuture = false;
		private System.ComponentModel.Container components = null;

		public ExtensionForm(MainForm owner)
		{
			InitializeComponent();
			ArrayList extensions = new ArrayList();
			// Only items whose Tag is a FileEntry with a non-empty extension are offered. Contains
			// compares exactly, so the same extension in different case is listed twice.
			foreach(ListViewItem item in owner.DocumentListView.Items)
			{
				FileEntry entry = item.Tag as FileEntry;
				if(entry != null && entry.Extension.Length > 0 && !extensions.Contains(entry.Extension))
				{
					extensions.Add(entry.Extension);
				}
			}
			extensions.Sort();
			extensionComboBox.Items.AddRange(extensions.ToArray());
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
			this.extensionLabel = new System.Windows.Forms.Label();
			this.extensionComboBox = new System.Windows.Forms.ComboBox();
			this.futureCheckBox = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// extensionLabel
			// 
			this.extensionLabel.Location = new System.Drawing.Point(8, 8);
			this.extensionLabel.Name = "extensionLabel";
			this.extensionLabel.Size = new System.Drawing.Size(296, 16);
			this.extensionLabel.TabIndex = 0;
			this.extensionLabel.Text = "Document type (file extension, for example docx):";
			// 
			// extensionComboBox
			// 
			this.extensionComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
			this.extensionComboBox.Location = new System.Drawing.Point(8, 28);
			this.extensionComboBox.Name = "extensionComboBox";
			this.extensionComboBox.Size = new System.Drawing.Size(160, 21);
			this.extensionComboBox.TabIndex = 1;
			// 
			// futureCheckBox
			// 
			this.futureCheckBox.Location = new System.Drawing.Point(8, 60);
			this.futureCheckBox.Name = "futureCheckBox";
			this.futureCheckBox.Size = new System.Drawing.Size(296, 20);
			this.futureCheckBox.TabIndex = 2;
			this.futureCheckBox.Text = "Also mark documents of this type added later";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(148, 92);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(228, 92);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			// 
			// ExtensionForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(312, 124);
			this.Controls.Add(this.extensionLabel);
			this.Controls.Add(this.extensionComboBox);
			this.Controls.Add(this.futureCheckBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExtensionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Mark by Document Type";
			this.ResumeLayout(false);
		}
		#endregion

		private void okButton_Click(object sender, System.EventArgs e)
		{
			// Input is normalised as in " .DOCX " to "docx": trimmed, one leading dot dropped,
			// then lower-cased.
			string extension = extensionComboBox.Text.Trim();
			if(extension.StartsWith("."))
			{
				extension = extension.Substring(1);
			}
			extension = extension.ToLower();
			// An empty entry, including a lone ".", keeps the dialog open with nothing set.
			if(extension.Length == 0)
			{
				MessageBox.Show(this, "Please choose or type a document type, for example docx.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			SelectedExtension = extension;
			ApplyToFuture = futureCheckBox.Checked;
			// DialogResult is set before Close so ShowDialog returns OK. Cancel and Escape return
			// Cancel with SelectedExtension left as it was.
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
