using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using PribeVo.App.Services.Pdf;
using PribeVo.Core.Models;

namespace PribeVo.Tests.App;

/// <summary>
/// Each PDF job through PdfReportService, read back with pdftotext (poppler-utils).
/// </summary>
public sealed class PdfReportServiceTests : IDisposable
{
    /// <summary>
    /// The folder is unique per test instance and is created by the service. Dispose deletes it
    /// only if it exists.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"pribevo-pdf-{Guid.NewGuid():N}");
    private readonly SchoolInfo _school = new() { Name = "Auto-Ecole Wahran", NameAr = "مدرسة وهران للسياقة", Director = "Samir Kaci" };

    [Fact]
    public void Daily_agenda_lists_the_lessons_and_exams_of_the_day_in_arabic()
    {
        var day = new DateTime(2025, 3, 3);
        // With "ar" the school's Arabic name and Arabic labels are used. The lesson at 8.5 hours
        // must print as 08:30.
        var path = new PdfReportService(_school, "ar").BuildDailyAgenda(day,
            [new DailyAgendaLesson(day.AddHours(8.5), 60, "كريم بن علي", "R-101", "Mourad Haddad", "Clio 4", "Conduite", "Planifie")],
            [new DailyAgendaExam(day.AddHours(14), "Nadia Belkacem", "R-102", "Code", "Centre Es Senia", "Oran", "Planifie")],
            _folder);

        var text = string.Join(" ", Pages(path));
        // The wilaya "Oran" is expected in its Arabic form, while the date stays dd/MM/yyyy.
        Assert.All(new[] { "برنامج اليوم", "كريم بن علي", "R-101", "08:30", "Mourad Haddad", "Nadia Belkacem", "14:00", "وهران", "03/03/2025" },
            expected => Assert.Contains(expected, text));
    }

    [Theory]
    [InlineData(ReceiptFormat.Compact)]
    [InlineData(ReceiptFormat.A4)]
    public void Payment_receipt_shows_the_payment_and_the_candidate(ReceiptFormat format)
    {
        var payment = new Payment { Id = 9, Amount = 15000m, Reference = "REC/2025/0007", PaidAt = new DateTime(2025, 2, 1, 10, 15, 0), Method = "Especes" };

        var path = new PdfReportService(_school).BuildPaymentReceipt(payment, Candidate(), _folder, format);

        // The '/' characters in the reference become '-' in the file name.
        Assert.Equal("recu-REC-2025-0007.pdf", Path.GetFileName(path));
        var text = Assert.Single(Pages(path));
        Assert.All(new[] { "REC/2025/0007", "01/02/2025 10:15", $"{15000m:N0} DA", "Especes", "Karim Benali", "2025/0042", "Auto-Ecole Wahran" },
            expected => Assert.Contains(expected, text));
    }

    [Fact]
    public void Student_file_holds_identity_training_documents_and_finance()
    {
        var path = new PdfReportService(_school).BuildStudentFile(Candidate(), Permit(), _folder, includeFinance: true);

        var text = string.Join(" ", Pages(path));
        // Each hour figure is completed over required, e.g. 18 / 20 for code. The amount left is
        // 32 500 − 20 000 = 12 500. Photos show as missing because none are set.
        Assert.All(new[] { "DOSSIER CANDIDAT", "Karim Benali", "2025/0042", "12/03/2001 - Oran", "15/01/2025", "Véhicule léger", "18 / 20 h", "12 / 30 h", "Certificat médical Reçu", "Photos Manquant", "32 500 DA", "Reste à payer 12 500 DA" },
            expected => Assert.Contains(expected, text));
    }

