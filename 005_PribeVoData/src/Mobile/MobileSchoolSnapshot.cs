/*
 * Immutable record pairing a school name with its city, compared by value.
 */
namespace PribeVo.Data.Mobile;

public sealed record MobileSchoolSnapshot(string Name, string City);
