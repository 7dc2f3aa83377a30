using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private partial class GenerationWizardContentClosure
    {
        /// <summary>
        /// With negate set, the bound boolean is inverted, so one view-model property can drive
        /// opposite states on different controls.
        /// </summary>
        private static CompiledBindingExtension CreateBinding(IPropertyInfo property, bool negate = false)
        {
            CompiledBindingPathBuilder builder = new CompiledBindingPathBuilder(1);
            if (negate)
            {
                builder = builder.Not();
            }
            return new CompiledBindingExtension(builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
        }

        /// <summary>
        /// Builds the header and the option row side by side in one stack; both always exist, and
        /// their bound visibility decides which one shows.
        /// </summary>
        public static object BuildGenerationWizardRoot(IServiceProvider serviceProvider)
        {
            StackPanel root = new StackPanel();
            // Zero spacing, because each panel sets its own gaps: 8 above and 12 below the header,
            // and 6 right and below each option row.
            root.Spacing = 0.0;

            // Section header with divider
            StackPanel headerPanel = new StackPanel();
            root.Children.Add(headerPanel);
            headerPanel.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bba()));
            headerPanel.Margin = new Thickness(0.0, 8.0, 0.0, 12.0);

            TextBlock headerText = new TextBlock();
            headerPanel.Children.Add(headerText);
            headerText.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbd()));
            CompiledBindingExtension headerVisibleBinding = CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbd());
            // An empty or null header hides only the text. The divider and the panel margins still
            // show unless the panel itself is hidden.
            headerVisibleBinding.Converter = StringConverters.IsNotNullOrEmpty;
            headerText.Bind(Visual.IsVisibleProperty, headerVisibleBinding);
            headerText.FontSize = 13.0;
            headerText.FontWeight = FontWeight.Bold;
            // Colours are ARGB with FF alpha, so both brushes are fully opaque.
            headerText.Foreground = new ImmutableSolidColorBrush(0xFF37B7B6);
            headerText.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);

            Border divider = new Border();
            headerPanel.Children.Add(divider);
            divider.Height = 1.0;
            divider.Background = new ImmutableSolidColorBrush(0xFFCCCCCC);
            divider.HorizontalAlignment = HorizontalAlignment.Stretch;

            // Option row
            StackPanel optionPanel = new StackPanel();
            root.Children.Add(optionPanel);
            optionPanel.Spacing = 3.0;
            optionPanel.Margin = new Thickness(0.0, 0.0, 6.0, 6.0);
            optionPanel.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbg()));
            optionPanel.Bind(Visual.OpacityProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbi()));

            TextBlock labelText = new TextBlock();
            optionPanel.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbl()));
            labelText.FontSize = 11.0;
            // The checkbox shows the same label text as its content, so this label is bound to the
            // checkbox's visibility property, negated, to avoid showing the text twice.
            labelText.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbn(), negate: true));

            TextBox valueTextBox = new TextBox();
            optionPanel.Children.Add(valueTextBox);
            valueTextBox.Bind(TextBox.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbq()));
            valueTextBox.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbs()));
            // Read-only is the inverse of the property that enables the checkbox and dropdown. A
            // text box that can't be edited also can't take focus.
            valueTextBox.Bind(TextBox.IsReadOnlyProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbv(), negate: true));
            valueTextBox.Bind(InputElement.FocusableProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbv()));

            CheckBox valueCheckBox = new CheckBox();
            optionPanel.Children.Add(valueCheckBox);
            valueCheckBox.Bind(ContentControl.ContentProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbl()));
            valueCheckBox.Bind(ToggleButton.IsCheckedProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bby()));
            valueCheckBox.Bind(InputElement.IsEnabledProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbv()));
            valueCheckBox.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbn()));

            ComboBox valueComboBox = new ComboBox();
            optionPanel.Children.Add(valueComboBox);
            valueComboBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bcb()));
            valueComboBox.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bce()));
            valueComboBox.Bind(InputElement.IsEnabledProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bbv()));
            valueComboBox.Bind(Visual.IsVisibleProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.bcg()));
            valueComboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Each EnumOption in the dropdown gets its own control from this template.
            valueComboBox.ItemTemplate = new FuncDataTemplate<EnumOption>((_, _) => (Control)Build_12(serviceProvider));

            return root;
        }
    }
}
