using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalveNor.Tests
{
	/// <summary>
	/// Job 9 (size limit, overflow actions, compaction) and job 10 (the archive password).
	/// </summary>
	public class LimitPasswordTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own temporary folder
		/// and never sees another test's archive. Eight hex digits of a GUID keep the name short.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "zlp" + Guid.NewGuid().ToString("N").Substring(0, 8));
		private string Dest { get { return Path.Combine(dir, "dest"); } }
		private string Dest2 { get { return Path.Combine(dir, "dest2"); } }
		private string Archive { get { return Path.Combine(Dest, "docshld2.dsv"); } }
		/// <summary>
		/// This is the folder the AddFolderDialog handler types in. Start sets it to Dest, and
		/// AddDestination switches it before pressing Add.
		/// </summary>
		private string adding;

		public LimitPasswordTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "dest"));
			Directory.CreateDirectory(Path.Combine(dir, "dest2"));
			Directory.CreateDirectory(Path.Combine(dir, "docs"));
		}

		public void Dispose()
		{
			ProgramRun.DeleteFolder(dir);
		}

		[Fact]
		public void OverLimitWarningPausesShieldingUntilTheUserChooses()
		{
			using (ProgramRun run = Start(true))
			{
				// The limit field keeps only a whole number greater than zero; anything else is
				// refused and the saved limit comes back.
				TextBox limit = (TextBox)run.Get("DiskLimitTextBox");
				// "0" is not greater than zero, and 99999999999 is larger than int.MaxValue
				// (2147483647), so neither reads as a valid limit.
				foreach (string refused in new[] { "0", "99999999999" })
				{
					OnUi(run, () => limit.Text = refused);
					run.Call("OnDiskLimitValidating", null, null);
					Assert.Equal("500", limit.Text);
					Assert.Equal("500", run.Form.Settings.DS_sDiskLimitSpace);
				}
				// Each refused value shows exactly one Error dialog, so two values give two.
				Assert.Equal(new[] { "Error", "Error" }, run.Dialogs.Where(d => d == "Error"));
				Assert.True(run.Form.ShieldCheckBox.Checked);

				// With a limit of 1 (1 MB = 1048576 bytes), the first 700000-byte document stays
				// under it. The second takes the total to about 1400000 and raises the warning.
				OnUi(run, () => limit.Text = "1");
				run.Run(1, Doc("a.bin", 700000));
				Assert.Null(run.Get("OverflowWarningPanel"));
				run.Run(1, Doc("c.bin", 700000));

				Form panel = (Form)run.Get("OverflowWarningPanel");
				OnUi(run, () =>
				{
					// made by the queue's over-limit check, but on the window's thread, where it is shown and answered
					Assert.False(panel.InvokeRequired);
					Assert.True(panel.Visible);
					// Shielding stays off while the warning waits, and Continue turns it back on.
					Assert.False(run.Form.ShieldCheckBox.Checked);
					Invoke(panel, "continueButton_Click");
					Assert.False(panel.Visible);
					Assert.True(run.Form.ShieldCheckBox.Checked);
				});
			}
		}

		[Fact]
		public void ArchiveOverLimitAtStartIsReportedAndReplacedByANewArchiveOfTheDocumentsOnDisk()
		{
			string gone = Doc("gone.txt", 0), a = Doc("a.bin", 700000);
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, Dest2);
				SetPassword(run, "", "pw1", "pw1");
				run.Run(1, gone);
				run.Run(1, a);
				run.Run(1, Doc("c.bin", 700000));
				OnUi(run, () =>
				{
					((TextBox)run.Get("DiskLimitTextBox")).Text = "1";
					((RadioButton)run.Get("overflowSecondRadio")).Checked = true;
				});
			}
			// The file is deleted only after the first run has closed, so the startup check of the
			// second run finds it missing.
			File.Delete(gone);

			// false keeps the first run's settings, so the limit of 1 and the second overflow
			// choice still apply.
			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.True(ProgramRun.WaitFor(() => File.Exists(Path.Combine(Dest, "dsa001.dsv")), 20000));
				run.WaitIdle();
				Assert.Contains(run.Form.Settings.DS_logEntryList.ToArray(), e => ((string)e).EndsWith("At startup, ZalveNor detected that the archive size limit was exceeded"));
				// renamed unchanged in both destinations; the new archive (copied to both, marked as
				// protected) holds one encrypted snapshot of each document still on disk
				Assert.Equal(3, Read(run, Path.Combine(Dest, "dsa001.dsv")).Count);
				Assert.Equal(File.ReadAllBytes(Path.Combine(Dest, "dsa001.dsv")), File.ReadAllBytes(Path.Combine(Dest2, "dsa001.dsv")));
				Assert.Equal(File.ReadAllBytes(Archive), File.ReadAllBytes(Path.Combine(Dest2, "docshld2.dsv")));
				Assert.True(Open(run, Archive).IsPasswordProtected());
				ArrayList entries = Read(run, Archive);
				// gone.txt is left out because it no longer exists on disk.
				Assert.Equal(new[] { "a.bin", "c.bin" }, entries.Cast<FileEntry>().Select(e => e.sName).OrderBy(n => n));
				Assert.All(entries.Cast<FileEntry>(), e => Assert.Equal(1, e.SnapshotCount));
				Assert.Equal(2, run.Form.fileEntries.Count);
				Assert.Equal(File.ReadAllBytes(a), Extract(run, a));
			}
		}

		[Fact]
		public void OverflowPurgeDropsSnapshotsOlderThanTheDaysSetAndCompactionShrinksTheArchive()
		{
			string a = Doc("a.bin", 700000), b = Doc("b.txt", 100);
			// Both documents are backdated 30 days, so their first snapshots are older than the 10
			// days set below.
			File.SetLastWriteTime(a, DateTime.Now.AddDays(-30));
			File.SetLastWriteTime(b, DateTime.Now.AddDays(-30));
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, Dest2);
				run.Run(1, a);
				run.Run(1, b);
				OnUi(run, () =>
				{
					((TextBox)run.Get("DiskLimitTextBox")).Text = "1";
					((TextBox)run.Get("NumDaysTextBox")).Text = "10";
					((RadioButton)run.Get("overflowThirdRadio")).Checked = true;
				});
				// The newer content is written now, so its snapshot falls inside the 10 days and
				// is kept.
				byte[] newer = Bytes(700000);
				File.WriteAllBytes(a, newer);

				// the new snapshot takes the archive over 1 MB; the 30 days old one of a is dropped
				// from the file, and b keeps its only one
				run.Run(10, null);

				long after = new FileInfo(Archive).Length;
				// The archive must hold at least the new 700000-byte snapshot and be under 1 MB
				// once the old 700000-byte one is gone.
				Assert.InRange(after, 700000, 1024 * 1024);
				// The size the program keeps must match the file's real length after compaction.
				Assert.Equal(after, run.Form.Archive.archiveSize);
				Assert.Equal(File.ReadAllBytes(Archive), File.ReadAllBytes(Path.Combine(Dest2, "docshld2.dsv")));
				ArrayList entries = Read(run, Archive);
				Assert.Equal(new[] { 1, 1 }, entries.Cast<FileEntry>().Select(e => e.SnapshotCount));
				Assert.Equal(newer, Extract(run, a));
				Assert.Equal(File.ReadAllBytes(b), Extract(run, b));
			}
		}

		[Fact]
		public void PasswordEncryptsNewSnapshotsAndExtractAsksForIt()
		{
			string a = Doc("a.bin", 300000);
			using (ProgramRun run = Start(true))
			{
				// A confirmation that differs from the new password must store no hash.
				SetPassword(run, "", "pw1", "pw2");
				Assert.Empty(run.Form.Settings.DS_bArrPasswordHash);
				SetPassword(run, "", "pw1", "pw1");
				Assert.True(Open(run, Archive).IsPasswordProtected());

				run.Run(1, a);
				// This looks for 64 bytes of the random document starting at offset 1000. Finding
				// them would mean the content sits in the archive as plain bytes.
				Assert.False(Holds(File.ReadAllBytes(Archive), File.ReadAllBytes(a).Skip(1000).Take(64).ToArray()));

				string target = Path.Combine(dir, "out");
				OnUi(run, () => run.Form.DocumentListView.Items[0].Selected = true);
				run.OnDialog = f =>
				{
					if (f is PasswordPromptDialog)
					{
						((TextBox)Field(f, "passwordTextBox")).Text = "pw1";
						Invoke(f, "okButton_Click");
						return f.DialogResult;
					}
					if (f is OptionsDialog)
					{
						((TextBox)Field(f, "folderTextBox")).Text = target;
						Invoke(f, "extractButton_Click");
						return f.DialogResult;
					}
					return run.Answer;
				};
				run.Call("OnExtractClick", null, null);
				run.WaitIdle();
				Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(target, "a.bin")));

				// a wrong password is refused: the prompt stays open
				run.OnDialog = null;
				// It starts at OK, so the check below fails if the click never runs.
				DialogResult wrong = DialogResult.OK;
				OnUi(run, () =>
				{
					// The prompt is built directly rather than shown, so its DialogResult can be
					// read after the click.
					PasswordPromptDialog prompt = new PasswordPromptDialog(run.Form);
					((TextBox)Field(prompt, "passwordTextBox")).Text = "pw2";
					Invoke(prompt, "okButton_Click");
					wrong = prompt.DialogResult;
				});
				Assert.NotEqual(DialogResult.OK, wrong);
				Assert.Contains("Password", run.Dialogs);
			}
		}

		[Fact]
		public void PasswordChangeAndClearReencryptTheSnapshotsByCompaction()
		{
			string a = Doc("a.bin", 300000);
			// The plain bytes are taken before anything is archived, to be searched for later.
			byte[] chunk = File.ReadAllBytes(a).Skip(1000).Take(64).ToArray();
			using (ProgramRun run = Start(true))
			{
				SetPassword(run, "", "pw1", "pw1");
				run.Run(1, a);
				byte[] first = run.Form.Settings.DS_bArrPasswordHash;

				// pw2 is not the current password, so the change is refused and the hash stays the
				// same.
				SetPassword(run, "pw2", "pw3", "pw3");
				Assert.Equal(first, run.Form.Settings.DS_bArrPasswordHash);

				SetPassword(run, "pw1", "pw2", "pw2");
				Assert.NotEqual(first, run.Form.Settings.DS_bArrPasswordHash);
				Assert.Equal(File.ReadAllBytes(a), Extract(run, a));
				Assert.False(Holds(File.ReadAllBytes(Archive), chunk));

				SetPassword(run, "pw2", "", "");
				Assert.False(Open(run, Archive).IsPasswordProtected());
				// Clearing the password rewrites the snapshots unencrypted, so the plain bytes
				// appear again.
				Assert.True(Holds(File.ReadAllBytes(Archive), chunk));
				Assert.Equal(File.ReadAllBytes(a), Extract(run, a));
			}
		}

		[Fact]
		public void CompactionThatFailsOrIsStoppedByExitKeepsEverySnapshot()
		{
			string a = Doc("a.bin", 300000);
			// The document is backdated a day, so the snapshot of the newer content carries a
			// different date.
			File.SetLastWriteTime(a, DateTime.Now.AddDays(-1));
			byte[] newer = Bytes(300000);
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, Dest2);
				SetPassword(run, "", "pw1", "pw1");
				run.Run(1, a);
				File.WriteAllBytes(a, newer);
				run.Run(10, null);
				string path = run.Form.FindFileEntry(a).FullPath;
				string copy = Path.Combine(Dest2, "docshld2.dsv");

				// every destination unreachable while compacting
				File.Move(Archive, Archive + ".away");
				File.Move(copy, copy + ".away");
				run.Run(5, null);
				File.Move(Archive + ".away", Archive);
				File.Move(copy + ".away", copy);
				Assert.Equal(2, run.Form.Archive.GetSnapshotDates(path).Count);

				// the first destination's copy is cut short: it fails after its first record, the second is rewritten
				File.SetAttributes(Archive, FileAttributes.Normal);
				// Attributes are reset so the file can be opened for writing, then the last 100
				// bytes are cut off.
				using (FileStream cut = new FileStream(Archive, FileMode.Open)) cut.SetLength(cut.Length - 100);
				SetPassword(run, "pw1", "pw2", "pw2");
				Assert.Equal(2, run.Form.Archive.GetSnapshotDates(path).Count);
				Assert.Equal(newer, Extract(run, a));

				// the user exits while compaction runs
				byte[] kept = File.ReadAllBytes(copy);
				// The stop is set before the job is queued, so the compaction that job starts
				// meets it.
				run.Form.stopRequested = true;
				run.Form.JobQueue.Enqueue(new FtpOperation(5, null));
				run.Exit();
				Assert.Equal(kept, File.ReadAllBytes(copy));
			}
		}

		[Fact]
		public void ArchiveFoundWithAPasswordIsDisabledUntilThePasswordIsEntered()
		{
			string a = Doc("a.bin", 300000);
			using (ProgramRun run = Start(true))
			{
				SetPassword(run, "", "pw1", "pw1");
				run.Run(1, a);
			}
			using (ProgramRun run = Start(true))
			{
				// Fresh settings hold no password hash, so the protected archive found in Dest
				// cannot be opened yet. Its entry list is still read.
				Assert.True(run.Form.NeedPassword);
				Assert.Equal("DISABLED - NEED PASSWORD", ((Label)run.Get("ShieldStatusLabel")).Text);
				Assert.Single(run.Form.fileEntries);

				SetPassword(run, "", "pw1", "pw1");
				Assert.False(run.Form.NeedPassword);
				Assert.Equal(File.ReadAllBytes(a), Extract(run, a));
			}
		}

		/// <summary>
		/// Starts the program as a new user does: the first start asks for a destination, the user
		/// says Yes, names the folder, and uses the archive already there, if any.
		/// </summary>
		private ProgramRun Start(bool freshSettings)
		{
			ProgramRun run = new ProgramRun(freshSettings);
			adding = Dest;
			run.OnDialog = f =>
			{
				AddFolderDialog folder = f as AddFolderDialog;
				if (folder != null)
				{
					folder.FolderTextBox.Text = adding;
					return DialogResult.OK;
				}
				// Any dialog titled "Add Destination…" gets Yes, and every other dialog gets
				// run.Answer.
				return f.Text.StartsWith("Add Destination") ? DialogResult.Yes : run.Answer;
			};
			Assert.True(ProgramRun.WaitFor(() => run.Form.Settings != null && run.Form.Settings.DS_destinationList.Count == 1, 20000));
			run.WaitIdle();
			return run;
		}

		private void AddDestination(ProgramRun run, string folder)
		{
			adding = folder;
			run.Call("OnAddDestinationClick", null, null);
			run.WaitIdle();
			Assert.Equal(2, run.Form.Settings.DS_destinationList.Count);
		}

		private static void SetPassword(ProgramRun run, string current, string newPassword, string confirm)
		{
			OnUi(run, () =>
			{
				((TextBox)run.Get("CurrentPasswordTextBox")).Text = current;
				((TextBox)run.Get("NewPasswordTextBox")).Text = newPassword;
				((TextBox)run.Get("ConfirmNewPasswordTextBox")).Text = confirm;
			});
			run.Call("OnApplyPasswordClicked", null, null);
			run.WaitIdle();
		}

		private string Doc(string name, int size)
		{
			string path = Path.Combine(dir, "docs", name);
			File.WriteAllBytes(path, Bytes(size));
			return path;
		}

		private static byte[] Bytes(int size)
		{
			byte[] data = new byte[size];
			new Random().NextBytes(data);
			return data;
		}

		private byte[] Extract(ProgramRun run, string document)
		{
			FileEntry entry = run.Form.FindFileEntry(document);
			string target = Path.Combine(dir, "x" + Guid.NewGuid().ToString("N"));
			// Callers compare the result with the newest content written, so this must return the
			// latest snapshot.
			Assert.True(run.Form.Archive.ExtractSnapshot(entry.FullPath, DateTime.Now, target, ArchiveStore.SnapshotArchive.MatchLast));
			return File.ReadAllBytes(target);
		}

		private static ArchiveStore.SnapshotArchive Open(ProgramRun run, string path)
		{
			return new ArchiveStore.SnapshotArchive(path, new ArrayList(), run.Form);
		}

		private static ArrayList Read(ProgramRun run, string path)
		{
			ArrayList entries = new ArrayList();
			Assert.True(new ArchiveStore.SnapshotArchive(path, entries, run.Form).isLoaded);
			return entries;
		}

		private static bool Holds(byte[] data, byte[] part)
		{
			// The bound keeps the window inside data. An empty part matches at once.
			for (int i = 0; i + part.Length <= data.Length; i++)
			{
				int j = 0;
				while (j < part.Length && data[i + j] == part[j]) j++;
				if (j == part.Length) return true;
			}
			return false;
		}

		private static void OnUi(ProgramRun run, Action action)
		{
			// Invoke blocks until the action has run on the window's thread, so whatever it sets
			// is visible on return.
			run.Form.Invoke((MethodInvoker)delegate { action(); });
		}

		private static object Field(object target, string name)
		{
			return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
		}

		private static void Invoke(object target, string handler)
		{
			// Handlers get a null sender and EventArgs.Empty. A renamed handler or field throws
			// here and fails the test.
			target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { null, EventArgs.Empty });
		}
	}
}
