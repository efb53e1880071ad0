using System.Collections.Generic;
using System.ComponentModel;

namespace Win_Elite_App.Common
{
    /// <summary>
    /// A drive model of the one-touch setup. Name is the base name of its picture under
    /// /Images/otb/ and is written to Setting.ini as "Name.png"; the setup pages take the text
    /// after its last '_' as the device ("ESD360" takes the SMI scan, "ESD270" is shown as
    /// ESD220/230/270) and show /Images/otb/OTB_device.png and OTB_device_2.png.
    /// </summary>
    public class DeviceModel
    {
        public string Name { get; set; }

        public string ImageSource
        {
            get { return "pack://application:,,,/Images/otb/" + Name + ".png"; }
        }
    }

    /// <summary>
    /// The product carousel's models and the one selected.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private DeviceModel selectedDeviceModelDAB;

        public List<DeviceModel> DeviceModelsDAB { get; } = new List<DeviceModel>
        {
            new DeviceModel { Name = "OTB_ESD270" },
            new DeviceModel { Name = "OTB_ESD360" }
        };

        public DeviceModel SelectedDeviceModelDAB
        {
            get { return selectedDeviceModelDAB; }
            set
            {
                selectedDeviceModelDAB = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedDeviceModelDAB"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
