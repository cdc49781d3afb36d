/*
 * Shows a dockable list of the files in one directory whose extensions appear in the Extension
 * setting, and lets the user sort it by name or by last-modified time. In PC mode the constructor
 * fills the list and creates file-system watchers; their events come in on other threads and are
 * passed back to the UI thread, where the list is rebuilt from DirectoryPath. Column clicks and
 * every rebuild share FileSortColumn and FileSortOrder, so the last chosen order survives a
 * refresh. A double-click or Enter raises FileTryToOpen with the selected file names.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using System;
using System.IO;
using System.Linq;
using WaveMate.Language;
using WaveMate.Properties;

namespace WaveMate
{
    public partial class FormFileList : DockContent
    {
        #region Var
        public static readonly string DefaultDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// True means a PC directory list and false means a device list, matching the PcFileList
        /// and DeviceFileList constants.
        /// </summary>
        private bool FileLocation = PcFileList;
        /// <summary>
        /// Empty until the first UpdateFileList call, so that first call always differs from it and
        /// builds the watchers.
        /// </summary>
        private string DirectoryPath = string.Empty;
        /// <summary>
        /// Holds one entry per column, at the same index as the column, so it must stay as long as
        /// the two columns added in the constructor.
        /// </summary>
        private List<SortOrder> FileSortOrder;
        private int FileSortColumn;

        /// <summary>
        /// Holds one watcher per extension plus one on the parent folder, and is created only in PC
        /// mode.
        /// </summary>
        private List<FileSystemWatcher> Watchers;
        public const bool PcFileList = true;
        public const bool DeviceFileList = false;
        #endregion

        #region Initialize
        public FormFileList(bool fileLocation, string dirPath = "")
        {
            InitializeComponent();

            listViewFile.Columns.Add("Name", 100, HorizontalAlignment.Left);
            listViewFile.Columns.Add("Last Modified", 100, HorizontalAlignment.Left);
            FileSortOrder = new List<SortOrder>();
            FileSortOrder.Add(SortOrder.Ascending);
            FileSortOrder.Add(SortOrder.Ascending);
            FileSortColumn = 0;

            // Must run after the columns are added, because it sets the widths of Columns[0] and
            // Columns[1].
            LoadSetting();

            if (dirPath == "")
            {
                dirPath = DefaultDirectoryPath;
            }
            FileLocation = fileLocation;
            if (FileLocation)
            {
                this.Text = this.TabText = "Directory Files";
                Watchers = new List<FileSystemWatcher>();
                UpdateFileList(dirPath);
            }
            else
            {
                this.Text = this.TabText = "Device Files";
            }
        }
        /// <summary>
        /// The second argument to each GetString call is the same English text the constructor uses
        /// for the title and the designer uses for the columns.
        /// </summary>
        public void ChangeLocalization()
        {
            if (FileLocation)
            {
                this.Text = this.TabText = UIStrings.GetString("FrmFileList_DirectoryFiles", "Directory Files");
            }
            else
            {
                this.Text = this.TabText = UIStrings.GetString("FrmFileList_DeviceFiles", "Device Files");
            }
            listViewFile.Columns[0].Text = UIStrings.GetString("FrmFileList_ColName", "Name");
            listViewFile.Columns[1].Text = UIStrings.GetString("FrmFileList_ColLastModified", "Last Modified");
        }
        /// <summary>
        /// The null check covers the case where no handler has subscribed.
        /// </summary>
        protected virtual void OnFileTryToOpen(FileTryToOpenEventArgs e)
        {
            if (FileTryToOpen != null)
                FileTryToOpen(this, e);
        }

        /// <summary>
        /// A stored value of zero or less counts as not saved and leaves the designer default, such
        /// as a splitter distance of 299 or a column width of 100.
        /// </summary>
        private void LoadSetting()
        {
            if (Settings.Default.F_File_Split > 0)
            {
                this.splitContainer.SplitterDistance = Settings.Default.F_File_Split;
            }
            if (Settings.Default.F_File_Col0 > 0)
            {
                listViewFile.Columns[0].Width = Settings.Default.F_File_Col0;
            }
            if (Settings.Default.F_File_Col1 > 0)
            {
                listViewFile.Columns[1].Width = Settings.Default.F_File_Col1;
            }
        }
        /// <summary>
        /// Nothing in this class calls this, so the owner must call it to keep the layout.
        /// </summary>
        public void SaveSetting()
        {
            Settings.Default.F_File_Split = splitContainer.SplitterDistance;
            Settings.Default.F_File_Col0 = listViewFile.Columns[0].Width;
            Settings.Default.F_File_Col1 = listViewFile.Columns[1].Width;
            Settings.Default.Save();
        }
        #endregion

        #region Update List
        /// <summary>
        /// Rebuilds the items each time, but replaces the watchers only when dirPath differs from
        /// DirectoryPath, so refreshes triggered by the watchers keep the existing ones.
        /// </summary>
        public void UpdateFileList(string dirPath)
        {
            DirectoryInfo dinfo = new DirectoryInfo(dirPath);
            ListViewItem lvi = null;

            // For example, " .wav, .mp3" becomes ".wav" and ".mp3"; because the file extension is
            // lower-cased before the match, an entry must include the dot and be lower case, so
            // "A.WAV" matches ".wav" but nothing matches ".WAV".
            string[] exts = Settings.Default.Extension.Split(',');
            for (int i = 0; i < exts.Length; i++)
            {
                exts[i] = exts[i].Trim();
            }

            // Suspends redrawing while the list is cleared and refilled; EndUpdate at the end
            // resumes it.
            listViewFile.BeginUpdate();
            listViewFile.Items.Clear();
            if (dinfo.Exists)
            {
                FileInfo[] files = (from f in dinfo.GetFiles() where exts.Contains(f.Extension.ToLower()) select f).ToArray();
                foreach (FileInfo file in files)
                {
                    lvi = new ListViewItem(file.Name);
                    // The cell shows locale-formatted text, while the Tag keeps the DateTime so
                    // the comparer can sort by time rather than by that text.
                    lvi.SubItems.Add(file.LastWriteTime.ToShortDateString() + " " + file.LastWriteTime.ToShortTimeString()).Tag = file.LastWriteTime;
                    listViewFile.Items.Add(lvi);
                }
            }

            if (!dirPath.Equals(DirectoryPath))
            {
                // Old handlers are detached and the watchers disposed so the previous folder no
                // longer triggers refreshes.
                foreach (var Watcher in Watchers)
                {
                    Watcher.Changed -= new FileSystemEventHandler(OnChanged);
                    Watcher.Created -= new FileSystemEventHandler(OnChanged);
                    Watcher.Deleted -= new FileSystemEventHandler(OnChanged);
                    Watcher.Renamed -= new RenamedEventHandler(OnRenamed);
                    Watcher.Dispose();
                }
                Watchers.Clear();
                if (dinfo.Exists)
                {
                    // Filter takes a single pattern, so each extension gets its own watcher;
                    // ".wav" gives "*.wav".
                    foreach (string ext in exts)
                    {
                        FileSystemWatcher Watcher = new FileSystemWatcher();
                        Watcher.Path = dirPath;
                        Watcher.NotifyFilter = (NotifyFilters.LastWrite | NotifyFilters.FileName);
                        Watcher.Filter = "*" + ext;
                        Watcher.Changed += new FileSystemEventHandler(OnChanged);
                        Watcher.Created += new FileSystemEventHandler(OnChanged);
                        Watcher.Deleted += new FileSystemEventHandler(OnChanged);
                        Watcher.Renamed += new RenamedEventHandler(OnRenamed);
                        Watcher.EnableRaisingEvents = true;
                        Watchers.Add(Watcher);
                    }

                    // Watches folder names in the parent, so renaming or deleting the shown folder
                    // itself causes a refresh; a root folder has no parent and gets no such
                    // watcher.
                    DirectoryInfo parent = Directory.GetParent(dirPath);
                    if (parent != null)
                    {
                        FileSystemWatcher Watcher = new FileSystemWatcher();
                        Watcher.Path = parent.FullName;
                        Watcher.NotifyFilter = (NotifyFilters.DirectoryName);
                        Watcher.Changed += new FileSystemEventHandler(OnChanged);
                        Watcher.Created += new FileSystemEventHandler(OnChanged);
                        Watcher.Deleted += new FileSystemEventHandler(OnChanged);
                        Watcher.Renamed += new RenamedEventHandler(OnRenamed);
                        Watcher.EnableRaisingEvents = true;
                        Watchers.Add(Watcher);
                    }
                }
                DirectoryPath = dirPath;
            }

            // Reapplies the last chosen column and order to the newly loaded items.
            if (listViewFile.Items.Count > 0)
            {
                listViewFile.ListViewItemSorter = new ListViewItemComparer(FileSortColumn, FileSortOrder[FileSortColumn]);
                listViewFile.Sort();
            }
            listViewFile.EndUpdate();
        }
        /// <summary>
        /// For events from the parent watcher, the substring test drops sibling folders: with
        /// DirectoryPath C:\a\b, an event for C:\a\c is ignored and one for C:\a\b is kept.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            if (e.FullPath.Contains(DirectoryPath))
            {
                // Watcher events arrive off the UI thread, so the rebuild is posted to the form's
                // thread.
                this.BeginInvoke((Action)(() =>
                {
                    UpdateFileList(DirectoryPath);
                }));
            }
        }
        private void OnRenamed(object source, RenamedEventArgs e)
        {
            // Goes on only for an event from a watcher on the folder itself, or a rename whose old
            // or new path is the shown folder.
            if (!(source as FileSystemWatcher).Path.Equals(DirectoryPath) && !e.OldFullPath.Equals(DirectoryPath) && !e.FullPath.Equals(DirectoryPath))
            {
                return;
            }
            this.BeginInvoke((Action)(() =>
            {
                UpdateFileList(DirectoryPath);
            }));
        }
        #endregion

        #region Listview Event
        /// <summary>
        /// Each column keeps its own order and a click flips it, so the first click on Name turns
        /// the initial Ascending into Descending.
        /// </summary>
        private void listViewFile_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (FileSortOrder[e.Column] == SortOrder.Ascending)
            {
                FileSortOrder[e.Column] = SortOrder.Descending;
            }
            else
            {
                FileSortOrder[e.Column] = SortOrder.Ascending;
            }
            FileSortColumn = e.Column;

            listViewFile.ListViewItemSorter = new ListViewItemComparer(FileSortColumn, FileSortOrder[FileSortColumn]);
            listViewFile.Sort();
        }
        /// <summary>
        /// Collects item text, which is only the file name without its folder, and raises the event
        /// even when nothing is selected.
        /// </summary>
        private void listViewFile_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var files = new List<string>();
            if (listViewFile.SelectedItems.Count > 0)
            {
                foreach (ListViewItem lvi in listViewFile.SelectedItems)
                {
                    files.Add(lvi.Text);
                }
            }
            FileTryToOpenEventArgs args = new FileTryToOpenEventArgs();
            args.files = files;
            OnFileTryToOpen(args);
        }
        private void listViewFile_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // The handler ignores its arguments, so passing nulls is enough.
                listViewFile_MouseDoubleClick(null, null);
            }
        }
        #endregion

        /// <summary>
        /// Although declared as EventHandler, it is raised with FileTryToOpenEventArgs, so handlers
        /// must cast e to read files.
        /// </summary>
        public event EventHandler FileTryToOpen;
    }
    public class FileTryToOpenEventArgs : EventArgs
    {
        public List<string> files { get; set; }
    }

    /// <summary>
    /// col indexes SubItems, where index 0 is the item's own text (Name) and 1 is Last Modified.
    /// </summary>
    public class ListViewItemComparer : IComparer
    {
        private int col;
        private SortOrder ord;
        public ListViewItemComparer()
        {
            col = 0;
            ord = SortOrder.Ascending;
        }
        public ListViewItemComparer(int column, SortOrder order)
        {
            col = column;
            ord = order;
        }
        public int Compare(object x, object y)
        {
            int returnVal = -1;
            // A column that keeps its time in Tag (Last Modified) sorts by that time, not by its text.
            if (((ListViewItem)x).SubItems[col].Tag is DateTime)
                returnVal = DateTime.Compare((DateTime)((ListViewItem)x).SubItems[col].Tag, (DateTime)((ListViewItem)y).SubItems[col].Tag);
            else
                returnVal = String.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);

            // Descending only negates the ascending result, so equal items still compare as 0.
            if (ord == SortOrder.Descending)
                returnVal *= -1;
            return returnVal;
        }
    }
}
