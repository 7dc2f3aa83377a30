/*
 * Copies a validation issue's rule id, field and message into a read-only list item, reducing its
 * severity to an error flag.
 */
using ZendaVo.Application.DTOs.Validation;
using ZendaVo.Core.Enums;

namespace ZendaVo.Presentation.Avalonia.ViewModels;

public class ValidationIssueViewModel
{
    public ValidationIssueViewModel(ValidationIssue issue)
    {
        RuleId = issue.RuleId;
        Field = issue.Field;
        Message = issue.Message;
        // Any severity other than Error counts as a warning through IsWarning.
        IsError = issue.Severity == ValidationSeverity.Error;
    }

    public string RuleId { get; }
    public string Field { get; }
    public string Message { get; }
    /// <summary>Rule id and field, the heading of an issue card.</summary>
    public string Title => $"{RuleId} · {Field}";
    public bool IsError { get; }
    public bool IsWarning => !IsError;
}
