using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DriverDistributor.Common.Rules;
using DriverDistributor.Common.ViewModels;

namespace DriverDistributor.Common.Views
{
    /// <summary>
    /// Interaction logic for DriverConfigurationScreen.xaml
    /// </summary>
    public partial class DriverConfigurationScreen : UserControl
    {
        public DriverConfigurationScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// As in GenerateLocation: the field's first validation rule is flagged dirty once the
        /// field is left, so a new form does not open full of errors.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            BindingExpression bindingExpression = ((Control)sender).GetBindingExpression(TextBox.TextProperty);
            ((NotEmptyOrWhitespaceValidationRule)bindingExpression.ParentBinding.ValidationRules[0]).IsDirty = true;
            bindingExpression.UpdateSource();
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound; each box names its settings field in Tag.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            ((DriverConfigurationViewModel)DataContext).SetPassword((string)passwordBox.Tag, passwordBox.Password);
        }
    }
}
