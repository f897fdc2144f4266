using System.Globalization;
using System.Text;
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// <para>Politique unique des statuts de planning. Elle rapproche séances et examens sans les fusionner.</para>
/// <para>Centralized planning status policy that aligns lessons and exams while preserving domain distinctions.</para>
/// </summary>
public static class PlanningStatusPolicy
{
    /// <summary>Séance canonique planifiée. / Canonical planned lesson.</summary>
    public const string LessonPlanned = "Planifiee";

    /// <summary>Séance canonique terminée. / Canonical completed lesson.</summary>
    public const string LessonCompleted = "Terminee";

    /// <summary>Séance canonique annulée. / Canonical cancelled lesson.</summary>
    public const string LessonCancelled = "Annulee";

    /// <summary>
    /// <para>Examen canonique planifié. La valeur historique reste stockée telle quelle afin de préserver les données.</para>
    /// <para>Canonical planned exam. The historical value remains stored unchanged to preserve existing data.</para>
    /// </summary>
    public const string ExamPlanned = "Planifie";

    /// <summary>Examen canonique terminé. / Canonical completed exam.</summary>
    public const string ExamCompleted = "Termine";

    /// <summary>Examen canonique annulé. / Canonical cancelled exam.</summary>
    public const string ExamCancelled = "Annule";

    /// <summary>Résultat d'examen en attente. / Pending exam result.</summary>
    public const string ResultPending = "En attente";

    /// <summary>Résultat d'examen réussi. / Successful exam result.</summary>
    public const string ResultSucceeded = "Reussi";

    /// <summary>Résultat d'examen échoué. / Failed exam result.</summary>
    public const string ResultFailed = "Echoue";

    /// <summary>Résultat d'examen absent. / Absent exam result.</summary>
    public const string ResultAbsent = "Absent";

    /// <summary>Statut de programme non commencé. / Not-started progress status.</summary>
    public const string ProgressNotStarted = "Non commence";

    /// <summary>Statut de programme en cours. / In-progress progress status.</summary>
    public const string ProgressInProgress = "En cours";

    /// <summary>Normalise un statut de séance. / Normalizes a lesson status.</summary>
    public static string NormalizeLessonStatus(string? value)
        => Fold(value) switch
        {
            "planned" or "scheduled" or "planifiee" or "planifie" => LessonPlanned,
            "termine" or "completed" or "complete" or "terminee" => LessonCompleted,
            "cancelled" or "canceled" or "annulee" or "annule" => LessonCancelled,
            _ when string.IsNullOrWhiteSpace(value) => LessonPlanned,
            _ => value!.Trim()
        };

    /// <summary>Normalise le statut administratif d'un examen. / Normalizes the administrative exam status.</summary>
    public static string NormalizeExamStatus(string? value)
        => Fold(value) switch
        {
            "planned" or "pending" or "scheduled" or "planifiee" or "planifie" => ExamPlanned,
            "termine" or "completed" or "complete" or "terminee" => ExamCompleted,
            "cancelled" or "canceled" or "annulee" or "annule" => ExamCancelled,
            "succeeded" or "passed" or "reussi" => ResultSucceeded,
            "failed" or "echoue" => ResultFailed,
            "absent" => ResultAbsent,
            _ when string.IsNullOrWhiteSpace(value) => ExamPlanned,
            _ => value!.Trim()
        };

    /// <summary>Normalise le résultat d'un examen en conservant les valeurs historiques inconnues. / Normalizes exam results while preserving unknown historical values.</summary>
    public static string NormalizeExamResult(string? value)
        => Fold(value) switch
        {
            "passed" or "reussi" or "succeeded" => ResultSucceeded,
            "failed" or "echoue" => ResultFailed,
            "absent" => ResultAbsent,
            "pending" or "en attente" or "" => ResultPending,
            _ => value!.Trim()
        };

    /// <summary>Normalise le statut d'un programme de formation. / Normalizes a training-program progress status.</summary>
    public static string NormalizeProgressStatus(string? value)
        => Fold(value) switch
        {
            "not started" or "not_started" or "non commence" or "non commencee" => ProgressNotStarted,
            "in progress" or "in_progress" or "en cours" => ProgressInProgress,
            "passed" or "reussi" or "succeeded" => ResultSucceeded,
            "failed" or "echoue" => ResultFailed,
            _ when string.IsNullOrWhiteSpace(value) => ProgressNotStarted,
            _ => value!.Trim()
        };

    /// <summary>Retourne le statut effectif d'un examen en appliquant ses trois dimensions. / Returns an exam's effective status by applying its three dimensions.</summary>
    public static string EffectiveExamStatus(Exam exam)
    {
        // The overload that takes an exam rejects null. The string overload treats a null status
        // as planned and a null result as pending.
        ArgumentNullException.ThrowIfNull(exam);
        return EffectiveExamStatus(exam.Status, exam.Result);
    }

