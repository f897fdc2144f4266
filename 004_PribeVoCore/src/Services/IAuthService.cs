/*
 * Authentication contract: sign in by name and password, reset a password by user name or change
 * it by user id, and sign out.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public interface IAuthService
{
    User? CurrentUser { get; }

    Task<AuthResult> SignInAsync(string userName, string password);

    Task<bool> ResetPasswordByUserNameAsync(string userName, string newPassword);

    Task<bool> ChangePasswordAsync(int userId, string newPassword);

    void SignOut();
}
