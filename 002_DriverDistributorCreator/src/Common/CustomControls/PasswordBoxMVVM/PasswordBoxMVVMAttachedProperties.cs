using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace DriverDistributor.Common.CustomControls.PasswordBoxMVVM
{
    /// <summary>
    /// EncryptedPassword carries a PasswordBox's SecurePassword to a binding, since
    /// PasswordBox.Password cannot be bound.
    /// </summary>
    public static class PasswordBoxMVVMAttachedProperties
    {
        /// <summary>
        /// BindsTwoWayByDefault lets a binding write back to the view model without stating
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty EncryptedPasswordProperty =
            DependencyProperty.RegisterAttached("EncryptedPassword", typeof(SecureString), typeof(PasswordBoxMVVMAttachedProperties),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// XAML finds the attached property through this Get/Set pair, so their names must keep the
        /// "EncryptedPassword" part.
        /// </summary>
        public static SecureString GetEncryptedPassword(PasswordBox passwordBox)
        {
            return (SecureString)passwordBox.GetValue(EncryptedPasswordProperty);
        }

        public static void SetEncryptedPassword(PasswordBox passwordBox, SecureString value)
        {
            passwordBox.SetValue(EncryptedPasswordProperty, value);
        }
    }
}
