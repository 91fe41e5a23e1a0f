/*
 * Lets the user pick a marking colour and hand it to the owning MainForm, either for the selected
 * entries or for every entry of one extension. Each action stores the colour in mainForm.markColor
 * and queues an FtpOperation on mainForm.JobQueue. The form is then hidden rather than closed, so
 * the same instance and its chosen colour are reused next time. The picker starts at Lime, which
 * matches the panel's initial background.
 */
namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;
	public class ColorForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button markSelectedButton;
		private System.Windows.Forms.Button markDocTypeButton;
		private System.Windows.Forms.Panel colorPanel;
		private System.Windows.Forms.Button selectColorButton;
		private System.Windows.Forms.ColorDialog colorDialog1;
		private System.Windows.Forms.ColorDialog colorPicker;
		/// <summary>
		/// Changes only when the picker returns OK. The panel behind the Change Color button always
		/// shows this value.
		/// </summary>
		private System.Drawing.Color selectedColor;
		private MainForm mainForm;
		private System.ComponentModel.Container components = null;

		public ColorForm(MainForm parent)
		{
			InitializeComponent();
			mainForm = parent;
			colorPicker = new System.Windows.Forms.ColorDialog();
			colorPicker.Color = selectedColor = System.Drawing.Color.Lime;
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
			this.markSelectedButton = new System.Windows.Forms.Button();
			this.markDocTypeButton = new System.Windows.Forms.Button();
			this.colorPanel = new System.Windows.Forms.Panel();
			this.selectColorButton = new System.Windows.Forms.Button();
			this.colorDialog1 = new System.Windows.Forms.ColorDialog();
			this.colorPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// markSelectedButton
			// 
			this.markSelectedButton.Location = new System.Drawing.Point(8, 72);
			this.markSelectedButton.Name = "markSelectedButton";
			this.markSelectedButton.Size = new System.Drawing.Size(136, 23);
			this.markSelectedButton.TabIndex = 1;
			this.markSelectedButton.Text = "Mark Selected Entries";
			this.markSelectedButton.Click += new System.EventHandler(this.markSelectedButton_Click);
			// 
			// markDocTypeButton
			// 
			this.markDocTypeButton.Location = new System.Drawing.Point(8, 104);
			this.markDocTypeButton.Name = "markDocTypeButton";
			this.markDocTypeButton.Size = new System.Drawing.Size(136, 23);
			this.markDocTypeButton.TabIndex = 2;
			this.markDocTypeButton.Text = "Mark by Document Type";
			this.markDocTypeButton.Click += new System.EventHandler(this.markDocTypeButton_Click);
			// 
			// colorPanel
			// 
			this.colorPanel.BackColor = System.Drawing.Color.Lime;
			this.colorPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.colorPanel.Controls.Add(this.selectColorButton);
			this.colorPanel.Location = new System.Drawing.Point(8, 8);
			this.colorPanel.Name = "colorPanel";
			this.colorPanel.Size = new System.Drawing.Size(136, 56);
			this.colorPanel.TabIndex = 4;
			// 
			// selectColorButton
			// 
			this.selectColorButton.BackColor = System.Drawing.SystemColors.Control;
			this.selectColorButton.Location = new System.Drawing.Point(21, 15);
			this.selectColorButton.Name = "selectColorButton";
			this.selectColorButton.Size = new System.Drawing.Size(91, 23);
			this.selectColorButton.TabIndex = 6;
			this.selectColorButton.Text = "Change Color";
			this.selectColorButton.UseVisualStyleBackColor = false;
			this.selectColorButton.Click += new System.EventHandler(this.selectColorButton_Click);
			// 
			// Colors
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(150, 132);
			this.Controls.Add(this.markDocTypeButton);
			this.Controls.Add(this.markSelectedButton);
			this.Controls.Add(this.colorPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Colors";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Colors";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ColorForm_Closing);
			this.colorPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void selectColorButton_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.DialogResult result =  colorPicker.ShowDialog();
			if(result.Equals(System.Windows.Forms.DialogResult.OK))
			{
				colorPanel.BackColor = selectedColor = colorPicker.Color;
			}
		}

		private void markSelectedButton_Click(object sender, System.EventArgs e)
		{
			// The colour is the one last confirmed with OK in the picker. The ARGB int is cast to uint
			// bit for bit, so Lime 0xFF00FF00 becomes 4278255360.
			mainForm.markColor = (uint)selectedColor.ToArgb();
			mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.ColorSelected, null));
			this.Visible = false;
		}
		
		/// <summary>
		/// While the form is visible, a close request hides it and is cancelled, so the form keeps
		/// its colour for reuse. Once it is hidden, a close goes ahead.
		/// </summary>
		private void ColorForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(this.Visible)
			{
				this.Visible = false;
				e.Cancel = true;
			}
		}

		private void markDocTypeButton_Click(object sender, System.EventArgs e)
		{
			ExtensionForm extensionForm = new ZalveNor.ExtensionForm(mainForm);
			System.Windows.Forms.DialogResult result =  extensionForm.ShowDialog();
			// On Cancel nothing is queued or saved, but the form is still hidden below.
			if(result.Equals(System.Windows.Forms.DialogResult.OK))
			{
				mainForm.markColor = (uint)selectedColor.ToArgb();
				mainForm.extensionFilter = extensionForm.SelectedExtension;
				mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.ColorByExtension, null));
				// The extension's current colour is saved for later use. Any older mapping is
				// removed first, so Add never meets an existing key.
				if(extensionForm.ApplyToFuture)
				{
					if(mainForm.Settings.DS_htColorMappings.Contains(extensionForm.SelectedExtension))
					{
						mainForm.Settings.DS_htColorMappings.Remove(extensionForm.SelectedExtension);
					}
					mainForm.Settings.DS_htColorMappings.Add(extensionForm.SelectedExtension, mainForm.markColor);
					
				}
			}
			extensionForm.Dispose();
			this.Visible = false;
		}

	}
}
