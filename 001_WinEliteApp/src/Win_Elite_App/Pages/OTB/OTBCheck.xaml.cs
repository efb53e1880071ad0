/*
 * Hosts a user control whose only active behaviour is passing the rescan button click on to
 * listeners through OnScanSetting. Its other handlers are empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Win_Elite_App.Pages.OTB
{
    public partial class OTBCheck : UserControl
    {
        
        public OTBCheck()
        {
            InitializeComponent();
        }
        private void tabDynamic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        #region -------Public Event-----------
        private void TabDynamic_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void TabDynamic_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Raised with the original click arguments, so whoever owns this control decides what a
        /// rescan does.
        /// </summary>
        public event EventHandler OnScanSetting;
        private void ReScanDrive_Click(object sender, RoutedEventArgs e)
        {

            OnScanSetting?.Invoke(this, e);
        }

        #endregion

        private void DestinationFolderImage_Click(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
