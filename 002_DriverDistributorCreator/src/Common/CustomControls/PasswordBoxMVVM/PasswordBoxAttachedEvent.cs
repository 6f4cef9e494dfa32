using System.Windows;

namespace DriverDistributor.Common.CustomControls.PasswordBoxMVVM
{
    /// <summary>
    /// Bubbling events a PasswordBox raises when it is disabled or enabled again, so the form
    /// around it can react (e.g. clear its validation).
    /// </summary>
    public static class PasswordBoxAttachedEvent
    {
        public static readonly RoutedEvent HasBeenDisabledEvent =
            EventManager.RegisterRoutedEvent("HasBeenDisabled", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PasswordBoxAttachedEvent));

        public static readonly RoutedEvent HasBeenEnabledEvent =
            EventManager.RegisterRoutedEvent("HasBeenEnabled", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PasswordBoxAttachedEvent));
    }
}
