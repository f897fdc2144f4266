namespace PribeVo.Core.Models;

/// <summary>
/// Stored values of <see cref="Student.Status"/> that code compares against.
/// </summary>
public static class StudentStatuses
{
    /// <summary>An archived candidate: hidden from the lists, shown in Archives.</summary>
    public const string Archived = "Archive";
}
