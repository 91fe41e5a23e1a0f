using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using ZalveNor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveNor.Tests
{
	/// <summary>
	/// Runs MainForm as Main does (Application.Run on its own thread) in the test's program
	/// folder, answers its modal message boxes, and closes it through its exit path.
	/// </summary>
	public sealed class ProgramRun : IDisposable
	{
		public static readonly string Folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
		public MainForm Form;
		public Thread UiThread;
		public DialogResult Answer = DialogResult.No;
		/// <summary>When set, fills in each modal box shown (on the window's thread) and gives its answer.</summary>
		public Func<Form, DialogResult> OnDialog;
		/// <summary>The captions of the modal boxes answered so far.</summary>
		public System.Collections.Generic.List<string> Dialogs = new System.Collections.Generic.List<string>();
		private System.Collections.Generic.List<Form> shown = new System.Collections.Generic.List<Form>();

		public ProgramRun(bool freshSettings)
		{
			if (freshSettings && File.Exists(Path.Combine(Folder, "dsdata2.bin")))
			{
				File.Delete(Path.Combine(Folder, "dsdata2.bin"));
			}
			RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\DraviNo\\ZalveNor");
			key.SetValue("WorkingDir", Folder);
			key.Close();
			MainForm.ExitWithoutConfirm = true;
			MainForm.ShutdownComplete = false;
			ManualResetEvent ready = new ManualResetEvent(false);
			Exception failure = null;
			UiThread = new Thread(() =>
			{
				try
				{
					// Boxes that the constructor itself shows are answered too.
					Application.Idle += AnswerDialogs;
					Form = new MainForm(false);
					Form.Load += delegate { ready.Set(); };
					Application.Run(Form);
				}
				catch (Exception e)
				{
					failure = e;
					ready.Set();
				}
			});
			UiThread.SetApartmentState(ApartmentState.STA);
			UiThread.Start();
			Assert.True(ready.WaitOne(60000), "main window did not open");
			Assert.Null(failure);
		}

		// A modal box (message box or dialog) on top of the main window is answered with Answer.
		private void AnswerDialogs(object sender, EventArgs e)
		{
			foreach (Form open in Application.OpenForms)
			{
				if (!shown.Contains(open)) shown.Add(open);
			}
			foreach (Form open in Application.OpenForms)
			{
				if (open != Form && open.Modal && open.Visible)
				{
					Dialogs.Add(open.Text);
					open.DialogResult = OnDialog != null ? OnDialog(open) : Answer;
					return;
				}
			}
		}

		public object Get(string name)
		{
			return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
		}

		public object Call(string name, params object[] args)
		{
			object result = null;
			Form.Invoke((MethodInvoker)delegate
			{
				result = typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args);
			});
			return result;
		}

		/// <summary>Queues a job and waits until the queue consumer has taken every job.</summary>
		public void Run(int code, object payload)
		{
			Form.JobQueue.Enqueue(new FtpOperation(code, payload));
			WaitIdle();
		}

		/// <summary>Waits until the queue is empty and its consumer waits for the next job.</summary>
		public void WaitIdle()
		{
			System.Collections.Queue items = (System.Collections.Queue)typeof(WorkQueue).GetField("items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form.JobQueue);
			Thread consumer = (Thread)Get("queueThread");
			int idle = 0;
			Assert.True(WaitFor(() =>
			{
				idle = items.Count == 0 && (consumer.ThreadState & ThreadState.WaitSleepJoin) != 0 ? idle + 1 : 0;
				return idle >= 3;
			}, 60000), "the queue did not finish");
		}

		/// <summary>Deletes a test's folder, read-only archive copies included.</summary>
		public static void DeleteFolder(string folder)
		{
			foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
			{
				File.SetAttributes(file, FileAttributes.Normal);
			}
			Directory.Delete(folder, true);
		}

		public static bool WaitFor(Func<bool> condition, int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end)
			{
				if (condition()) return true;
				Thread.Sleep(50);
			}
			return condition();
		}

		/// <summary>Closes the window as the user does and waits until the program has ended.</summary>
		public void Exit()
		{
			if (Form == null || !UiThread.IsAlive) return;
			Form.BeginInvoke((MethodInvoker)delegate
			{
				// Under Mono a dialog left undisposed lays out its owner when the finalizer thread
				// disposes it, after this window is gone: the closed dialogs are disposed here instead.
				foreach (Form open in shown)
				{
					if (open.Owner != null && !open.Visible && !open.IsDisposed) open.Dispose();
				}
				Form.Close();
			});
			Assert.True(UiThread.Join(60000), "the program did not end");
			Application.Idle -= AnswerDialogs;
			// Mono's drawing library is not thread-safe: the drawing objects this run left to the
			// finalizer thread are finalized now, while no window draws.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		public void Dispose()
		{
			Exit();
			Application.Idle -= AnswerDialogs;
		}
	}
}
