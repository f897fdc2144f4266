/*
 * Vocabulary of auto-pilot work items: the situation that was found, how urgent it is, and the
 * draft action that goes with it.
 */
namespace PribeVo.Core.Services;

public enum AutoPilotDraftActionKind
{
    None,
    OpenCandidate,
    ReviewLesson,
    ReviewExam,
    PrepareMessage,
    ScheduleExam,
}

/// <summary>
/// Values run from 100 to 400 in steps of 100, so priorities compare numerically and a default zero
/// matches no member.
/// </summary>
public enum AutoPilotPriority
{
    Opportunity = 100,
    Attention = 200,
    Urgent = 300,
    Blocker = 400,
}

public enum AutoPilotRecommendationKind
{
    MissingDocuments,
    BalanceDue,
    FailedExam,
    ExamReady,
    InactiveCandidate,
    TomorrowLessonReminder,
    TomorrowExamReminder,
    TomorrowExamMissingDocuments,
    CandidateUnavailable,
    ExamCandidateUnavailable,
    InvalidLessonDuration,
    InstructorUnavailable,
    InstructorCategoryMismatch,
    VehicleRequired,
    VehicleUnavailable,
    VehicleCategoryMismatch,
    VehicleDocumentsExpired,
    LessonConflict,
    ExamConflict,
}
