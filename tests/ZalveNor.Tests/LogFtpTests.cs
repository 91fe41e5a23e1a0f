using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZalveNor.Tests
{
	/// <summary>
	/// Activity log, notifications, FTP copies and the licence checks (jobs 11 to 14). The FTP and
	/// mail tests use the servers .ci/run starts: pyftpdlib on 127.0.0.1:2121 (zalve/nor, folder
	/// /tmp/zalvenor-ftp) and the SMTP receiver on 127.0.0.1 logging to /tmp/zalvenor-smtp.log.
	/// </summary>
	public class LogFtpTests : IDisposable
	{
		private const string FtpFolder = "/tmp/zalvenor-ftp";
		private const string SmtpLog = "/tmp/zalvenor-smtp.log";
		/// <summary>
		/// Each test gets its own folder, so archives and documents are not shared between tests.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "zn-logftp-" + Guid.NewGuid().ToString("N"));

		public LogFtpTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			ProgramRun.DeleteFolder(folder);
		}

		private static void Ui(ProgramRun run, Action action)
		{
			run.Form.Invoke((MethodInvoker)delegate { action(); });
		}

		private static string[] Log(ProgramRun run)
		{
			return run.Form.Settings.DS_logEntryList.Cast<string>().ToArray();
		}

		/// <summary>Starts fresh and adds this test's folder as the destination.</summary>
		private ProgramRun StartWithArchive()
		{
			ProgramRun run = new ProgramRun(true);
			run.OnDialog = f =>
			{
				AddFolderDialog dialog = f as AddFolderDialog;
				// Every prompt other than the folder dialog is answered No.
				if (dialog == null) return DialogResult.No;
				dialog.FolderTextBox.Text = folder;
				return DialogResult.OK;
			};
			run.Call("OnAddDestinationClick", null, null);
			return run;
		}

		private void AddDocument(ProgramRun run)
		{
			string doc = Path.Combine(folder, "note.txt");
			File.WriteAllText(doc, "a note to shield");
			run.Run(1, doc);
		}

		/// <summary>Fills the FTP fields as the user does and presses Save.</summary>
		private static void SaveFtp(ProgramRun run, string password, string confirm)
		{
			Ui(run, () =>
			{
				((TextBox)run.Get("FtpServerTextBox")).Text = "127.0.0.1:2121";
				((TextBox)run.Get("FtpUserTextBox")).Text = "zalve";
				((TextBox)run.Get("FtpPasswordTextBox")).Text = password;
				((TextBox)run.Get("ConfirmPasswordTextBox")).Text = confirm;
			});
			run.Call("OnSaveFtpSettingsClicked", null, null);
		}

		/// <summary>Queues an FTP job and waits for the transfer thread it starts.</summary>
		private static void RunFtp(ProgramRun run, int code, object payload)
		{
			run.Run(code, payload);
			// Run only queues the job. The transfer runs on its own thread, so this waits up to 60
			// s for it.
			Assert.True(((Thread)run.Get("FtpTransferThread")).Join(60000), "the FTP transfer did not end");
		}

		[Fact]
		public void LogKeepsItsMaximumInEitherOrderWithDetailOnlyWhenOn()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				ListBox box = (ListBox)run.Get("ActivityLogListBox");
				Ui(run, () =>
				{
					((CheckBox)run.Get("logRecentFirstCheckBox")).Checked = false;
					((TextBox)run.Get("MaxLogEntriesTextBox")).Text = "3";
				});
				for (int i = 1; i <= 4; i++)
				{
					// Invoke is synchronous, so the captured i holds the current loop value when
					// the entry is added.
					Ui(run, () => run.Form.AddLogEntry("event " + i));
				}
				// Detail logging is still off, so this entry must not be kept.
				Ui(run, () => run.Form.AddLogEntry("hidden detail", true));
				string[] log = Log(run);
				// Entries read "date … - text". With a maximum of 3, the four events leave events
				// 2 to 4 once event 1 is dropped.
				Assert.Equal(new[] { "event 2", "event 3", "event 4" }, log.Select(e => e.Substring(e.IndexOf(" - ") + 3)));
				Assert.StartsWith(DateTime.Now.ToShortDateString() + " ", log[2]);
				Assert.Equal(log, box.Items.Cast<string>());

				// Newest first turns the list round; detail entries appear once detail logging is on.
				Ui(run, () =>
				{
					((CheckBox)run.Get("logRecentFirstCheckBox")).Checked = true;
					((CheckBox)run.Get("logShowDetailCheckBox")).Checked = true;
					run.Form.AddLogEntry("shown detail", true);
				});
				Assert.EndsWith("shown detail", (string)box.Items[0]);
				// Newest first, the order is: shown detail, event 4, event 3. The maximum of 3 has
				// dropped event 2.
				Assert.EndsWith("event 3", (string)box.Items[2]);
				Assert.Equal(Log(run).Reverse(), box.Items.Cast<string>());

				// A lower maximum trims the log down to it at the next entry.
				Ui(run, () => ((TextBox)run.Get("MaxLogEntriesTextBox")).Text = "2");
				Ui(run, () => run.Form.AddLogEntry("event 5"));
				// Lowering the maximum takes effect only when the next entry is added.
				Assert.Equal(2, box.Items.Count);
				Assert.Equal(2, Log(run).Length);

				string copied = null;
				run.Call("CopyLogToClipboard", null, null);
				Ui(run, () => copied = Clipboard.GetText());
				// Every entry is followed by a newline, the last one included.
				Assert.Equal(string.Join(Environment.NewLine, Log(run)) + Environment.NewLine, copied);

				// Answering No must leave the log as it was.
				run.Answer = DialogResult.No;
				run.Call("OnClearLogClick", null, null);
				Assert.Equal(2, box.Items.Count);
				run.Answer = DialogResult.Yes;
				run.Call("OnClearLogClick", null, null);
				Assert.Empty(box.Items);
				Assert.Empty(Log(run));
			}
		}

		[Fact]
		public void LogAndItsSettingsSurviveARestart()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				Ui(run, () =>
				{
					((TextBox)run.Get("MaxLogEntriesTextBox")).Text = "4";
					((CheckBox)run.Get("logRecentFirstCheckBox")).Checked = false;
					((CheckBox)run.Get("logShowDetailCheckBox")).Checked = true;
					run.Form.AddLogEntry("before the restart");
				});
			}
			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.Equal(4, run.Form.Settings.DS_iMaxLogEntries);
				Assert.Equal("4", ((TextBox)run.Get("MaxLogEntriesTextBox")).Text);
				Assert.False(((CheckBox)run.Get("logRecentFirstCheckBox")).Checked);
				Assert.True(((CheckBox)run.Get("logShowDetailCheckBox")).Checked);
				string[] shown = ((ListBox)run.Get("ActivityLogListBox")).Items.Cast<string>().ToArray();
				Assert.Equal(4, shown.Length);
				Assert.Contains(shown, e => e.EndsWith("before the restart"));
				// Oldest first, the start-up entry comes last. The maximum of 4 keeps only the
				// newest four entries.
				Assert.EndsWith("Settings read successfully", shown[3]);
			}
		}

		[Fact]
		public void TestNotificationMailsTheEventThroughTheSmtpServerSet()
		{
			// A unique address lets the test find its own message in the shared receiver log.
			string address = "zn" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@localhost.localdomain";
			using (ProgramRun run = new ProgramRun(true))
			{
				Ui(run, () =>
				{
					((CheckBox)run.Get("notifyOverflowCheckBox")).Checked = false;
					((TextBox)run.Get("EmailTextBox")).Text = address;
					((TextBox)run.Get("SmtpServerTextBox")).Text = "127.0.0.1";
					((CheckBox)run.Get("notifyEmailCheckBox")).Checked = true;
				});
				run.Call("OnTestNotificationClick", null, null);
			}
			string message = null;
			Assert.True(ProgramRun.WaitFor(() =>
			{
				// ReadWrite sharing lets the log be read while the receiver still holds it open
				// for writing.
				using (StreamReader reader = new StreamReader(new FileStream(SmtpLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					string all = reader.ReadToEnd();
					int start = all.IndexOf("To: " + address);
					// The message runs from its To: line to the end marker. It stays null until
					// both are present, so WaitFor keeps retrying.
					int end = start < 0 ? -1 : all.IndexOf("END MESSAGE", start);
					message = end < 0 ? null : all.Substring(start, end - start);
				}
				return message != null;
			}, 15000), "no mail reached the SMTP receiver");
			Assert.Contains("Subject: ZalveNor Event Notification Test", message);
			Assert.Contains("This is a test of the ZalveNor event notification system", message);
		}

		[Fact]
		public void CopyToFtpCopyBackAndDeleteThroughTheQueue()
		{
			string remote = Path.Combine(FtpFolder, "docshld2.dsv");
			// Any earlier remote archive is removed, so only this upload can make it appear.
			File.Delete(remote);
			using (ProgramRun run = StartWithArchive())
			{
				AddDocument(run);
				SaveFtp(run, "nor", "nor");
				byte[] archive = File.ReadAllBytes(Path.Combine(folder, "docshld2.dsv"));

				// Abort pressed while nothing is transferring asks nothing and spoils no later transfer.
				run.Call("OnAbortFtpClicked", null, null);
				RunFtp(run, 12, null);
				Assert.Equal(archive, File.ReadAllBytes(remote));

				string back = Path.Combine(folder, "back.dsv");
				RunFtp(run, 18, back);
				Assert.Equal(archive, File.ReadAllBytes(back));

				RunFtp(run, 20, null);
				Assert.False(File.Exists(remote));
				// As the checks above show, job 12 uploads, 18 downloads and 20 deletes. Their log
				// entries come in queue order.
				Assert.Equal(new[] { "FTP upload finished without errors", "FTP download finished without errors", "Archive on FTP server deleted" },
					Log(run).Select(e => e.Substring(e.IndexOf(" - ") + 3)).Where(e => e.StartsWith("FTP ") || e.StartsWith("Archive on FTP")));
			}
		}

		[Fact]
		public void AbortedCopyBackKeepsTheFileItWasToReplace()
		{
			string remote = Path.Combine(FtpFolder, "docshld2.dsv");
			// 64 MB of remote data keeps the download running long enough for Abort to land
			// mid-transfer.
			File.WriteAllBytes(remote, new byte[64 * 1024 * 1024]);
			string kept = Path.Combine(folder, "kept.dsv");
			File.WriteAllText(kept, "the file kept");
			using (ProgramRun run = new ProgramRun(true))
			{
				SaveFtp(run, "nor", "nor");
				run.Answer = DialogResult.Yes;
				run.Form.JobQueue.Enqueue(new FtpOperation(18, kept));
				// The window's thread is held until the transfer has begun (it waits there to set
				// its progress bar); Abort is pressed then.
				Ui(run, () =>
				{
					ProgramRun.WaitFor(() => Directory.GetFiles(folder, "ftp*.dsv").Length > 0, 30000);
					run.Call("OnAbortFtpClicked", null, null);
				});
				run.WaitIdle();
				Assert.True(((Thread)run.Get("FtpTransferThread")).Join(60000), "the FTP transfer did not end");
				Assert.Equal("the file kept", File.ReadAllText(kept));
				// After an abort, no temporary ftp*.dsv file may be left behind.
				Assert.Empty(Directory.GetFiles(folder, "ftp*.dsv"));
				Assert.EndsWith("FTP download aborted by user", Log(run).Last());
			}
			File.Delete(remote);
		}

		[Fact]
		public void SavingFtpSettingsKeepsTheStoredPasswordBehindThePlaceholder()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				SaveFtp(run, "nor", "nor");
				// The box shows fourteen asterisks instead of the saved password.
				Assert.Equal("**************", ((TextBox)run.Get("FtpPasswordTextBox")).Text);

				// Saved again without retyping (the placeholder in both boxes).
				run.Call("OnSaveFtpSettingsClicked", null, null);
				// With the placeholder in both boxes, the stored code-page-1252 bytes must still
				// read "nor".
				Assert.Equal("nor", Encoding.GetEncoding(1252).GetString(run.Form.Settings.DS_bArrFtpPassword));
				Assert.Equal("nor", (string)run.Get("FtpPassword"));

				// Passwords that differ are refused and change nothing.
				SaveFtp(run, "other", "typo");
				Assert.Equal("nor", Encoding.GetEncoding(1252).GetString(run.Form.Settings.DS_bArrFtpPassword));
			}
		}

		[Fact]
		public void AutomaticUploadRunsWhenItsHourComesOnlyAfterAChangeAndMovesOn()
		{
			string remote = Path.Combine(FtpFolder, "docshld2.dsv");
			File.Delete(remote);
			using (ProgramRun run = StartWithArchive())
			{
				SaveFtp(run, "nor", "nor");
				DateTime hour = DateTime.Today.AddHours(DateTime.Now.Hour);
				// Every 24 hours at this hour: its time comes at the next tick.
				Ui(run, () =>
				{
					((ComboBox)run.Get("AutoHourComboBox")).SelectedIndex = hour.Hour;
					((ComboBox)run.Get("AutoPrefComboBox")).SelectedIndex = 5;
				});
				// Nothing has changed since the start, so the time passes without an upload and
				// the schedule moves a day on.
				Assert.True(ProgramRun.WaitFor(() => (DateTime)run.Get("ScheduledTime") == hour.AddHours(24), 10000), "the schedule did not move on");
				run.WaitIdle();
				Assert.False(File.Exists(remote));

				// After a change the next time that comes uploads the archive.
				AddDocument(run);
				Assert.True(run.Form.FtpUploadPending);
				Ui(run, () =>
				{
					((ComboBox)run.Get("AutoPrefComboBox")).SelectedIndex = 0;
					((ComboBox)run.Get("AutoPrefComboBox")).SelectedIndex = 5;
				});
				Assert.True(ProgramRun.WaitFor(() => File.Exists(remote) && (DateTime)run.Get("ScheduledTime") == hour.AddHours(24), 10000), "no automatic upload");
				run.WaitIdle();
				((Thread)run.Get("FtpTransferThread")).Join(60000);
				Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "docshld2.dsv")), File.ReadAllBytes(remote));
				Assert.False(run.Form.FtpUploadPending);
			}
		}

		[Fact]
		public void ActivationsAreRefusedAndWriteNothing()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				SaveFtp(run, "nor", "nor");
				run.OnDialog = f =>
				{
					if (f is FtpActivate) f.Controls.OfType<TextBox>().First().Text = "ZN-0001";
					return DialogResult.OK;
				};
				run.Call("OnFtpActivateClick", null, null);
				run.Call("OnCommercialLicenseLinkClicked", null, null);
				Assert.Equal(new[] { "Activate ZalveNor FTP", "Activation Error", "Activate Commercial License", "Activation Error" },
					run.Dialogs.Where(d => d.StartsWith("Activat")));
				Assert.False((bool)run.Get("SubscriptionActive"));
				// The refused activations leave the saved FTP host untouched.
				Assert.Equal("127.0.0.1:2121", (string)run.Get("FtpHost"));
			}
			RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DraviNo\\ZalveNor");
			// Neither refused activation may write values to the registry or create the other key.
			Assert.DoesNotContain(key.GetValueNames(), n => n.StartsWith("extended"));
			key.Close();
			Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\JalvoTix\\oemg"));
		}
	}
}
