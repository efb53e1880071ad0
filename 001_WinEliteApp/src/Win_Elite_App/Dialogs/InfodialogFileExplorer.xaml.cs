using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TreeViewFileExplorer.ShellClasses;

namespace Win_Elite_App
{
    /// <summary>
    /// Picks files and folders from the ready drives. OK publishes the checked items in
    /// global_var.FileSystemObjectInfos (Cancel sets it to null) and closes with DialogResult.
    /// </summary>
    public partial class InfodialogFileExplorer : Window
    {
        private readonly ObservableCollection<FileSystemObjectInfo> roots = new ObservableCollection<FileSystemObjectInfo>();

        /// <param name="items">The items already chosen (BackupItem entries), or null; they start checked.</param>
        public InfodialogFileExplorer(string dialogTitle, ItemCollection items)
        {
            InitializeComponent();
            Title = dialogTitle;
            // Closed by its title bar, the dialog leaves nothing chosen either.
            global_var.FileSystemObjectInfos = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                roots.Add(new FileSystemObjectInfo(drive.RootDirectory));
            }
            FileTreeView.ItemsSource = roots;
            if (items != null)
            {
                foreach (object item in items)
                {
                    Pages.Backup.BackupItem backupItem = item as Pages.Backup.BackupItem;
                    if (backupItem != null)
                        CheckPath(backupItem.str_FileName);
                }
            }
        }

        /// <summary>
        /// The checked items, each once: below a checked folder only the folder is given.
        /// </summary>
        public IEnumerable<FileSystemObjectInfo> GetCheckedItemsByTree()
        {
            List<FileSystemObjectInfo> result = new List<FileSystemObjectInfo>();
            foreach (FileSystemObjectInfo root in roots)
                Collect(root, result);
            return result;
        }

        private static void Collect(FileSystemObjectInfo node, List<FileSystemObjectInfo> result)
        {
            if (node == null)
                return;
            if (node.IsChecked)
            {
                result.Add(node);
                return;
            }
            foreach (FileSystemObjectInfo child in node.Children)
                Collect(child, result);
        }

        /// <summary>
        /// Expands the tree down to the path and checks it.
        /// </summary>
        private void CheckPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            IEnumerable<FileSystemObjectInfo> level = roots;
            while (level != null)
            {
                FileSystemObjectInfo next = level.FirstOrDefault(n => n != null &&
                    (path.TrimEnd('\\') + "\\").StartsWith(n.FileSystemInfo.FullName.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase));
                if (next == null)
                    return;
                if (string.Equals(next.FileSystemInfo.FullName.TrimEnd('\\'), path.TrimEnd('\\'), System.StringComparison.OrdinalIgnoreCase))
                {
                    next.IsChecked = true;
                    return;
                }
                next.IsExpanded = true;
                level = next.Children;
            }
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            global_var.FileSystemObjectInfos = GetCheckedItemsByTree();
            DialogResult = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            global_var.FileSystemObjectInfos = null;
            DialogResult = false;
        }
    }
}
