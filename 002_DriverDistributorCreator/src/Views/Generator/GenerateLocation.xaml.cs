/*
 * Code-behind for the generation location page. It validates a text box once focus leaves it,
 * passes the PasswordBox content to an attached property as a SecureString, raises custom routed
 * events when the box is enabled or disabled, and switches between a masked and a plain view of
 * the password.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DriverDistributor.Common.CustomControls.PasswordBoxMVVM;
using DriverDistributor.Common.Rules;

namespace DriverDistributor.Creator.Views.Generator
{
    /// <summary>
    /// Interaction logic for GenerateLocation.xaml
    /// </summary>
    public partial class GenerateLocation : UserControl
    {
        public GenerateLocation()
        {
            InitializeComponent();
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Control control = (Control)sender;
            BindingExpression bindingExpression = control.GetBindingExpression(TextBox.TextProperty);
            // Expects the binding's first validation rule to be a
            // NotEmptyOrWhitespaceValidationRule, since the cast fails on any other rule.
            NotEmptyOrWhitespaceValidationRule rule = (NotEmptyOrWhitespaceValidationRule)bindingExpression.ParentBinding.ValidationRules[0];
            // Marks the rule dirty so that the rule's error is reported only after the user has
            // left the field once.
            rule.IsDirty = true;
            // Pushes the text to the source, which runs the validation rules with IsDirty now set.
            bindingExpression.UpdateSource();
        }

        private void PasswordBoxMVVM_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            // PasswordBox content cannot be bound directly, so each change copies SecurePassword
            // into the attached property for the view model.
            PasswordBoxMVVMAttachedProperties.SetEncryptedPassword(passwordBox, passwordBox.SecurePassword);
        }

        private void PasswordBoxMVVM_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            // Exactly one of the two events is raised, depending on whether the box is now
            // disabled or enabled.
            if (!passwordBox.IsEnabled)
            {
                RoutedEventArgs eventArgs = new RoutedEventArgs(PasswordBoxAttachedEvent.HasBeenDisabledEvent);
                passwordBox.RaiseEvent(eventArgs);
            }
            if (passwordBox.IsEnabled)
            {
                RoutedEventArgs eventArgs = new RoutedEventArgs(PasswordBoxAttachedEvent.HasBeenEnabledEvent);
                passwordBox.RaiseEvent(eventArgs);
            }
        }

        private void ShowCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            // Copies the visible text back into the masked box before swapping, so edits made in
            // clear text are kept.
            clearText.Password = replaceText.Text;
            replaceText.Visibility = Visibility.Hidden;
            clearText.Visibility = Visibility.Visible;
        }

        private void ShowCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Copies the masked password into the plain text box and shows that box in place of
            // the masked one.
            replaceText.Text = clearText.Password;
            clearText.Visibility = Visibility.Hidden;
            replaceText.Visibility = Visibility.Visible;
        }
    }
}
