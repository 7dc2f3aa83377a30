namespace ZendaVo.Presentation.Avalonia.ViewModels;

public enum WriteLogStatus { Active, Success, Error, Warning }

/// <summary>One line of the provisioning write log; an active line shows as pending.</summary>
public record WriteLogEntry(string Message, WriteLogStatus Status)
{
    public bool IsSuccess => Status == WriteLogStatus.Success;
    public bool IsError => Status == WriteLogStatus.Error;
    public bool IsWarning => Status == WriteLogStatus.Warning;
    public bool IsPending => Status == WriteLogStatus.Active;
}
