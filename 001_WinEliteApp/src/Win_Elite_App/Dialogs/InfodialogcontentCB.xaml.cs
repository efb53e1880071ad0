using System.Windows.Controls;

namespace Win_Elite_App
{
    public partial class InfodialogcontentCB : UserControl
    {
        public InfodialogcontentCB()
        {
            InitializeComponent();
        }
    }
}
