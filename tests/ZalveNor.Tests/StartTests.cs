using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalveNor.Tests
{
	public class StartTests
	{
		[Fact]
		public void FirstStartCreatesSettingsAndNextStartReadsThemBack()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				// The valid interval is set first so that the rejected texts after it must leave
				// "7" in place, while the days field keeps its default of 30.
				run.Form.Invoke((MethodInvoker)delegate { ((TextBox)run.Get("IntervalTextBox")).Text = "7"; });
				// A pasted non-number, or zero, is taken neither as the interval nor as the days to keep.
				foreach (string text in new[] { "7x", "0" })
				{
					// Controls are changed through Invoke because WinForms controls may only be
					// touched on the thread that owns the form.
					run.Form.Invoke((MethodInvoker)delegate { ((TextBox)run.Get("NumDaysTextBox")).Text = text; });
					run.Form.Invoke((MethodInvoker)delegate { ((TextBox)run.Get("IntervalTextBox")).Text = text; });
				}
				Assert.Equal("7", run.Form.Settings.DS_sInterval);
				Assert.Equal("30", run.Form.Settings.DS_sNumDays);
				run.Exit();
			}
			Assert.True(File.Exists(Path.Combine(ProgramRun.Folder, "dsdata2.bin")));

			// This start must find the file written by the first run and show its interval in the
			// form.
			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.Equal("7", run.Form.Settings.DS_sInterval);
				Assert.Equal("7", ((TextBox)run.Get("IntervalTextBox")).Text);
				Assert.Contains(run.Form.Settings.DS_logEntryList.ToArray(), e => ((string)e).EndsWith("Settings read successfully"));
			}
		}

		[Fact]
		public void AStartThatCannotGoOnEndsTheProgramAndItsThreads()
		{
			using (ProgramRun run = new ProgramRun(true))
			{
				// An interval that is no number, as settings of an older version may hold.
				run.Form.Settings.DS_sInterval = "5 min";
			}
			AssertEnds(new ProgramRun(false), "Fatal Error");

			// Settings that cannot be read, and new ones refused.
			File.WriteAllText(Path.Combine(ProgramRun.Folder, "dsdata2.bin"), "not settings");
			AssertEnds(new ProgramRun(false), "Warning");
		}

		private static void AssertEnds(ProgramRun run, string box)
		{
			// The workers are looked up before the program ends, so they can still be joined once
			// the UI thread is gone.
			Thread[] workers = { (Thread)run.Get("queueThread"), (Thread)run.Get("MessageThread") };
			// Timed joins make a program that never ends fail the test instead of hanging it.
			Assert.True(run.UiThread.Join(20000), "the program did not end");
			Assert.Contains(box, run.Dialogs);
			Assert.All(workers, w => Assert.True(w.Join(10000)));
			run.Dispose();
		}

		[Fact]
		public void ExitEndsEveryWorkerThread()
		{
			ProgramRun run = new ProgramRun(true);
			Thread[] workers = { (Thread)run.Get("queueThread"), (Thread)run.Get("MessageThread"), (Thread)run.Get("searchThread"), (Thread)run.Get("ExpiryCheckThread") };
			run.Exit();
			foreach (Thread worker in workers)
			{
				Assert.True(worker.Join(10000));
			}
		}
	}
}
