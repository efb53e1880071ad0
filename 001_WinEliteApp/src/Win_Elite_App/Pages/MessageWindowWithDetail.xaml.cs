/*
 * A draggable message window that shows a title, a message, a detail text and up to two buttons.
 * The first button closes the window. The second disables both buttons and starts the busy ring,
 * but does not close the window.
 */
using Win_Elite_App.Pages.Device;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Win_Elite_App.Resources;
using Win_Elite_App.Pages.Titlelink;
using Microsoft.Win32;

namespace Win_Elite_App.Pages
{
    /// <summary>
    /// MessageWindowWithDetail.xaml 的互動邏輯
    /// </summary>
    public partial class MessageWindowWithDetail : Window
    {
        public MessageWindowWithDetail(string title, string msg, string detailMsg, string btn1, string btn2)
        {
            InitializeComponent();

            this.title.Text = title;
            this.message.Text = msg;
            this.detailText.Text = detailMsg;

            // An empty first label hides that button with Hidden, so it still takes up its layout
            // space. The second button is always shown.
            if (btn1 == "")
            {
                this.btn1.Visibility = Visibility.Hidden;
            }
            else
            {
                this.btn1.Content = btn1;
            }

            this.btn2.Content = btn2;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove needs the left button to be pressed, which holds inside this override, so
            // pressing anywhere not handled by a child control moves the window.
            this.DragMove();
        }

        private void btn1_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btn2_Click(object sender, RoutedEventArgs e)
        {
            this.btn1.IsEnabled = false;
            this.btn2.IsEnabled = false;
            this.deviceRing.IsActive = true;
        }


    }
}
