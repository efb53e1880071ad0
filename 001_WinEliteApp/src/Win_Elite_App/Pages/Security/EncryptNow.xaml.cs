using System.Windows.Controls;

namespace Win_Elite_App.Pages.Security
{
    /// <summary>
    /// The content of the dialog SecurityPg shows while it encrypts: status line, bar and percentage.
    /// IsEncryptFinished tells the dialog's Cancel button that the run is over.
    /// </summary>
    public partial class EncryptNow : UserControl
    {
        public bool IsEncryptFinished = false;

        public EncryptNow()
        {
            InitializeComponent();
        }
    }
}
