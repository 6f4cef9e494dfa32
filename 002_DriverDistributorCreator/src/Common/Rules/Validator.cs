using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DriverDistributor.Common.Rules
{
    public static class Validator
    {
        /// <summary>
        /// True when neither the element nor any element below it in the logical tree has a
        /// validation error; no element (null) is not valid.
        /// </summary>
        public static bool IsValid(DependencyObject obj)
        {
            if (obj == null)
            {
                return false;
            }

            return !Validation.GetHasError(obj) &&
                LogicalTreeHelper.GetChildren(obj)
                .OfType<DependencyObject>()
                .All(IsValid);
        }
    }
}
