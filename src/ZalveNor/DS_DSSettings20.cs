using System;
using System.Collections;
using System.Drawing;

namespace ZalveNor
{
	/// <summary>
	/// The settings kept in dsdata2.bin (BinaryFormatter). Every list starts empty and every
	/// number string parses, so a new instance can be read at once.
	/// </summary>
	[Serializable]
	public class DS_DSSettings20
	{
		/// <summary>
		/// BinaryFormatter stores these fields by name and type, so a renamed or retyped field no
		/// longer lines up with the data in existing dsdata2.bin files.
		/// </summary>
		public ArrayList DS_destinationList = new ArrayList();
		/// <summary>
		/// Index into DS_destinationList of the folder holding the primary archive. The first
		/// destination added sets it to 0.
		/// </summary>
		public int DS_iPrimaryDestIndex = 0;
		public ArrayList DS_logEntryList = new ArrayList();
		public int DS_iMaxLogEntries = 500;
		public bool DS_bLogMostRecentFirst = true;
		public bool DS_bLogShowDetail = false;
		public bool DS_bSysTray = true;
		public int l1010111011 = SystemColors.Control.ToArgb();
		public int l1010111101 = Color.White.ToArgb();
		public int l1010111111 = Color.Black.ToArgb();
		/// <summary>
		/// DS_sInterval, DS_sNumDays and DS_sDiskLimitSpace are read with int.Parse, so they have
		/// to hold whole-number text.
		/// </summary>
		public string DS_sInterval = "5";
		public int DS_iIntervalIndex = 1;
		public bool DS_bEnabled = true;
		public string DS_sNumDays = "30";
		public bool DS_bShowGrid = true;
		public bool DS_bNotifyOverflow = true;
		public bool DS_bNotifyEmail = false;
		public string DS_sEmail = "";
		public string DS_sSMTPServer = "";
		public int DS_iSnapshotLimit = 0;
		public ArrayList DS_documentTypeList = new ArrayList();
		/// <summary>
		/// One flag per position, fixed at 256 entries whatever the length of DS_documentTypeList.
		/// </summary>
		public bool[] DS_bDocumentTypeChecked = new bool[256];
		public ArrayList DS_autoFoldersList = new ArrayList();
		public ArrayList DS_autoExcludeFoldersList = new ArrayList();
		public bool DS_bAutoAddSubfolders = false;
		public ArrayList FtpPaths = new ArrayList();
		public int DS_iOverflowActionIndex = 0;
		public int DS_iAutoStartType = 0;
		public string DS_sDiskLimitSpace = "500";
		public int DS_iColWidth0 = 160;
		public int DS_iColWidth1 = 50;
		public int DS_iColWidth2 = 200;
		public int DS_iColWidth3 = 60;
		public int DS_iColWidth4 = 60;
		public int DS_iColWidth5 = 80;
		public int DS_iColWidth6 = 130;
		public int DS_iColWidth7 = 130;
		public int DS_iFtpAutoPref = 0;
		public int DS_iFtpAutoHour = 0;
		public string DS_sFtpServer = "";
		public string DS_sFtpUsername = "";
		public byte[] DS_bArrFtpPassword = new byte[0];
		public int DS_iWindowWidth = 820;
		public int DS_iWindowHeight = 600;
		public ArrayList DS_filesToDeleteList = new ArrayList();
		public byte[] DS_bArrPasswordHash = new byte[0];
		public Hashtable DS_htColorMappings = new Hashtable();
	}
}
