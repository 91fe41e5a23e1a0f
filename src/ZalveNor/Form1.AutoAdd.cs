/*
 * Runs a background polling loop that, while the shield checkbox is checked and auto-add is not
 * disabled, scans each monitored folder (and optionally its subfolders) for files of the checked
 * document types, or of any type. Files are dropped if they match an exclusion wildcard, exceed
 * the size limit or already have an archive entry. AutoAddLoop resets the shared matchedFiles and
 * hasAccessErrors fields on each pass, and AddFolderContents fills them. A non-empty result is
 * copied to autoAddPaths and an operation with code 7 is queued. Archive entries are also shown as
 * list view rows.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ZalveNor {
	public partial class Form1 : System.Windows.Forms.Form {

		/// <summary>
		/// Builds one row with the name, source, type, search count, share of the archive size
		/// read, kilobytes read and the two dates. It links the item back through info.lvi. A
		/// colour of 0 keeps the default colour, and locked entries get image 0.
		/// </summary>
		private void AddFileToList(ArchiveItemTag info) {
			ListViewItem lvItem = new ListViewItem(info.sName);
			if (info.htmlcolor != 0) {
				lvItem.ForeColor = System.Drawing.Color.FromArgb((int) info.htmlcolor);
			}
			lvItem.Tag = info;
			if (info.locked == true)
				lvItem.ImageIndex = 0;
			lvItem.SubItems.Add(info.docsource);
			lvItem.SubItems.Add(info.doctype);
			info.lvi = lvItem;
			lvItem.SubItems.Add(string.Format("{0,5}", info.number_of_searches));
			lvItem.SubItems.Add(FormatPercent(info.bytes_read_during_search, Archive.TotalSize));
			// The "" + prefix makes both branches strings. For example, 3000 bytes shows as "2Kb"
			// padded to 10 characters, and anything under 1024 shows "<1Kb".
			lvItem.SubItems.Add(string.Format("{0,10}Kb", (info.bytes_read_during_search < 1024) ? "<1" : "" + info.bytes_read_during_search / 1024));
			lvItem.SubItems.Add(string.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", info.docdate));
			lvItem.SubItems.Add(string.Format("{0:yyyy}.{0:MM}.{0:dd} {0:HH}:{0:mm}:{0:ss}", info.documentlastmodified));
			FileListView.Items.Add(lvItem);
		}

		private void RefreshFileList() {
			FileListView.Items.Clear();
			foreach (ArchiveItemTag info in DocumentList) {
				AddFileToList(info);
			}
		}

		/// <summary>
		/// The stop flag is checked at the top of each pass and per folder, so a stop request can
		/// wait up to a whole scan plus one sleep interval.
		/// </summary>
		private void AutoAddLoop() {
			bool searchForAllFiles=false;
			while (true) {
				if (StopRequested) {
					break;
				}
				try {
					// The setting is in megabytes, so "5" becomes 5242880 bytes. Text that cannot
					// be parsed gives 0, which turns off the size check in AddFolderContents.
					maxDocumentBytes = int.Parse(AppSettings.DS_sSingleDocMax);
					maxDocumentBytes *= 1048576;
				} catch {
					maxDocumentBytes = 0;
				}

				if (ShieldCheckBox.Checked && !autoAddDisabled) {
					matchedFiles.Clear();
					// If "All file types" is checked, the loop breaks early and the remaining
					// slots stay null. The array is then unused, because the search-all path
					// ignores extensions.
					string[] tosearch_file_extensions=new string[DocumentTypeList.CheckedItems.Count];
					int ii=0;
					if (DocumentTypeList.CheckedItems.Count>0 && MonitoredFolderList.Items.Count>0) {
						searchForAllFiles=false;
						foreach (string checked_item in DocumentTypeList.CheckedItems) {
							if (checked_item.Equals("All file types")) {
								searchForAllFiles=true;
								break;
							} else {
								// Takes the text between the first "(" and ")", so "Text (.txt)"
								// yields ".txt", which later becomes the pattern "*.txt".
								int left_paren_index=checked_item.IndexOf("(");
								int right_paren_index=checked_item.IndexOf(")");
								string file_extension=checked_item.Substring(left_paren_index+1,right_paren_index-left_paren_index-1);
								tosearch_file_extensions[ii++]=file_extension;
							}
						}

						// Cleared first so the flag reflects only this pass's folders.
						hasAccessErrors=false;

						foreach (string location_item in MonitoredFolderList.Items) {
							if (StopRequested) {
								break;
							}
							WriteDebugLog("searchFilesThread - adding folder "+location_item+"("+string.Join(",",tosearch_file_extensions)+")");
							AddFolderContents(location_item,tosearch_file_extensions,searchForAllFiles);
						}
						if (hasAccessErrors) {
							hasAccessErrors=false;
							String errStr="At least one Auto-add folder or subfolder is not accessible by ZalveNor";
							// ReportedErrors keys stop the same message from raising a
							// notification more than once.
							if (!ReportedErrors.ContainsKey(errStr)) {
								ReportedErrors.Add(errStr,"");
								ShowNotification("ZalveNor Auto-add Error",errStr);
							}
						}
					}
					if (matchedFiles.Count>0) {
						// The list is copied so that the Clear at the start of the next pass does
						// not empty the paths handed over.
						autoAddPaths=(ArrayList)matchedFiles.Clone();
						ActionQueue.Enqueue(new FtpOperation(7,null));
					}
				}
				Thread.Sleep(IntervalSeconds*1000);
			}
		}

		
		/// <summary>
		/// Returns true when everything from patpos to the end is '*', including when patpos is
		/// already at the end.
		/// </summary>
		private bool AllRemainingStars(string pat,int patpos) {
			for (int jj=patpos; jj<pat.Length; jj++) if (pat[jj]!='*') return false;
			return true;
		}

		/// <summary>
		/// Recursive, case-sensitive matcher in which '?' takes one character and '*' takes zero or
		/// more. For "*.tmp" against "a.tmp", '*' first tries taking nothing, which fails at 'a'
		/// against '.', then takes 'a', and ".tmp" then matches.
		/// </summary>
		private bool MatchWildcardAt(string pat,int patpos,string st,int stpos) {
			if (stpos==st.Length) {
				if (patpos==pat.Length) return true; 
				else {
					return AllRemainingStars(pat,patpos);
				}
			} else if (patpos==pat.Length) return false;
			switch (pat[patpos]) {
				case '?' :  
					return MatchWildcardAt(pat, patpos+1, st, stpos+1);
				case '*' : 
					if (patpos==pat.Length-1) return true;
					bool result=MatchWildcardAt(pat, patpos+1, st, stpos);
					if (!result) result=MatchWildcardAt(pat, patpos, st, stpos+1);
					return result; 
			}
			if (pat[patpos]!=st[stpos]) return false;
			return MatchWildcardAt(pat, patpos+1, st, stpos+1);
		}

		/// <summary>
		/// Both strings must match in full from their start, so "a*" matches "abc" but not "ba".
		/// </summary>
		public bool WildcardMatch(string pat, string st) {
			return MatchWildcardAt(pat,0,st,0);
		}

		/// <summary>
		/// adds all files in location_item with one of the given extensions to the list of matched files
		/// </summary>
		/// <param name="location_item">directory to search</param>
		/// <param name="file_extensions">extensions of the files to search for in this directory</param>
		/// <param name="searchForAllFiles">whether to take files of every type</param>
		private void AddFolderContents(string location_item, string[] file_extensions, bool searchForAllFiles) {
			ArrayList tempFiles = new ArrayList();
			if (StopRequested) {
				return;
			}
			// A missing folder is notified once but written to the log on every pass.
			if (!Directory.Exists(location_item)) {
				string errStr="Auto-add folder "+location_item+" does not exist.  Please check your Auto-add configuration";
				if (!ReportedErrors.ContainsKey(errStr)) {
					ReportedErrors.Add(errStr,"");
					ShowNotification("ZalveNor Auto-add Error",errStr);
				}
				addToLog(errStr);
				return;
			}
			if (AppSettings.DS_autoExcludeFoldersList.Count>0) {
				// The lowercased path must equal a list entry exactly. Because this returns before
				// recursion, subfolders of an excluded folder are not scanned either.
				if (AppSettings.DS_autoExcludeFoldersList.Contains(location_item.ToLower())) {
					WriteDebugLog("addFolderContents - Excluding folder: "+location_item);
					return;
				}
			}
			if (searchForAllFiles) {
				try {
					string[] dir_list = Directory.GetFiles(location_item);
					tempFiles = new ArrayList(dir_list);
				} catch {
					hasAccessErrors=true;
				}
			} else {
				for (int ii=0; ii<file_extensions.Length; ii++) {
					try {
						string[] dir_list = Directory.GetFiles(location_item, "*" + file_extensions[ii]);
						foreach (string part in dir_list) {
							tempFiles.Add(part);
						}
					} catch {
						hasAccessErrors=true;
					}
				}

			}

			foreach (string fileName in tempFiles) {
				string full_path = fileName;
				bool excludeFile=false;
				FileInfo finfo = new FileInfo(full_path);

				// pattern filter
				if (AppSettings.autoWildcardList.Count>0) {
					foreach (string ptrn in AppSettings.autoWildcardList) {
						// Only the lowercased file name is compared, not the folder path.
						if ( WildcardMatch(ptrn.ToLower(),finfo.Name.ToLower()) ) {
							excludeFile=true;
							break;
						}
					}
				}
				// A file gone since the listing is skipped. Oversized files are skipped only while a
				// limit above zero is set.
				if (!excludeFile && (!finfo.Exists || (maxDocumentBytes>0 && finfo.Length > maxDocumentBytes)) ) {
					excludeFile=true;
				}
				if (!excludeFile) {
					ArchiveItemTag entry = FindFileEntry(full_path);

					// Only paths with no existing archive entry are collected.
					if (entry == null) {
						matchedFiles.Add(full_path);
					}
				}
			}


			// Recurses depth-first, and each subfolder adds to the same matchedFiles and
			// hasAccessErrors.
			if (includeSubfoldersCheck.Checked) {
				try {
					string[] dir_list = Directory.GetDirectories(location_item);
					foreach (string part in dir_list) {
						AddFolderContents(part, file_extensions, searchForAllFiles);
					}
				} catch {
					hasAccessErrors=true;
				}
			}
		}		
		public string FormatPercent(long bytes_read_during_search, long file_length) {
			string percentage = null;

			// The integer division truncates, so 512 of 100000 bytes gives 0 and shows "<1%",
			// while 25000 of 100000 shows " 25%".
			long long_percentage = bytes_read_during_search * 100 / file_length;

			if (long_percentage > 0)
				percentage = string.Format("{0,3}%", long_percentage);
			else
				percentage = "<1%";

			return percentage;
		}

		protected override void Dispose( bool disposing ) {
			// The components container is released only on an explicit dispose, not during
			// finalization.
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

	}
}
