using Avalonia.Controls;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class UserListView : UserControl
{
    /// <summary>
    /// Loads the markup; the row buttons bind to the grid's view model, not the row.
    /// </summary>
    public UserListView()
    {
        InitializeComponent();
    }
} 
