/*
 * Account roles; numbering starts at 1, so a default zero Role matches no member.
 */
using System;

namespace PribeVo.Core.Models;

public enum Role
{
    Admin = 1,
    User = 2,

    /// <summary>
    /// Shares value 2 with User, so at runtime the two names are the same value.
    /// </summary>
    [Obsolete("Use Role.User. Operational instructors are not application accounts.")]
    Instructor = 2
}
