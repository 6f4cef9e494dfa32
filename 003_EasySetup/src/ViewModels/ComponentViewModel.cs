/*
 * Plain data holder that pairs a component with its install status and the name shown for it; it
 * raises no property change notifications, so a bound view won't see later changes to these
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Models;
using EasySetup.Services;
using MaterialDesignThemes.Wpf;
using Serilog;
using System.IO;
using System.Windows.Media.Animation;
using Component = EasySetup.Models.Component;
using MemoryStream = System.IO.MemoryStream;
using System.Windows.Controls;

namespace EasySetup.ViewModels
{
    public class ComponentViewModel
    {
        public Component Component { get; set; }
        public OperationStatus ComponentInstallIcon { get; set; }

        public string DisplayName { get; set; }
    }
}
