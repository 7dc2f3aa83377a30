using ZendaVo.Core.Enums;

namespace ZendaVo.Core.Interfaces.Services;

/// <summary>The signed-in user; UserId is 0 and Role ReadOnly while nobody is signed in.</summary>
public interface ICurrentUserService
{
    int UserId { get; }
    string Username { get; }
    UserRole Role { get; }
    bool IsAuthenticated { get; }
    bool IsAdmin { get; }
    bool IsSupervisorOrAbove { get; }
}

public interface IDateTimeService
{
    DateTime UtcNow { get; }
}
