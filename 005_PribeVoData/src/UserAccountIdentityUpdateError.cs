/*
 * Reasons a user account identity update can fail, plus None.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;

namespace PribeVo.Data;

public enum UserAccountIdentityUpdateError
{
    None,
    RequiredFieldsMissing,
    UserNameAlreadyExists
}
