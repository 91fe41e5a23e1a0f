/*
 * The tests drive the running program through ProgramRun: they call its private handlers by name
 * with Call, read its controls with Get, and answer each modal dialog through the OnDialog
 * callback. Tests that check what is kept stop the program with Exit and start it again with
 * ProgramRun(false), then compare the restored state with what was set before. Start returns only
 * once the first destination question has been answered, so later dialogs reach the test's own
 * OnDialog. Temp folders are removed in finally blocks, and the registry Run values and the
 * utility file are cleared by the tests that make them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZalveNor.Tests
{
	/// <summary>Jobs 15 (window, tray, autostart, colours), 16 (help tab) and 17 (copy to USB).</summary>
	public class WindowTests
	{
		/// <summary>
		/// Per-user and per-machine autostart are both checked under this key; the program's value
		/// there is named ZalveNor.
		/// </summary>
		private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		// Starts with new settings and waits until the first timer tick has asked for a destination
		// (answered No), so that no question comes up over a dialog a test opens.
		private static ProgramRun Start()
		{
			ProgramRun run = new ProgramRun(true);
			// If the question never comes, the run is disposed before the assertion fails so the
			// program does not stay open.
			if (!ProgramRun.WaitFor(() => run.Dialogs.Contains("Add Destination"), 10000))
			{
				run.Dispose();
				Assert.True(false, "the first start did not ask for a destination");
			}
			return run;
		}

		// Adds a new destination folder through its dialog and a document of the given size
		// through the queue.
		private static void AddDestinationAndDocument(ProgramRun run, string destination, string document, int size)
		{
			Directory.CreateDirectory(destination);
			byte[] data = new byte[size];
			// The fixed seed gives the same document bytes on every run.
			new Random(5).NextBytes(data);
			File.WriteAllBytes(document, data);
			// The callback types the folder into the add dialog and accepts it; it is cleared
			// afterwards so no later dialog is answered by it.
			run.OnDialog = f => { ((AddFolderDialog)f).FolderTextBox.Text = destination; return DialogResult.OK; };
			run.Call("OnAddDestinationClick", null, null);
			run.OnDialog = null;
			run.Run(1, document);
			// A non-null Archive shows the queued document was taken into an archive.
			Assert.NotNull(run.Form.Archive);
		}

		private static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "zn-window-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		private static void OnUi(ProgramRun run, MethodInvoker action)
		{
			// Invoke runs the action on the thread that owns the form and waits for it, so the
			// assertions that follow see the change.
			run.Form.Invoke(action);
		}

		[Fact]
		public void TrayIconCarriesArchiveShareAndHideGoesToTrayAndBack()
		{
			string folder = NewFolder();
			try
			{
				using (ProgramRun run = Start())
				{
					AddDestinationAndDocument(run, Path.Combine(folder, "dest"), Path.Combine(folder, "doc.bin"), 200 * 1024);
					NotifyIcon tray = (NotifyIcon)run.Get("TrayIcon");
					CheckBox trayOption = (CheckBox)run.Get("sysTrayCheckBox");
					Assert.True(tray.Visible);
					Assert.NotNull(tray.Icon);

					// The disk limit is set to "1" here, and the percentage below is then computed
					// against 1024 * 1024 bytes.
					OnUi(run, delegate { run.Form.Settings.DS_sDiskLimitSpace = "1"; trayOption.Checked = false; });
					Assert.False(tray.Visible);
					Assert.False(run.Form.Settings.DS_bSysTray);

					OnUi(run, delegate { trayOption.Checked = true; });
					// Example: an archive of 204800 bytes gives 20480000 / 1048576 = 19.53, which
					// the int cast truncates to 19; the 200 KB random document keeps the value
					// above 10.
					int percent = (int)((float)(run.Form.Archive.archiveSize * 100) / (1024 * 1024));
					Assert.True(percent > 10);
					Assert.Equal("ZalveNor (Active)" + Environment.NewLine + "Archive at " + percent + "%", tray.Text);

					// With the tray on, Hide takes the window off the screen and a double-click on
					// the icon brings it back.
					run.Call("OnMinimizeToTray", null, null);
					Assert.False(run.Form.Visible);
					// NotifyIcon has no public way to raise a double-click, so its non-public
					// OnDoubleClick is invoked by reflection on the UI thread.
					OnUi(run, delegate { typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tray, new object[] { EventArgs.Empty }); });
					Assert.True(run.Form.Visible);
					Assert.Equal(FormWindowState.Normal, run.Form.WindowState);
				}
			}
			finally
			{
				ProgramRun.DeleteFolder(folder);
			}
		}

		[Fact]
		public void AutoStartWritesAndDeletesTheRunValues()
		{
			// A fresh Mono registry has no Run keys yet; the program makes the one it writes to.
			Registry.CurrentUser.DeleteSubKeyTree(RunKey, false);
			Registry.LocalMachine.DeleteSubKeyTree(RunKey, false);
			using (ProgramRun run = new ProgramRun(true))
			{
				// The expected value is the program's path in ProgramRun.Folder followed by the
				// /min switch.
				string command = ProgramRun.Folder + "\\ZalveNor.exe /min";

				run.Call("OnAutoStartUserSelected", null, null);
				Assert.Equal(command, RunValue(Registry.CurrentUser));
				// Choosing one scope must remove the value from the other, so at most one Run
				// value exists at a time.
				Assert.Null(RunValue(Registry.LocalMachine));

				run.Call("OnAutoStartMachineSelected", null, null);
				Assert.Equal(command, RunValue(Registry.LocalMachine));
				Assert.Null(RunValue(Registry.CurrentUser));

				run.Call("OnAutoStartDisabledSelected", null, null);
				Assert.Null(RunValue(Registry.LocalMachine));
				Assert.Null(RunValue(Registry.CurrentUser));

				// Machine autostart is left on before Exit so the restarted program must show it
				// as the third radio button.
				run.Call("OnAutoStartMachineSelected", null, null);
				run.Exit();
			}
			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.True(((RadioButton)run.Get("autoStartThirdRadio")).Checked);
				// Disabling again removes the Run value so later tests start without it.
				run.Call("OnAutoStartDisabledSelected", null, null);
			}
		}

		private static object RunValue(RegistryKey root)
		{
			using (RegistryKey key = root.OpenSubKey(RunKey))
			{
				// Null stands for both a missing key and a missing value.
				return key == null ? null : key.GetValue("ZalveNor");
			}
		}

		[Fact]
		public void ColoursColumnWidthsAndWindowSizeComeBackAfterRestart()
		{
			Color tab = Color.FromArgb(255, 10, 120, 200);
			Color back = Color.FromArgb(255, 255, 255, 160);
			Color text = Color.FromArgb(255, 128, 0, 0);
			using (ProgramRun run = Start())
			{
				ColorDialog picker = (ColorDialog)run.Get("ColorPicker");
				ListView list = (ListView)run.Get("DocumentListView");
				TabControl tabs = (TabControl)run.Get("MainTabs");
				run.OnDialog = f => DialogResult.OK;

				OnUi(run, delegate { picker.Color = tab; });
				run.Call("OnChooseTabColorClick", null, null);
				OnUi(run, delegate { picker.Color = back; });
				run.Call("OnChooseBackColorClick", null, null);
				OnUi(run, delegate { picker.Color = text; });
				run.Call("OnChooseForeColorClick", null, null);
				// The colours apply at once.
				Assert.Equal(tab.ToArgb(), tabs.TabPages[2].BackColor.ToArgb());
				Assert.Equal(back.ToArgb(), list.BackColor.ToArgb());
				Assert.Equal(text.ToArgb(), list.ForeColor.ToArgb());

				// Width and size are changed just before Exit so the restart shows whether they
				// were saved on the way out.
				OnUi(run, delegate { list.Columns[2].Width = 321; run.Form.Size = new Size(900, 700); });
				run.Exit();
			}
			using (ProgramRun run = new ProgramRun(false))
			{
				ListView list = (ListView)run.Get("DocumentListView");
				// The settings field l1010111011 must hold the tab colour's ARGB value after the
				// restart.
				Assert.Equal(tab.ToArgb(), run.Form.Settings.l1010111011);
				Assert.Equal(tab.ToArgb(), ((TabControl)run.Get("MainTabs")).TabPages[0].BackColor.ToArgb());
				Assert.Equal(back.ToArgb(), list.BackColor.ToArgb());
				Assert.Equal(text.ToArgb(), list.ForeColor.ToArgb());
				Assert.Equal(321, list.Columns[2].Width);
				Assert.Equal(new Size(900, 700), run.Form.Size);
			}
		}

		[Fact]
		public void HelpTabShowsThePagesStopsOtherSitesAndAboutNamesTheProgram()
		{
			using (ProgramRun run = Start())
			{
				AxSHDocVw.AxWebBrowser browser = (AxSHDocVw.AxWebBrowser)run.Get("OverviewBrowser");
				// Single throws unless the browser holds exactly one single-line and one
				// multi-line text box; here they hold the address and the page text.
				TextBox address = browser.Controls.OfType<TextBox>().Single(t => !t.Multiline);
				TextBox page = browser.Controls.OfType<TextBox>().Single(t => t.Multiline);
				string pages = "file:///" + run.Form.ProgramFolder + "\\";

				// Selecting tab 3 loads the overview page from the program folder.
				OnUi(run, delegate { ((TabControl)run.Get("MainTabs")).SelectedIndex = 3; });
				Assert.Equal(pages + "overview.htm", address.Text);
				Assert.Contains("ZalveNor shields your documents", page.Text);

				run.Call("OnHowToClick", null, null);
				Assert.Equal(pages + "howto.htm", address.Text);
				Assert.Contains("How to use ZalveNor", page.Text);

				run.Call("OnLicenseClick", null, null);
				Assert.Equal(pages + "license.htm", address.Text);

				// A link to another site is stopped: the license page stays.
				OnUi(run, delegate { object missing = null; browser.Navigate("http://elsewhere.example/page.html", ref missing, ref missing, ref missing, ref missing); });
				// The address still naming the license page shows the move to the other site was
				// stopped.
				Assert.Equal(pages + "license.htm", address.Text);

				string[] about = null;
				run.OnDialog = f =>
				{
					about = f.Controls.OfType<Label>().Select(l => l.Text).ToArray();
					return DialogResult.OK;
				};
				run.Call("OnAboutClick", null, null);
				Assert.Contains("ZalveNor", about);
				Assert.Contains(about, l => l.StartsWith("Version "));
			}
		}

		// Opens "To USB...", enters the folder, presses Copy, answers the message and closes the
		// dialog. Returns the activity log lines the copy wrote.
		private static string[] CopyToUsb(ProgramRun run, string target)
		{
			// The count taken before the copy lets Skip return only the lines this copy added.
			int logged = run.Form.Settings.DS_logEntryList.Count;
			bool pressed = false, copied = false;
			run.OnDialog = f =>
			{
				// On the first call the target is entered and the click is queued with BeginInvoke
				// so it runs after this callback returns; None keeps the dialog open.
				if (!pressed)
				{
					pressed = true;
					f.Controls.OfType<TextBox>().Single().Text = target;
					Button copy = f.Controls.OfType<Button>().Single(b => b.Text == "Copy");
					// PerformClick runs the copy handler to its end, including its message, before
					// copied is set.
					f.BeginInvoke((MethodInvoker)delegate { copy.PerformClick(); copied = true; });
					return DialogResult.None;
				}
				// The message the copy shows sits over the dialog.
				Form message = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != f && o != run.Form && o.Modal && o.Visible);
				if (message != null)
				{
					message.DialogResult = DialogResult.OK;
				}
				// Cancel closes the copy dialog only after the copy has finished.
				return copied ? DialogResult.Cancel : DialogResult.None;
			};
			run.Call("OnCopyUtilityClick", null, null);
			run.OnDialog = null;
			return run.Form.Settings.DS_logEntryList.Cast<string>().Skip(logged).ToArray();
		}

		[Fact]
		public void CopyToUsbCopiesTheArchiveAndTheUtilityAndReportsWhatFailed()
		{
			string folder = NewFolder();
			string utility = Path.Combine(ProgramRun.Folder, "ObteRix.exe");
			try
			{
				using (ProgramRun run = Start())
				{
					string destination = Path.Combine(folder, "dest");
					AddDestinationAndDocument(run, destination, Path.Combine(folder, "doc.txt"), 1000);
					// The archive file in the destination is read so the copied bytes can be
					// compared with it.
					byte[] archive = File.ReadAllBytes(Path.Combine(destination, "docshld2.dsv"));

					// Without the utility in the program folder only the archive goes, and the
					// missing utility is reported.
					string usb = Path.Combine(folder, "usb");
					string[] log = CopyToUsb(run, usb);
					Assert.Equal(archive, File.ReadAllBytes(Path.Combine(usb, "docshld2.dsv")));
					Assert.False(File.Exists(Path.Combine(usb, "ObteRix.exe")));
					Assert.Contains(log, l => l.Contains("USB utility ObteRix.exe not found"));

					// With it, both go (the read-only archive copied before is replaced).
					File.WriteAllText(utility, "utility");
					log = CopyToUsb(run, usb);
					Assert.Equal("utility", File.ReadAllText(Path.Combine(usb, "ObteRix.exe")));
					Assert.Contains(log, l => l.Contains("USB utility ObteRix.exe copied to"));

					// A folder that cannot be made (a file holds its name) is reported.
					string blocked = Path.Combine(folder, "blocked");
					// A file named like the target folder means the folder cannot be created
					// there.
					File.WriteAllText(blocked, "");
					log = CopyToUsb(run, blocked);
					Assert.Contains(log, l => l.Contains("Copy of the archive to " + blocked + " failed"));
				}
			}
			finally
			{
				File.Delete(utility);
				ProgramRun.DeleteFolder(folder);
			}
		}
	}
}
