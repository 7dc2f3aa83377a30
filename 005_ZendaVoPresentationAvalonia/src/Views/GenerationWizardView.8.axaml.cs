using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views
{
    public partial class GenerationWizardView : UserControl
    {
        public GenerationWizardView()
        {
            InitializeComponent();
        }

        private static Control BuildSummaryText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Summary"));
            return text;
        }

        private static Control BuildParameterList()
        {
            var panel = new StackPanel();
            var items = new ItemsControl();
            panel.Children.Add(items);
            // These bindings have no explicit source, so they resolve against whatever DataContext
            // the list inherits.
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
            // The 4-unit top margin sets the list just below the summary text.
            items.Margin = new Thickness(0, 4, 0, 0);
            items.Bind(Visual.OpacityProperty, new Binding("ParametersOpacity"));
            // The template ignores the bound parameter and scope, so every item gets a fresh
            // control from BuildParameterItem and takes its values from the inherited DataContext.
            items.ItemTemplate = new FuncDataTemplate<ParameterViewModel>((parameter, scope) => BuildParameterItem());
            return panel;
        }
    }
}
