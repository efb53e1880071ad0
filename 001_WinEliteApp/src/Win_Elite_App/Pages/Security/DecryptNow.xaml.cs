using System.Windows.Controls;

namespace Win_Elite_App.Pages.Security
{
    /// <summary>
    /// The content of the dialog SecurityPg shows while it decrypts: status line, bar and percentage.
    /// IsDecryptFinished tells the dialog's Cancel button that the run is over.
    /// </summary>
    public partial class DecryptNow : UserControl
    {
        public bool IsDecryptFinished = false;

        public DecryptNow()
        {
            InitializeComponent();
        }
    }
}
