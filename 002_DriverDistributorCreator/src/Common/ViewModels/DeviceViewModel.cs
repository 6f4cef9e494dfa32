using GalaSoft.MvvmLight;

namespace DriverDistributor.Common.ViewModels
{
    /// <summary>
    /// A device (printer model) of the device list.
    /// </summary>
    public class DeviceViewModel : ViewModelBase
    {
        private string _name;
        private string _image;
        private bool _isSelected;

        public string Name
        {
            get => _name;
            set => Set(nameof(Name), ref _name, value);
        }

        /// <summary>
        /// URL of the model's picture.
        /// </summary>
        public string Image
        {
            get => _image;
            set => Set(nameof(Image), ref _image, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(nameof(IsSelected), ref _isSelected, value);
        }
    }
}
