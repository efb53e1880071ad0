/*
 * A carousel control for picking a device model. The constructor gives it a fresh MainViewModel
 * and copies the carousel's selection into SelectedDeviceModelDAB, while the arrow buttons step
 * that selection with wrap-around. Clicking a model's border clears the other highlights,
 * highlights the clicked one and enables the Next button. Next then stores the chosen model's
 * image name in Setting.ini, keeps the name in selectDevice and raises OnSuccessfulSetting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Win_Elite_App.Common;

namespace Win_Elite_App.Pages.OTB
{
    /// <summary>
    /// Interaction logic for ProductCarousel.xaml
    /// </summary>
    public partial class ProductCarousel : UserControl
    {
        /// <summary>
        /// Setting.ini is resolved against the application's base directory, not the current
        /// working directory.
        /// </summary>
        public RWIni RwIni = new RWIni(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini");
        public string selectDevice = String.Empty;
        public ProductCarousel()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            _carouselDABDeviceModels.SelectionChanged += _carouselDABDeviceModels_SelectionChanged;
        }

        private void _carouselDABDeviceModels_SelectionChanged(FrameworkElement selectedElement)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm == null)
                return;

            vm.SelectedDeviceModelDAB = selectedElement.DataContext as DeviceModel;
        }

        private void _buttonLeftArrow_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm == null)
                return;

            // With nothing selected the index counts as 0, so the first press jumps to the last
            // model. For example, with 4 models, index 0 wraps to 3 and index 2 steps to 1. A
            // selection not in DeviceModelsDAB gives -1, which matches neither branch and leaves
            // the selection unchanged.
            int currentIndex = vm.SelectedDeviceModelDAB != null ? vm.DeviceModelsDAB.IndexOf(vm.SelectedDeviceModelDAB) : 0;
            if (currentIndex > 0)
            {
                vm.SelectedDeviceModelDAB = vm.DeviceModelsDAB[currentIndex - 1];
            }
            else if (currentIndex == 0)
            {
                vm.SelectedDeviceModelDAB = vm.DeviceModelsDAB[vm.DeviceModelsDAB.Count - 1];
            }
        }

        private void _buttonRightArrow_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm == null)
                return;

            // A null selection counts as 0 here too, so the first press moves to the second model;
            // with 4 models, index 3 wraps to 0. A selection not in the list gives -1, which
            // passes the first test and selects the first model.
            int currentIndex = vm.SelectedDeviceModelDAB != null ? vm.DeviceModelsDAB.IndexOf(vm.SelectedDeviceModelDAB) : 0;
            if (currentIndex < vm.DeviceModelsDAB.Count - 1)
            {
                vm.SelectedDeviceModelDAB = vm.DeviceModelsDAB[currentIndex + 1];
            }
            else if (currentIndex == vm.DeviceModelsDAB.Count - 1)
            {
                vm.SelectedDeviceModelDAB = vm.DeviceModelsDAB[0];
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border bd = sender as Border;
            if (bd == null)
                return;

            // 找到 Canvas
            Canvas targetCanvas = null;
            // Only the first Canvas among the carousel's children is searched, and only Control
            // children of it are checked.
            foreach (var child in _carouselDABDeviceModels.Children)
            {
                if (child is Canvas canvas)
                {
                    targetCanvas = canvas;
                    break;
                }
            }

            if (targetCanvas == null)
                return;

            // 重设所有按鈕的 BorderBrush 為 Transparent
            foreach (var UIElement in targetCanvas.Children)
            {
                if (UIElement is Control ctrl)
                {
                    var image = ctrl.Template?.FindName("selImage", ctrl) as Image;
                    // The highlight is on the Border three levels above the template's selImage
                    // image (Image, Border, Grid, Border). Controls whose template lacks that
                    // chain are skipped.
                    if (image != null && image.Parent is Border borders && borders.Parent is Grid grid && grid.Parent is Border borders2)
                    {
                        borders2.BorderBrush = Brushes.Transparent;
                    }
                }
            }

            // 設定點選的 UserControl 的 BorderBrush
            try
            {
                SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007AFF"));
                bd.BorderBrush = brush;
                global_var.bOTBHelp = true;
                CarouselNextButton.IsEnabled = true;
            }
            catch (Exception)
            {

            }
        }

        public event EventHandler OnSuccessfulSetting;
        private void CarouselNextButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as MainViewModel;
            if (vm == null)
                return;

            // This assumes SelectedDeviceModelDAB is set; Next is enabled in
            // Image_MouseLeftButtonDown. The saved value is the model name plus .png, and it is
            // written before OnSuccessfulSetting fires.
            RwIni.WriteValue(global_var.IniOTBSection, global_var.IniOTBHelp, vm.SelectedDeviceModelDAB.Name + ".png");
            selectDevice = vm.SelectedDeviceModelDAB.Name;
            OnSuccessfulSetting?.Invoke(this, e);
        }
    }
}
