using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Core.Enums;
using ZendaVo.Core.Interfaces.Services;

namespace ZendaVo.Infrastructure.Services;

/// <summary>
/// In-memory implementation of <see cref="ICurrentUserService"/>.
/// Populated after a successful login and cleared on logout.
/// </summary>
public class CurrentUserService : ICurrentUserService
{
    /// <summary>
    /// One stored identity for the whole service instance. Until login, UserId is 0 and Role is
    /// ReadOnly, and jobs created then record user 0.
    /// </summary>
    private UserDto? _currentUser;

    /// <inheritdoc/>
    public int UserId => _currentUser?.Id ?? 0;

    /// <inheritdoc/>
    public string Username => _currentUser?.Username ?? string.Empty;

    /// <inheritdoc/>
    public UserRole Role => _currentUser?.Role ?? UserRole.ReadOnly;

    /// <inheritdoc/>
    public bool IsAuthenticated => _currentUser is not null;

    /// <inheritdoc/>
    public bool IsAdmin => Role == UserRole.Admin;

    /// <inheritdoc/>
    public bool IsSupervisorOrAbove => Role >= UserRole.Supervisor;

    /// <summary>
    /// Stores the authenticated user so subsequent services can read the identity.
    /// </summary>
    public void SetCurrentUser(UserDto user) => _currentUser = user;

    /// <summary>
    /// Clears the stored identity on logout or session expiry.
    /// </summary>
    public void Clear() => _currentUser = null;
}
