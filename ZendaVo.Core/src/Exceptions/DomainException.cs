using System;

namespace ZendaVo.Core.Exceptions;

/// <summary>
/// Thrown when a Core domain operation encounters a domain-specific error.
/// </summary>
public class DomainException : Exception
{
    public DomainException(string message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException, preserving its stack trace.
    /// </summary>
    public DomainException(string message, Exception inner) : base(message, inner) { }
}
