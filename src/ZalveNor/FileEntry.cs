/*
 * Holds one monitored file; the constructor builds the full path, a lower-case extension and a
 * drive-less folder from the name and folder, and starts the snapshot count at zero with both
 * snapshot times set to now.
 */
using System;
using System.Windows.Forms;

namespace ZalveNor
{
	public class FileEntry
	{
		public string sName;
		public string SourcePath;
		public string Extension="";
		public string LocalPath;
		public string FullPath;
		public bool IsActive;
		public int SnapshotCount;
		public DateTime LastSnapshotTime;
		public DateTime FirstSnapshotTime;
		public long SizeBytes;
		public System.Windows.Forms.ListViewItem ListItem=null;
		public uint Color=0;
		public bool NeedsRedraw=true;

		public FileEntry(string name, string folder)
		{
			this.sName=name;
			this.SourcePath=folder;
			this.FullPath=folder;
			if(!folder.EndsWith("\\"))
				FullPath+="\\";

			FullPath+=name;

			this.IsActive=true;
			this.SnapshotCount=0;
			this.SizeBytes=0;
			FirstSnapshotTime=DateTime.Now;
			LastSnapshotTime=DateTime.Now;
			Color=0;
			
			int dotIndex=name.LastIndexOf(".");
			// A dot at the start or end leaves Extension empty, so ".bashrc" and "a." get none,
			// while "Doc.TXT" gives "txt".
			if(dotIndex>0 && dotIndex < name.Length-1)
			{
				Extension=name.Substring(dotIndex+1).ToLower();
			}

			// The folder without its drive; a folder with no drive (a Linux path) is used whole.
			int colonIndex=SourcePath.IndexOf(':');
			LocalPath=SourcePath.Substring(colonIndex+1);
			// Only one leading separator is removed, so "C:\data" gives "data".
			if(LocalPath.StartsWith("\\") || LocalPath.StartsWith("/"))
			{
				LocalPath=LocalPath.Substring(1);
			}

		}
	}
}
