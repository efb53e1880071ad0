// A small stand-in for Microsoft.WindowsAPICodePack (the Windows API Code Pack's common file
// dialogs), written from the program's calls: only the members the program uses.
// CommonOpenFileDialog shows the Windows Forms OpenFileDialog, or the FolderBrowserDialog when
// IsFolderPicker is set.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    /// <summary>A named file filter; the extension list is like "*.enc" or "enc;txt".</summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            Patterns = (extensionList ?? "")
                .Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim())
                .Select(e => e.StartsWith("*") ? e : "*." + e.TrimStart('.'))
                .ToList();
        }

        public string DisplayName { get; private set; }

        internal List<string> Patterns { get; private set; }

        /// <summary>The filter in Windows Forms form: "Name (*.a;*.b)|*.a;*.b".</summary>
        internal string ToFormsFilter()
        {
            string patterns = string.Join(";", Patterns);
            return DisplayName + " (" + patterns + ")|" + patterns;
        }
    }

    public class CommonOpenFileDialog
    {
        public CommonOpenFileDialog()
        {
            Filters = new List<CommonFileDialogFilter>();
        }

        public bool Multiselect { get; set; }

        public bool IsFolderPicker { get; set; }

        public string InitialDirectory { get; set; }

        public List<CommonFileDialogFilter> Filters { get; private set; }

        /// <summary>The chosen file or folder; null until the dialog ends with Ok.</summary>
        public string FileName { get; private set; }

        /// <summary>All chosen files (one folder for the folder picker); null until the dialog
        /// ends with Ok.</summary>
        public IEnumerable<string> FileNames { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            string[] chosen = IsFolderPicker ? PickFolder() : PickFiles();
            if (chosen == null) return CommonFileDialogResult.Cancel;
            FileNames = chosen;
            FileName = chosen.FirstOrDefault();
            return CommonFileDialogResult.Ok;
        }

        private string[] PickFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                    dialog.SelectedPath = InitialDirectory;
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                return new[] { dialog.SelectedPath };
            }
        }

        private string[] PickFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Multiselect = Multiselect;
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                    dialog.InitialDirectory = InitialDirectory;
                if (Filters.Count > 0)
                    dialog.Filter = string.Join("|", Filters.Select(f => f.ToFormsFilter()));
                if (dialog.ShowDialog() != DialogResult.OK) return null;
                return dialog.FileNames;
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    // Imported by the program, nothing used from it; a namespace exists for "using" only through
    // a type in it.
    internal static class NamespaceMarker
    {
    }
}