    /// <summary>Retourne le statut effectif administratif, vivant ou final. / Returns the effective administrative, upcoming, or final status.</summary>
    public static string EffectiveExamStatus(string? status, string? result)
    {
        // Exam statuses accept result words such as "passed" or "absent" because a stored status
        // may carry an outcome. "pending" in the status maps to planned, not to the pending
        // result.
        var administrativeStatus = NormalizeExamStatus(status);
        // Cancellation takes priority over any stored result, so an exam that was cancelled after
        // a result was recorded still reports as cancelled.
        if (administrativeStatus == ExamCancelled) return ExamCancelled;

        var examResult = NormalizeExamResult(result);
        // A final result (succeeded, failed or absent) overrides the administrative status.
        // Otherwise the normalized status is returned, which may be planned, completed or an
        // unrecognized trimmed value. Example: status "scheduled" with result "passed" yields
        // "Reussi".
        return IsFinalOutcome(examResult) ? examResult : administrativeStatus;
    }

    /// <summary>Indique si une séance reste planifiée. / Returns whether a lesson remains planned.</summary>
    public static bool IsLessonPlanned(string? status) => NormalizeLessonStatus(status) == LessonPlanned;

    /// <summary>Indique si une séance est annulée. / Returns whether a lesson is cancelled.</summary>
    public static bool IsLessonCancelled(string? status) => NormalizeLessonStatus(status) == LessonCancelled;

    /// <summary>Indique si un examen est annulé, même si son résultat historique est renseigné. / Returns whether administration cancelled the exam, even with a historical result.</summary>
    public static bool IsExamCancelled(string? status) => NormalizeExamStatus(status) == ExamCancelled;

    /// <summary>Indique si un examen attend encore un résultat. / Returns whether an exam is still awaiting a result.</summary>
    public static bool IsExamPending(Exam exam)
    {
        // Checking cancellation first is redundant with the planned check that follows, but it
        // keeps the rule explicit. A cancelled exam is never pending, whatever its result.
        ArgumentNullException.ThrowIfNull(exam);
        // The exam is pending only when its administrative status is canonical planned and its
        // result is still pending. A blank status counts as planned, and a blank result counts as
        // pending, so an exam with both empty is pending.
        return !IsExamCancelled(exam.Status)
            && NormalizeExamStatus(exam.Status) == ExamPlanned
            && NormalizeExamResult(exam.Result) == ResultPending;
    }

    /// <summary>Indique si un résultat est un état final canonique. / Returns whether a result is a canonical final outcome.</summary>
    public static bool IsFinalOutcome(string? value)
    {
        // The value is normalized first, so an English result such as "passed" or "failed" also
        // counts as a final outcome.
        var result = NormalizeExamResult(value);
        return result == ResultSucceeded || result == ResultFailed || result == ResultAbsent;
    }

    /// <summary>Indique si une séance planifiée est à venir en heure d'Algérie. / Returns whether a planned lesson is upcoming in Algeria time.</summary>
    public static bool IsUpcoming(Lesson lesson, DateTime localNow)
        => IsLessonPlanned(lesson.Status) && lesson.StartsAt >= AlgeriaBusinessTime.NormalizeLocal(localNow);

    /// <summary>Indique si une séance planifiée est dépassée en heure d'Algérie. / Returns whether a planned lesson is overdue in Algeria time.</summary>
    public static bool IsOverdue(Lesson lesson, DateTime localNow)
        => IsLessonPlanned(lesson.Status)
        && lesson.StartsAt.AddMinutes(Math.Max(1, lesson.DurationMinutes)) < AlgeriaBusinessTime.NormalizeLocal(localNow);

    /// <summary>Indique si un examen en attente est à venir en heure d'Algérie. / Returns whether a pending exam is upcoming in Algeria time.</summary>
    public static bool IsUpcoming(Exam exam, DateTime localNow)
        => IsExamPending(exam) && exam.ScheduledAt >= AlgeriaBusinessTime.NormalizeLocal(localNow);

    /// <summary>Indique si un examen en attente est dépassé en heure d'Algérie. / Returns whether a pending exam is overdue in Algeria time.</summary>
    public static bool IsOverdue(Exam exam, DateTime localNow)
        => IsExamPending(exam) && exam.ScheduledAt < AlgeriaBusinessTime.NormalizeLocal(localNow);

    /// <summary>
    /// Matching happens after trimming, invariant lower-casing and removing accents, so
    /// "  Annulee ", "ANNULEE" and "annulée" all match. Null becomes the empty string here. The normalizers then map blank
    /// input to their default status, and the result normalizer maps it to pending through its
    /// explicit "" case.
    /// </summary>
    private static string Fold(string? value)
        => new((value ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
}
