using Avalonia.Controls;
using Avalonia.Interactivity;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class UserEditView : UserControl
{
    /// <summary>
    /// Loads the markup; the code-behind adds no logic of its own.
    /// </summary>
    public UserEditView()
    {
        InitializeComponent();
    }
} 
