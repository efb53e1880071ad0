using System.Windows.Controls;

namespace Win_Elite_App
{
    public partial class InfodialogCustomcontent : UserControl
    {
        public InfodialogCustomcontent()
        {
            InitializeComponent();
        }
    }
}
