using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class MainWindow : UserControl
{
    /// <summary>
    /// Loads the markup; every button acts through commands on the bound view model.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
} 
