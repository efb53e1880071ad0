/*
 * A dialog with two links that pass a support web address to Process.Start, two pairs of handlers
 * that swap a model picture between selected and unselected artwork, a Loaded handler that places
 * the dialog over the application's main window, and a close button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Win_Elite_App.Pages.Disklock
{
    /// <summary>
    /// Interaction logic for ASMUpdateHint.xaml
    /// </summary>
    public partial class ASMUpdateHint : Window
    {
        
        public ASMUpdateHint()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each link handler passes a fixed web address to Process.Start. The two differ only in
        /// which product page they open.
        /// </summary>
        private void AccessLink1_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor-support.example/support/product/external-hard-drive/2-5-ssd-hdd-enclosure-kit");
        }

        private void AccessLink2_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.vendor-support.example/support/product/external-hard-drive/2-5-ssd-hdd-enclosure");
        }

        /// <summary>
        /// Paired with UnselectModel1, this replaces ShowModel1's whole image source with a
        /// relative pack URI into the GarnoVia assembly's resources. SelectModel2 and
        /// UnselectModel2 do the same for ShowModel2.
        /// </summary>
        private void SelectModel1(object sender, RoutedEventArgs e)
        {
            ShowModel1.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/disklock_png/ic_FW_SJ25Ck3_selected.png", UriKind.Relative));

        }

        private void UnselectModel1(object sender, RoutedEventArgs e)
        {
            ShowModel1.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/disklock_png/ic_FW_SJ25Ck3_unselected.png", UriKind.Relative));

        }

        private void SelectModel2(object sender, RoutedEventArgs e)
        {
            ShowModel2.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/disklock_png/ic_FW_SJ25S3_selected.png", UriKind.Relative));

        }

        private void UnselectModel2(object sender, RoutedEventArgs e)
        {
            ShowModel2.Source = new BitmapImage(new Uri("/GarnoVia;component/Images/disklock_png/ic_FW_SJ25S3_unselected.png", UriKind.Relative));

        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Application.Current.MainWindow;
            this.Left = parentWindow.Left + (parentWindow.Width - this.ActualWidth) / 2;
            this.Top = parentWindow.Top + (parentWindow.Height - this.ActualHeight) / 2;
            // The final placement centres the dialog over a 760 by 480 area that starts 200 right
            // of and 60 below the main window's top-left corner. For example, an ActualWidth of
            // 560 gives Left = parent Left + 200 + 100. ActualWidth and ActualHeight are already
            // measured when Loaded fires.
            this.Left = parentWindow.Left + 200 + (760 - this.ActualWidth) / 2;
            this.Top = parentWindow.Top + 60 + (480 - this.ActualHeight) / 2;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
