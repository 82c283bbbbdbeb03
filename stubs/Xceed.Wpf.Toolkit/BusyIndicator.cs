// Stand-in for Xceed.Wpf.Toolkit.BusyIndicator (Extended.Wpf.Toolkit), which the package registry here does not serve:
// a content control that, while IsBusy is true, keeps the user from clicking its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            "IsBusy", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false, (d, e) => ((BusyIndicator)d).IsHitTestVisible = !(bool)e.NewValue));

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
    }
}
