namespace ZendaVo.Presentation.Avalonia.Views {
    public partial class GenerationWizardView : global::Avalonia.Controls.UserControl {
        private partial class XamlClosure_2 {
            /// <summary>
            /// Builds a one-step compiled binding whose property is read through change
            /// notification, so the target updates when the source raises PropertyChanged.
            /// </summary>
            private static global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension CreateBinding(global::Avalonia.Data.Core.IPropertyInfo property) {
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(property, new global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            }

            /// <summary>
            /// Builds the step text block bound to the wizard view model.
            /// </summary>
            public static object Build_21(global::System.IServiceProvider param) {
                global::Avalonia.Controls.TextBlock textBlock = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
                global::Avalonia.AvaloniaObjectExtensions.Bind(textBlock, global::Avalonia.Controls.TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.String_17_OnType_ZendaVo_Presentation_Avalonia_ViewModels_GenerationWizardViewModel_Get()));
                ((global::System.ComponentModel.ISupportInitialize)textBlock).EndInit();
                return textBlock;
            }

            /// <summary>
            /// Builds one parameter group: a highlighted header above the list of its entries. The
            /// panel is pushed as parent so deferred templates created below can resolve their
            /// ancestors.
            /// </summary>
            public static unsafe object Build_22(global::System.IServiceProvider param) {
                var contextInternal = CreateContext(param);
                global::Avalonia.Controls.StackPanel panel = new global::Avalonia.Controls.StackPanel();
                contextInternal.IntermediateRoot = panel;
                ((global::System.ComponentModel.ISupportInitialize)panel).BeginInit();
                contextInternal.PushParent(panel);
                panel.Spacing = 4;
                panel.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);

                global::Avalonia.Controls.Border header = new global::Avalonia.Controls.Border();
                ((global::System.ComponentModel.ISupportInitialize)header).BeginInit();
                panel.Children.Add(header);
                // Packed ARGB colour values; the header draws only a 4-pixel left border, and the
                // corner radius rounds the right side only so the border edge stays square.
                header.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4293916664u);
                header.BorderBrush = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4281841590u);
                header.BorderThickness = new global::Avalonia.Thickness(4, 0, 0, 0);
                header.CornerRadius = new global::Avalonia.CornerRadius(0, 6, 6, 0);
                header.Padding = new global::Avalonia.Thickness(10, 8, 10, 8);
                header.Margin = new global::Avalonia.Thickness(0, 0, 0, 4);

                global::Avalonia.Controls.TextBlock headerText = new global::Avalonia.Controls.TextBlock();
                ((global::System.ComponentModel.ISupportInitialize)headerText).BeginInit();
                // The text is attached before its properties are set so the binding resolves
                // against the header's data context.
                header.Child = headerText;
                global::Avalonia.AvaloniaObjectExtensions.Bind(headerText, global::Avalonia.Controls.TextBlock.TextProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.String_17_OnType_ZendaVo_Presentation_Avalonia_ViewModels_ParameterViewModel_Get()));
                headerText.FontSize = 13;
                headerText.FontWeight = global::Avalonia.Media.FontWeight.Bold;
                ((global::System.ComponentModel.ISupportInitialize)headerText).EndInit();
                ((global::System.ComponentModel.ISupportInitialize)header).EndInit();

                global::Avalonia.Controls.ItemsControl items = new global::Avalonia.Controls.ItemsControl();
                ((global::System.ComponentModel.ISupportInitialize)items).BeginInit();
                panel.Children.Add(items);
                contextInternal.PushParent(items);
                global::Avalonia.AvaloniaObjectExtensions.Bind(items, global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.IEnumerable_System_Collections_08_OnType_ZendaVo_Presentation_Avalonia_ViewModels_GenerationWizardViewModel_Get()));
                // Opacity follows the wizard view model rather than the group, so every group's
                // list fades together with the wizard's state.
                global::Avalonia.AvaloniaObjectExtensions.Bind(items, global::Avalonia.Visual.OpacityProperty, CreateBinding(global::CompiledAvaloniaXaml.XamlIlHelpers.Double_25_OnType_ZendaVo_Presentation_Avalonia_ViewModels_GenerationWizardViewModel_Get()));

                global::Avalonia.Markup.Xaml.Templates.DataTemplate itemTemplate = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
                // Pushed so the deferred content captures the template as its parent; must be
                // popped before the template is assigned to the list.
                contextInternal.PushParent(itemTemplate);
                itemTemplate.DataType = typeof(global::ZendaVo.Presentation.Avalonia.ViewModels.ParameterViewModel);
                // The entry content is built lazily through Build_23, once per item realized by
                // the list, and shares this context so template children see the same parent
                // stack.
                itemTemplate.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&Build_23, contextInternal);
                contextInternal.PopParent();
                items.ItemTemplate = itemTemplate;
                // Pops the list itself; the push and pop pairs must stay balanced or later
                // elements resolve the wrong parent.
                contextInternal.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)items).EndInit();

                contextInternal.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)panel).EndInit();
                return panel;
            }
        }
    }
}
