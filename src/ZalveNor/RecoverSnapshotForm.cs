/*
 * Shows one protected document's name, folder and the snapshot times the archive holds for it, and
 * lets the user open, open with a chosen program, save a copy of, or remove those snapshots.
 * BuildTimeList fills timeList and the list box in the same order, so a list box index also
 * indexes timeList; every handler relies on this when it turns a selection into a snapshot time.
 * Open, Open With and Save As take the selected time and target path on the window's thread, then
 * extract and launch on a worker thread, which reports failures by queuing a Message on
 * mainForm.Notifier. Remove does not touch the archive itself; it queues an OPER_REMOVE_SNAPSHOT
 * operation on mainForm.ActionQueue.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Web.Services;
using System.IO;

namespace ZalveNor
{
    /// <summary>
    /// Offers the user the option to select from retained backup copies
    /// </summary>
    public class RecoverSnapshotForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox                       snapshotsGroupBox;
		private System.Windows.Forms.ListBox                        snapshotListBox;
		private System.Windows.Forms.Button                         saveAsButton;
		private System.Windows.Forms.Button                         closeButton;
		private System.Windows.Forms.Button                         openButton;
		private System.Windows.Forms.SaveFileDialog                 saveFileDialog;
		private System.Windows.Forms.ListViewItem                   listItem;
		/// <summary>
		/// Snapshot times in the same order as the list box rows, so row i of the list box is
		/// timeList[i]; stays null when the main form had no archive at construction.
		/// </summary>
		private System.Collections.ArrayList                        timeList;
		private System.Windows.Forms.Button                         removeButton;
		private Form1                                               mainForm;
		private System.Windows.Forms.GroupBox                       nameGroupBox;
        private System.Windows.Forms.GroupBox                       folderGroupBox;
		private System.Windows.Forms.TextBox                        docNameTextBox;
        private System.Windows.Forms.TextBox                        folderTextBox;
		private ProtectedDocumentInfo                               docInfo;
		/// <summary>
		/// Holds the temp folder, then the full temp copy path built by the latest Open or Open
		/// With click; worker threads get their own copy of it.
		/// </summary>
		private string                                              tempFileName;
		/// <summary>
		/// Holds only the most recent worker thread; a new click replaces the reference while any
		/// earlier thread keeps running.
		/// </summary>
		private System.Threading.Thread                             openThread;
		private System.Windows.Forms.Button                         openWithButton;
		private System.Threading.Thread                             saveThread;
		private System.ComponentModel.Container components = null;

        /// <summary>
        /// True only after Remove was confirmed with every listed snapshot selected; reset to false
        /// on each Remove attempt that gets past the password step.
        /// </summary>
        public bool lastSnapshotRemoved = false;
        /// <summary>
        /// Once true, later Open, Open With and Save As clicks skip the password prompt; Remove
        /// reads it but never sets it.
        /// </summary>
        private bool passwordEntered = false;

        /// <summary>
        /// With no archive on the main form, the list box stays empty and timeList null; every
        /// handler's selection check then stops before timeList is read.
        /// </summary>
        public RecoverSnapshotForm(Form1 owner, ProtectedDocumentInfo info)
        {
            InitializeComponent();
            mainForm = owner;
            docInfo  = info;
            listItem = info.ListItem;

            docNameTextBox.Text = info.sName;
            folderTextBox.Text = info.Folder;

            if (mainForm.Archive != null)
            {
                BuildTimeList();
            }
        }

        /// <summary>
        /// Builds the list of backup files and dates to be selected
        /// </summary>
        public void BuildTimeList()
        {
            mainForm.WriteDebugLog("in buildTimeList()");

                // GetSnapshotDates gives an ArrayList, which Reverse below reorders in place, so
                // the list box rows and timeList share one order.
                timeList = mainForm.Archive.GetSnapshotDates(docInfo.FullPath);
                //Newest ones at the top
                timeList.Reverse();

            // For example, three dates give the group box title " 3 Available Snapshots ".
            snapshotsGroupBox.Text = " " + timeList.Count + " Available Snapshots ";

                snapshotListBox.Items.Clear();
                foreach (DateTime time in timeList)
                {
                    // Row text is the day name, the short date and the long time, formatted by the
                    // current culture.
                    snapshotListBox.Items.Add(time.DayOfWeek + " " + time.ToShortDateString() + " " + time.ToLongTimeString());
            }

                if (snapshotListBox.Items.Count > 0)
                {
                    // Preselecting the first row means Open works at once, including by Enter,
                    // since openButton is the AcceptButton.
                    snapshotListBox.SelectedIndex = 0;
                }

            mainForm.WriteDebugLog("exiting buildTimeList()");
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
		{
			// components is only disposed on the explicit disposing path; base cleanup runs in
			// both cases.
			if( disposing )
			{
				if (components != null)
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RecoverSnapshotForm));
			this.snapshotsGroupBox                      = new System.Windows.Forms.GroupBox();
			this.snapshotListBox                = new System.Windows.Forms.ListBox();
			this.saveAsButton                     = new System.Windows.Forms.Button();
			this.closeButton                    = new System.Windows.Forms.Button();
			this.openButton  = new System.Windows.Forms.Button();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.removeButton                   = new System.Windows.Forms.Button();
            this.nameGroupBox = new System.Windows.Forms.GroupBox();
            this.docNameTextBox = new System.Windows.Forms.TextBox();
            this.folderGroupBox = new System.Windows.Forms.GroupBox();
            this.folderTextBox = new System.Windows.Forms.TextBox();
            this.openWithButton = new System.Windows.Forms.Button();
            this.snapshotsGroupBox.SuspendLayout();
            this.nameGroupBox.SuspendLayout();
            this.folderGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // snapshotsGroupBox
            // 
            this.snapshotsGroupBox.Controls.Add(this.snapshotListBox);
            this.snapshotsGroupBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.snapshotsGroupBox.Location = new System.Drawing.Point(8, 159);
            this.snapshotsGroupBox.Name = "snapshotsGroupBox";
            this.snapshotsGroupBox.Size = new System.Drawing.Size(440, 232);
            this.snapshotsGroupBox.TabIndex = 1;
            this.snapshotsGroupBox.TabStop = false;
            this.snapshotsGroupBox.Text = "Available Snapshots";
            // 
            // snapshotListBox
            // 
            this.snapshotListBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.snapshotListBox.ItemHeight = 16;
            this.snapshotListBox.Location = new System.Drawing.Point(8, 24);
            this.snapshotListBox.Name = "snapshotListBox";
            this.snapshotListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.snapshotListBox.Size = new System.Drawing.Size(424, 196);
            this.snapshotListBox.TabIndex = 0;
            this.snapshotListBox.DoubleClick += new System.EventHandler(this.snapshotListBox_DoubleClick);
            // 
            // saveAsButton
            // 
            this.saveAsButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.saveAsButton.Location = new System.Drawing.Point(192, 398);
            this.saveAsButton.Name = "saveAsButton";
            this.saveAsButton.Size = new System.Drawing.Size(64, 23);
            this.saveAsButton.TabIndex = 2;
            this.saveAsButton.Text = "Save As";
            this.saveAsButton.Click += new System.EventHandler(this.saveAsButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.closeButton.Location = new System.Drawing.Point(376, 398);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 4;
            this.closeButton.Text = "Close";
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // openButton
            // 
            this.openButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.openButton.Location = new System.Drawing.Point(8, 398);
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(75, 23);
            this.openButton.TabIndex = 1;
            this.openButton.Text = "Open";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // removeButton
            // 
            this.removeButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.removeButton.Location = new System.Drawing.Point(296, 398);
            this.removeButton.Name = "removeButton";
            this.removeButton.Size = new System.Drawing.Size(75, 23);
            this.removeButton.TabIndex = 3;
            this.removeButton.Text = "Remove";
            this.removeButton.Click += new System.EventHandler(this.removeButton_Click);
            // 
            // nameGroupBox
            // 
            this.nameGroupBox.Controls.Add(this.docNameTextBox);
            this.nameGroupBox.Location = new System.Drawing.Point(8, 8);
            this.nameGroupBox.Name = "nameGroupBox";
            this.nameGroupBox.Size = new System.Drawing.Size(440, 72);
            this.nameGroupBox.TabIndex = 9;
            this.nameGroupBox.TabStop = false;
            this.nameGroupBox.Text = "Name";
            // 
            // docNameTextBox
            // 
            this.docNameTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;

            this.docNameTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.docNameTextBox.Location = new System.Drawing.Point(8, 24);
            this.docNameTextBox.Multiline = true;
            this.docNameTextBox.Name = "docNameTextBox";
            this.docNameTextBox.ReadOnly = true;
            this.docNameTextBox.Size = new System.Drawing.Size(424, 40);
            this.docNameTextBox.TabIndex = 1;
            this.docNameTextBox.TabStop = false;
            this.docNameTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // folderGroupBox
            // 
            this.folderGroupBox.Controls.Add(this.folderTextBox);
            this.folderGroupBox.Location = new System.Drawing.Point(8, 83);
            this.folderGroupBox.Name = "folderGroupBox";
            this.folderGroupBox.Size = new System.Drawing.Size(440, 72);
            this.folderGroupBox.TabIndex = 10;
            this.folderGroupBox.TabStop = false;
            this.folderGroupBox.Text = "Folder";
            // 
            // folderTextBox
            // 
            this.folderTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.folderTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.folderTextBox.Location = new System.Drawing.Point(8, 24);
            this.folderTextBox.Multiline = true;
            this.folderTextBox.Name = "folderTextBox";
            this.folderTextBox.ReadOnly = true;
            this.folderTextBox.Size = new System.Drawing.Size(424, 40);
            this.folderTextBox.TabIndex = 2;
            this.folderTextBox.TabStop = false;
            this.folderTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // openWithButton
            // 
            this.openWithButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.openWithButton.Location = new System.Drawing.Point(88, 398);
            this.openWithButton.Name = "openWithButton";
            this.openWithButton.Size = new System.Drawing.Size(96, 23);
            this.openWithButton.TabIndex = 11;
            this.openWithButton.Text = "Open With...";
            this.openWithButton.Click += new System.EventHandler(this.openWithButton_Click);
            // 
            // RecoverSnapshotForm
            // 
            this.AcceptButton = this.openButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(454, 426);
            this.Controls.Add(this.openWithButton);
            this.Controls.Add(this.folderGroupBox);
            this.Controls.Add(this.nameGroupBox);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.openButton);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.saveAsButton);
            this.Controls.Add(this.snapshotsGroupBox);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RecoverSnapshotForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Shielded Document Detail";
            this.Load += new System.EventHandler(this.RecoverForm_Load);
            this.snapshotsGroupBox.ResumeLayout(false);
            this.nameGroupBox.ResumeLayout(false);
            this.nameGroupBox.PerformLayout();
            this.folderGroupBox.ResumeLayout(false);
            this.folderGroupBox.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion

        /// <summary>
        /// Close
        /// </summary>
        private void closeButton_Click(object sender, System.EventArgs e)
        {
            // Escape also reaches this, because closeButton is the form's CancelButton.
            this.Close();
        }

        /// <summary>
        /// Actually open the file
        /// </summary>
        private void OpenSnapshot(string tempFileName, DateTime snapshotTime)
        {
            // The copy name and the snapshot time are taken by the click handler, on the window's
            // thread, when exactly one snapshot is selected.
            Message message;
            // ExtractExact is passed straight to the archive; a false result means no copy was
            // written, so only the error message is queued.
            if ( mainForm.Archive.ExtractFile(docInfo.FullPath,
                snapshotTime, tempFileName, Archive.ArchiveFile.ExtractExact) )
            {
                try
                {
                    // The copy is recorded on the settings' delete list and the settings are saved
                    // before the launch, so the record persists even if the launch throws.
                    mainForm.AppSettings.DS_filesToDeleteList.Add(tempFileName); 
                    mainForm.SaveSettings();
                    // Marking the copy read-only keeps it from being overwritten through ordinary
                    // writes.
                    File.SetAttributes(  tempFileName, FileAttributes.ReadOnly );

                    // The process is given only the document path, so the program it starts is
                    // whatever is associated with the copy's extension; the Process is kept on
                    // mainForm.SnapshotProcess.
                    mainForm.SnapshotProcess             = new System.Diagnostics.Process();
                    mainForm.SnapshotProcess.StartInfo.FileName = tempFileName;
                    mainForm.SnapshotProcess.Start();
                }
                catch (Exception e)
                {
                    // Failures are queued on Notifier instead of shown by MessageBox, since this
                    // method runs on a worker thread.
                    message = new Message();
                    message.Text = e.Message;
                    message.Caption = "Open Document Snapshot";
                    message.Buttons = MessageBoxButtons.OK;
                    message.Icon = MessageBoxIcon.Exclamation;
                    mainForm.Notifier.Enqueue(message);
                }
            }
            else
            {
                message = new Message();
                message.Text = "There was an error retrieving the snapshot from the archive,\nprobably due to an archive size control event" +
                    "\nthat has removed the selected snapshot";
                message.Caption = "Open Document Snapshot";
                message.Buttons = MessageBoxButtons.OK;
                message.Icon = MessageBoxIcon.Hand;
                mainForm.Notifier.Enqueue(message);
            }
        }

        /// <summary>
        /// Actually save the file
        /// </summary>
        private void SaveSnapshot(DateTime snapshotTime, string fileName)
        {
            // The log line is written before extraction, so it appears even when the extraction
            // then fails.
            if (mainForm.AppSettings.DS_bLogShowDetail)
            {
                mainForm.addToLog("Saved snapshot of " + docInfo.FullPath + " to " + fileName);
            }
            // The snapshot time (of SelectedIndex, the single selected item) and the file name are
            // taken by the button handler, on the window's thread.
            if ( !mainForm.Archive.ExtractFile(docInfo.FullPath, 
                snapshotTime, fileName, Archive.ArchiveFile.ExtractExact) )
            {
                Message message = new Message();
                message.Text = "There was an error retrieving the snapshot from the archive,\npossibly due to an overflow action to remove old snapshots";
                message.Caption = "Open Document Snapshot";
                message.Buttons = MessageBoxButtons.OK;
                message.Icon = MessageBoxIcon.Hand;
                mainForm.Notifier.Enqueue(message);
            }
        }

        /// <summary>
        /// Handles the Save As button being clicked
        /// </summary>
        private void saveAsButton_Click(object sender, System.EventArgs e)
        {
            // Unlike Open and Remove, this check ignores mainForm.UnlockedKey, so the prompt
            // appears whenever a password hash is set and none was entered on this form.
            if (!passwordEntered  && mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
            {
                PasswordPromptForm dialog = new PasswordPromptForm(mainForm);
                DialogResult result = dialog.ShowDialog();
                if (!result.Equals(DialogResult.OK))
                {
                    return;
                }
            }
            // Reached only when the prompt was passed or not needed.
            passwordEntered = true;

            // Exactly one row is required, because the time is read from SelectedIndex, which
            // names a single row even in MultiExtended mode.
            if (snapshotListBox.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select a single snapshot to save", "Save Snapshot As", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A fresh dialog replaces the one made by InitializeComponent on each click.
            saveFileDialog        = new SaveFileDialog();
            saveFileDialog.Title                  = "Save Archived File As";
            saveFileDialog.OverwritePrompt        = true;
            
            DialogResult saveResult = saveFileDialog.ShowDialog();

            if (saveResult.Equals(DialogResult.OK))
            {
                // The time and path are copied into locals here so the worker thread never reads
                // controls or the dialog.
                DateTime snapshotTime      = (DateTime)timeList[snapshotListBox.SelectedIndex];
                string   fileName          = saveFileDialog.FileName;
                saveThread                 = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { SaveSnapshot(snapshotTime, fileName); }));
                saveThread.Start();
            }
        }

        /// <summary>
        /// Prompts only when no key is unlocked on the main form, no password was entered here, and
        /// a password hash is set.
        /// </summary>
        private void openButton_Click(object sender, System.EventArgs e)
        {
            if (mainForm.UnlockedKey == null &&
                !passwordEntered && mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
            {
                PasswordPromptForm dialog = new PasswordPromptForm(mainForm);
                DialogResult result = dialog.ShowDialog();
                if (!result.Equals(DialogResult.OK))
                {
                    return;
                }
            }
            passwordEntered = true;

            // tempFileName first holds just the temp folder; the file name is appended only when
            // one row is selected.
            tempFileName = Path.GetTempPath();

            if (snapshotListBox.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select a single snapshot to open", "Open Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                string extension = "";
                // The extension starts at the first dot of the shown name: "report.v2.docx" gives
                // ".v2.docx", and a name with no dot gives none.
                int    index = docNameTextBox.Text.IndexOf(".");
                if (index >= 0)
                {
                    extension = docNameTextBox.Text.Substring(index);
                }
                Random random = new Random();
                // random.Next(10000) yields 0 to 9999, so a copy is named like "dst4821.docx"
                // inside the temp folder.
                tempFileName = Path.Combine(tempFileName, "dst" + random.Next(10000) + extension);

                // Extraction and launch run on a separate thread, so the UI thread is not held
                // while the snapshot is extracted.
                // The copy name and the snapshot are taken here, so a later click or selection
                // does not change what this open works on.
                string   copyName     = tempFileName;
                // With exactly one row selected, SelectedIndices[0] is that row, and its timeList
                // entry is the snapshot time.
                DateTime snapshotTime = (DateTime)timeList[snapshotListBox.SelectedIndices[0]];
                openThread             = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { OpenSnapshot(copyName, snapshotTime); }));
                openThread.Start();
            }
        }

        /// <summary>
        /// Double-clicking a row runs the full Open path, with its password prompt and single-row
        /// check.
        /// </summary>
        private void snapshotListBox_DoubleClick(object sender, System.EventArgs e)
        {
            openButton_Click(sender, e);
        }

        private void removeButton_Click(object sender, System.EventArgs e)
        {
            mainForm.WriteDebugLog("In removeButton_Click()");
            // Same prompt condition as Open, but success here does not set passwordEntered.
            if (mainForm.UnlockedKey == null  &&
                !passwordEntered && mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
            {
                mainForm.WriteDebugLog("removeButton_Click() - password detected");
                PasswordPromptForm dialog = new PasswordPromptForm(mainForm);
                DialogResult result = dialog.ShowDialog();
                if (!result.Equals(DialogResult.OK))
                {
                    return;
                }
            }

            mainForm.WriteDebugLog("removeButton_Click() - check for last snapshot...");

            // Reset before any check, so a rejected or cancelled remove leaves it false.
            lastSnapshotRemoved = false;
            if (snapshotListBox.SelectedItems.Count == 0)
            {
                    MessageBox.Show("Please select one or more snapshots to remove", "Remove Snapshots", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
            }

            // Selecting every row means the document would be left with no snapshots, so a
            // stronger warning is shown.
            if (snapshotListBox.Items.Count == snapshotListBox.SelectedItems.Count)
            {
                DialogResult warnResult = MessageBox.Show   ("You are about to remove the last snapshot for this document.\n" +
                    "If you remove it, this document will no longer be protected.\n" +
                    "If you want to protect it in the future you will need to add it again.\n" +
                    "\nAre you sure you want to remove the last snapshot?", "Remove Snapshots", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                // YesNoCancel is used, but only Yes goes on; No and Cancel both stop.
                if (!warnResult.Equals(DialogResult.Yes))
                {
                    return;
                }
                lastSnapshotRemoved = true;
            }
            else
            {
                DialogResult warnResult = MessageBox.Show   
                    ("Are you sure you want to remove the selected snapshots for this document?", "Remove Snapshots", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                if (!warnResult.Equals(DialogResult.Yes))
                {
                    return;
                }
            }
            mainForm.WriteDebugLog("removeButton_Click() - checking for log detail flag");
            if (mainForm.AppSettings.DS_bLogShowDetail)
            {
                mainForm.addToLog("Removing " + snapshotListBox.SelectedItems.Count + " snapshot(s) of " 
                    + docInfo.FullPath);
            }

            // The queued operation carries the document info, this form, and the list of times to
            // remove; the removal is done by whoever takes it from ActionQueue, not by this
            // method.
            Object[]  commandArgs = new Object[3];
            commandArgs[0] = docInfo;
            commandArgs[1] = this;
            ArrayList removeList = new ArrayList();

            // Each selected row index is turned into its time through timeList, so the queued list
            // holds times, not row positions.
            for (int index = 0; index < snapshotListBox.SelectedItems.Count; index++)
            {
                removeList.Add((DateTime)timeList[snapshotListBox.SelectedIndices[index]]);
            }

            commandArgs[2] = removeList;
            mainForm.WriteDebugLog("removeButton_Click() - Producing OPER_REMOVE_SNAPSHOT token");
            mainForm.ActionQueue.Enqueue(new FtpOperation(OperationType.OPER_REMOVE_SNAPSHOT, commandArgs));
        }

        private void OpenSnapshotWith(string tempFileName, DateTime snapshotTime)
        {
            // Only the Open With path sets this countdown; OpenSnapshot leaves it untouched.
            mainForm.UnlockCountdown = 60;

            Message message;
            if ( mainForm.Archive.ExtractFile(docInfo.FullPath,
                snapshotTime, tempFileName, Archive.ArchiveFile.ExtractExact) )
            {
                try
                {
                    // As in OpenSnapshot, the copy is recorded and the settings saved before it is
                    // made read-only and launched.
                    mainForm.AppSettings.DS_filesToDeleteList.Add(tempFileName); 
                    mainForm.SaveSettings();
                    File.SetAttributes(  tempFileName, FileAttributes.ReadOnly );

                    mainForm.SnapshotProcess             = new System.Diagnostics.Process();
                    
                    // rundll32 running shell32's OpenAs_RunDLL shows Windows' Open With chooser
                    // for the given file.
                    mainForm.SnapshotProcess.StartInfo.FileName = "rundll32.exe";
                    mainForm.SnapshotProcess.StartInfo.Arguments = "shell32.dll,OpenAs_RunDLL " + tempFileName;
                    mainForm.SnapshotProcess.Start();
                    // WaitForExit blocks only this worker thread until the chooser process exits;
                    // the window stays responsive.
                    mainForm.SnapshotProcess.WaitForExit();
                }
                catch (Exception e)
                {
                    // Errors are queued on Notifier because this runs on a worker thread.
                    message = new Message();
                    message.Text = e.Message;
                    message.Caption = "Open Document Snapshot";
                    message.Buttons = MessageBoxButtons.OK;
                    message.Icon = MessageBoxIcon.Exclamation;
                    mainForm.Notifier.Enqueue(message);
                }
            }
            else
            {
                message = new Message();
                message.Text = "There was an error retrieving the snapshot from the archive," +
                    "\npossibly due to an overflow action to remove old snapshots";
                message.Caption = "Open Document Snapshot";
                message.Buttons = MessageBoxButtons.OK;
                message.Icon = MessageBoxIcon.Hand;
                mainForm.Notifier.Enqueue(message);
            }
        }

        /// <summary>
        /// Same prompt, selection check and temp naming as openButton_Click; only the worker method
        /// differs.
        /// </summary>
        private void openWithButton_Click(object sender, System.EventArgs e)
        {
            if (mainForm.UnlockedKey == null &&
                !passwordEntered && mainForm.AppSettings.DS_bArrPasswordHash.Length > 0)
            {
                PasswordPromptForm dialog = new PasswordPromptForm(mainForm);
                DialogResult result = dialog.ShowDialog();
                if (!result.Equals(DialogResult.OK))
                {
                    return;
                }
            }
            passwordEntered = true;

            tempFileName = Path.GetTempPath();

            if (snapshotListBox.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select a single snapshot to open", "Open Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                string extension = "";
                int    index = docNameTextBox.Text.IndexOf(".");
                if (index >= 0)
                {
                    extension = docNameTextBox.Text.Substring(index);
                }
                Random random = new Random();
                // Named the same way as in openButton_Click, for example "dst4821.docx" in the
                // temp folder.
                tempFileName = Path.Combine(tempFileName, "dst" + random.Next(10000) + extension);

                // The copy name and the snapshot are taken here, so a later click or selection
                // does not change what this open works on.
                string   copyName     = tempFileName;
                DateTime snapshotTime = (DateTime)timeList[snapshotListBox.SelectedIndices[0]];
                // The worker gets its own copies of the copy name and time, so a later click or
                // selection change cannot affect this open.
                openThread             = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { OpenSnapshotWith(copyName, snapshotTime); }));
                openThread.Start();
            }
        }

        /// <summary>
        /// Wired to Load by InitializeComponent but empty; all setup happens in the constructor.
        /// </summary>
        private void RecoverForm_Load(object sender, System.EventArgs e)
        {

        }
    }
}
