/*
 * Code-behind for the settings view: it gives the language combo box an item template built in
 * code, and it answers the view model's request for an export folder by opening the platform
 * folder picker. When the data context becomes a SettingsViewModel, the view subscribes to its
 * SelectExportPathRequested event. The handler writes the chosen folder's local path back to
 * ExportPath. Each language item shows two small flag canvases, whose visibility binds to
 * IsSpanish and IsEnglish, followed by the bound DisplayName.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Controls.Templates;
using Avalonia.Platform.Storage;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		InitializeComponent();
		// The template ignores the item and name-scope arguments; the controls it builds get their
		// values through bindings to the LanguageOption data context.
		LanguageComboBox.ItemTemplate = new FuncDataTemplate<LanguageOption>((_, _) => ItemTemplates.BuildLanguageItem());
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		if (DataContext is SettingsViewModel vm)
		{
			// Removing the handler before adding it keeps it attached once if the same view model
			// is assigned again.
			vm.SelectExportPathRequested -= OnSelectExportPath;
			vm.SelectExportPathRequested += OnSelectExportPath;
		}
	}

	private async void OnSelectExportPath(object? sender, EventArgs e)
	{
		// Returns without opening a picker when there is no settings view model or the view is not
		// attached to a top level.
		if (DataContext is not SettingsViewModel vm || TopLevel.GetTopLevel(this) is not { } topLevel) return;
		var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Select Export Folder",
			AllowMultiple = false
		});
		// Only a single picked folder updates ExportPath; an empty result leaves the path
		// unchanged.
		if (folders.Count == 1)
			vm.ExportPath = folders[0].Path.LocalPath;
	}

	private class ItemTemplates
	{
		public static Control BuildLanguageItem()
		{
			StackPanel stackPanel = new StackPanel();
			stackPanel.Orientation = Orientation.Horizontal;
			stackPanel.Spacing = 8.0;
			stackPanel.VerticalAlignment = VerticalAlignment.Center;

			Border spanishFlag = CreateFlagBorder("IsSpanish");
			stackPanel.Children.Add(spanishFlag);
			Canvas spanishCanvas = CreateFlagCanvas();
			spanishFlag.Child = spanishCanvas;
			// A null top leaves the rectangle at the canvas's top edge; the second rectangle
			// starts at 3.75 and is 7.5 high, so it spans the middle half of the 15-unit height.
			AddRectangle(spanishCanvas, null, 22.0, 15.0, 0xFFC60B1Eu);
			AddRectangle(spanishCanvas, 3.75, 22.0, 7.5, 0xFFFFC400u);

			Border englishFlag = CreateFlagBorder("IsEnglish");
			stackPanel.Children.Add(englishFlag);
			Canvas englishCanvas = CreateFlagCanvas();
			englishFlag.Child = englishCanvas;
			AddRectangle(englishCanvas, null, 22.0, 15.0, 0xFFB22234u);
			// Six 1.15-high stripes, starting about 2.31 apart, lie over the full-size base, and
			// the 9 by 8.08 rectangle added after them is drawn on top at the upper left.
			AddRectangle(englishCanvas, 1.15, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, 3.46, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, 5.77, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, 8.08, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, 10.38, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, 12.69, 22.0, 1.15, uint.MaxValue);
			AddRectangle(englishCanvas, null, 9.0, 8.08, 0xFF3C3B6Eu);

			TextBlock textBlock = new TextBlock();
			stackPanel.Children.Add(textBlock);
			textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
			textBlock.VerticalAlignment = VerticalAlignment.Center;

			return stackPanel;
		}

		private static Border CreateFlagBorder(string visibilityPath)
		{
			Border border = new Border();
			border.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
			border.Width = 22.0;
			border.Height = 15.0;
			border.CornerRadius = new CornerRadius(2.0, 2.0, 2.0, 2.0);
			// Clipping keeps the canvas content inside the rounded corners.
			border.ClipToBounds = true;
			return border;
		}

		private static Canvas CreateFlagCanvas()
		{
			Canvas canvas = new Canvas();
			canvas.Width = 22.0;
			canvas.Height = 15.0;
			return canvas;
		}

		private static void AddRectangle(Canvas canvas, double? top, double width, double height, uint color)
		{
			Rectangle rectangle = new Rectangle();
			canvas.Children.Add(rectangle);
			if (top.HasValue)
			{
				Canvas.SetTop(rectangle, top.Value);
			}
			rectangle.Width = width;
			rectangle.Height = height;
			rectangle.Fill = new ImmutableSolidColorBrush(color);
		}
	}
}
