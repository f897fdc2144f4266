/*
 * Drives the training modules' view models from command to database, with a fresh test database
 * for each test. The constructor grants the license and the administrator through the static
 * permission service, then adds two students, two instructors and one vehicle. Dispose clears the
 * user and drops the database. Each EditDialogHost, built by Plan or inline, fills the editor and
 * returns true like a confirming user, so NewCommand or EditCommand saves through the module's own
 * rules. Tests then check the module's lists as well as the stored rows and audit entries.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// Lessons, exams, instructors, vehicles and permit types, each from its module view model down to
/// the database; the dialog hosts play the user filling in the form and confirming it.
/// </summary>
[Collection("Data")]
public sealed class TrainingTests : IDisposable
{
    /// <summary>
    /// Computed once when the class loads; a start tomorrow keeps the scheduling cases clear of the
    /// rule that refuses past starts.
    /// </summary>
    private static readonly DateTime Tomorrow = AlgeriaBusinessTime.Today.AddDays(1);
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own database.
    /// </summary>
    private readonly TestDatabase _data = new();
    private readonly AppLanguageService _language = new();
    private readonly Student _amine;
    private readonly Student _sara;
    private readonly Instructor _yacine;
    private readonly Instructor _nadia;
    private readonly Vehicle _clio;

    public TrainingTests()
    {
        // Permission state is static and shared by the whole collection; Dispose clears the user
        // again.
        AppPermissionService.SetLicenseAccessState(_data.License);
        AppPermissionService.SetCurrentUser(_data.Admin);
        (_amine, _sara) = (new Student { RegistrationNumber = "PV-001", FullName = "Amine Saidi", FinalPrice = 30000m },
            new Student { RegistrationNumber = "PV-002", FullName = "Sara Benali" });
        (_yacine, _nadia) = (new Instructor { FullName = "Yacine Hamdi" }, new Instructor { FullName = "Nadia Brahimi" });
        _clio = new Vehicle { PlateNumber = "01234-116-16", Brand = "Renault", Model = "Clio 4" };
        // Tests read the Id of these entities, so they are added here, before any view model opens
        // a dialog.
        _data.Add(_amine, _sara);
        _data.Add(_yacine, _nadia);
        _data.Add(_clio);
    }

    public void Dispose()
    {
        AppPermissionService.ClearCurrentUser();
        _data.Dispose();
    }

    [Fact]
    public async Task A_lesson_is_planned_for_a_candidate_an_instructor_and_a_vehicle()
    {
        // The host fills the editor with the first candidate, instructor and vehicle and a 10:00
        // start tomorrow, then confirms.
        var lessons = new LessonsViewModel(_data.Factory, _language) { EditDialogHost = Plan(_amine, _yacine, _clio, Tomorrow.AddHours(10)) };

        await lessons.NewCommand.ExecuteAsync(null);

        var item = Assert.Single(lessons.Lessons);
        // The vehicle label is the plate, then a dash, then brand and model.
        Assert.Equal(("Amine Saidi", "Yacine Hamdi", "01234-116-16 - Renault Clio 4", PlanningStatusPolicy.LessonPlanned, Tomorrow.AddHours(10)),
            (item.StudentName, item.InstructorName, item.VehicleLabel, item.Status, item.StartsAt));
        await using var db = _data.Factory.CreateDbContext();
        // Saving also writes a lesson_created audit row carrying the new lesson's id.
        Assert.True(await db.AuditLogs.AnyAsync(log => log.ActionKey == "lesson_created" && log.EntityId == item.Id));
    }

    [Theory]
    [InlineData("past start", "ScheduleStartMustNotBePast")]
    [InlineData("instructor busy", "ScheduleInstructorConflict")]
    [InlineData("vehicle busy", "ScheduleVehicleConflict")]
    [InlineData("driving without vehicle", "ScheduleVehicleRequired")]
    [InlineData("slot of a cancelled lesson", null)]
    public async Task A_lesson_is_refused_by_the_schedule_rules(string situation, string? refusal)
    {
        var start = Tomorrow.AddHours(10);
        // The stored lesson always takes the same vehicle, and only the instructor case also gives
        // it the same instructor. Each conflict check is therefore hit alone, and a cancelled
        // lesson on that vehicle must leave the slot free.
        if (situation != "past start" && situation != "driving without vehicle")
        {
            // A planned (or cancelled) lesson from 10:30 that shares the instructor or the vehicle.
            _data.Add(new Lesson
            {
                StudentId = _sara.Id, InstructorId = situation == "instructor busy" ? _yacine.Id : _nadia.Id, VehicleId = _clio.Id,
                StartsAt = start.AddMinutes(30), Status = situation == "slot of a cancelled lesson" ? "Annulee" : "Planifiee"
            });
        }

        // Without a vehicle Plan sets VehicleId to 0, and the past case asks for 10:00 yesterday.
        var lessons = new LessonsViewModel(_data.Factory, _language)
        {
            EditDialogHost = Plan(_amine, _yacine, situation == "driving without vehicle" ? null : _clio,
                situation == "past start" ? AlgeriaBusinessTime.Today.AddDays(-1).AddHours(10) : start)
        };
        await lessons.NewCommand.ExecuteAsync(null);

        await using var db = _data.Factory.CreateDbContext();
        // A refused plan leaves no lesson for this candidate; the setup lesson belongs to the
        // other candidate and is not counted.
        Assert.Equal(refusal is null, await db.Lessons.AnyAsync(lesson => lesson.StudentId == _amine.Id));
        // The status message holds the localized refusal, or the localized 'Save' text after a
        // successful save.
        Assert.Equal(refusal is null ? _language["Save"] : _language[refusal], lessons.StatusMessage);
    }

    [Fact]
    public async Task An_exam_is_scheduled_then_its_result_moves_the_candidate_on()
    {
        // Only date, time and centre are set, so the type, status and result checked below come
        // from what the editor gives a new exam for this candidate.
        var exams = new ExamsViewModel(_data.Factory, _language)
        {
            EditDialogHost = editor =>
            {
                editor.ExamDate = Tomorrow;
                // '08:30' on tomorrow's date gives the 8.5-hour offset expected below.
                editor.ExamTimeText = "08:30";
                editor.Center = "Centre de Bab Ezzouar";
                return Task.FromResult(true);
            }
        };
        await exams.NewForStudentAsync(_amine.Id);
        var planned = Assert.Single(exams.Exams);
        Assert.Equal(("Amine Saidi", "Code", "Planifie", "En attente", Tomorrow.AddHours(8.5)),
            (planned.StudentName, planned.Type, planned.Status, planned.Result, planned.ScheduledAt));

        // EditCommand acts on the selected exam, so it is selected first; the host is swapped so
        // the second dialog only sets the result.
        exams.SelectedExam = planned;
        exams.EditDialogHost = editor =>
        {
            editor.Result = "Reussi";
            return Task.FromResult(true);
        };
        await exams.EditCommand.ExecuteAsync(null);

        // Recording a pass moves the status to 'Reussi' too, and the candidate's code status
        // follows it.
        Assert.Equal(("Reussi", "Reussi"), (exams.Exams[0].Status, exams.Exams[0].Result));
        await using var db = _data.Factory.CreateDbContext();
        Assert.Equal("Reussi", (await db.Students.SingleAsync(student => student.Id == _amine.Id)).CodeStatus);
        // The exams module logs one entry per save: creation first, then the update.
        Assert.Equal(["exam_created", "exam_updated"], await db.AuditLogs.Where(log => log.ModuleKey == "exams").Select(log => log.ActionKey).ToListAsync());
    }

    /// <summary>
    /// The editor keeps one consistent status and result pair; a pending exam may keep the past
    /// start it already had but not move to another past date, while a recorded result may.
    /// </summary>
    [Theory]
    [InlineData("scheduled", "pending", 1, 0, "Planifie", "En attente", "")]
    [InlineData("Planifie", "passed", 1, 0, "Reussi", "Reussi", "")]
    [InlineData("Annule", "Echoue", 1, 0, "Annule", "En attente", "")]
    [InlineData("Planifie", "En attente", -1, 0, "Planifie", "En attente", "")]
    [InlineData("Planifie", "En attente", -1, -1, "Planifie", "En attente", "ScheduleStartMustNotBePast")]
    [InlineData("Planifie", "Absent", -1, -1, "Absent", "Absent", "")]
    public void An_exam_keeps_a_consistent_status_and_result(string status, string result, int days, int moved, string savedStatus, string savedResult, string refusal)
    {
        // Id 7 gives the editor an exam that is already stored; days places its start relative to
        // today at 09:00.
        var stored = new Exam { Id = 7, StudentId = _amine.Id, Status = status, Result = result, ScheduledAt = AlgeriaBusinessTime.Today.AddDays(days).AddHours(9) };

        var editor = ExamEditViewModel.FromEntity(stored, _language, [new ExamStudentOption(_amine.Id, "Amine Saidi", "PV-001", "B")]);
        // moved 0 keeps the stored date and -1 moves it one day earlier, so with days -1 the new
        // date is two days ago.
        editor.ExamDate = stored.ScheduledAt.Date.AddDays(moved);

        // Rows one and two map English aliases to the stored values, and row three resets a failed
        // result to pending under a cancelled status. Row six shows an 'Absent' result carrying
        // its status along and allowing the past date.
        Assert.Equal((savedStatus, savedResult), (editor.ToEntity().Status, editor.ToEntity().Result));
        // An empty refusal column means the editor reports no message at all.
        Assert.Equal(refusal.Length == 0 ? string.Empty : _language[refusal], editor.ValidationMessage);
    }

    [Fact]
    public async Task An_instructor_and_a_vehicle_are_saved()
    {
        var instructors = new InstructorsViewModel(_data.Factory, _language)
        {
            EditDialogHost = editor =>
            {
                // The surrounding spaces are expected to be trimmed, because the query below looks
                // for the bare name.
                editor.FullName = " Karim Ouali ";
                editor.Phone = "0661 23 45 67";
                // C is ticked before B, yet the categories are stored as 'B, C', not in the order
                // they were clicked.
                editor.LicenseCategoryOptions.Single(option => option.Code == "C").IsSelected = true;
                editor.LicenseCategoryOptions.Single(option => option.Code == "B").IsSelected = true;
                return Task.FromResult(true);
            }
        };
        var vehicles = new VehiclesViewModel(_data.Factory, _language)
        {
            EditDialogHost = editor =>
            {
                editor.PlateNumber = "00456-119-31";
                editor.Brand = "Renault Trucks";
                editor.Model = "Premium";
                // Detection reads brand and model and gives kind Truck and permit C, as checked
                // below.
                editor.DetectVehicleTypeCommand.Execute(null);
                return Task.FromResult(true);
            }
        };

        await instructors.NewCommand.ExecuteAsync(null);
        await vehicles.NewCommand.ExecuteAsync(null);

        await using var db = _data.Factory.CreateDbContext();
        var karim = await db.Instructors.SingleAsync(instructor => instructor.FullName == "Karim Ouali");
        Assert.Equal(("B, C", true), (karim.LicenseCategories, karim.IsActive));
        var truck = await db.Vehicles.SingleAsync(vehicle => vehicle.PlateNumber == "00456-119-31");
        Assert.Equal(("Truck", "C"), (truck.VehicleKind, truck.Category));
        // After saving, the instructor list holds the new row and the vehicles module selects the
        // new vehicle.
        Assert.Contains(instructors.Instructors, instructor => instructor.Id == karim.Id);
        Assert.Equal(truck.Id, vehicles.SelectedVehicle?.Id);
    }

    /// <summary>
    /// Detection fills kind and permit from brand and model, keeps a kind the user chose while
    /// typing, and an explicit request overrides it.
    /// </summary>
    [Fact]
    public void A_vehicle_type_is_suggested_but_a_chosen_kind_survives_typing()
    {
        // Setting brand and model alone already fills in kind and permit.
        var editor = new VehicleEditViewModel(_language) { Brand = "Kawasaki", Model = "Z900" };
        Assert.Equal(("Motorcycle", "A"), (editor.VehicleKind, editor.Category));

        // A kind the user sets then survives a model change that would otherwise trigger detection
        // again.
        editor.VehicleKind = "Car";
        editor.Model = "Z650";
        Assert.Equal("Car", editor.VehicleKind);

        // Only an explicit request replaces the chosen kind.
        editor.DetectVehicleTypeCommand.Execute(null);
        Assert.Equal(("Motorcycle", "A"), (editor.VehicleKind, editor.Category));
    }

    [Fact]
    public async Task A_vehicle_profile_keeps_its_mileage_maintenance_and_fuel()
    {
        // One lesson finished two days ago and one is planned for tomorrow, which gives two
        // lessons with one upcoming.
        _data.Add(
            new Lesson { StudentId = _amine.Id, InstructorId = _yacine.Id, VehicleId = _clio.Id, StartsAt = AlgeriaBusinessTime.Today.AddDays(-2).AddHours(9), Status = "Terminee" },
            new Lesson { StudentId = _amine.Id, InstructorId = _yacine.Id, VehicleId = _clio.Id, StartsAt = Tomorrow.AddHours(9) });
        // Each dialog takes the next action in order. There are five actions for four
        // administrator requests because the clerk's refused attempt still opens the dialog and
        // uses up the 500 km entry.
        var entries = new Queue<Action<VehicleOperationEditViewModel>>([
            editor => editor.OdometerKm = 500,
            editor => editor.OdometerKm = 10000,
            editor => (editor.RecordType, editor.Cost, editor.NextDueKm) = ("Vidange", 6000m, 10500),
            editor => (editor.Liters, editor.Cost, editor.OdometerKm) = (40m, 4000m, 10000),
            editor => (editor.Liters, editor.Cost, editor.OdometerKm) = (50m, 5000m, 10800)]);
        var profile = new VehicleProfileViewModel(_clio, _language, _data.Factory)
        {
            EditRecordDialogHost = editor =>
            {
                entries.Dequeue()(editor);
                return Task.FromResult(true);
            },
            DemandOperation = new OperationAuthorizationGate(_data.License, _data.Session).Demand
        };

        // A clerk with backup rights, not an administrator, is refused the vehicle's records.
        _data.Session.Apply(_data.Add(new User { UserName = "clerk", CanManageBackups = true })[0]);
        // The refused request saves nothing, so there is no mileage entry.
        await profile.AddMileageCommand.ExecuteAsync(null);
        Assert.Empty(profile.MileageEntries);
        // From here the queue gives 10,000 km, an oil change costing 6,000 due at 10,500 km, then
        // fills of 40 L at 10,000 km and 50 L at 10,800 km.
        _data.Session.Apply(_data.Admin);

        await profile.AddMileageCommand.ExecuteAsync(null);
        await profile.AddMaintenanceCommand.ExecuteAsync(null);
        await profile.AddFuelCommand.ExecuteAsync(null);
        await profile.AddFuelCommand.ExecuteAsync(null);

        // The six timeline items are one mileage entry, one maintenance record, two fuel entries
        // and the two lessons.
        Assert.Equal((1, 1, 2, 6), (profile.MileageEntries.Count, profile.MaintenanceRecords.Count, profile.FuelEntries.Count, profile.Timeline.Count));
        // Fuel cost is 4,000 plus 5,000, and consumption is 90 litres over the 800 km between the
        // fills, or 11.25 per 100 km.
        Assert.Equal((10800, 9000m, 6000m, 11.25), (profile.CurrentMileage, profile.FuelCost, profile.MaintenanceCost, profile.AverageConsumption));
        // The oil change was due at 10,500 km and the odometer shows 10,800.
        Assert.Equal(82, profile.HealthScore);
        Assert.Equal((2, 1, "Amine Saidi", "Yacine Hamdi"), (profile.TotalLessons, profile.UpcomingLessons, profile.Schedule[0].StudentName, profile.Schedule[0].InstructorName));
        // One completed lesson of the two the candidate has: half of the 30,000 DA price.
        Assert.Equal(15000m, profile.EstimatedRevenue);
    }

    [Fact]
    public async Task A_permit_type_tariff_is_edited_then_priced_into_a_new_candidate()
    {
        // The B tariff is set directly in the database first; its 20 code hours and 25 driving
        // hours make the 45 total checked at the end.
        await using (var seeded = _data.Factory.CreateDbContext())
        {
            var permitB = await seeded.PermitTypes.SingleAsync(permit => permit.Category == "B");
            (permitB.BasePrice, permitB.TrainingPeriodMonths, permitB.CodeHoursRequired, permitB.DrivingHoursRequired) = (30000m, 4, 20, 25);
            await seeded.SaveChangesAsync();
        }
        var permits = new PermitTypesViewModel(_data.Factory, _language)
        {
            EditDialogHost = editor =>
            {
                // Only price and Arabic name change, so the hours stay as seeded.
                editor.BasePrice = 34000m;
                editor.DisplayNameAr = "رخصة ب";
                return Task.FromResult(true);
            }
        };
        // LoadAsync fills PermitTypes, which must happen before an item can be selected and
        // edited.
        await permits.LoadAsync();
        permits.SelectedPermitType = permits.PermitTypes.Single(permit => permit.Category == "B");
        await permits.EditCommand.ExecuteAsync(null);

        // The candidate list reads the permit types the permits module holds, as the shell wires it.
        var students = new StudentsViewModel(_data.Factory, _language)
        {
            PermitTypeProvider = () => permits.PermitTypes,
            EditDialogHost = editor =>
            {
                editor.FullName = "Lina Kaci";
                return Task.FromResult(true);
            }
        };
        // The new candidate takes permit B and the edited price of 34,000 as both base and final
        // price, read from the list the permits module holds after its edit.
        await students.NewCommand.ExecuteAsync(null);

        await using var db = _data.Factory.CreateDbContext();
        var lina = await db.Students.SingleAsync(student => student.FullName == "Lina Kaci");
        Assert.Equal(("B", 34000m, 34000m), (lina.LicenseCategory, lina.BasePrice, lina.FinalPrice));
        Assert.Equal(("رخصة ب", 45), (permits.SelectedPermitType!.DisplayNameAr, permits.TotalRequiredHours));
        // The edit is audited as permit_type_updated with the permit type's id.
        Assert.True(await db.AuditLogs.AnyAsync(log => log.ActionKey == "permit_type_updated" && log.EntityId == permits.SelectedPermitType.Id));
    }

    [Fact]
    public async Task A_practice_exam_draws_the_school_questions_and_scores_each_answer()
    {
        // Twelve questions, only the first ten of them active, with the correct answer cycling
        // through i % 3.
        _data.Add(Enumerable.Range(1, 12).Select(i => new DrivingQuestion
        {
            SourceKey = $"db-{i}", CategoryKey = "signs", QuestionFr = $"Question {i}",
            Answer1Fr = "a", Answer2Fr = "b", Answer3Fr = "c", CorrectIndex = i % 3, IsActive = i <= 10
        }).ToArray());
        var practice = new PracticeExamViewModel(_language, _data.Factory);
        await practice.LoadAsync();
        practice.StartTestCommand.Execute(null);

        // Exam mode: each answer is recorded and moves on; seven right and two wrong out of nine.
        for (var question = 0; question < 9; question++)
        {
            // The answers at positions 2 and 5 are wrong, so the nine answers score 7 of 9.
            Answer(practice, correct: question is not (2 or 5));
        }

        Assert.Equal(10, practice.Questions.Count);
        Assert.All(practice.Questions, question => Assert.StartsWith("db-", question.Id));
        // Each exam-mode answer moves on, so the index reaches 9, and seven right answers already
        // meet the pass mark.
        Assert.Equal(("7/9", 9, true), (practice.ScoreText, practice.CurrentIndex, practice.FinalResultPassed));
        Assert.False(practice.IsExamFinished);

        // Ending the round in exam mode plays the system sound, which has no runtime here, so the
        // last question is answered in study mode, which ends the round too.
        practice.IsStudyMode = true;
        // In study mode this tenth answer ends the round, leaving 8 right and 2 wrong.
        Answer(practice, correct: true);
        Assert.Equal((true, 8, 2), (practice.IsExamFinished, practice.CorrectAnswers, practice.WrongAnswers.Count));
    }

    [Fact]
    public async Task A_practice_draw_short_of_questions_for_its_permit_repeats_none()
    {
        // Four questions for permit A, two per topic.
        _data.Add(new[] { "signs", "signs", "safety", "safety" }.Select((topic, i) => new DrivingQuestion
        {
            SourceKey = $"a-{i}", CategoryKey = topic, PermitCategories = "A", QuestionFr = $"Question {i}",
            Answer1Fr = "a", Answer2Fr = "b", Answer3Fr = "c", IsActive = true
        }).ToArray());
        var practice = new PracticeExamViewModel(_language, _data.Factory);
        await practice.LoadAsync();

        // Only two questions match permit A and topic signs, yet the draw holds all four, each of
        // them once.
        practice.SelectedPermitType = practice.PermitTypeOptions.Single(option => option.Value == "A");
        practice.SelectedCategory = practice.CategoryOptions.Single(option => option.Value == "signs");

        // Compared after sorting, so the check does not depend on draw order.
        Assert.Equal(["a-0", "a-1", "a-2", "a-3"], practice.Questions.Select(question => question.Id).Order());
    }

    /// <summary>
    /// Study mode shows the answer at once and lets it change without counting twice; the pass
    /// mark is seven right answers; the wrong ones make up the review round.
    /// </summary>
    [Fact]
    public void A_study_round_is_scored_once_per_question_and_its_mistakes_are_reviewed()
    {
        // No LoadAsync: the round runs on the questions the view model starts with.
        var practice = new PracticeExamViewModel(_language, _data.Factory) { IsStudyMode = true };
        practice.StartTestCommand.Execute(null);
        var missed = new List<string>();
        for (var question = 0; question < 10; question++)
        {
            // Each question first gets a wrong answer; the first six are then changed to the right
            // one.
            Answer(practice, correct: false);
            if (question < 6)
            {
                Answer(practice, correct: true);
                // The changed answer counts only once: after question n, counted from 0, there are
                // n + 1 right answers.
                Assert.Equal(question + 1, practice.CorrectAnswers);
            }
            else
            {
                // The last four stay wrong, and their ids are kept for the review check.
                missed.Add(practice.CurrentQuestion!.Id);
            }

            if (question < 9)
            {
                practice.NextCommand.Execute(null);
            }
        }

        // Six out of ten falls short of the pass mark of seven.
        Assert.Equal((true, 6, "6/10", false), (practice.IsExamFinished, practice.CorrectAnswers, practice.ScoreText, practice.FinalResultPassed));
        // Wrong answers are stored by question text, so each one is mapped back to an id through
        // its French text.
        Assert.Equal(missed, practice.WrongAnswers.Select(item => practice.Questions.Single(question => question.Text("fr") == item.Question).Id));

        // The review round holds only the four missed questions, with its counters reset.
        practice.ReviewWrongAnswersCommand.Execute(null);
        Assert.Equal(missed.Order(), practice.Questions.Select(question => question.Id).Order());
        Assert.Equal((0, 0, false), (practice.AnsweredCount, practice.CurrentIndex, practice.IsExamFinished));
        for (var question = 0; question < 4; question++)
        {
            Answer(practice, correct: true);
            if (question < 3)
            {
                practice.NextCommand.Execute(null);
            }
        }

        Assert.Equal((true, "4/4"), (practice.IsExamFinished, practice.ScoreText));
    }

    /// <summary>
    /// Reads as (option.Index == CorrectIndex) == correct, so false picks the first wrong option
    /// and true picks the right one.
    /// </summary>
    private static void Answer(PracticeExamViewModel practice, bool correct)
        => practice.SelectAnswerCommand.Execute(practice.CurrentOptions.First(option => option.Index == practice.CurrentQuestion!.CorrectIndex == correct));

    /// <summary>
    /// Builds a dialog host that fills the lesson editor and confirms; a missing vehicle becomes id
    /// 0, and the start is split into a date and an HH:mm time text.
    /// </summary>
    private static Func<LessonEditViewModel, Task<bool>> Plan(Student student, Instructor instructor, Vehicle? vehicle, DateTime start) => editor =>
    {
        editor.StudentId = student.Id;
        editor.InstructorId = instructor.Id;
        editor.VehicleId = vehicle?.Id ?? 0;
        editor.LessonDate = start.Date;
        editor.StartTimeText = start.ToString("HH:mm");
        return Task.FromResult(true);
    };
}
