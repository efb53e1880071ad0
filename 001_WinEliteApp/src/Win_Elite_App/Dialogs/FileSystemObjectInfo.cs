using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace TreeViewFileExplorer.ShellClasses
{
    /// <summary>
    /// A drive, folder or file shown in the file explorer tree. A folder's children are read
    /// when it is first expanded; checking a folder checks what is shown under it.
    /// </summary>
    public class FileSystemObjectInfo : INotifyPropertyChanged
    {
        private bool isChecked;
        private bool isExpanded;
        private bool childrenLoaded;

        public FileSystemObjectInfo(FileSystemInfo info)
        {
            FileSystemInfo = info;
            Children = new ObservableCollection<FileSystemObjectInfo>();
            if (info is DirectoryInfo)
                Children.Add(null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FileSystemInfo FileSystemInfo { get; private set; }

        public ObservableCollection<FileSystemObjectInfo> Children { get; private set; }

        public string Name
        {
            get { return FileSystemInfo is DirectoryInfo && ((DirectoryInfo)FileSystemInfo).Parent == null ? FileSystemInfo.FullName : FileSystemInfo.Name; }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                foreach (FileSystemObjectInfo child in Children)
                {
                    if (child != null)
                        child.IsChecked = value;
                }
                OnPropertyChanged("IsChecked");
            }
        }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                isExpanded = value;
                if (value)
                    LoadChildren();
                OnPropertyChanged("IsExpanded");
            }
        }

        private void LoadChildren()
        {
            if (childrenLoaded)
                return;
            childrenLoaded = true;
            Children.Clear();
            DirectoryInfo dir = (DirectoryInfo)FileSystemInfo;
            try
            {
                foreach (DirectoryInfo sub in dir.GetDirectories())
                {
                    if ((sub.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        Children.Add(new FileSystemObjectInfo(sub) { IsChecked = isChecked });
                }
                foreach (FileInfo file in dir.GetFiles())
                {
                    if ((file.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        Children.Add(new FileSystemObjectInfo(file) { IsChecked = isChecked });
                }
            }
            catch (Exception)
            {
                // A folder that can't be read shows no children.
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
