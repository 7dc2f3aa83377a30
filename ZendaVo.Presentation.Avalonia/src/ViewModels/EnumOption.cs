/*
 * Immutable record pairing a display string with a separate value string.
 */
namespace ZendaVo.Presentation.Avalonia.ViewModels;

public record EnumOption(string Display, string Value);
