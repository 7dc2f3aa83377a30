#pragma warning disable 1591

namespace ZendaVo.Presentation.Avalonia.Views {
    
    
    /// <summary>
    /// DeviceProvisioningView
    /// </summary>
    public partial class DeviceProvisioningView : global::Avalonia.Controls.UserControl {

        private static void Populate(DeviceProvisioningView view)
        {
            if (populateHandler != null)
            {
                populateHandler(view);
                return;
            }
            ey(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), view);
        }

        private partial class ViewBuildClosure
        {
            public static object BuildRoot(global::System.IServiceProvider serviceProvider)
            {
                var panel = new global::Avalonia.Controls.Panel();
                panel.Margin = new global::Avalonia.Thickness(0, 2, 0, 2);

                var recoveredBorder = new global::Avalonia.Controls.Border();
                panel.Children.Add(recoveredBorder);
                recoveredBorder.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsRecovered"));
                recoveredBorder.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294962158u);
                recoveredBorder.CornerRadius = new global::Avalonia.CornerRadius(3);
                recoveredBorder.BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293227379u);
                recoveredBorder.BorderThickness = new global::Avalonia.Thickness(3, 0, 0, 0);
                recoveredBorder.Padding = new global::Avalonia.Thickness(8, 4, 8, 4);
                var recoveredText = new global::Avalonia.Controls.TextBlock();
                recoveredBorder.Child = recoveredText;
                recoveredText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("RecoveryMessage"));
                recoveredText.FontSize = 11;
                recoveredText.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4291176488u);
                recoveredText.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;

                var noDataBorder = new global::Avalonia.Controls.Border();
                panel.Children.Add(noDataBorder);
                noDataBorder.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("HasNoFlightControllerData"));
                noDataBorder.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294965473u);
                noDataBorder.CornerRadius = new global::Avalonia.CornerRadius(3);
                noDataBorder.BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294551589u);
                noDataBorder.BorderThickness = new global::Avalonia.Thickness(3, 0, 0, 0);
                noDataBorder.Padding = new global::Avalonia.Thickness(8, 4, 8, 4);
                var noDataText = new global::Avalonia.Controls.TextBlock();
                noDataBorder.Child = noDataText;
                noDataText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Data.Binding("RecoveryMessage"));
                noDataText.FontSize = 11;
                noDataText.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293284096u);
                noDataText.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;

                return panel;
            }
        }
    }
}
#pragma warning restore 1591
