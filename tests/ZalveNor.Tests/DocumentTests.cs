/*
 * Tests the document details window, extraction and the list actions by driving a running MainForm
 * through ProgramRun. Each test starts with fresh settings and its own destination, writes
 * documents into a docs folder with set write times, queues jobs and waits until the queue is
 * idle. It then opens windows and presses their buttons, reaching private fields and methods by
 * reflection. The form lives on its own thread, so every touch of a control goes through Invoke or
 * BeginInvoke, and modal boxes are answered by OnDialog callbacks. Dispose removes the test's
 * whole temporary root.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalveNor.Tests
{
	/// <summary>
	/// Document details (Save As, Remove), extract, and the list actions kept in the archive.
	/// </summary>
	public class DocumentTests : IDisposable
	{
		/// <summary>
		/// Instance non-public members, the lookup used by Field and by OpenDetails to reach
		/// private controls and handlers.
		/// </summary>
		private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		/// <summary>
		/// A new GUID per instance gives each test its own folder, because xUnit builds a new class
		/// instance for every test.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "zn-doc-" + Guid.NewGuid().ToString("N"));
		private readonly string dest;
		private readonly string docs;

		public DocumentTests()
		{
			dest = Path.Combine(root, "dest");
			docs = Path.Combine(root, "docs");
			Directory.CreateDirectory(dest);
			Directory.CreateDirectory(docs);
		}

		public void Dispose()
		{
			// DeleteFolder clears read-only attributes first, so archive copies left read-only do
			// not block deletion.
			ProgramRun.DeleteFolder(root);
		}

		[Fact]
		public void SaveAsWritesEachSnapshotOfADocumentByteForByte()
		{
			// Bytes(0) and Bytes(7) differ both in their first 256 bytes and in the repeated run,
			// so neither snapshot can match the other.
			byte[] first = Bytes(0), second = Bytes(7);
			using (ProgramRun run = Start())
			{
				string doc = Write("a.bin", first, 1);
				run.Run(1, doc);
				// The rewrite carries a later write time (month 2), and the test expects the next
				// job to record it as a second snapshot.
				Write("a.bin", second, 2);
				run.Run(10, null);

				SnapshotDetailForm details = OpenDetails(run, "a.bin");
				Assert.Equal("a.bin", Field<TextBox>(details, "docNameTextBox").Text);
				Assert.Equal(docs, Field<TextBox>(details, "folderTextBox").Text);
				ArrayList dates = Field<ArrayList>(details, "snapshotDates");
				Assert.Equal(2, dates.Count);
				Assert.True((DateTime)dates[0] > (DateTime)dates[1], "newest first");

				// Index 0 is the newest snapshot.
				byte[][] expected = { second, first };
				// target is declared inside the loop, so each OnDialog lambda captures its own
				// path rather than the last one.
				for (int i = 0; i < 2; i++)
				{
					string target = Path.Combine(root, "saved" + i);
					run.OnDialog = f => Reply(f, target);
					Select(details, i);
					Press(details, "saveAsButton");
					// Save runs later through BeginInvoke and its dialog is answered on idle, so
					// the file is polled for until it exists with the expected bytes.
					Assert.True(ProgramRun.WaitFor(() => File.Exists(target) && Equal(File.ReadAllBytes(target), expected[i]), 20000), "snapshot " + i + " saved");
				}
				// The details window belongs to the UI thread, so it is closed there.
				details.Invoke((MethodInvoker)details.Close);
			}
		}

		[Fact]
		public void OpenAndOpenWithClickedAtOnceEachKeepTheirOwnSnapshotAndCopy()
		{
			string temp = Path.Combine(ProgramRun.Folder, "temp");
			// Clearing the temp folder first means the count of two copies below comes only from
			// this test.
			if (Directory.Exists(temp)) ProgramRun.DeleteFolder(temp);
			using (ProgramRun run = Start())
			{
				run.Run(1, Write("a.bin", Bytes(0), 1));
				Write("a.bin", Bytes(7), 2);
				run.Run(10, null);
				SnapshotDetailForm details = OpenDetails(run, "a.bin");

				// The newest is opened, then the oldest opened with, while the archive is held busy so
				// that both opens wait in it. No program takes a document here (the start fails), so
				// each copy is left read-only and listed for deletion.
				lock (run.Form.Archive)
				{
					details.Invoke((MethodInvoker)delegate
					{
						Select(details, 0);
						Field<Button>(details, "openButton").PerformClick();
						Select(details, 1);
						Field<Button>(details, "openWithButton").PerformClick();
					});
				}
				// Polled after the lock is released, when both queued opens can proceed.
				bool done = ProgramRun.WaitFor(() => run.Form.Settings.DS_filesToDeleteList.Count == 2 && Directory.GetFiles(temp).Length == 2, 20000);
				details.Invoke((MethodInvoker)details.Close);
				Assert.True(done, "two copies");
				foreach (string copy in Directory.GetFiles(temp))
				{
					// The listed entries are built with a backslash separator, so the expected
					// path is built the same way.
					Assert.True(run.Form.Settings.DS_filesToDeleteList.Contains(ProgramRun.Folder + "\\temp\\" + Path.GetFileName(copy)), copy + " listed");
					Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(copy) & FileAttributes.ReadOnly);
				}
				Assert.Contains(Directory.GetFiles(temp), f => Equal(File.ReadAllBytes(f), Bytes(7)));
				Assert.Contains(Directory.GetFiles(temp), f => Equal(File.ReadAllBytes(f), Bytes(0)));
			}
			ProgramRun.DeleteFolder(temp);
		}

		[Fact]
		public void RemovingOneSnapshotAndThenTheLastRemovesTheDocument()
		{
			using (ProgramRun run = Start())
			{
				string doc = Write("a.txt", Bytes(1), 1);
				run.Run(1, doc);
				Write("a.txt", Bytes(2), 2);
				run.Run(10, null);
				FileEntry entry = run.Form.FindFileEntry(doc);

				SnapshotDetailForm details = OpenDetails(run, "a.txt");
				run.OnDialog = f => Reply(f, null);
				Select(details, 1);
				Press(details, "removeButton");
				Assert.True(ProgramRun.WaitFor(() => run.Form.Archive.GetSnapshotDates(entry.FullPath).Count == 1, 20000));
				// The archive can report one snapshot before the window refreshes its list, so the
				// test waits for idle before checking the list box.
				run.WaitIdle();
				Assert.Single(Field<ListBox>(details, "snapshotListBox").Items);
				Assert.Equal(1, entry.SnapshotCount);

				Select(details, 0);
				Press(details, "removeButton");
				// Removing the last snapshot closes the details window itself, which is what this
				// waits for.
				Assert.True(ProgramRun.WaitFor(() => !details.Visible, 20000), "details closed");
				run.WaitIdle();
				Assert.Empty(run.Form.DocumentListView.Items);
				Assert.Null(run.Form.FindFileEntry(doc));

				// The details of a document without snapshots open on an empty list.
				run.Form.Invoke((MethodInvoker)delegate { Assert.Empty(Field<ListBox>(new SnapshotDetailForm(run.Form, entry), "snapshotListBox").Items); });
			}
		}

		[Fact]
		public void ExtractWritesTheLastSnapshotIntoTheFolderWithOrWithoutItsPath()
		{
			using (ProgramRun run = Start())
			{
				string doc = Write("a.txt", Bytes(1), 1);
				run.Run(1, doc);
				Write("a.txt", Bytes(2), 2);
				run.Run(10, null);
				SelectRow(run, "a.txt");

				foreach (bool keepFolders in new[] { false, true })
				{
					string target = Path.Combine(root, keepFolders ? "kept" : "flat");
					run.OnDialog = f =>
					{
						Field<TextBox>(f, "folderTextBox").Text = target;
						Field<CheckBox>(f, "keepFoldersCheckBox").Checked = keepFolders;
						Field<Button>(f, "extractButton").PerformClick();
						return DialogResult.OK;
					};
					run.Call("OnExtractClick", null, null);
					run.WaitIdle();
					// With folders kept, the docs path is appended to the target as a string, e.g.
					// ".../kept" + ".../docs" gives ".../kept/.../docs/a.txt".
					string extracted = keepFolders ? Path.Combine(target + docs, "a.txt") : Path.Combine(target, "a.txt");
					Assert.True(File.Exists(extracted), extracted);
					Assert.Equal(Bytes(2), File.ReadAllBytes(extracted));
				}
			}
		}

		[Fact]
		public void ExtractClosestTakesTheLatestSnapshotAtOrBeforeTheDate()
		{
			using (ProgramRun run = Start())
			{
				string doc = Write("a.txt", Bytes(1), 1);
				run.Run(1, doc);
				for (int month = 2; month <= 3; month++)
				{
					Write("a.txt", Bytes(month), month);
					run.Run(10, null);
				}
				SelectRow(run, "a.txt");

				// Name = folder, Modified = date, IsFolder = overwrite, IsReadOnly = keep folders,
				// IsArchived = last snapshot.
				run.Run(17, new FtpFileEntry(root, new DateTime(2024, 2, 15), false, false, false));
				// Snapshots are dated 1 Jan (Bytes(1)), 1 Feb (Bytes(2)) and 1 Mar (Bytes(3)); the
				// latest at or before 15 Feb is 1 Feb, and with folders not kept the file lands
				// directly in root.
				Assert.Equal(Bytes(2), File.ReadAllBytes(Path.Combine(root, "a.txt")));
			}
		}

		// Picks the colour in the Colors window's colour dialog and confirms it with OK.
		private static void PickColour(ProgramRun run, ColorForm colors, Color colour)
		{
			Field<ColorDialog>(colors, "colorPicker").Color = colour;
			// OK is the answer only while the colour dialog opens, so that it is confirmed; No is
			// then restored as the default.
			run.Answer = DialogResult.OK;
			// Invoke blocks until the click returns, and the idle handler answers the colour
			// dialog in the meantime.
			colors.Invoke((MethodInvoker)Field<Button>(colors, "selectColorButton").PerformClick);
			run.Answer = DialogResult.No;
		}

		[Fact]
		public void ColourActiveFlagRemovalAndGridLinesAreKeptAcrossReopening()
		{
			using (ProgramRun run = Start())
			{
				run.Run(1, Write("a.txt", Bytes(1), 1));
				run.Run(1, Write("b.doc", Bytes(2), 1));
				run.Run(1, Write("gone.txt", Bytes(3), 1));
				ColorForm colors = (ColorForm)run.Get("colorsDialog");

				// Colors window: the selected rows in red, then every .doc in blue, also later ones.
				SelectRow(run, "a.txt");
				run.Call("ShowColorsDialog", null, null);
				Assert.True(colors.Visible);
				PickColour(run, colors, Color.Red);
				colors.Invoke((MethodInvoker)Field<Button>(colors, "markSelectedButton").PerformClick);
				run.WaitIdle();
				run.Call("ShowColorsDialog", null, null);
				PickColour(run, colors, Color.Blue);
				run.OnDialog = f =>
				{
					Field<ComboBox>(f, "extensionComboBox").Text = "doc";
					Field<CheckBox>(f, "futureCheckBox").Checked = true;
					Field<Button>(f, "okButton").PerformClick();
					return DialogResult.OK;
				};
				colors.Invoke((MethodInvoker)Field<Button>(colors, "markDocTypeButton").PerformClick);
				run.OnDialog = null;
				run.WaitIdle();
				run.Run(1, Write("LATER.DOC", Bytes(4), 1));
				// The upper-case name still takes the blue given for the "doc" extension, and the
				// future flag applies it to a document added afterwards.
				Assert.Equal(Color.Blue.ToArgb(), Row(run, "LATER.DOC").ForeColor.ToArgb());

				// Toggle active, remove a document, sort both ways, select all, grid lines off.
				SelectRow(run, "a.txt");
				run.Call("OnDeactivateDocumentsClicked", null, null);
				run.WaitIdle();
				// An image index of -1 marks the row shown without its active icon after
				// deactivation.
				Assert.Equal(-1, Row(run, "a.txt").ImageIndex);
				SelectRow(run, "gone.txt");
				// Yes confirms the removal prompt; the default No would cancel it.
				run.Answer = DialogResult.Yes;
				run.Call("OnRemoveDocumentsClicked", null, null);
				run.WaitIdle();
				run.Call("OnListColumnClick", null, new ColumnClickEventArgs(0));
				Assert.Equal("a.txt", run.Form.DocumentListView.Items[0].Text);
				// The second click on the same column reverses the order, so LATER.DOC comes first
				// where a.txt did.
				run.Call("OnListColumnClick", null, new ColumnClickEventArgs(0));
				Assert.Equal("LATER.DOC", run.Form.DocumentListView.Items[0].Text);
				run.Call("OnSelectAllClicked", null, null);
				// Three rows remain: a.txt, b.doc and LATER.DOC, gone.txt having been removed.
				Assert.Equal(3, run.Form.DocumentListView.SelectedItems.Count);
				run.Form.Invoke((MethodInvoker)delegate { ((CheckBox)run.Get("showGridCheckBox")).Checked = false; });
			}

			// false keeps the settings file written by the first run, so everything below must
			// have survived the restart.
			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.Equal(3, run.Form.DocumentListView.Items.Count);
				Assert.Null(run.Form.FindFileEntry(Path.Combine(docs, "gone.txt")));
				Assert.Equal(Color.Red.ToArgb(), Row(run, "a.txt").ForeColor.ToArgb());
				Assert.Equal(-1, Row(run, "a.txt").ImageIndex);
				Assert.Equal(Color.Blue.ToArgb(), Row(run, "b.doc").ForeColor.ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), Row(run, "LATER.DOC").ForeColor.ToArgb());
				Assert.False(run.Form.DocumentListView.GridLines);
			}
		}

		// Starts with fresh settings and adds the test's destination folder through its dialog.
		private ProgramRun Start()
		{
			ProgramRun run = new ProgramRun(true);
			// The fresh program asks for a destination at start; the idle handler records the
			// caption and answers with the default.
			Assert.True(ProgramRun.WaitFor(() => run.Dialogs.Contains("Add Destination"), 20000), "no-destination prompt");
			run.OnDialog = f =>
			{
				((AddFolderDialog)f).FolderTextBox.Text = dest;
				return DialogResult.OK;
			};
			// OnDialog fills the folder box only for this call and is then cleared, so later boxes
			// get Answer again.
			run.Call("OnAddDestinationClick", null, null);
			run.OnDialog = null;
			Assert.NotNull(run.Form.Archive);
			return run;
		}

		// Writes a document with a write time in 2024 (month given), in whole seconds.
		private string Write(string name, byte[] content, int month)
		{
			string path = Path.Combine(docs, name);
			File.WriteAllBytes(path, content);
			// Distinct months at whole seconds keep every write time different and exactly
			// comparable.
			File.SetLastWriteTime(path, new DateTime(2024, month, 1, 10, 0, 0));
			return path;
		}

		// Every byte value, and a compressible run, so that LZMA is used.
		private static byte[] Bytes(int seed)
		{
			// 1200 bytes: the first 256 are i + seed wrapping past 255 (seed 7 gives 7..255 then
			// 0..6), the remaining 944 all equal seed.
			byte[] data = new byte[1200];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = (byte)(i < 256 ? (i + seed) : seed);
			}
			return data;
		}

		private static bool Equal(byte[] a, byte[] b)
		{
			// Structural equality compares lengths and then each element, not array references.
			return ((IStructuralEquatable)a).Equals(b, StructuralComparisons.StructuralEqualityComparer);
		}

		// A private field of the object, declared in its class or a base class.
		private static T Field<T>(object owner, string name)
		{
			Type type = owner.GetType();
			// Walks up the base types until the field is found; a name found nowhere ends in an
			// exception once the walk passes object.
			while (type.GetField(name, Private) == null)
			{
				type = type.BaseType;
			}
			return (T)type.GetField(name, Private).GetValue(owner);
		}

		private static ListViewItem Row(ProgramRun run, string name)
		{
			foreach (ListViewItem item in run.Form.DocumentListView.Items)
			{
				// The first row whose text matches exactly is returned.
				if (item.Text == name) return item;
			}
			throw new InvalidOperationException(name + " not listed");
		}

		private static void SelectRow(ProgramRun run, string name)
		{
			run.Form.Invoke((MethodInvoker)delegate
			{
				foreach (ListViewItem item in run.Form.DocumentListView.Items)
				{
					// Every row is set, so any earlier selection is cleared and only the named row
					// stays selected.
					item.Selected = item.Text == name;
				}
			});
		}

		// Opens the details window as a double-click on the row does; it stays open (modal) while
		// the boxes it shows are answered by Reply.
		private static SnapshotDetailForm OpenDetails(ProgramRun run, string name)
		{
			SelectRow(run, name);
			run.OnDialog = f => Reply(f, null);
			// BeginInvoke, since the handler shows the details modally and Invoke would block the
			// test until it closed.
			run.Form.BeginInvoke((MethodInvoker)delegate { typeof(MainForm).GetMethod("OnDocumentListDoubleClick", Private).Invoke(run.Form, new object[] { null, null }); });
			SnapshotDetailForm details = null;
			// A created handle is needed before Invoke can be called on the window.
			Assert.True(ProgramRun.WaitFor(() => (details = Find<SnapshotDetailForm>()) != null && details.IsHandleCreated, 20000), "details open");
			return details;
		}

		private static T Find<T>() where T : Form
		{
			foreach (Form open in Application.OpenForms)
			{
				// Only a visible form counts, so one already closed is not taken.
				if (open is T && open.Visible) return (T)open;
			}
			return null;
		}

		// Called for the first modal window open. The details window stays open and the window
		// shown over it is answered: the save dialog (not among the open forms under Mono) gets
		// saveTo typed and Save pressed, a message box gets Yes.
		private static DialogResult Reply(Form first, string saveTo)
		{
			// Any modal box other than the details window is answered Yes directly.
			if (!(first is SnapshotDetailForm)) return DialogResult.Yes;
			SaveFileDialog save = Field<SaveFileDialog>(first, "saveFileDialog");
			// The save dialog's own window is a private field of the dialog, reached here to type
			// the name and press Save.
			Form saveForm = Field<Form>(save, "form");
			if (saveForm.Visible)
			{
				Field<ComboBox>(save, "fileNameComboBox").Text = saveTo;
				Field<Button>(save, "openSaveButton").PerformClick();
			}
			foreach (Form open in Application.OpenForms)
			{
				if (open != first && open.Modal && open.Visible)
				{
					open.DialogResult = DialogResult.Yes;
					break;
				}
			}
			// None leaves the details window open for the next action.
			return DialogResult.None;
		}

		private static void Select(SnapshotDetailForm details, int index)
		{
			details.Invoke((MethodInvoker)delegate
			{
				ListBox list = Field<ListBox>(details, "snapshotListBox");
				// Clearing first ensures only the given index is selected.
				list.ClearSelected();
				list.SetSelected(index, true);
			});
		}

		private static void Press(Form form, string button)
		{
			// BeginInvoke lets the test thread go on while the click may open a modal box it has
			// to wait for.
			form.BeginInvoke((MethodInvoker)Field<Button>(form, button).PerformClick);
		}
	}
}
