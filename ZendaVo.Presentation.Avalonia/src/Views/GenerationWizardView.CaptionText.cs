/*
 * Builds a caption TextBlock whose text comes from the Name property of whatever data context it
 * receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ZendaVo.Presentation.Avalonia.ViewModels;

namespace ZendaVo.Presentation.Avalonia.Views;

public partial class GenerationWizardView : UserControl
{
    private static Control BuildCaptionText()
    {
        var text = new TextBlock();
        // This path is looked up at runtime on the current data context, so it is not checked at
        // compile time.
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

}
