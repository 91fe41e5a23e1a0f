using System;
using System.IO;
using System.Resources;
using System.Web.Services;
using System.Windows.Forms;

namespace ZalveNor
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// function to testprocess all the files/tsif's in foldername
        /// </summary>
        private void AddFolderContents(string sFolder, string[] extensions)
        {
            // Checked on entry to every call, including each recursive one, so setting stopRequested
            // halts the walk before the next folder is listed; files already queued stay queued.
            if (stopRequested)	//if set to true, need to stop now
            {
                return;
            }
            // A folder that does not exist is reported once and skipped, and logged at each later search.
            if (!Directory.Exists(sFolder))
            {
                string errStr = "Auto-add folder " + sFolder + " does not exist.  Please check your Auto-add configuration";
                if (!ReportedErrors.ContainsKey(errStr))
                {
                    ReportedErrors.Add(errStr, "");
                    NotifyEvent("ZalveNor Auto-add Error", errStr);
                }
                else
                {
                    AddLogEntry(errStr);
                }
                return;
            }

            LogDebug("addFolderContents - Exclude count= " + Settings.DS_autoExcludeFoldersList.Count + ", sFolder=" + sFolder);
            // The exclude list is matched against the lower-cased full path, so entries must be
            // stored lower-case and in the same path form as sFolder.
            if ((Settings.DS_autoExcludeFoldersList.Count > 0) && (Settings.DS_autoExcludeFoldersList.Contains(sFolder.ToLower())))
            {
                LogDebug("addFolderContents - Excluding folder: " + sFolder);
            }
            else
            {
                // A file matching two extensions is listed twice; FindFileEntry only checks known
                // entries, not foundFiles, so it can be queued twice.
                for (int i = 0; i < extensions.Length; i++)
                {
                    // get the .tsif files
                    string[] sFiles = Directory.GetFiles(sFolder, "*" + extensions[i]);

                    foreach (string s in sFiles)
                    {
                        LogDebug("addFolderContents - processing file " + s);
                        // check each file to compare to the wildcards
                        if (Settings.FtpPaths.Count > 0)
                        {
                            bool matched = false;
                            // A copy is read: the user may add a wildcard while this thread searches.
                            foreach (string sWildcard in Settings.FtpPaths.ToArray())
                            {
                                // Matches against the file name only, so a wildcard such as "~*"
                                // skips temp files in any folder.
                                string sFileName = s.Substring(s.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                                LogDebug("addFolderContents - matching '" + sWildcard + "' and '" + sFileName + "'");
                                if (MatchesWildcard(sWildcard, sFileName))
                                {
                                    LogDebug("addFolderContents - wildcard matched for " + s);
                                    matched = true;
                                    break;	// already found one wildcard we can use
                                }
                            }
                            if (!matched)
                            {
                                LogDebug("addFolderContents - no wildcard match for " + s + " - adding to autoAdd list");
                                FileEntry entry = FindFileEntry(s);
                                if (entry == null)
                                {
                                    // Only files with no existing entry are queued, so a rescan
                                    // never re-adds known files.
                                    foundFiles.Add(s);
                                }
                            }
                        }
                        else
                        {
                            FileEntry entry = FindFileEntry(s);
                            if (entry == null)
                            {
                                foundFiles.Add(s);
                            }
                        }

                    }
                }
                // if recurse folders
                if (autoSubfoldersCheckBox.Checked == true)
                {
                    // check folders
                    string[] sSubfolders = Directory.GetDirectories(sFolder);

                    // An excluded folder returns before this point, so its subfolders are never
                    // scanned either.
                    foreach (string sSubfolder in sSubfolders)
                    {
                        // call same function again
                        AddFolderContents(sSubfolder, extensions);
                    }
                }
            }
        }

        #region Helper Methods
        /// <summary>
        /// calculates how far progress bar should go
        /// </summary>
        public string FormatSizePercent(long current, long total)
        {
            string result = null;
            // Integer division truncates, e.g. 5 of 1000 gives 0 and shows "<1%"; total of zero
            // throws DivideByZeroException.
            long percent = current * 100 / total;
            if (percent > 0)
            {
                // Pads to three characters, e.g. 7 becomes "  7%", so the label width stays
                // steady.
                result = string.Format("{0,3}%", "" + percent);
            }
            else
            {
                result = "<1%";
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }

}
