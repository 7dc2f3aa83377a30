/*
 * Scrolls the section content back to the top each time the bound view model reports a new
 * selected section, by keeping a subscription to the current view model's property notifications.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class TemplateEditorView : UserControl
{
    public TemplateEditorView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private TemplateEditorViewModel? _viewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The previous view model's handler is detached, so it fires once, for the current one.
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        // A DataContext of any other type leaves _viewModel null, so nothing is handled until a
        // matching view model arrives.
        _viewModel = DataContext as TemplateEditorViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TemplateEditorViewModel.SelectedSection))
            return;

        // Loaded priority runs the search after pending layout work instead of during the
        // notification.
        Dispatcher.UIThread.Post(() =>
        {
            var scrollViewer = SectionContentControl
                ?.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();

            // Only the first ScrollViewer found is reset; SetCurrentValue leaves any binding on
            // Offset in place.
            scrollViewer?.SetCurrentValue(ScrollViewer.OffsetProperty, new global::Avalonia.Vector(0, 0));
        }, DispatcherPriority.Loaded);
    }
}
