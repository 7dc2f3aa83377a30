using Avalonia.Data.Converters;

namespace ZendaVo.Presentation.Avalonia.Converters;

public static class NumberConverters
{
    /// <summary>True for a number above zero; false for zero, negatives and non-numbers.</summary>
    public static readonly IValueConverter IsPositive =
        new FuncValueConverter<object?, bool>(v => v is IConvertible c && c.ToDouble(null) > 0);
}
