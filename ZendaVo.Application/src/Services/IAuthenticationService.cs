/*
 * Declares login, logout and credential changes for a user identified by an integer id.
 */
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Core.Interfaces;

namespace ZendaVo.Application.Services;

public interface IAuthenticationService
{
    Task<LoginResult> AuthenticateAsync(LoginRequest request, CancellationToken ct = default);
    Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword, CancellationToken ct = default);
    /// <summary>
    /// Unlike ChangePasswordAsync, this takes no current password and also sets a new username.
    /// </summary>
    Task<bool> UpdateCredentialsAsync(int userId, string newUsername, string newPassword, CancellationToken ct = default);
    void Logout();
}