    [Fact]
    public void Attestation_names_the_candidate_and_the_permit_in_arabic()
    {
        var student = Candidate();
        student.FullName = "كريم بن علي";

        var path = new PdfReportService(_school, "ar").BuildAttestation(student, Permit(), _folder);

        var text = Assert.Single(Pages(path));
        Assert.All(new[] { "كريم بن علي", "سيارة سياحية", "مدرسة وهران للسياقة", "2025/0042", "12/03/2001", "Samir Kaci" },
            expected => Assert.Contains(expected, text));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Training_contract_gives_dates_and_hours_and_prices_only_with_finance(bool includeFinance)
    {
        var path = new PdfReportService(_school).BuildTrainingContract(Candidate(), Permit(), _folder, includeFinance);

        var text = string.Join(" ", Pages(path));
        // The end date is the registration date plus the permit's 3-month training period:
        // 15/01/2025 becomes 15/04/2025.
        Assert.All(new[] { "CONTRAT DE FORMATION", "Karim Benali", "Samir Kaci", "débute le 15/01/2025", "jusqu'au 15/04/2025", "20 heures de code et 30 heures de conduite", "Circuit Es Senia" },
            expected => Assert.Contains(expected, text));
        // The price appears only when finance is included.
        Assert.Equal(includeFinance, text.Contains("32 500 DA"));
    }

    [Fact]
    public void Exam_convocation_gives_the_exam_and_the_localized_wilaya()
    {
        var exam = new Exam { Type = "Code", ScheduledAt = new DateTime(2025, 4, 2, 9, 30, 0), Center = "Centre Es Senia", Wilaya = "Oran", ConvocationNumber = "CV-889" };

        var path = new PdfReportService(_school, "ar").BuildExamConvocation(exam, Candidate(), _folder);

        var text = Assert.Single(Pages(path));
        Assert.All(new[] { "استدعاء", "الساعة", "CV-889", "Karim Benali", "02/04/2025", "09:30", "Centre Es Senia", "وهران" },
            expected => Assert.Contains(expected, text));
    }

    [Fact]
    public void Financial_report_prints_the_snapshot()
    {
        var path = new PdfReportService(_school).BuildFinancialReport(Snapshot(1), _folder);

        var text = Assert.Single(Pages(path));
        // 66.7 is printed with a decimal comma as "66,7 %", and the period is shown as a date
        // range.
        Assert.All(new[] { "BILAN FINANCIER", "Mars 2025", "01/03/2025 - 31/03/2025", "1 250 000 DA", "135 000 DA", "Encaissements", "Permis B", "66,7 %", "Carburant", "Candidat 0", "02/04/2025 09:30", "Code - Karim Benali" },
            expected => Assert.Contains(expected, text));
    }

    [Fact]
    public void Long_table_runs_onto_next_pages_with_its_header_and_every_row_once()
    {
        var pages = Pages(new PdfReportService(_school).BuildFinancialReport(Snapshot(60), _folder));

        Assert.True(pages.Length >= 2);
        // Splitting on single spaces makes each R-i a whole word, so "R-1" never counts an "R-10".
        // Every row must appear exactly once across the page breaks.
        var rows = string.Join(" ", pages).Split(' ');
        Assert.All(Enumerable.Range(0, 60), i => Assert.Single(rows, word => word == $"R-{i}"));
        // The header row is repeated on each page the rows reach.
        Assert.All(pages.Skip(1), page => Assert.StartsWith("Candidat Téléphone Tranche Jours Reste", page));
    }

    [Fact]
    public void Long_text_wraps_within_the_page_width_without_losing_words()
    {
        var student = Candidate();
        student.Notes = string.Join(" ", Enumerable.Range(1, 90).Select(i => $"mot{i}"));

        var path = new PdfReportService(_school).BuildStudentFile(student, Permit(), _folder);

        Assert.Contains(student.Notes, string.Join(" ", Pages(path)));
        // The -bbox output gives each word's box in PDF points.
        var words = Regex.Matches(Run("-bbox", path), "<word xMin=\"([0-9.]+)\" yMin=\"([0-9.]+)\" xMax=\"([0-9.]+)\"[^>]*>mot\\d+</word>")
            .Select(m => (Top: double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), Right: double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))).ToList();
        Assert.Equal(90, words.Count);
        // More than one distinct top edge shows that the notes actually wrapped.
        Assert.True(words.Select(w => w.Top).Distinct().Count() > 1);
        // No word may end further right than 42 points short of the A4 width of 595.28 points,
        // allowing half a point of rounding.
        Assert.All(words, w => Assert.True(w.Right <= 595.28 - 42 + 0.5, $"word ends at {w.Right}"));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    private static Student Candidate() => new()
    {
        Id = 7, FullName = "Karim Benali", RegistrationNumber = "2025/0042", BirthDate = new DateTime(2001, 3, 12), BirthPlace = "Oran",
        Phone = "0555 12 34 56", LicenseCategory = "B", RegistrationDate = new DateTime(2025, 1, 15),
        BasePrice = 35000m, ReductionAmount = 2500m, FinalPrice = 32500m, PaidAmount = 20000m,
        CodeHoursCompleted = 18, DrivingHoursCompleted = 12, CodeStatus = "Reussi", DrivingStatus = "En cours", MedicalCertificateReceived = true
    };

    private static PermitType Permit() => new()
    {
        Category = "B", DisplayName = "Véhicule léger", DisplayNameAr = "سيارة سياحية", CodeHoursRequired = 20, DrivingHoursRequired = 30,
        TrainingPeriodMonths = 3, CircuitAddress = "Circuit Es Senia"
    };

    private static FinancialReportSnapshot Snapshot(int lateCandidates) => new(
        new DateTime(2025, 3, 31, 18, 5, 0), new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), "Mars 2025",
        1250000m, 180000m, 45000m, 135000m, 62500m, 120, 85, 34, 6,
        [new("Encaissements", "180 000 DA", "12 paiements")],
        [new("Permis B", "80 candidats", "1 000 000 DA", 66.7)],
        [new("Carburant", "3 dépenses", "20 000 DA", 44.4)],
        [new("Paye", "60 candidats", "-", 50)],
        [new("31-60 jours", "3", "25 000 DA", 0)],
        Enumerable.Range(0, lateCandidates).Select(i => new FinancialReportPaymentAgingCandidate($"Candidat {i}", $"R-{i}", "0555 00 00 00", "31-60 jours", "45", "12 500 DA")).ToList(),
        [new(new DateTime(2025, 4, 2, 9, 30, 0), "Examen", "Code - Karim Benali", "Centre Es Senia")]);

    /// <summary>
    /// The text of each page, with the direction marks pdftotext adds dropped and all spacing made
    /// one plain space.
    /// </summary>
    private static string[] Pages(string path)
    {
        Assert.True(File.Exists(path));
        // pdftotext ends every page with a form feed, so the last split element is empty and is
        // dropped.
        return Run(string.Empty, path).Split('\f').SkipLast(1)
            .Select(page => Regex.Replace(Regex.Replace(page, "[\u200E\u200F\u202A-\u202E\u2066-\u2069]", string.Empty), @"\s+", " ").Trim())
            .ToArray();
    }

    private static string Run(string option, string path)
    {
        // "-" sends the text to standard output. The path is quoted so that folders with spaces
        // still work.
        using var process = Process.Start(new ProcessStartInfo("pdftotext", $"{option} -enc UTF-8 \"{path}\" -") { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, since waiting first can block once the pipe
        // buffer fills.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
