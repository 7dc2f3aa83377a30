using System;
using ZendaVo.Core.Interfaces.Services;

namespace ZendaVo.Infrastructure.Services;

/// <summary>
/// System clock wrapper that returns the current UTC time.
/// Inject this instead of calling <c>DateTime.UtcNow</c> directly
/// so the clock can be replaced with a test double.
/// </summary>
public class DateTimeService : IDateTimeService
{
    /// <inheritdoc/>
    public DateTime UtcNow => DateTime.UtcNow;
}
