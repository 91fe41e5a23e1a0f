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
				run.Form.Invoke((MethodInvoker)delegate { ((TextBox)run.Get("NoteTextBox")).Text = "7"; });
				run.Exit();
			}
			Assert.True(File.Exists(Path.Combine(ProgramRun.Folder, "dsdata2.bin")));

			using (ProgramRun run = new ProgramRun(false))
			{
				Assert.Equal("7", run.Form.Settings.DS_sInterval);
				Assert.Equal("7", ((TextBox)run.Get("NoteTextBox")).Text);
				Assert.Contains(run.Form.Settings.DS_logEntryList.ToArray(), e => ((string)e).EndsWith("Settings read successfully"));
			}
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
