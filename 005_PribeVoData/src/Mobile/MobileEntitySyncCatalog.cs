namespace PribeVo.Data.Mobile;

/// <summary>
/// Entity type names of the mobile snapshot, the same strings the projection passes to encodeId.
/// </summary>
public static class MobileEntitySyncCatalog
{
    public const string EntityType = "candidate";
    public const string PaymentEntityType = "payment";
    public const string LessonEntityType = "lesson";
    public const string ExamEntityType = "exam";
    public const string InstructorEntityType = "instructor";
    public const string VehicleEntityType = "vehicle";
    public const string CandidateRiskEntityType = "candidate_risk";
    public const string ActivityEntityType = "activity";

    /// <summary>
    /// Most activities sent; the projection reads one more row to tell whether the journal was cut.
    /// </summary>
    public const int ActivityLimit = MobileOperationalSnapshotProjectionBuilder.MaximumActivities;
}

/// <summary>
/// Finance figures shared with the phones are taken from the local payments of this many days,
/// today included.
/// </summary>
public static class MobileFinancialSourceTruth
{
    public const int RecentReceiptWindowDays = 7;
}

/// <summary>
/// Rows of one entity type in a snapshot; IsTruncated is true when the cap left rows out.
/// </summary>
public sealed record MobileProjectedEntityCount(string EntityType, int Count, bool IsTruncated);
