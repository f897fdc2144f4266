/*
 * Kinds of imported sheet; Unknown is value zero, the default for an unset value.
 */
namespace PribeVo.Core.Importing;

public enum SmartImportSheetType
{
    Unknown,
    Candidate,
    Payment,
    Vehicle,
    Instructor,
}
