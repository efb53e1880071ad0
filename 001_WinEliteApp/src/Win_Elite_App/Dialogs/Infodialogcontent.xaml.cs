using System.Windows.Controls;

namespace Win_Elite_App
{
    public partial class Infodialogcontent : UserControl
    {
        public Infodialogcontent()
        {
            InitializeComponent();
        }
    }
}
