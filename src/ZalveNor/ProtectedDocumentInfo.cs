/*
 * Holds one protected document's name, paths, list entry and tracking state. The constructor works
 * out the full path, extension and relative path once and sets the start values.
 */
namespace ZalveNor
{
    using System;
    using System.Windows.Forms;

    public class ProtectedDocumentInfo
    {
        public string Extension = "";
        public bool IsIncluded = true;
        public string RelativePath;
        public string FullPath;
        public string FolderPath;
        public ListViewItem ListItem;
        public string sName;
        public long Size;
        public int MarkState;
        public DateTime LastAccessed;
        public DateTime AddedAt;
        public bool IsActive;
        public uint ColorArgb;

        public ProtectedDocumentInfo(string fileName, string folderPath)
        {
            this.sName = fileName;
            this.FolderPath = folderPath;
            this.FullPath = folderPath;
            // This adds a separator only when one is missing, so "C:\Docs" and "C:\Docs\" both
            // give "C:\Docs\a.txt".
            if (!folderPath.EndsWith(@"\"))
            {
                this.FullPath = this.FullPath + @"\";
            }
            this.FullPath = this.FullPath + fileName;
            this.IsActive = true;
            this.MarkState = 0;
            this.Size = 0L;
            this.AddedAt = DateTime.Now;
            this.LastAccessed = DateTime.Now;
            this.ColorArgb = 0;
            int index = fileName.LastIndexOf(@".");
            // The extension stays empty when there is no dot, the dot comes first (".cfg") or the
            // dot comes last. "Report.PDF" gives "pdf".
            if ((index > 0) && (index < (fileName.Length - 1)))
            {
                this.Extension = fileName.Substring(index + 1).ToLower();
            }
            // The relative path is the text after the first colon, minus one leading backslash, so
            // "C:\Docs\Sub" gives "Docs\Sub". Without a colon it stays null.
            int colonIndex = this.FolderPath.IndexOf(@":");
            if (colonIndex >= 0)
            {
                this.RelativePath = this.FolderPath.Substring(colonIndex + 1);
                if (this.RelativePath.StartsWith(@"\"))
                {
                    this.RelativePath = this.RelativePath.Substring(1);
                }
            }
        }
    }
}
