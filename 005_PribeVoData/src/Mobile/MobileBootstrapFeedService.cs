namespace PribeVo.Data.Mobile;

public sealed record MobileVehicleSnapshot(
    string Id,
    string Label,
    string PermitCategory,
    string Status);

/// <summary>
/// Records compare by value, so two entries with identical fields count as equal.
/// </summary>
public sealed record MobileActivitySnapshot(
    string Id,
    string ActorName,
    string ActionKey,
    string ModuleKey,
    string Subject,
    DateTime HappenedOnUtc);

/// <summary>
/// Finance and Counts default to null and may be omitted; every other part must be passed in order.
/// Counts says, per entity type, how many rows were sent and whether the cap cut rows off.
/// </summary>
public sealed record MobileOperationalSnapshotProjection(
    MobileSchoolSnapshot School,
    IReadOnlyList<MobileCandidateSnapshot> Candidates,
    IReadOnlyList<MobilePaymentSnapshot> Payments,
    IReadOnlyList<MobileLessonSnapshot> Lessons,
    IReadOnlyList<MobileExamSnapshot> Exams,
    IReadOnlyList<MobileInstructorSnapshot> Instructors,
    IReadOnlyList<MobileVehicleSnapshot> Vehicles,
    IReadOnlyList<MobileCandidateRiskSnapshot> Risks,
    IReadOnlyList<MobileActivitySnapshot> Activities,
    MobileFinanceSnapshot? Finance = null,
    IReadOnlyList<MobileProjectedEntityCount>? Counts = null);
