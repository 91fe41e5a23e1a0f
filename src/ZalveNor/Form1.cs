/*
 * Holds the main window's shared state (archive, settings, command queues, worker threads, stop
 * flags) and builds the window title from a version check against a web service plus a license
 * value from the current user's registry. CurrentVersion must be set before CheckLatestVersion
 * runs. The registry read and title update sit in finally, so the title is set even when the
 * service call fails.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Web;
using System.Web.Services;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using ZalveNor.Archive;
using System.Net.Mail;
using System.Net;

namespace ZalveNor
{
	public partial class Form1 : System.Windows.Forms.Form
	{

        public System.Windows.Forms.CheckBox ShieldCheckBox;
        private System.Windows.Forms.ListBox DestinationListBox;
        private System.Windows.Forms.Label StatusLabel;
        private Boolean dragDropFailed;

        public ArchiveFile Archive;
        public ListView FileListView;
        public DS_DSSettings20 AppSettings;
        public ArrayList DocumentList = new ArrayList();

        private Boolean autoAddDisabled;
        private Boolean shieldingInProgress;

        public String CurrentVersion;
        public Boolean IsProcessing;
        private byte[] wipeBuffer;
        public Thread StatusThread;
        private String removedDestination;
        private int removedDestinationIndex;
        private Boolean deleteArchiveFile;
        private ArchiveOptionsForm optionsForm;
        public String StatusMessage;
        public Thread DownloadThread;
        public Thread monitorThread;
        private ArrayList autoAddPaths;
        public CommandQueue Notifier;
        public CommandQueue ActionQueue;
        public uint markColor;
        private String[] DroppedFiles;
        public System.Windows.Forms.Panel DiskUsagePanel;
        public String extensionFilter;
        /// <summary>
        /// Declared volatile so reads on other threads see the latest write rather than a cached
        /// value.
        /// </summary>
        public volatile Boolean StopRequested;
        public Boolean abortRequested;
        public Boolean FtpBusy;
        private String ftpTempPath;
        public Boolean maintenancePending;
        public System.Windows.Forms.TextBox ActivityBox;
        private long maxDocumentBytes;
        private void CheckLatestVersion()
        {
	        String mainTitle = "ZalveNor " + CurrentVersion;

	        // Opened writable; a missing key yields null, which selects the unlicensed title in
	        // the finally block.
	        RegistryKey newReg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\WinZF\\oemg", true);
	        try
	        {
		        WriteDebugLog("Calling web service to get latest version");
		        com.zalvenor.www.Service cWebService = new com.zalvenor.www.Service();
		        // Uses the system default proxy and, when one exists, the logged-on user's default
		        // credentials to authenticate to it.
		        cWebService.Proxy = WebRequest.DefaultWebProxy;
		        if(cWebService.Proxy != null)
		        {
			        cWebService.Proxy.Credentials = CredentialCache.DefaultCredentials;
		        }
		        String sLatestVersion = cWebService.GetCurrentVersion();
		        WriteDebugLog("latest version is " + sLatestVersion);
		        // Exact, case-sensitive string comparison, so "1.2" against "1.2.0" is reported as
		        // a newer version.
		        if(sLatestVersion.Equals(CurrentVersion))
		        {
			        mainTitle = mainTitle + "  [ this is the latest version ]";
		        }
		        else
		        {
			        mainTitle = mainTitle + "  [ newer version available ]";
		        }
		        cWebService.DS3HBeat();
	        }
	        catch(Exception e5)
	        {
		        // Service failures are only logged, and the title then carries no version status.
		        WriteDebugLog("getLatestVersion() Exception - " + e5.Message);
	        }
	        finally
	        {
		        if(newReg != null)
		        {
			        byte[] b1 = (byte[]) newReg.GetValue("licstr");
			        String licString = DecryptToString(b1);
			        // The licensee shown is the text before the first '?', so "Name?xyz" displays
			        // "Name".
			        String[] ss = licString.Split('?');
			        mainTitle = mainTitle + " Licensed to: " + ss[0];
			        newReg.Close();
		        }
		        else
		        {
			        mainTitle = mainTitle + " Free for personal use or 30 day evaluation - THIS SYSTEM NOT LICENSED FOR COMMERCIAL USE";
		        }
		        this.Text = mainTitle;
	        }
        }
	}
}
