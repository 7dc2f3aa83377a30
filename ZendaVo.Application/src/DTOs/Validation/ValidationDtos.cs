using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Validation;

public record ValidationIssue(string RuleId, string Field, string Message, ValidationSeverity Severity = ValidationSeverity.Error);

public class ValidationResult
{
    public List<ValidationIssue> Issues { get; } = new();
    /// <summary>Warnings do not make a document invalid; any error does.</summary>
    public bool IsValid => Issues.All(i => i.Severity != ValidationSeverity.Error);
}
