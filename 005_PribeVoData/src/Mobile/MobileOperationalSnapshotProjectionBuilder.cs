/*
 * Builds the read-only operational snapshot that a mobile client receives for one school. It loads
 * candidates, instructors, vehicles, payments, lessons, exams, risk inputs and audit activity from
 * the database without tracking. It converts these into cleaned, length-capped snapshot records
 * whose public ids come from the caller's encodeId callback. Most lists are fetched one row past
 * their cap, so the closing counts can report both how many rows were projected and whether the
 * source held more. Candidates are loaded first because their ids limit the payment, lesson and
 * exam queries. Finance figures and balances are filled only when includeFinance is true.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Data.Mobile;

/// <summary>
/// Static projection helper with no shared state, so each call to BuildAsync is independent and
/// reads only its own arguments and the context it is given.
/// </summary>
public static class MobileOperationalSnapshotProjectionBuilder
{
    /// <summary>
    /// Per-entity caps for the projected lists. Queries take cap + 1 rows so that the counts array
    /// can flag truncation with "Count &gt; cap" without a separate count query.
    /// </summary>
    public const int MaximumCandidates = 2_500;
    public const int MaximumPayments = 5_000;
    public const int MaximumLessons = 3_000;
    public const int MaximumExams = 1_000;
    public const int MaximumInstructors = 250;
    public const int MaximumVehicles = 250;
    public const int MaximumRisks = 5_000;
    public const int MaximumActivities = 100;

    public static async Task<MobileOperationalSnapshotProjection> BuildAsync(
        AppDbContext db,
        MobileSchoolSnapshot school,
        bool includeFinance,
        Func<string, int, string> encodeId,
        DateTime nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Stored timestamps are compared in Algeria business time and converted back with ToUtc at
        // output. Lessons are taken from local midnight today to midnight 15 days ahead, and exams
        // from the current local instant to midnight 90 days ahead.
        var localNow = AlgeriaBusinessTime.FromUtc(nowUtc);
        var localToday = localNow.Date;
        var lessonWindowStart = localToday;
        var lessonWindowEnd = localToday.AddDays(15);
        var examWindowStart = localNow;
        var examWindowEnd = localToday.AddDays(90);

        // Ordering by name and then Id gives a stable page. The extra row past MaximumCandidates
        // only signals truncation and is left out of the candidate snapshots.
        var candidates = await db.Students.AsNoTracking()
            .Select(x => new
            {
                x.Id,
                x.RegistrationNumber,
                x.FullName,
                x.Phone,
                x.LicenseCategory,
                x.Status,
                x.RegistrationDate,
                x.FinalPrice,
                x.PaidAmount,
                x.CodeStatus,
                x.DrivingStatus,
                x.PhotosReceived,
                x.BirthCertificateReceived,
                x.ResidenceCertificateReceived,
                x.MedicalCertificateReceived,
                x.BloodTypeCardReceived
            })
            .OrderBy(x => x.FullName)
            .ThenBy(x => x.Id)
            .Take(MaximumCandidates + 1)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Both collections include the extra (cap + 1) candidate. Later lookups by StudentId on
        // payments, lessons and exams therefore always find a match, because those queries are
        // filtered by these same ids.
        var candidateIds = candidates.Select(x => x.Id).ToArray();
        var candidateById = candidates.ToDictionary(x => x.Id);

        // One past the cap, matching the other queries, so the instructor and vehicle counts can
        // detect truncation.
        const int instructorSourceLimit = MaximumInstructors + 1;
        const int vehicleSourceLimit = MaximumVehicles + 1;

        var instructors = await db.Instructors.AsNoTracking()
            .Select(x => new
            {
                x.Id,
                x.PublicId,
                x.FullName,
                x.Phone,
                x.IsActive
            })
            .OrderBy(x => x.FullName)
            .ThenBy(x => x.Id)
            .Take(instructorSourceLimit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var vehicles = await db.Vehicles.AsNoTracking()
            .Select(x => new
            {
                x.Id,
                x.Brand,
                x.Model,
                x.PlateNumber,
                x.Category,
                x.Status
            })
            .OrderBy(x => x.Brand)
            .ThenBy(x => x.Model)
            .ThenBy(x => x.PlateNumber)
            .ThenBy(x => x.Id)
            .Take(vehicleSourceLimit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Payments of the fetched candidates only, newest first, with Id as a tiebreak so rows
        // with equal PaidAt keep a fixed order.
        var payments = await db.Payments.AsNoTracking()
            .Where(x => candidateIds.Contains(x.StudentId))
            .OrderByDescending(x => x.PaidAt)
            .ThenByDescending(x => x.Id)
            .Select(x => new
            {
                x.Id,
                x.StudentId,
                x.Amount,
                x.Method,
                x.Purpose,
                x.Status,
                x.PaidAt
            })
            .Take(MaximumPayments + 1)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        MobileFinanceSnapshot finance;
        if (includeFinance)
        {
            // Covers today plus the previous RecentReceiptWindowDays - 1 local days. For example,
            // a value of 7 with today on the 10th gives a start of the 4th. This query reads all
            // payments, not only those of the fetched candidates.
            var receiptWindowStart = localToday.AddDays(-(MobileFinancialSourceTruth.RecentReceiptWindowDays - 1));
            var receiptsQuery = db.Payments.AsNoTracking()
                .Where(x => x.PaidAt.Date >= receiptWindowStart);

            var recentReceipts = await receiptsQuery
                .Select(x => new { x.PaidAt, x.Amount, x.Method })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The total sums every receipt in the window. The breakdown groups by local calendar
            // day and cleaned method, converts each day's local midnight to UTC, and orders by
            // day, then method.
            finance = new MobileFinanceSnapshot(
                recentReceipts.Sum(x => x.Amount),
                recentReceipts
                    .GroupBy(x => new
                    {
                        Day = x.PaidAt.Date,
                        Method = Clean(x.Method, 48)
                    })
                    .Select(group => new MobileFinanceReceiptSnapshot(
                        ToUtc(group.Key.Day),
                        group.Sum(item => item.Amount),
                        group.Key.Method))
                    .OrderBy(item => item.PaidOnUtc)
                    .ThenBy(item => item.Method)
                    .ToArray());
        }
        else
        {
            // Without finance access, the totals are zero and empty.
            finance = new MobileFinanceSnapshot(
                0m,
                Array.Empty<MobileFinanceReceiptSnapshot>());
        }

        // Keeps lessons that overlap the window: they start before its end and end after its
        // start. The duration is clamped to 1..1440 minutes, so a zero-length lesson still
        // occupies one minute. After the rows are loaded, planned lessons that already started
        // before localNow are dropped. The cap + 1 limit is applied before that in-memory filter.
        var lessons = (await db.Lessons.AsNoTracking()
                .Where(x => candidateIds.Contains(x.StudentId)
                    && x.StartsAt < lessonWindowEnd
                    && x.StartsAt.AddMinutes(Math.Min(Math.Max(x.DurationMinutes, 1), 1440)) > lessonWindowStart)
                .Select(x => new
                {
                    x.Id,
                    x.StudentId,
                    x.InstructorId,
                    x.VehicleId,
                    x.StartsAt,
                    x.DurationMinutes,
                    x.LessonType,
                    x.Status
                })
                .OrderBy(x => x.StartsAt)
                .ThenBy(x => x.Id)
                .Take(MaximumLessons + 1)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .Where(lesson => !PlanningStatusPolicy.IsLessonPlanned(lesson.Status) || lesson.StartsAt >= localNow)
            .ToList();

        // Exams from now through the 90-day horizon. The in-memory check keeps non-planned exams
        // and planned ones that are not yet past localNow.
        var exams = (await db.Exams.AsNoTracking()
                .Where(x => candidateIds.Contains(x.StudentId)
                    && x.ScheduledAt >= examWindowStart
                    && x.ScheduledAt < examWindowEnd)
                .Select(x => new
                {
                    x.Id,
                    x.StudentId,
                    x.Type,
                    x.Status,
                    x.Result,
                    x.ScheduledAt,
                    x.Center,
                    x.Wilaya
                })
                .OrderBy(x => x.ScheduledAt)
                .ThenBy(x => x.Id)
                .Take(MaximumExams + 1)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .Where(exam => PlanningStatusPolicy.EffectiveExamStatus(exam.Status, exam.Result) != "Planifie"
                || exam.ScheduledAt >= localNow)
            .ToList();

        // Lessons may name instructors outside the first page of names. Those instructors are
        // fetched by id and placed ahead of the paged list, so the later Take(MaximumInstructors)
        // keeps them first.
        var referencedInstructorIds = lessons
            .Select(lesson => lesson.InstructorId)
            .Distinct()
            .ToArray();
        if (referencedInstructorIds.Length > 0)
        {
            var referencedInstructors = await db.Instructors.AsNoTracking()
                .Where(x => referencedInstructorIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.PublicId,
                    x.FullName,
                    x.Phone,
                    x.IsActive
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // The paged rows whose ids were just fetched are excluded, so each instructor appears
            // once and the dictionary below cannot see duplicate keys.
            instructors = referencedInstructors
                .Concat(instructors.Where(instructor => !referencedInstructorIds.Contains(instructor.Id)))
                .ToList();
        }

        // Lessons whose instructor row was not found in the database are removed. After this step,
        // every remaining lesson resolves to an instructor.
        var instructorById = instructors.ToDictionary(instructor => instructor.Id);
        lessons = lessons
            .Where(lesson => instructorById.ContainsKey(lesson.InstructorId))
            .ToList();

        // Vehicles follow the same pattern as instructors, with referenced ones first. Here,
        // though, a lesson with no vehicle or an unknown vehicle is kept and simply shows no
        // vehicle.
        var referencedVehicleIds = lessons
            .Where(lesson => lesson.VehicleId.HasValue)
            .Select(lesson => lesson.VehicleId!.Value)
            .Distinct()
            .ToArray();
        if (referencedVehicleIds.Length > 0)
        {
            var referencedVehicles = await db.Vehicles.AsNoTracking()
                .Where(x => referencedVehicleIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.Brand,
                    x.Model,
                    x.PlateNumber,
                    x.Category,
                    x.Status
                })
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            vehicles = referencedVehicles
                .Concat(vehicles.Where(vehicle => !referencedVehicleIds.Contains(vehicle.Id)))
                .ToList();
        }

        var vehicleById = vehicles.ToDictionary(vehicle => vehicle.Id);

        // Risk evaluation covers active candidates among those fetched, up to MaximumCandidates.
        // Their payments, lessons and exams are loaded in full, not through the capped lists
        // above.
        var riskCandidateIds = candidates
            .Where(x => CandidateRiskPolicy.IsActiveCandidate(x.Status))
            .Select(x => x.Id)
            .Take(MaximumCandidates)
            .ToArray();
        var riskPayments = await (from payment in db.Payments.AsNoTracking()
                                  where riskCandidateIds.Contains(payment.StudentId)
                                  select payment)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Cancelled lessons are excluded, and so are planned lessons that have already started.
        // The policy therefore sees only completed or otherwise recorded lessons and future
        // planned ones.
        var riskLessons = await (from lesson in db.Lessons.AsNoTracking()
                                 where riskCandidateIds.Contains(lesson.StudentId)
                                       && lesson.Status != PlanningStatusPolicy.LessonCancelled
                                       && (lesson.Status != PlanningStatusPolicy.LessonPlanned || lesson.StartsAt >= localNow)
                                 select lesson)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var riskExams = await (from exam in db.Exams.AsNoTracking()
                               where riskCandidateIds.Contains(exam.StudentId)
                               select exam)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A lookup returns an empty sequence for a missing key, so a candidate with no payments,
        // lessons or exams is still evaluated, with empty inputs.
        var riskPaymentsByCandidate = riskPayments.ToLookup(item => item.StudentId);
        var riskLessonsByCandidate = riskLessons.ToLookup(item => item.StudentId);
        var riskExamsByCandidate = riskExams.ToLookup(item => item.StudentId);

        // Most recent audit entries, with Id breaking ties on CreatedAt. One extra row is taken to
        // detect truncation.
        var activities = await db.AuditLogs.AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Take(MaximumActivities + 1)
            .Select(x => new
            {
                x.Id,
                x.UserDisplayName,
                x.ActionKey,
                x.ModuleKey,
                x.Subject,
                x.CreatedAt
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only the first MaximumCandidates rows are projected. The balance is clamped at zero, so
        // a candidate who paid 62000 against a price of 50000 shows 0, and it is 0 whenever
        // finance is excluded.
        var candidateSnapshots = candidates.Take(MaximumCandidates)
            .Select(candidate =>
            {
                var registeredUtc = ToUtc(candidate.RegistrationDate);
                var missingDocuments = MissingDocumentKeys(
                    candidate.PhotosReceived,
                    candidate.BirthCertificateReceived,
                    candidate.ResidenceCertificateReceived,
                    candidate.MedicalCertificateReceived,
                    candidate.BloodTypeCardReceived);
                // The dossier always requires five documents. For example, two missing keys give
                // three received and an incomplete dossier.
                var receivedDocuments = 5 - missingDocuments.Count;
                return new MobileCandidateSnapshot(
                    encodeId("candidate", candidate.Id),
                    Clean(candidate.RegistrationNumber, 64),
                    Clean(candidate.FullName, 160),
                    Clean(candidate.Phone, 40),
                    Clean(candidate.LicenseCategory, 24),
                    Clean(candidate.Status, 48),
                    registeredUtc,
                    includeFinance ? Math.Max(0m, candidate.FinalPrice - candidate.PaidAmount) : 0m,
                    PlanningStatusPolicy.NormalizeProgressStatus(candidate.CodeStatus),
                    PlanningStatusPolicy.NormalizeProgressStatus(candidate.DrivingStatus),
                    null)
                {
                    DossierReceivedDocumentCount = receivedDocuments,
                    DossierRequiredDocumentCount = 5,
                    MissingDocumentKeys = missingDocuments,
                    DossierIsComplete = receivedDocuments == 5
                };
            })
            .ToArray();

        // Each payment's candidate is always present in candidateById, because the payment query
        // was filtered by those ids. The currency is fixed to DZD.
        var paymentSnapshots = payments
            .Select(payment =>
            {
                var candidate = candidateById[payment.StudentId];
                return new MobilePaymentSnapshot(
                    encodeId("payment", payment.Id),
                    encodeId("candidate", payment.StudentId),
                    Clean(candidate.FullName, 160),
                    payment.Amount,
                    "DZD",
                    Clean(payment.Method, 48),
                    Clean(payment.Purpose, 64),
                    Clean(payment.Status, 48),
                    ToUtc(payment.PaidAt));
            })
            .ToArray();

        var lessonSnapshots = lessons
            .Select(lesson =>
            {
                var candidate = candidateById[lesson.StudentId];
                // The instructor lookup cannot miss after the earlier filter. The vehicle resolves
                // to null when the lesson has none or its id is not in vehicleById, and the
                // vehicle id and label are then left empty.
                instructorById.TryGetValue(lesson.InstructorId, out var instructor);
                var vehicle = lesson.VehicleId is int vehicleId && vehicleById.TryGetValue(vehicleId, out var foundVehicle)
                    ? foundVehicle
                    : null;

                // End time is the UTC start plus the clamped duration. A 0-minute lesson ends 1
                // minute after it starts, and a 2000-minute lesson ends 1440 minutes after.
                var startUtc = ToUtc(lesson.StartsAt);
                return new MobileLessonSnapshot(
                    encodeId("lesson", lesson.Id),
                    encodeId("candidate", lesson.StudentId),
                    Clean(candidate.FullName, 160),
                    instructor is null ? string.Empty : Clean(instructor.PublicId, 64),
                    Clean(instructor?.FullName, 160),
                    vehicle is null ? null : encodeId("vehicle", lesson.VehicleId!.Value),
                    vehicle is null ? string.Empty : VehicleLabel(vehicle.Brand, vehicle.Model, vehicle.PlateNumber),
                    Clean(lesson.LessonType, 48),
                    PlanningStatusPolicy.NormalizeLessonStatus(lesson.Status),
                    startUtc,
                    startUtc.AddMinutes(Math.Clamp(lesson.DurationMinutes, 1, 1440)));
            })
            .ToArray();

        var examSnapshots = exams
            .Select(exam =>
            {
                var candidate = candidateById[exam.StudentId];
                // The displayed status comes from both the stored status and the result, and is
                // the same value used in the exam filter above. Center and wilaya are joined, and
                // either one may be empty.
                var effectiveExamStatus = PlanningStatusPolicy.EffectiveExamStatus(exam.Status, exam.Result);
                return new MobileExamSnapshot(
                    encodeId("exam", exam.Id),
                    encodeId("candidate", exam.StudentId),
                    Clean(candidate.FullName, 160),
                    Clean(exam.Type, 48),
                    Clean(effectiveExamStatus, 48),
                    ToUtc(exam.ScheduledAt),
                    JoinNonEmpty(exam.Center, exam.Wilaya, 160));
            })
            .ToArray();

        // Referenced instructors come first in the list, so they survive this cap before
        // unreferenced ones.
        var instructorSnapshots = instructors.Take(MaximumInstructors)
            .Select(instructor => new MobileInstructorSnapshot(
                Clean(instructor.PublicId, 64),
                Clean(instructor.FullName, 160),
                Clean(instructor.Phone, 40),
                instructor.IsActive ? "Active" : "Inactive"))
            .ToArray();

        var vehicleSnapshots = vehicles.Take(MaximumVehicles)
            .Select(vehicle => new MobileVehicleSnapshot(
                encodeId("vehicle", vehicle.Id),
                VehicleLabel(vehicle.Brand, vehicle.Model, vehicle.PlateNumber),
                Clean(vehicle.Category, 24),
                Clean(vehicle.Status, 48)))
            .ToArray();

        // Evaluates each active candidate by rebuilding a Student from the projected columns. When
        // finance is excluded, balance_due signals are dropped. All signals are ranked by
        // severity, then by longest wait, then by candidate id and type, and the ranked list is
        // cut to MaximumRisks.
        var risks = candidates
            .Where(candidate => CandidateRiskPolicy.IsActiveCandidate(candidate.Status))
            .Take(MaximumCandidates)
            .SelectMany(candidate =>
            {
                var signals = CandidateRiskPolicy.Evaluate(
                    new Student
                    {
                        Id = candidate.Id,
                        RegistrationNumber = candidate.RegistrationNumber,
                        FullName = candidate.FullName,
                        Phone = candidate.Phone,
                        LicenseCategory = candidate.LicenseCategory,
                        Status = candidate.Status,
                        RegistrationDate = candidate.RegistrationDate,
                        FinalPrice = candidate.FinalPrice,
                        CodeStatus = candidate.CodeStatus,
                        DrivingStatus = candidate.DrivingStatus,
                        PhotosReceived = candidate.PhotosReceived,
                        BirthCertificateReceived = candidate.BirthCertificateReceived,
                        ResidenceCertificateReceived = candidate.ResidenceCertificateReceived,
                        MedicalCertificateReceived = candidate.MedicalCertificateReceived,
                        BloodTypeCardReceived = candidate.BloodTypeCardReceived
                    },
                    riskPaymentsByCandidate[candidate.Id],
                    riskLessonsByCandidate[candidate.Id],
                    riskExamsByCandidate[candidate.Id],
                    localNow.Date);

                // One candidate can raise several signals, so the risk id pairs the candidate id
                // with the signal type.
                var candidateId = encodeId("candidate", candidate.Id);
                return signals
                    .Where(signal => includeFinance || signal.Type != "balance_due")
                    .Select(signal => new MobileCandidateRiskSnapshot(
                    $"{candidateId}:{signal.Type}",
                    candidateId,
                    signal.Type,
                    signal.Severity,
                    signal.WaitingDays,
                    signal.MissingDocumentCount,
                    signal.Amount,
                    signal.Amount is null ? null : "DZD",
                    signal.ExamType,
                    signal.AttemptCount,
                    signal.LastActivityAt is { } lastActivity ? ToUtc(lastActivity) : null));
            })
            .OrderByDescending(item => SeverityRank(item.Severity))
            .ThenByDescending(item => item.WaitingDays)
            .ThenBy(item => item.CandidateId)
            .ThenBy(item => item.Type)
            .Take(MaximumRisks)
            .ToArray();

        var activitySnapshots = activities.Take(MaximumActivities)
            .Select(item => new MobileActivitySnapshot(
                encodeId("activity", item.Id),
                Clean(item.UserDisplayName, 120),
                Clean(item.ActionKey, 64),
                Clean(item.ModuleKey, 64),
                Clean(item.Subject, 160),
                ToUtc(item.CreatedAt)))
            .ToArray();

        // Each entry gives the projected count and a truncation flag. The risk entry uses the
        // candidate truncation flag. The activity flag compares against
        // MobileEntitySyncCatalog.ActivityLimit rather than MaximumActivities.
        var counts = new[]
        {
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.EntityType,
                Math.Min(candidates.Count, MaximumCandidates),
                candidates.Count > MaximumCandidates),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.PaymentEntityType,
                Math.Min(payments.Count, MaximumPayments),
                payments.Count > MaximumPayments),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.LessonEntityType,
                Math.Min(lessons.Count, MaximumLessons),
                lessons.Count > MaximumLessons),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.ExamEntityType,
                Math.Min(exams.Count, MaximumExams),
                exams.Count > MaximumExams),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.InstructorEntityType,
                Math.Min(instructors.Count, MaximumInstructors),
                instructors.Count > MaximumInstructors),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.VehicleEntityType,
                Math.Min(vehicles.Count, MaximumVehicles),
                vehicles.Count > MaximumVehicles),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.CandidateRiskEntityType,
                risks.Length,
                candidates.Count > MaximumCandidates),
            new MobileProjectedEntityCount(
                MobileEntitySyncCatalog.ActivityEntityType,
                activitySnapshots.Length,
                activities.Count > MobileEntitySyncCatalog.ActivityLimit)
        };

        return new MobileOperationalSnapshotProjection(
            school,
            candidateSnapshots,
            paymentSnapshots,
            lessonSnapshots,
            examSnapshots,
            instructorSnapshots,
            vehicleSnapshots,
            risks,
            activitySnapshots,
            finance,
            counts);
    }

    /// <summary>
    /// Brand and model are joined and capped at 120 characters, then joined with the plate and
    /// capped at 160. For example, Renault, Clio and AB-12 give "Renault · Clio · AB-12".
    /// </summary>
    private static string VehicleLabel(string brand, string model, string plate)
        => JoinNonEmpty(JoinNonEmpty(brand, model, 120), plate, 160);

    /// <summary>
    /// Blank parts are skipped and the others trimmed before joining with a middle dot. ("Oran", "
    /// ") gives "Oran", and two blank parts give an empty string.
    /// </summary>
    private static string JoinNonEmpty(string first, string second, int maximumLength)
    {
        var value = string.Join(
            " · ",
            new[] { first, second }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
        return Clean(value, maximumLength);
    }

    /// <summary>
    /// Null or whitespace gives an empty string. Otherwise, runs of whitespace collapse to single
    /// spaces and the ends are trimmed before the value is cut to maximumLength characters. For
    /// example, "  Driving   school " becomes "Driving school".
    /// </summary>
    private static string Clean(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var normalized = string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return normalized.Length <= maximumLength ? normalized : normalized[..maximumLength];
    }

    /// <summary>
    /// Keys are added in a fixed document order, so clients receive them in the same sequence each
    /// time.
    /// </summary>
    private static IReadOnlyList<string> MissingDocumentKeys(
        bool photosReceived,
        bool birthCertificateReceived,
        bool residenceCertificateReceived,
        bool medicalCertificateReceived,
        bool bloodTypeCardReceived)
    {
        var missing = new List<string>(5);
        if (!photosReceived) missing.Add("identity_photos");
        if (!birthCertificateReceived) missing.Add("birth_certificate");
        if (!residenceCertificateReceived) missing.Add("residence_certificate");
        if (!medicalCertificateReceived) missing.Add("medical_certificate");
        if (!bloodTypeCardReceived) missing.Add("blood_type_card");
        return missing;
    }

    /// <summary>
    /// Stored values are Algeria business-local times, and this converts each one to UTC for the
    /// snapshot.
    /// </summary>
    private static DateTime ToUtc(DateTime value) => AlgeriaBusinessTime.ToUtc(value);

    /// <summary>
    /// Sort weight for risk severity: critical ranks above warning, and any other value ranks
    /// lowest, on par with the rest.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "critical" => 3,
        "warning" => 2,
        _ => 1
    };
}
