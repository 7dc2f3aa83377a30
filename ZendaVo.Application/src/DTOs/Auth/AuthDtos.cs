/*
 * Immutable records holding login credentials, the login outcome and a user's identifying data and
 * role.
 */
using ZendaVo.Core.Enums;

namespace ZendaVo.Application.DTOs.Auth;

public record LoginRequest(string Username, string Password);

/// <summary>
/// Both User and ErrorMessage are nullable, and nothing here ties either one to Success.
/// </summary>
public record LoginResult(bool Success, UserDto? User, string? ErrorMessage);

public record UserDto(
    int Id,
    string Username,
    string Email,
    UserRole Role
);
