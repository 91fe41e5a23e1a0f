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
	/// Destinations, adding documents, shielding and auto-add (jobs 2 to 5), through MainForm's
	/// handlers, dialogs and queue.
	/// </summary>
	public class ArchiveTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own temporary folder, which Dispose removes, so tests never share
		/// archives.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "zn-archive-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// A fixed time lets the date columns be compared as text.
		/// </summary>
		private static readonly DateTime T0 = new DateTime(2020, 1, 2, 13, 4, 5);

		public ArchiveTests()
		{
			Directory.CreateDirectory(root);
		}

		public void Dispose()
		{
			ProgramRun.DeleteFolder(root);
		}

		[Fact]
		public void DestinationAndDocumentAreReadBackAfterReopening()
		{
			string dest = Folder("dest");
			string doc = Document("docs/report.txt", T0, "the same line again and again\n");
			string[] row;
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				Assert.True(File.Exists(Path.Combine(dest, "docshld2.dsv")));

				// A path that does not exist is expected to show the Add File message and add
				// nothing.
				AddDocument(run, Path.Combine(root, "docs/missing.txt"));
				Assert.Contains("Add File", run.Dialogs);
				Assert.Empty(run.Form.fileEntries);

				AddDocument(run, doc);
				row = Row(run, "report.txt");
				// Columns are name, extension, folder and snapshot count. The count is padded,
				// hence the Trim. Columns 6 and 7 hold the formatted times.
				Assert.Equal(new[] { "report.txt", "txt", Path.Combine(root, "docs"), "1" }, new[] { row[0], row[1], row[2], row[3].Trim() });
				Assert.Equal("2020.01.02 13:04:05", row[6]);
				Assert.Equal("2020.01.02 13:04:05", row[7]);
				// The text is written four times over (see Document), so a compressed snapshot is
				// smaller than the file.
				Assert.True(Entry(run, "report.txt").SizeBytes < new FileInfo(doc).Length, "the snapshot is stored LZMA-compressed");
			}
			using (ProgramRun run = Start(false))
			{
				// The second run reopens the same archive, and every column must come back
				// unchanged.
				Assert.Equal(row, Row(run, "report.txt"));
			}
		}

		[Fact]
		public void ArchiveFoundAtANewDestinationIsUsedOrRenamed()
		{
			string dest = Folder("dest");
			string doc = Document("docs/a.txt", T0, "text\n");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				run.Run(1, doc);
				run.Form.Archive.WriteProtectionFlag(true);
			}
			using (ProgramRun run = Start(true))
			{
				// Yes takes over the archive found at the destination, along with its protection
				// flag.
				run.Answer = DialogResult.Yes;
				AddDestination(run, dest);
				Assert.Equal(1, Entry(run, "a.txt").SnapshotCount);
				Assert.True((bool)run.Get("NeedPassword"));
				Assert.Equal("DISABLED - NEED PASSWORD", Label(run));
			}
			long size = new FileInfo(Path.Combine(dest, "docshld2.dsv")).Length;
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				// Without the Yes answer, the old archive is kept byte for byte as dsa001.dsv and
				// an empty one takes its place.
				Assert.Equal(size, new FileInfo(Path.Combine(dest, "dsa001.dsv")).Length);
				Assert.Equal(run.Form.Archive.archiveSize, new FileInfo(Path.Combine(dest, "docshld2.dsv")).Length);
				Assert.Empty(run.Form.fileEntries);
			}
		}

		[Fact]
		public void DestinationsHoldEqualCopiesAndAreRepairedAndRemoved()
		{
			string d1 = Folder("d1"), d2 = Folder("d2"), d3 = Folder("d3");
			string doc = Document("docs/a.txt", T0, "text\n");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, d1);
				run.Run(1, doc);
				AddDestination(run, d2);
				AssertSameArchive(d1, d2);
			}

			// The primary archive is gone: the copy in d2 becomes primary and d1 gets a copy back.
			File.SetAttributes(Path.Combine(d1, "docshld2.dsv"), FileAttributes.Normal);
			File.Delete(Path.Combine(d1, "docshld2.dsv"));
			using (ProgramRun run = Start(false))
			{
				Assert.Equal(1, run.Form.Settings.DS_iPrimaryDestIndex);
				Assert.Equal(1, Entry(run, "a.txt").SnapshotCount);
				AssertSameArchive(d1, d2);

				// Removing d1 (kept on disk) leaves d2 primary, so a new destination gets d2's archive.
				RemoveDestination(run, 0, DialogResult.No);
				Assert.Equal(new[] { d2 }, run.Form.Settings.DS_destinationList.ToArray());
				Assert.True(File.Exists(Path.Combine(d1, "docshld2.dsv")));
				Change(doc, T0.AddDays(1));
				run.Run(10, null);
				AddDestination(run, d3);
				AssertSameArchive(d2, d3);
				Assert.Equal(2, Entry(run, "a.txt").SnapshotCount);

				// With d1 gone the list is d2 then d3, so index 1 is d3.
				RemoveDestination(run, 1, DialogResult.Yes);
				Assert.False(File.Exists(Path.Combine(d3, "docshld2.dsv")));
				Assert.Equal(new[] { d2 }, run.Form.Settings.DS_destinationList.ToArray());
			}
		}

		[Fact]
		public void GroupAndDroppedDocumentsAreAddedOnce()
		{
			string dest = Folder("dest");
			string text = Document("docs/a.txt", T0, "compressible text, compressible text\n");
			string random = Document("docs/b.bin", T0, null);
			string sub = Document("docs/sub/c.txt", T0, "c\n");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				run.OnDialog = f =>
				{
					// Any other box is answered No.
					if (!(f is ArchiveOptionsForm)) return DialogResult.No;
					ListBox files = (ListBox)typeof(ArchiveOptionsForm).GetField("fileListBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
					files.Items.Add(text);
					files.Items.Add(random);
					typeof(ArchiveOptionsForm).GetMethod("addToArchiveButton_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { null, null });
					// The user closes the box when the group is done (closing earlier races the queue).
					ProgramRun.WaitFor(() => ((ArchiveOptionsForm)f).OperationLabel.Text == "Done", 20000);
					return DialogResult.Cancel;
				};
				run.Call("OnAddGroupClick", null, null);
				run.WaitIdle();
				Assert.Equal("Done", run.Form.AddGroupDialog.OperationLabel.Text);
				Assert.True(Entry(run, "a.txt").SizeBytes < new FileInfo(text).Length);
				// Random bytes do not compress, so this snapshot is expected to be stored at full
				// length.
				Assert.Equal(new FileInfo(random).Length, Entry(run, "b.bin").SizeBytes);
				Assert.Equal("2020.01.02 13:04:05", Row(run, "b.bin")[7]);

				// Stop ends a group run before the next document.
				run.Form.AddGroupDialog.StopPressed = true;
				run.Run(15, new ArrayList { sub });
				Assert.Null(Entry(run, "c.txt"));

				// A dropped folder adds its files; a document already listed is not added twice.
				typeof(MainForm).GetField("DroppedFiles", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(run.Form, new[] { Path.GetDirectoryName(sub), text });
				run.Run(8, null);
				Assert.Equal(1, Entry(run, "c.txt").SnapshotCount);
				// The three entries are a.txt, b.txt and c.txt, with no duplicate.
				Assert.Equal(3, run.Form.fileEntries.Count);
				Assert.Equal(3, ((ListView)run.Get("DocumentListView")).Items.Count);
			}
		}

		[Fact]
		public void ShieldingSnapshotsChangedActiveDocumentsOnly()
		{
			string dest = Folder("dest");
			string a = Document("docs/a.txt", T0, "a\n"), b = Document("docs/b.txt", T0, "b\n");
			string c = Document("docs/c.txt", T0, "c\n"), d = Document("docs/d.txt", T0, "d\n");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				run.Run(1, a);
			}
			using (ProgramRun run = Start(false))
			{
				run.Run(1, b);
				run.Run(1, c);
				run.Run(1, d);
				Select(run, "c.txt");
				// Code 3 is expected to deactivate the selected document.
				run.Run(3, null);
				Assert.False(Entry(run, "c.txt").IsActive);
				// c.txt is changed but inactive and d.txt is unchanged, so only a and b should
				// gain a snapshot.
				Change(a, T0.AddHours(1));
				Change(b, T0.AddHours(1));
				Change(c, T0.AddHours(1));

				// A check every second: the timer counts down and queues code 10 at zero.
				UI(run, () => { ((TextBox)run.Get("IntervalTextBox")).Text = "1"; ((ComboBox)run.Get("IntervalUnitComboBox")).SelectedIndex = 0; });
				Assert.True(ProgramRun.WaitFor(() => Entry(run, "a.txt").SnapshotCount == 2 && Entry(run, "b.txt").SnapshotCount == 2, 15000));
				// Unit index 2 is hours, so one hour is 3600 s. The lower bound allows for a few
				// ticks passing before the read.
				UI(run, () => ((ComboBox)run.Get("IntervalUnitComboBox")).SelectedIndex = 2);
				run.WaitIdle();
				Assert.InRange((int)run.Get("SecondsUntilCheck"), 3590, 3600);
				Assert.StartsWith("Next check: ", Label(run));
				Assert.Equal(new[] { "2", "2", "1", "1" }, new[] { Row(run, "a.txt")[3].Trim(), Row(run, "b.txt")[3].Trim(), Row(run, "c.txt")[3].Trim(), Row(run, "d.txt")[3].Trim() });

				// Turning shielding off asks first; then code 10 takes no snapshot.
				run.Answer = DialogResult.Yes;
				// The Yes answer confirms turning shielding off.
				UI(run, () => run.Form.ShieldCheckBox.Checked = false);
				Assert.Equal("SHIELDING IS DISABLED!!!", Label(run));
				Change(a, T0.AddHours(2));
				run.Run(10, null);
				Assert.Equal(2, Entry(run, "a.txt").SnapshotCount);
			}
			// The unchecked state is expected to survive a restart.
			using (ProgramRun run = Start(false))
			{
				Assert.False(run.Form.ShieldCheckBox.Checked);
				Assert.Equal("SHIELDING IS DISABLED!!!", Label(run));
				Assert.Equal(2, Entry(run, "b.txt").SnapshotCount);
			}
		}

		[Fact]
		public void SnapshotLimitKeepsTheNewestAndCompactsEveryDestination()
		{
			string d1 = Folder("d1"), d2 = Folder("d2");
			string doc = Document("docs/a.txt", T0, "a\n");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, d1);
				AddDestination(run, d2);
				run.Run(1, doc);
				// Index 2 sets a limit of two snapshots.
				UI(run, () => ((ComboBox)run.Get("SnapshotLimitComboBox")).SelectedIndex = 2);
				Assert.Equal(2, run.Form.Settings.DS_iSnapshotLimit);
				// Three changes under a limit of two should keep only the snapshots from days 2
				// and 3.
				for (int i = 1; i <= 3; i++)
				{
					Change(doc, T0.AddDays(i));
					run.Call("OnShieldNowClick", null, null);
					run.WaitIdle();
				}
				FileEntry entry = Entry(run, "a.txt");
				Assert.Equal(2, entry.SnapshotCount);
				Assert.Equal("2", Row(run, "a.txt")[3].Trim());
				Assert.Equal(new object[] { T0.AddDays(2), T0.AddDays(3) }, run.Form.Archive.GetSnapshotDates(entry.FullPath).ToArray());
				AssertSameArchive(d1, d2);

				ArrayList reread = new ArrayList();
				// Reading d2's file afresh shows that the copy is compacted too, not only the
				// archive in memory.
				ArchiveStore.SnapshotArchive compacted = new ArchiveStore.SnapshotArchive(Path.Combine(d2, "docshld2.dsv"), reread, run.Form);
				Assert.False(compacted.needsCompaction);
				Assert.Equal(2, ((FileEntry)reread[0]).SnapshotCount);
				Assert.Equal(compacted.archiveSize, new FileInfo(Path.Combine(d2, "docshld2.dsv")).Length);
			}
		}

		[Fact]
		public void FolderSearchAddsMatchingFilesOnceAndSkipsExclusions()
		{
			string dest = Folder("dest");
			string auto = Folder("auto");
			Document("auto/r1.txt", T0, "1");
			Document("auto/r2.doc", T0, "2");
			Document("auto/~r3.txt", T0, "3");
			Document("auto/sub/r4.txt", T0, "4");
			Document("auto/skip/r5.txt", T0, "5");
			Document("auto/skip/deeper/r6.txt", T0, "6");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, dest);
				// The extension is given once with its dot and once without.
				AddDocumentType(run, "Old", ".old");
				AddDocumentType(run, "Text", "txt");
				CheckedListBox types = (CheckedListBox)run.Get("DocumentTypeCheckList");
				UI(run, () => { types.SetItemChecked(0, false); types.SelectedIndex = 0; });
				run.Call("OnRemoveDocumentTypeClicked", null, null);
				Assert.Equal(new[] { "Text (.txt)" }, run.Form.Settings.DS_documentTypeList.ToArray());
				Assert.True(run.Form.Settings.DS_bDocumentTypeChecked[0], "the remaining type keeps its check mark");

				Fill(run, auto);
				run.Call("OnAddMonitoredFolderClicked", null, null);
				Fill(run, Path.Combine(auto, "skip"));
				run.Call("OnAddExcludedFolderClicked", null, null);
				run.OnDialog = f =>
				{
					if (!(f is PathPickerDialog)) return DialogResult.No;
					((TextBox)typeof(PathPickerDialog).GetField("wildcardTextBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).Text = "~*";
					return DialogResult.OK;
				};
				run.Call("OnAddWildcardClick", null, null);
				UI(run, () => ((CheckBox)run.Get("autoSubfoldersCheckBox")).Checked = true);

				// r2.doc has another type, ~r3.txt matches the ~* wildcard, and r5 and r6 lie
				// under the excluded folder.
				Assert.Equal(new[] { "r1.txt", "r4.txt" }, SearchPass(run));
				Assert.Equal(Path.Combine(auto, "sub"), Row(run, "r4.txt")[2]);
				// A second pass finds only files already listed and adds none.
				Assert.Empty(SearchPass(run));
				Assert.Equal(2, run.Form.fileEntries.Count);

				// A monitored folder that does not exist is reported and skipped.
				string gone = Path.Combine(auto, "gone");
				run.Call("AddFolderContents", gone, new[] { ".txt" });
				Assert.Contains(run.Form.Settings.DS_logEntryList.Cast<string>(), e => e.EndsWith("Auto-add folder " + gone + " does not exist.  Please check your Auto-add configuration"));
			}
		}

		[Fact]
		public void MonitoredFoldersChangedDuringASearchLeaveTheSearchGoingOn()
		{
			string auto = Folder("auto");
			// Three hundred subfolders make a pass long enough for the adds and removes below to
			// overlap it.
			for (int i = 0; i < 300; i++) Folder("auto/f" + i);
			string other = Folder("other");
			using (ProgramRun run = Start(true))
			{
				AddDestination(run, Folder("dest"));
				AddDocumentType(run, "Text", "txt");
				Fill(run, auto);
				run.Call("OnAddMonitoredFolderClicked", null, null);
				UI(run, () => ((CheckBox)run.Get("autoSubfoldersCheckBox")).Checked = true);
				// The search loop as the program runs it, with no pause between its (long) passes.
				typeof(MainForm).GetField("searchSleepSeconds", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(run.Form, 0);
				Exception error = null;
				new System.Threading.Thread(() =>
				{
					try { typeof(MainForm).GetMethod("SearchFilesLoop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run.Form, null); }
					catch (Exception e) { error = e.InnerException; }
				}).Start();
				for (int i = 0; i < 10; i++)
				{
					Fill(run, other);
					run.Call("OnAddMonitoredFolderClicked", null, null);
					UI(run, () => ((ListBox)run.Get("MonitoredFolderListBox")).SelectedItem = other);
					run.Call("OnRemoveMonitoredFolderClicked", null, null);
				}
				Document("auto/f7/late.txt", T0, "late");
				Assert.True(ProgramRun.WaitFor(() => Entry(run, "late.txt") != null, 20000), "the search stopped: " + error);
			}
		}

		// One pass of SearchFilesLoop for the checked type: the folder search, then code 7 with
		// the files found. Returns the names added.
		private static string[] SearchPass(ProgramRun run)
		{
			ArrayList found = (ArrayList)run.Get("foundFiles");
			found.Clear();
			int before = run.Form.fileEntries.Count;
			run.Call("AddFolderContents", (string)run.Form.Settings.DS_autoFoldersList[0], new[] { ".txt" });
			if (found.Count > 0)
			{
				// A copy is handed over so that clearing foundFiles on the next pass leaves the
				// queued list alone.
				typeof(MainForm).GetField("filesToAutoAdd", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(run.Form, found.Clone());
				run.Run(7, null);
			}
			ArrayList names = new ArrayList();
			for (int i = before; i < run.Form.fileEntries.Count; i++)
			{
				names.Add(((FileEntry)run.Form.fileEntries[i]).sName);
			}
			names.Sort();
			return (string[])names.ToArray(typeof(string));
		}

		private static ProgramRun Start(bool fresh)
		{
			ProgramRun run = new ProgramRun(fresh);
			// The first tick reports a missing destination; let it pass before adding one.
			Assert.True(ProgramRun.WaitFor(() => !(bool)run.Get("noDestinations"), 10000));
			run.WaitIdle();
			return run;
		}

		private static void AddDestination(ProgramRun run, string folder)
		{
			Fill(run, folder);
			run.Call("OnAddDestinationClick", null, null);
			// Cleared so that a later dialog is not answered with this folder.
			run.OnDialog = null;
			run.WaitIdle();
		}

		private static void RemoveDestination(ProgramRun run, int index, DialogResult deleteArchive)
		{
			UI(run, () => ((ListBox)run.Get("DestinationListBox")).SelectedIndex = index);
			run.Answer = deleteArchive;
			run.Call("OnRemoveDestinationClick", null, null);
			// Reset so that later prompts are not answered with deleteArchive.
			run.Answer = DialogResult.No;
			run.WaitIdle();
		}

		private static void AddDocument(ProgramRun run, string path)
		{
			run.OnDialog = f =>
			{
				// Any other box, such as a message, is answered OK.
				if (!(f is AddDocumentDialog)) return DialogResult.OK;
				((AddDocumentDialog)f).PathTextBox.Text = path;
				return DialogResult.OK;
			};
			run.Call("OnAddFileClick", null, null);
			run.OnDialog = null;
			run.WaitIdle();
		}

		private static void AddDocumentType(ProgramRun run, string description, string extension)
		{
			run.OnDialog = f =>
			{
				if (!(f is AddDocumentTypeDialog)) return DialogResult.No;
				((AddDocumentTypeDialog)f).DescriptionTextBox.Text = description;
				((AddDocumentTypeDialog)f).ExtensionTextBox.Text = extension;
				return DialogResult.OK;
			};
			run.Call("OnAddDocumentTypeClicked", null, null);
		}

		// Answers the next AddFolderDialog with the folder given (other boxes with run.Answer).
		private static void Fill(ProgramRun run, string folder)
		{
			run.OnDialog = f =>
			{
				if (!(f is AddFolderDialog)) return run.Answer;
				((AddFolderDialog)f).FolderTextBox.Text = folder;
				return DialogResult.OK;
			};
		}

		private static void Select(ProgramRun run, string name)
		{
			UI(run, () =>
			{
				foreach (ListViewItem item in ((ListView)run.Get("DocumentListView")).Items)
				{
					item.Selected = item.Text == name;
				}
			});
		}

		private static void UI(ProgramRun run, Action action)
		{
			// Controls are touched only on the form's thread. Invoke waits until the action has
			// run.
			run.Form.Invoke((MethodInvoker)delegate { action(); });
		}

		private static string Label(ProgramRun run)
		{
			string text = null;
			UI(run, () => text = ((Label)run.Get("ShieldStatusLabel")).Text);
			return text;
		}

		private static string[] Row(ProgramRun run, string name)
		{
			string[] texts = null;
			UI(run, () =>
			{
				foreach (ListViewItem item in ((ListView)run.Get("DocumentListView")).Items)
				{
					if (item.Text != name) continue;
					texts = new string[item.SubItems.Count];
					for (int i = 0; i < texts.Length; i++) texts[i] = item.SubItems[i].Text;
				}
			});
			return texts;
		}

		private static FileEntry Entry(ProgramRun run, string name)
		{
			// ToArray takes a copy, because the program's thread may change the list while this
			// loop runs.
			foreach (FileEntry entry in run.Form.fileEntries.ToArray())
			{
				if (entry.sName == name) return entry;
			}
			return null;
		}

		private static void AssertSameArchive(string first, string second)
		{
			Assert.Equal(File.ReadAllBytes(Path.Combine(first, "docshld2.dsv")), File.ReadAllBytes(Path.Combine(second, "docshld2.dsv")));
		}

		private static void Change(string path, DateTime modified)
		{
			// The appended text contains the time, so the content changes as well as the write
			// time.
			File.AppendAllText(path, "changed " + modified + "\n");
			File.SetLastWriteTime(path, modified);
		}

		private string Folder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
		}

		// A document with the given text (random bytes when null) and modification time.
		private string Document(string name, DateTime modified, string text)
		{
			string path = Path.Combine(root, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (text == null)
			{
				byte[] bytes = new byte[4000];
				// Seed 1 gives the same bytes on every run.
				new Random(1).NextBytes(bytes);
				File.WriteAllBytes(path, bytes);
			}
			else
			{
				// Writing the text four times makes it repeat, so it always compresses.
				File.WriteAllText(path, text + text + text + text);
			}
			File.SetLastWriteTime(path, modified);
			return path;
		}
	}
}
