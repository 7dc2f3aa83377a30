/*
 * Wraps one discovered Bluetooth device for display. The constructor copies id, name, signal
 * strength and discovery time from a BluetoothDeviceInfo, and only the signal strength can change
 * afterwards. Three computed properties map that strength onto the same four bands to give a
 * label, a foreground color and a background color.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendaVo.Core.Services;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public partial class BluetoothDeviceItemViewModel : ObservableObject
{
    public BluetoothDeviceItemViewModel(BluetoothDeviceInfo device)
    {
        Id = device.Id;
        Name = device.Name;
        SignalStrength = device.SignalStrength;
        DiscoveredAt = device.DiscoveredAt;
    }

    public string Id { get; }
    public string Name { get; }

    /// <summary>
    /// Setting SignalStrength through the generated property also raises change notifications for
    /// the three derived properties, so bound views refresh them together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignalLabel), nameof(SignalColor), nameof(SignalBackground))]
    private int _signalStrength;

    public DateTimeOffset DiscoveredAt { get; }

    public string SignalLabel
    {
        get
        {
            // Arms are tried top-down, so each band is "at or above its bound but below the one
            // before". For example, -50 or higher hits the first arm, -65 lands in the third, and
            // -71 falls to the default. The two color properties use the same bounds.
            return SignalStrength switch
            {
                >= -50 => "Excelente",
                >= -60 => "Buena",
                >= -70 => "Regular",
                _ => "Débil"
            };
        }
    }

    public string SignalColor
    {
        get
        {
            return SignalStrength switch
            {
                >= -50 => "#2E7D32",
                >= -60 => "#388E3C",
                >= -70 => "#EF6C00",
                _ => "#E53935"
            };
        }
    }

    public string SignalBackground
    {
        get
        {
            return SignalStrength switch
            {
                >= -50 => "#E8F5E9",
                >= -60 => "#F1F8E9",
                >= -70 => "#FFF3E0",
                _ => "#FFEBEE"
            };
        }
    }
}
