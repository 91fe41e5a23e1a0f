/*
 * Shows a dialog listing the stored snapshot dates of one archived document and lets the user open
 * one, open it with a program chosen in the shell, save a copy, or remove any number of them.
 * Open, Open With and Save As read the chosen date and path on the window's thread, then extract
 * on a worker thread. Those workers report failures through the main form's MessageQueue rather
 * than showing dialogs themselves. Removal is queued as a job on the main form's JobQueue instead
 * of being done here. When a password hash is set, the prompt is skipped once Open, Open With or
 * Save As has passed it; Remove asks but does not record a pass.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using AxSHDocVw;

using ArchiveStore;
namespace ZalveNor
{
	public class SnapshotDetailForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox snapshotsGroupBox;
		private System.Windows.Forms.ListBox snapshotListBox;
		private System.Windows.Forms.Button saveAsButton;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.Button openButton;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.ListViewItem listItem;
    /// <summary>
    /// Filled in the same order as snapshotListBox's items, so a list index also indexes this list.
    /// </summary>
    private System.Collections.ArrayList snapshotDates;
    private System.Windows.Forms.Button removeButton;
    private MainForm mainForm;
    private System.Windows.Forms.GroupBox nameGroupBox;
    private System.Windows.Forms.GroupBox folderGroupBox;
    private System.Windows.Forms.TextBox docNameTextBox;
    private System.Windows.Forms.TextBox folderTextBox;
    private FileEntry fileEntry;
    private string tempFilePath;
    /// <summary>
    /// Shared by Open and Open With; each click replaces it, and any earlier thread keeps running.
    /// </summary>
    private System.Threading.Thread openThread;
    /// <summary>
    /// Set to true only when the user confirms removing every listed snapshot; this form is passed
    /// along with the DeleteSnapshots job.
    /// </summary>
    public bool removeLastSnapshot = false;
    /// <summary>
    /// Once true, Open, Open With, Save As and Remove skip the password prompt for the rest of this
    /// form's life.
    /// </summary>
    private bool passwordVerified = false;
    /// <summary>
    /// Written over the first bytes of a temp copy before the copy is deleted; it covers as many
    /// bytes as the array holds, 27, starting at offset 0.
    /// </summary>
    private byte [] wipePattern=new byte []{0x01,0x05,0x02,0x06,0x07,0x04,0x03,0x17,0x01,0xFA,0x06,0x03,0x07,0x22,0x01,0x3F,0x04,0x03,0xE7,0x70,0x17,0x33,0x3D,0x4D,0x16,0x43,0x01};
    private System.Windows.Forms.Button openWithButton;
    private System.Threading.Thread saveThread;
    private System.ComponentModel.Container components = null;

		/// <summary>
		/// The list is filled only when the main form has an archive loaded.
		/// </summary>
		public SnapshotDetailForm(MainForm owner, FileEntry entry)
		{
			InitializeComponent();
      this.mainForm = owner;
      fileEntry = entry;
      this.listItem = entry.ListItem;
      docNameTextBox.Text=entry.sName;
      folderTextBox.Text=entry.SourcePath;
      if (this.mainForm.Archive != null)
      {
        LoadSnapshots();        
      }
		}
    /// <summary>
    /// Public and rerunnable, because it clears the list box before adding items. The group title
    /// shows the count, for example " 3 Available Snapshots ".
    /// </summary>
    public void LoadSnapshots()
    {
      snapshotDates=this.mainForm.Archive.GetSnapshotDates(this.fileEntry.FullPath);
      // Reverses the list in place before the list box is filled, so both stay in the same order.
      snapshotDates.Reverse();
      snapshotsGroupBox.Text=" "+ snapshotDates.Count.ToString()+" Available Snapshots ";
      snapshotListBox.Items.Clear();
      foreach(DateTime snapshotDate in snapshotDates)
      {
        
        snapshotListBox.Items.Add(snapshotDate.DayOfWeek+" "+
          snapshotDate.ToShortDateString()+" "+
          snapshotDate.ToLongTimeString()+""
          );
        
      }
      // Preselecting the first item gives Open, which is also the AcceptButton, a single selection
      // to work on.
      if(snapshotListBox.Items.Count>0)
        this.snapshotListBox.SelectedIndex=0;
    }
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
      if(disposing)
      {
        if(components!=null)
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
      this.snapshotsGroupBox = new System.Windows.Forms.GroupBox();
      this.snapshotListBox = new System.Windows.Forms.ListBox();
      this.saveAsButton = new System.Windows.Forms.Button();
      this.closeButton = new System.Windows.Forms.Button();
      this.openButton = new System.Windows.Forms.Button();
      this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.removeButton = new System.Windows.Forms.Button();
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
      // SnapshotDetailForm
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
      this.Icon = new System.Drawing.Icon(typeof(MainForm).Assembly.GetManifestResourceStream("blank.ico"));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "SnapshotDetailForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Shielded Document Detail";
      this.Load += new System.EventHandler(this.SnapshotDetailForm_Load);
      this.snapshotsGroupBox.ResumeLayout(false);
      this.nameGroupBox.ResumeLayout(false);
      this.nameGroupBox.PerformLayout();
      this.folderGroupBox.ResumeLayout(false);
      this.folderGroupBox.PerformLayout();
      this.ResumeLayout(false);

    }
		#endregion

    /// <summary>
    /// Also reached through Escape, because closeButton is the CancelButton.
    /// </summary>
    private void closeButton_Click(object sender,System.EventArgs e)
    {
      this.Close();
    }
    /// <summary>
    /// Runs on a worker thread, on the temp path and snapshot date taken by the click. The temp path
    /// is recorded in the delete list and settings are saved before the viewer starts, so a copy
    /// that cannot be wiped here can still be removed later.
    /// </summary>
    private void OpenSnapshot(string tempFilePath, DateTime snapshotDate)
    {
      // MatchExact asks for the snapshot with exactly this date; a false result means nothing was
      // written and leads to the else branch.
      if (this.mainForm.Archive.ExtractSnapshot(this.fileEntry.FullPath, 
        snapshotDate, tempFilePath, 
        ArchiveStore.SnapshotArchive.MatchExact))
      {
        try
        {
          this.mainForm.Settings.DS_filesToDeleteList.Add(tempFilePath);
          this.mainForm.SaveSettings();
          // While this attribute is set, nothing can write to the copy.
          System.IO.File.SetAttributes(tempFilePath, System.IO.FileAttributes.ReadOnly);
          System.Diagnostics.Process process=System.Diagnostics.Process.Start(tempFilePath);
          // Waits at most three seconds and then carries on, even if the viewer still has the file
          // open. No process is returned when the shell hands the file to a program already
          // running; the three seconds are waited then too.
          if (process != null)
          {
            process.WaitForExit(3000);
          }
          else
          {
            System.Threading.Thread.Sleep(3000);
          }
          // Cleared so that OpenWrite can open the copy for overwriting.
          System.IO.File.SetAttributes(tempFilePath, System.IO.FileAttributes.Normal);
          try
          {
            System.IO.File.SetAttributes(tempFilePath, FileAttributes.Normal);
            System.IO.FileStream stream;
            stream = System.IO.File.OpenWrite(tempFilePath);
            stream.Write(wipePattern, 0, wipePattern.Length);
            stream.Close();
            System.IO.File.Delete(tempFilePath);
          }
          catch (Exception)
          {
            // When the viewer still holds the file, OpenWrite or Delete fails, and the copy is
            // made read-only again and left for the saved delete list.
            System.IO.File.SetAttributes(tempFilePath, FileAttributes.ReadOnly);
          }
        }
        catch (System.Exception ex)
        {
          // The message is queued for the main form because this code runs on a worker thread, not
          // on the window's thread.
          Message message = new Message();
          message.Text = ex.Message;
          message.Caption = "Open Document Snapshot";
          message.Buttons = MessageBoxButtons.OK;
          message.Icon = MessageBoxIcon.Exclamation;
          this.mainForm.MessageQueue.Enqueue(message);
        }
      }
      else
      {
        Message message = new Message();
        message.Text = "There was an error retrieving the snapshot from the archive,\n" +
          "probably due to an archive size control event\n" +
          "that has removed the selected snapshot";
        message.Caption = "Open Document Snapshot";
        message.Buttons = MessageBoxButtons.OK;
        message.Icon = MessageBoxIcon.Hand;
        this.mainForm.MessageQueue.Enqueue(message);
      }
    }
    /// <summary>
    /// Runs on a worker thread. It uses the snapshot date and the file name chosen in saveFileDialog,
    /// both taken by the click.
    /// </summary>
    private void SaveSnapshot(DateTime snapshotDate, string fileName)
    {
      // The log entry is written before extracting, so it appears even when the extraction fails.
      if(mainForm.Settings.DS_bLogShowDetail)
      {
        this.mainForm.AddLogEntry("Saved snapshot of "+fileEntry.FullPath+" to "+fileName);
      }
      // Extracts straight to the chosen file, which the dialog's OverwritePrompt has already
      // confirmed; no temp copy or delete-list entry is involved.
      if (!this.mainForm.Archive.ExtractSnapshot(fileEntry.FullPath, snapshotDate,
        fileName, 
        ArchiveStore.SnapshotArchive.MatchExact))
      {
        Message message = new Message();
        message.Text = "There was an error retrieving the snapshot from the archive,\n" +
          "possibly due to an overflow action to remove old snapshots";
        message.Caption = "Open Document Snapshot";
        message.Buttons = MessageBoxButtons.OK;
        message.Icon = MessageBoxIcon.Hand;
        this.mainForm.MessageQueue.Enqueue(message);
      }
    }
    private void saveAsButton_Click(object sender,System.EventArgs e)
    {
      // Cancelling the prompt returns at once and leaves passwordVerified false, so the next
      // action asks again.
      if (!passwordVerified&&this.mainForm.Settings.DS_bArrPasswordHash.Length > 0)
      {
        PasswordPromptDialog passwordDialog = new PasswordPromptDialog(this.mainForm);
        DialogResult result = passwordDialog.ShowDialog();
        if (!result.Equals(DialogResult.OK))
        {
          return;
        }
      }
      // Also set when no password hash is configured.
      passwordVerified = true;

      // The list allows multiple selection, but saving needs exactly one snapshot.
      if (this.snapshotListBox.SelectedItems.Count != 1)
      {
        System.Windows.Forms.MessageBox.Show("Please select a single snapshot to save",
          "Save Snapshot As", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // A new dialog is created on each click, replacing the one built in InitializeComponent.
      this.saveFileDialog = new SaveFileDialog();
      this.saveFileDialog.Title = "Save Archived File As";
      this.saveFileDialog.OverwritePrompt = true;
      DialogResult saveResult = this.saveFileDialog.ShowDialog();
      if (!saveResult.Equals(DialogResult.OK))
      {        
        return;
      }
      // The snapshot and the file name are taken here, on the window's thread.
      DateTime snapshotDate = (DateTime)this.snapshotDates[this.snapshotListBox.SelectedIndex];
      string fileName = this.saveFileDialog.FileName;
      // The anonymous method captures the two locals, so the worker keeps this click's values.
      // Threads are foreground by default, so the process waits for the save to finish before
      // exiting.
      saveThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { this.SaveSnapshot(snapshotDate, fileName); }));
      saveThread.Start();
      

    }
    private void openButton_Click(object sender,System.EventArgs e)
    {
      if (!passwordVerified && this.mainForm.Settings.DS_bArrPasswordHash.Length > 0)
      {
        PasswordPromptDialog passwordDialog = new PasswordPromptDialog(this.mainForm);
        DialogResult result = passwordDialog.ShowDialog();
        if (!result.Equals(DialogResult.OK))
        {
          return;
        }
      }
      passwordVerified = true;
      // Resets the field to the bare temp folder on every click, so a new name is never appended
      // to an earlier one.
      this.tempFilePath = this.mainForm.ProgramFolder + "\\temp\\";

      if (this.snapshotListBox.SelectedItems.Count != 1)
      {
        System.Windows.Forms.MessageBox.Show("Please select a single snapshot to open", 
          "Open Snapshot", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      if (!System.IO.Directory.Exists(this.tempFilePath))
      {
        System.IO.Directory.CreateDirectory(this.tempFilePath);
      }

      string extension = "";
      // Takes the text from the first dot onward, unlike GetExtension's last dot:
      // report.final.docx gives .final.docx, which still ends in the real suffix the shell uses to
      // choose a program.
      int dotIndex = this.docNameTextBox.Text.IndexOf(".");
      if (dotIndex >= 0)
      {
        extension = this.docNameTextBox.Text.Substring(dotIndex);
      }
      Random random = new Random();
      // Next(10000) gives a number from 0 to 9999, so a path ends like temp\dst4821.docx.
      this.tempFilePath = this.tempFilePath + "dst" + random.Next(10000).ToString() + extension;

      // The temp path and the snapshot are taken here, on the window's thread, so a later click or
      // selection does not change what this open works on.
      string tempFilePath = this.tempFilePath;
      // SelectedIndices[0] is the single selection checked above.
      DateTime snapshotDate = (DateTime)this.snapshotDates[this.snapshotListBox.SelectedIndices[0]];
      this.openThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { this.OpenSnapshot(tempFilePath, snapshotDate); }));
      this.openThread.Start();

    }

    /// <summary>
    /// Goes through the same password and single-selection checks as the Open button.
    /// </summary>
    private void snapshotListBox_DoubleClick(object sender,System.EventArgs e)
    {
      this.openButton_Click(sender, e);
    }

    private void removeButton_Click(object sender,System.EventArgs e)
    {
      if (!passwordVerified && this.mainForm.Settings.DS_bArrPasswordHash.Length > 0)
      {
        PasswordPromptDialog passwordDialog = new PasswordPromptDialog(this.mainForm);
        DialogResult result = passwordDialog.ShowDialog();
        if (!result.Equals(DialogResult.OK))
        {
          return;
        }
      }
      // Cleared on every click, so a cancelled confirmation or a partial removal leaves it false.
      removeLastSnapshot = false;
      if (this.snapshotListBox.SelectedItems.Count == 0)
      {
        System.Windows.Forms.MessageBox.Show("Please select one or more snapshots to remove", 
          "Remove Snapshots", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      // When the selection covers every listed item, the last snapshot would go, so a stronger
      // warning is shown.
      if (this.snapshotListBox.Items.Count == this.snapshotListBox.SelectedItems.Count)
      {
        DialogResult confirmResult = System.Windows.Forms.MessageBox.Show("You are about to remove the last snapshot for this document.\n" +
          "If you remove it, this document will no longer be protected.\n" +
          "If you want to protect it in the future you will need to add it again.\n\n" +
          "Are you sure you want to remove the last snapshot?", "Remove Snapshots", MessageBoxButtons.YesNoCancel, 
          MessageBoxIcon.Exclamation);
        // Both No and Cancel abort the removal.
        if (!confirmResult.Equals(DialogResult.Yes))
        {
          return;
        }
        removeLastSnapshot = true;
      }
      else
      {
        DialogResult confirmResult = System.Windows.Forms.MessageBox.Show("Are you sure you want to remove the selected snapshots for this document?", 
          "Remove Snapshots", MessageBoxButtons.YesNoCancel, 
          MessageBoxIcon.Exclamation);
        if (!confirmResult.Equals(DialogResult.Yes))
        {
          return;
        }
      }
      if (this.mainForm.Settings.DS_bLogShowDetail)
      {
        this.mainForm.AddLogEntry("Removing "+this.snapshotListBox.SelectedItems.Count+" snapshot(s) of "+this.fileEntry.FullPath);
      }
      // Arguments are the entry, this form, and the selected dates. DeleteSnapshots hands the removal to
      // the main form's queue instead of doing it here.
      object[] commandArgs = new object[]{this.fileEntry,
          this,
          new ArrayList()
        };

      // Each selected index is used to look up snapshotDates, which has the same order as the
      // list.
      for (int i = 0; i < this.snapshotListBox.SelectedItems.Count; i++)
      {
        ((ArrayList)commandArgs[2]).Add(
          (DateTime)this.snapshotDates[this.snapshotListBox.SelectedIndices[i]]
          );        
      }

      // Returns as soon as the job is queued; nothing in this method removes the dates from the
      // list box.
      this.mainForm.JobQueue.Enqueue(new FtpOperation(FtpOperation.DeleteSnapshots,commandArgs));
    }
    /// <summary>
    /// Runs on a worker thread, on the temp path and snapshot date taken by the click. The rundll32
    /// OpenAs_RunDLL call shows the Windows "Open with" chooser, and WaitForExit blocks until that
    /// chooser process ends. The chooser ends as soon as it has started the chosen program, so the
    /// copy is left read-only for the saved delete list, which removes it later.
    /// </summary>
    private void OpenSnapshotWith(string tempFilePath, DateTime snapshotDate)
    {      
      if (this.mainForm.Archive.ExtractSnapshot(this.fileEntry.FullPath, 
        snapshotDate, tempFilePath,
        ArchiveStore.SnapshotArchive.MatchExact))
      {
        try
        {
          // As in OpenSnapshot, the copy is recorded and settings saved before the chooser starts.
          this.mainForm.Settings.DS_filesToDeleteList.Add(tempFilePath);
          this.mainForm.SaveSettings();
          System.IO.File.SetAttributes(tempFilePath, System.IO.FileAttributes.ReadOnly);
          System.Diagnostics.Process process = new System.Diagnostics.Process();
          process.StartInfo.FileName = "rundll32.exe";
          process.StartInfo.Arguments = "shell32.dll,OpenAs_RunDLL " + tempFilePath;
          process.Start();
          // When Start or WaitForExit fails, the catch below queues the error message; the copy
          // stays on disk and in the delete list.
          process.WaitForExit();
        }
        catch (System.Exception ex)
        {
          Message message = new Message();
          message.Text = ex.Message;
          message.Caption = "Open Document Snapshot";
          message.Buttons = MessageBoxButtons.OK;
          message.Icon = MessageBoxIcon.Exclamation;
          this.mainForm.MessageQueue.Enqueue(message);
        }
      }
      else
      {
        Message message = new Message();
        message.Text = "There was an error retrieving the snapshot from the archive,\npossibly due to an overflow action to remove old snapshots";
        message.Caption = "Open Document Snapshot";
        message.Buttons = MessageBoxButtons.OK;
        message.Icon = MessageBoxIcon.Hand;
        this.mainForm.MessageQueue.Enqueue(message);
      }
    }
    /// <summary>
    /// Uses the same checks and temp naming as openButton_Click; only the worker method differs, so
    /// changes to either must be made in both.
    /// </summary>
    private void openWithButton_Click(object sender,System.EventArgs e)
    {
      if (!passwordVerified && this.mainForm.Settings.DS_bArrPasswordHash.Length > 0)
      {
        PasswordPromptDialog passwordDialog = new PasswordPromptDialog(this.mainForm);
        DialogResult result = passwordDialog.ShowDialog();
        if (!result.Equals(DialogResult.OK))
        {
          return;
        }
      }
      passwordVerified = true;
      this.tempFilePath = this.mainForm.ProgramFolder + "\\temp\\";

      if (this.snapshotListBox.SelectedItems.Count != 1)
      {
        System.Windows.Forms.MessageBox.Show("Please select a single snapshot to open", "Open Snapshot", 
          MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      if (!System.IO.Directory.Exists(this.tempFilePath))
      {
        System.IO.Directory.CreateDirectory(this.tempFilePath);
      }

      string extension = "";
      int dotIndex = this.docNameTextBox.Text.IndexOf(".");
      if (dotIndex >= 0)
      {
        extension = this.docNameTextBox.Text.Substring(dotIndex);
      }
      Random random = new Random();
      this.tempFilePath = this.tempFilePath + "dst" + random.Next(10000).ToString() + extension;

      // The temp path and the snapshot are taken here, on the window's thread, so a later click or
      // selection does not change what this open works on.
      string tempFilePath = this.tempFilePath;
      DateTime snapshotDate = (DateTime)this.snapshotDates[this.snapshotListBox.SelectedIndices[0]];
      this.openThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate() { this.OpenSnapshotWith(tempFilePath, snapshotDate); }));
      this.openThread.Start();

    }
    /// <summary>
    /// Wired to the Load event in InitializeComponent; the constructor has already filled the list.
    /// </summary>
    private void SnapshotDetailForm_Load(object sender,System.EventArgs e)
    {
    }
  }
}
