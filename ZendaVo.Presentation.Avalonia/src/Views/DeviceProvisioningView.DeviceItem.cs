/*
 * Builds, in code, the visual tree for one Bluetooth device entry: a bordered two-column grid with
 * name, identifier and a signal badge on the left and a select button on the right. All text,
 * colours and the button's parameter are bound by name against the DataContext the returned
 * control receives, so it shows nothing until it sits inside an item container. The button reaches
 * up to the nearest ItemsControl for its command, which ties this template to being hosted in such
 * a list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class DeviceProvisioningView : UserControl
{
    /// <summary>
    /// Registered as a styled property owned by this view, so it takes part in Avalonia's styling
    /// and binding system, with a default of null.
    /// </summary>
    public static readonly StyledProperty<BluetoothDeviceItemViewModel?> DeviceItemProperty =
        AvaloniaProperty.Register<DeviceProvisioningView, BluetoothDeviceItemViewModel?>(nameof(DeviceItem));

    public BluetoothDeviceItemViewModel? DeviceItem
    {
        get => GetValue(DeviceItemProperty);
        set => SetValue(DeviceItemProperty, value);
    }

    /// <summary>
    /// Static and free of shared state, so each call returns a new, independent tree that a caller
    /// can hand to every list item.
    /// </summary>
    private static Control BuildDeviceItem()
    {
        var root = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFD0D8DC),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 4, 0, 4)
        };

        // "*,Auto" lets column 0 take whatever width the button in column 1 leaves over.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        root.Child = grid;

        var info = new StackPanel { Spacing = 6 };
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(nameText);

        var addressText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF9E9E9E),
            FontFamily = new FontFamily("monospace")
        };
        addressText.Bind(TextBlock.TextProperty, new Binding("Id"));
        info.Children.Add(addressText);

        // Left alignment keeps the badge only as wide as its dot and text instead of stretching
        // across the info column.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        badge.Bind(Border.BackgroundProperty, new Binding("SignalBackground"));
        info.Children.Add(badge);

        var badgeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = badgeContent;

        var signalDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The dot, label and dBm text all bind SignalColor, so they share one colour; the badge
        // background comes separately from SignalBackground.
        signalDot.Bind(Shape.FillProperty, new Binding("SignalColor"));
        badgeContent.Children.Add(signalDot);

        var signalText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        signalText.Bind(TextBlock.TextProperty, new Binding("SignalLabel"));
        signalText.Bind(TextBlock.ForegroundProperty, new Binding("SignalColor"));
        badgeContent.Children.Add(signalText);

        var rssiText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // For a SignalStrength of -67 this shows "(-67 dBm)".
        rssiText.Bind(TextBlock.TextProperty, new Binding("SignalStrength") { StringFormat = "({0} dBm)" });
        rssiText.Bind(TextBlock.ForegroundProperty, new Binding("SignalColor"));
        badgeContent.Children.Add(rssiText);

        var selectButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(selectButton, 1);
        selectButton.Classes.Add("primary");
        // Without the RelativeSource the path would be resolved on the item's own DataContext;
        // FindAncestor walks up to the enclosing ItemsControl, whose DataContext holds
        // SelectDeviceCommand.
        selectButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectDeviceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding yields the button's own DataContext, so the command receives the
        // clicked item itself.
        selectButton.Bind(Button.CommandParameterProperty, new Binding());
        // Using a resource observable means the label is looked up by key and follows changes to
        // that resource after the button is built.
        selectButton.Bind(ContentControl.ContentProperty, selectButton.GetResourceObservable("DevProv.SelectButton"));
        grid.Children.Add(selectButton);

        return root;
    }
}
