using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZendaVo.Presentation.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace ZendaVo.Presentation.Avalonia.Views;

/// <summary>
/// Declares no members of its own, so all behaviour comes from UserControl.
/// </summary>
public partial class GenerationWizardView : UserControl
{

}
