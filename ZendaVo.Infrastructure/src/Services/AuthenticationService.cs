/*
 * Checks login credentials and replaces stored passwords, using BCrypt hashes kept on user records
 * loaded from IUserRepository. Each method loads the user first. When the user is missing or a
 * password does not match, it returns a result object or false instead of throwing. Changed users
 * are written back through UpdateAsync.
 */
using BCrypt.Net;
using ZendaVo.Application.DTOs.Auth;
using ZendaVo.Application.Services;
using ZendaVo.Core.Interfaces.Repositories;
using Microsoft.Extensions.Logging;

namespace ZendaVo.Infrastructure.Services;

public class AuthenticationService : IAuthenticationService
{
    private readonly IUserRepository _userRepo;
    private readonly ILogger<AuthenticationService> _logger;

    public AuthenticationService(IUserRepository userRepo, ILogger<AuthenticationService> logger)
    {
        _userRepo = userRepo;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in order: unknown user, then disabled account, then BCrypt verification. An
    /// unknown user and a wrong password return the same "Invalid credentials" message and differ
    /// only in the warning log. A disabled account gets its own message before the password is
    /// checked. On success only Id, Username, Email and Role are copied into the DTO.
    /// </summary>
    public async Task<LoginResult> AuthenticateAsync(LoginRequest request, CancellationToken ct = default)
    {
        var user = await _userRepo.GetByUsernameAsync(request.Username, ct);

        if (user is null)
        {
            _logger.LogWarning("Login failed for '{Username}': user not found.", request.Username);
            return new LoginResult(false, null, "Invalid credentials");
        }

        if (!user.IsActive)
        {
            _logger.LogWarning("Login failed for '{Username}': account is disabled.", request.Username);
            return new LoginResult(false, null, "User is disabled");
        }

        var valid = BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash);

        if (!valid)
        {
            _logger.LogWarning("Login failed for '{Username}': invalid password.", request.Username);
            return new LoginResult(false, null, "Invalid credentials");
        }

        _logger.LogInformation("User '{Username}' authenticated. Role: {Role}.", user.Username, user.Role);
        var userDto = new UserDto(user.Id, user.Username, user.Email, user.Role);
        return new LoginResult(true, userDto, null);
    }

    /// <summary>
    /// Returns false for an unknown id or for a current password that fails verification. Otherwise
    /// the new password is hashed by HashPassword with a fresh salt before saving.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(int userId, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var user = await _userRepo.GetByIdAsync(userId, ct);
        if (user is null) return false;

        var valid = BCrypt.Net.BCrypt.Verify(currentPassword, user.PasswordHash);
        if (!valid) return false;

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await _userRepo.UpdateAsync(user, ct);
        _logger.LogInformation("Password changed for user {UserId}.", userId);
        return true;
    }

    /// <summary>
    /// Sets username and password together without asking for the current password, and stamps
    /// UpdatedAt in UTC. Only a missing user returns false.
    /// </summary>
    public async Task<bool> UpdateCredentialsAsync(int userId, string newUsername, string newPassword, CancellationToken ct = default)
    {
        var user = await _userRepo.GetByIdAsync(userId, ct);
        if (user is null) return false;

        user.Username = newUsername;
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.UpdatedAt = DateTime.UtcNow;
        await _userRepo.UpdateAsync(user, ct);
        _logger.LogInformation("Credentials updated for user {UserId}.", userId);
        return true;
    }

    public void Logout()
    {
    }
}
