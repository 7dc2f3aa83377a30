/*
 * Builds a read-only text block that shows the wizard's summary text and keeps it current from the
 * data context.
 */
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
        private static Control BuildSummaryText()
        {
            var text = new TextBlock();
            // The "Summary" path is looked up on the DataContext the block inherits once it is
            // placed in the view.
            text.Bind(TextBlock.TextProperty, new Binding("Summary"));
            return text;
        }

    }
}
