// Stand-in for the ActiveX web browser control (AxSHDocVw.AxWebBrowser, from aximp over
// shdocvw.dll) and its BeforeNavigate2 event types. No HTML renderer runs here: the control
// raises BeforeNavigate2, then shows the address, the plain text of the page and its links.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AxSHDocVw
{
	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);

	/// <summary>
	/// Only uRL and cancel are carried here. The real event object also has pDisp, flags,
	/// targetFrameName, postData and headers.
	/// </summary>
	public class DWebBrowserEvents2_BeforeNavigate2Event
	{
		public object uRL;
		public bool cancel;

		public DWebBrowserEvents2_BeforeNavigate2Event(object uRL, bool cancel)
		{
			this.uRL = uRL;
			this.cancel = cancel;
		}
	}

	public class AxWebBrowser : UserControl, ISupportInitialize
	{
		private TextBox addressBox;
		private TextBox pageBox;
		private FlowLayoutPanel linkPanel;

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

		public AxWebBrowser()
		{
			pageBox = new TextBox();
			pageBox.Multiline = true;
			pageBox.ReadOnly = true;
			pageBox.ScrollBars = ScrollBars.Vertical;
			pageBox.Dock = DockStyle.Fill;
			linkPanel = new FlowLayoutPanel();
			linkPanel.Dock = DockStyle.Bottom;
			linkPanel.Height = 60;
			linkPanel.AutoScroll = true;
			addressBox = new TextBox();
			addressBox.ReadOnly = true;
			addressBox.Dock = DockStyle.Top;
			// Fill goes in first so that it takes the space the docked bars leave.
			Controls.Add(pageBox);
			Controls.Add(linkPanel);
			Controls.Add(addressBox);
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>
		/// The four ref arguments are ignored and the page is read synchronously here, while the
		/// real control loads pages asynchronously.
		/// </summary>
		public void Navigate(string URL, ref object flags, ref object targetFrameName, ref object postData, ref object headers)
		{
			DWebBrowserEvents2_BeforeNavigate2Event e = new DWebBrowserEvents2_BeforeNavigate2Event(URL, false);
			if (BeforeNavigate2 != null)
			{
				BeforeNavigate2(this, e);
			}
			if (e.cancel)
			{
				return;
			}

			addressBox.Text = URL;
			string html;
			try
			{
				html = ReadPage(URL);
			}
			catch (Exception ex)
			{
				html = "The page cannot be shown: " + ex.Message;
			}

			linkPanel.Controls.Clear();
			// The folder of the page, for links relative to it.
			string folder = URL.Substring(0, Math.Max(URL.LastIndexOf('/'), URL.LastIndexOf('\\')) + 1);
			foreach (Match m in Regex.Matches(html, "<a\\s[^>]*href\\s*=\\s*[\"']?([^\"'\\s>]+)[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				string href = WebUtility.HtmlDecode(m.Groups[1].Value);
				if (href.StartsWith("#"))
				{
					continue;
				}
				if (!Regex.IsMatch(href, "^[a-zA-Z][a-zA-Z0-9+.-]+:"))
				{
					href = folder + href;
				}
				LinkLabel link = new LinkLabel();
				link.AutoSize = true;
				link.Text = PlainText(m.Groups[2].Value).Trim();
				if (link.Text.Length == 0)
				{
					link.Text = href;
				}
				link.Tag = href;
				link.LinkClicked += new LinkLabelLinkClickedEventHandler(OnLinkClicked);
				linkPanel.Controls.Add(link);
			}
			pageBox.Text = PlainText(html).Trim();
		}

		private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			object missing = null;
			Navigate((string)((LinkLabel)sender).Tag, ref missing, ref missing, ref missing, ref missing);
		}

		/// <summary>
		/// Reads a file: address from disk ("file:///C:\dir\page.htm" or "file:////dir\page.htm").
		/// Other addresses are not fetched.
		/// </summary>
		private static string ReadPage(string url)
		{
			if (!url.ToLower().StartsWith("file:"))
			{
				return "Pages outside this computer are not shown here.";
			}
			string path = Uri.UnescapeDataString(url.Substring(5)).Replace('\\', '/').TrimStart('/');
			int hash = path.IndexOf('#');
			if (hash >= 0)
			{
				path = path.Substring(0, hash);
			}
			if (!Regex.IsMatch(path, "^[a-zA-Z]:"))
			{
				path = "/" + path;
			}
			return File.ReadAllText(path);
		}

		private static string PlainText(string html)
		{
			string text = Regex.Replace(html, "<(script|style|head)\\b[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			text = Regex.Replace(text, "\\s+", " ");
			text = Regex.Replace(text, "<(br|p|/p|div|/div|li|tr|h[1-6]|/h[1-6]|/li|/tr)\\b[^>]*>", "\r\n", RegexOptions.IgnoreCase);
			text = Regex.Replace(text, "<[^>]*>", "");
			text = WebUtility.HtmlDecode(text);
			text = Regex.Replace(text, "[ \t]*\r\n[ \t]*", "\r\n");
			return Regex.Replace(text, "(\r\n){3,}", "\r\n\r\n");
		}
	}
}
