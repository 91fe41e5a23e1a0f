namespace ZalveNor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.ComponentModel;

	/// <summary>
	/// Borderless start-up window. MainForm shows it modally from its constructor, so
	/// StartAutoClose must be called first or start-up would wait for the user.
	/// </summary>
	public class SplashForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label nameLabel;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Timer closeTimer;
		private System.ComponentModel.IContainer components = null;

		public SplashForm()
		{
			InitializeComponent();
			versionLabel.Text = "Version " + Application.ProductVersion;
		}

		/// <summary>
		/// Arms the timer that closes the splash about two seconds later.
		/// </summary>
		public void StartAutoClose()
		{
			// The timer is not enabled in the designer and its Interval is 2000 ms. Without this
			// call the splash never closes by itself.
			closeTimer.Start();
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
			this.components = new System.ComponentModel.Container();
			this.nameLabel = new System.Windows.Forms.Label();
			this.descriptionLabel = new System.Windows.Forms.Label();
			this.versionLabel = new System.Windows.Forms.Label();
			this.closeTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// nameLabel
			// 
			this.nameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.nameLabel.Location = new System.Drawing.Point(8, 24);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Size = new System.Drawing.Size(304, 48);
			this.nameLabel.TabIndex = 0;
			this.nameLabel.Text = "ZalveNor";
			this.nameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// descriptionLabel
			// 
			this.descriptionLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.descriptionLabel.Location = new System.Drawing.Point(8, 80);
			this.descriptionLabel.Name = "descriptionLabel";
			this.descriptionLabel.Size = new System.Drawing.Size(304, 24);
			this.descriptionLabel.TabIndex = 1;
			this.descriptionLabel.Text = "Document shielding";
			this.descriptionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// versionLabel
			// 
			this.versionLabel.Location = new System.Drawing.Point(8, 112);
			this.versionLabel.Name = "versionLabel";
			this.versionLabel.Size = new System.Drawing.Size(304, 20);
			this.versionLabel.TabIndex = 2;
			this.versionLabel.Text = "Version";
			this.versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// closeTimer
			// 
			this.closeTimer.Interval = 2000;
			this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
			// 
			// SplashForm
			// 
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(320, 160);
			this.Controls.Add(this.versionLabel);
			this.Controls.Add(this.descriptionLabel);
			this.Controls.Add(this.nameLabel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
			this.Name = "SplashForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ZalveNor";
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.SplashForm_Paint);
			this.ResumeLayout(false);
		}
		#endregion

		private void closeTimer_Tick(object sender, System.EventArgs e)
		{
			// Stopped first, because a closed modal form is hidden, not disposed, and its timer
			// would go on ticking.
			closeTimer.Stop();
			this.Close();
		}

		/// <summary>
		/// A borderless window has no frame, so a thin line marks its edge.
		/// </summary>
		private void SplashForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			// The -1 keeps the right and bottom lines inside the client area. At 320 by 160 the
			// frame covers pixels 0 to 319 and 0 to 159.
			e.Graphics.DrawRectangle(System.Drawing.SystemPens.ControlDark, 0, 0, this.ClientSize.Width - 1, this.ClientSize.Height - 1);
		}
	}
}
