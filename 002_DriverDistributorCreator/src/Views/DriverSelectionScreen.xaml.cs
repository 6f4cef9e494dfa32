using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using DriverDistributor.Creator.Sources;
using DriverDistributor.Creator.Sources.DellOEM;
using DriverDistributor.Creator.Sources.IntelOEM;
using DriverDistributor.Creator.Sources.LenovoOEM;
using DriverDistributor.Creator.Sources.HPOEM;
using DriverDistributor.Creator.Sources.NvidiaOEM;
using DriverDistributor.Creator.Sources.RealtekOEM;

using DellDriver = DriverDistributor.Creator.Sources.DellOEM.Driver;
using IntelDriver = DriverDistributor.Creator.Sources.IntelOEM.Driver;
using LenovoDriver = DriverDistributor.Creator.Sources.LenovoOEM.Driver;
using HPDriver = DriverDistributor.Creator.Sources.HPOEM.Driver;
using NvidiaDriver = DriverDistributor.Creator.Sources.NvidiaOEM.Driver;
using RealtekDriver = DriverDistributor.Creator.Sources.RealtekOEM.Driver;
using Serilog;
using DriverDistributor.Common.Models.DownloadService;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for DriverSelectionScreen.xaml
    /// </summary>
    public partial class DriverSelectionScreen : UserControl
    {
        /// <summary>
        /// Only loads the markup from DriverSelectionScreen.xaml. Each OEM source defines a type
        /// named Driver, so each one is imported under its own alias to avoid name clashes.
        /// </summary>
        public DriverSelectionScreen()
        {
            InitializeComponent();
        }
    }
}
