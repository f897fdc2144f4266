/*
 * Runs candidate creation, name validation, archiving, dossier completeness, the journey timeline,
 * global search and the action centre against a fresh test database per test. The constructor
 * installs a fresh licence state and signs the admin in to both the permission and the audit
 * service. Helpers add an instructor and build candidates with a fixed price and part payment.
 * Create swaps the editor dialog for a delegate that types a name and phone and confirms. The
 * class shares the "Data" collection with the other tests that set the signed-in user.
 */
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// The candidate jobs through their view models, on a database made as at start-up, with the
/// administrator signed in as the program's login does.
/// </summary>
[Collection("Data")]
public sealed class CandidatesTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly AppLanguageService _language = new();

    public CandidatesTests()
    {
        // A fresh licence state is installed before the user, so no state left behind by another
        // test in the collection applies here.
        AppPermissionService.SetLicenseAccessState(new LicenseAccessState());
        AppPermissionService.SetCurrentUser(_db.Admin);
        // The audit service keeps its own signed-in user, which is set alongside the permission
        // service's.
        AuditLogService.SetCurrentUser(_db.Admin);
    }

    /// <summary>
    /// The signed-in users are not cleared here; each test's constructor sets them again.
    /// </summary>
    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Adds one instructor and returns its generated id, which lessons need.
    /// </summary>
    private int Instructor() => _db.Add(new Instructor { FullName = "Yacine Ould" })[0].Id;

    /// <summary>
    /// Every candidate costs 40000 with 27500 paid, leaving 12500. The documents flag sets all five
    /// document flags together. The registration number is built from the name.
    /// </summary>
    private static Student Candidate(string name, string phone, bool documents = false) => new()
    {
        FullName = name, Phone = phone, RegistrationNumber = "R-" + name, FinalPrice = 40000, PaidAmount = 27500,
        PhotosReceived = documents, BirthCertificateReceived = documents, ResidenceCertificateReceived = documents,
        MedicalCertificateReceived = documents, BloodTypeCardReceived = documents
    };

    /// <summary>Fills the editor as the user would, checks duplicates as the dialog's save does.</summary>
    private static async Task<string?> Create(StudentsViewModel students, string name, string phone)
    {
        // The warning is captured inside the delegate because NewCommand does not return it.
        string? warning = null;
        // The host receives the editor's view model; returning true stands for the user confirming
        // the dialog.
        students.EditDialogHost = async editor =>
        {
            editor.FullName = name;
            editor.Phone = phone;
            warning = await editor.CheckDuplicateWarningAsync();
            return true;
        };
        // The command opens the host and saves what it filled in.
        await students.NewCommand.ExecuteAsync(null);
        return warning;
    }

    [Fact]
    public async Task A_new_candidate_gets_a_dossier_number_and_the_same_phone_again_is_warned_about()
    {
        var students = new StudentsViewModel(_db.Factory, _language);

        // The first candidate has no one to clash with, so no warning comes back.
        Assert.Null(await Create(students, "Amine Benali", "0555 12 34 56"));
        var created = Assert.Single(students.Students);
        // The expected number is a prefix, the current year in Algeria's business time, then four
        // characters from a set that leaves out I, O, 0 and 1.
        Assert.Matches($"^AB-{AlgeriaBusinessTime.Today.Year}-[A-HJ-NP-Z2-9]{{4}}$", created.RegistrationNumber);

        // The same subscriber digits, written with the +213 country code and different spacing,
        // still produce a warning naming the first candidate and that candidate's dossier number.
        var warning = await Create(students, "Karim Saidi", "+213 555 123 456");
        Assert.Contains($"Amine Benali ({created.RegistrationNumber})", warning);
        using var db = _db.Factory.CreateDbContext();
        // Both saves went through, because the host confirmed despite the warning; each save wrote
        // one candidate_created audit row.
        Assert.Equal(2, db.AuditLogs.Count(log => log.ActionKey == "candidate_created"));
    }

    [Fact]
    public async Task A_candidate_without_a_name_is_not_saved()
    {
        var students = new StudentsViewModel(_db.Factory, _language);

        // A name of only spaces counts as missing, so nothing is stored.
        await Create(students, "  ", "0555123456");

        using var db = _db.Factory.CreateDbContext();
        Assert.Empty(db.Students);
    }

    [Fact]
    public async Task An_archived_candidate_leaves_the_list_and_shows_in_the_archives_with_its_history()
    {
        var (kept, archived) = (Candidate("Amine Benali", "0555123456"), Candidate("Karim Saidi", "0661234567"));
        _db.Add(kept, archived);
        // A lesson three days back gives the archived candidate a history to show.
        _db.Add(new Lesson { StudentId = archived.Id, InstructorId = Instructor(), StartsAt = AlgeriaBusinessTime.Today.AddDays(-3), DurationMinutes = 60 });
        var students = new StudentsViewModel(_db.Factory, _language);

        await students.ArchiveManyAsync([archived]);
        var archives = new ArchivesViewModel(_db.Factory, _language);
        await archives.LoadAsync();

        Assert.Equal(kept.Id, Assert.Single(students.Students).Id);
        var item = Assert.Single(archives.Candidates);
        // The history counts one lesson, no exams and no payments; the 27500 paid amount has no
        // payment rows behind it.
        Assert.Equal((archived.Id, 1, 0, 0), (item.Id, item.LessonCount, item.ExamCount, item.PaymentCount));
    }

    [Fact]
    public async Task Dossiers_are_complete_in_progress_or_incomplete_from_their_five_documents()
    {
        var partial = Candidate("Nadia Cherif", "0770123456");
        partial.PhotosReceived = partial.MedicalCertificateReceived = true;
        // All five documents, two of five, and none give one dossier in each state.
        _db.Add(Candidate("Amine Benali", "0555123456", documents: true), partial, Candidate("Karim Saidi", "0661234567"));
        var dossiers = new DossiersViewModel(_db.Factory, _language);

        await dossiers.LoadAsync();

        Assert.Equal((1, 1, 1), (dossiers.CompleteCount, dossiers.InProgressCount, dossiers.IncompleteCount));
        // The progress label is the number of documents received over five.
        Assert.Equal("2 / 5", dossiers.Dossiers.Single(item => item.Id == partial.Id).ProgressLabel);
    }

    [Fact]
    public async Task The_journey_follows_payments_lessons_and_exams()
    {
        // A paid-up candidate with a past payment, a past lesson and a passed "Code" exam.
        var student = Candidate("Amine Benali", "0555123456", documents: true);
        _db.Add(student);
        _db.Add(new Payment { StudentId = student.Id, Amount = 40000, PaidAt = AlgeriaBusinessTime.Today.AddDays(-20) });
        _db.Add(new Lesson { StudentId = student.Id, InstructorId = Instructor(), LessonType = "Code", StartsAt = AlgeriaBusinessTime.Today.AddDays(-15), DurationMinutes = 60 });
        _db.Add(new Exam { StudentId = student.Id, Type = "Code", ScheduledAt = AlgeriaBusinessTime.Today.AddDays(-5), Result = "Reussi" });
        var details = new StudentDetailsViewModel(student, _language, _db.Factory);

        await details.LoadTimelineAsync();

        // Of the seven stages, the first four are completed, the fifth is current and the last two
        // are locked.
        Assert.Equal(
            [JourneyStageState.Completed, JourneyStageState.Completed, JourneyStageState.Completed, JourneyStageState.Completed,
             JourneyStageState.Current, JourneyStageState.Locked, JourneyStageState.Locked],
            details.JourneyStages.Select(stage => stage.State));
        // After the passed "Code" exam, the active stage expects results for the "Creneau" exam
        // type.
        Assert.Equal("Creneau", details.ActiveJourneyStage?.ResultExamType);
    }

    [Fact]
    public async Task Global_search_finds_a_candidate_by_name_and_by_phone_but_not_an_archived_one()
    {
        var archived = Candidate("Amine Saidi", "0661234567");
        // Same first name as the active candidate, so the search must tell the two apart by
        // status.
        archived.Status = StudentStatuses.Archived;
        _db.Add(Candidate("Amine Benali", "0555123456"), archived);

        // A new view model for each query. Setting SearchText starts the search without waiting,
        // so the helper polls HasSearched every 20 ms, up to 250 times (about five seconds),
        // before reading the titles.
        async Task<string[]> Search(string text)
        {
            var search = new GlobalSearchViewModel(_db.Factory, _language);
            search.SearchText = text;
            for (var wait = 0; wait < 250 && !search.HasSearched; wait++) await Task.Delay(20);
            return search.Results.Select(result => result.Title).ToArray();
        }

        // The lower-case query matches the active candidate's name; the archived candidate with
        // the same first name is left out.
        Assert.Equal(["Amine Benali"], await Search("amine"));
        // A leading part of the phone number finds the candidate too.
        Assert.Equal(["Amine Benali"], await Search("0555"));
    }

    [Fact]
    public async Task The_action_centre_lists_missing_documents_and_plans_the_day()
    {
        var student = Candidate("Amine Benali", "0555123456");
        // Registered 20 days ago with no documents, so the candidate belongs in the
        // missing-documents list.
        student.RegistrationDate = AlgeriaBusinessTime.Today.AddDays(-20);
        _db.Add(student);
        var centre = new CandidateActionCenterViewModel(_db.Factory, _language);
        // Starts at -1 so that "never announced" can be told apart from an announced count of
        // zero.
        var announcedDocumentsCount = -1;
        centre.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(centre.DocumentsCount))
            {
                announcedDocumentsCount = centre.DocumentsCount;
            }
        };

        await centre.LoadAsync();

        Assert.False(centre.HasLoadError);
        Assert.Equal(student.Id, Assert.Single(centre.Items).Student.Id);
        // The count must arrive through a change notification, not only be set, for a bound badge
        // to update.
        Assert.Equal(1, announcedDocumentsCount);
        // Loading also builds the day's plan, which must carry a missing-documents recommendation
        // for this candidate.
        Assert.Contains(centre.LatestPlan!.Recommendations, item => item.Kind == AutoPilotRecommendationKind.MissingDocuments && item.StudentId == student.Id);
    }

    [Fact]
    public async Task The_action_centre_filters_by_category_and_search_as_its_toggles_ask()
    {
        var first = Candidate("Amine Benali", "0555123456");
        var second = Candidate("Karim Saadi", "0661234567");
        first.RegistrationDate = second.RegistrationDate = AlgeriaBusinessTime.Today.AddDays(-20);
        _db.Add(first, second);
        var centre = new CandidateActionCenterViewModel(_db.Factory, _language);
        await centre.LoadAsync();

        // Neither candidate has exams, so the exams filter shows nothing.
        centre.SetFilterCommand.Execute("exams");
        Assert.Empty(centre.Items);
        // Both candidates lack documents, so both show under that filter.
        centre.SetFilterCommand.Execute("documents");
        Assert.True(centre.IsDocumentsFilter);
        Assert.Equal(2, centre.Items.Count);
        // The search narrows the active filter's list, case-insensitively.
        centre.SearchText = "karim";
        Assert.Equal(second.Id, Assert.Single(centre.Items).Student.Id);
        centre.SearchText = string.Empty;
        // A null filter goes back to showing all.
        centre.SetFilterCommand.Execute(null);
        Assert.True(centre.IsAllFilter);
        Assert.Equal(2, centre.Items.Count);
    }
}
