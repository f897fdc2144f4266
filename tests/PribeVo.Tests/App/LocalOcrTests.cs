/*
 * Runs the App's OCR service on images drawn here and passes each read through the steps the main
 * window takes after it. Render writes a PNG into a temporary folder owned by this instance, and
 * Dispose deletes the folder. ReadAsync reads the image with the default language data, and
 * Analyze or AnalyzeProofAsync carries the text on. The payment test sets the static current user
 * of the audit and permission services and clears both in a finally block. The Data collection
 * keeps these tests from running alongside others that touch that shared state.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Data;
using PribeVo.Tests.Data;
using SkiaSharp;

namespace PribeVo.Tests.App;

/// <summary>
/// The App's own Tesseract service on images drawn here with the DejaVu fonts, then the steps the
/// main window joins after it: document analysis, geography, and the payment-proof chain.
/// </summary>
[Collection("Data")]
public sealed class LocalOcrTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so theory cases never share files; the availability
    /// test also uses it as a folder with no language data.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pribevo-ocr-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task PassportMrzGivesNameBirthDateAndDocumentNumber()
    {
        // The lines holding '<' are the machine-readable zone. In the second one the document
        // number comes first, and the birth date follows the nationality code as 990415, which the
        // assertions expect back as 1999-04-15.
        var image = Render("passport.png",
            "REPUBLIQUE ALGERIENNE DEMOCRATIQUE ET POPULAIRE",
            "PASSEPORT / PASSPORT",
            "",
            "P<DZABENALI<<AMINA<<<<<<<<<<<<<<<<<<<<<<<<<<",
            "AB12345671DZA9904156F3001019<<<<<<<<<<<<<<06");

        var analysis = Analyze(await ReadAsync(image));

        Assert.Equal(DocumentKind.Passport, analysis.Kind);
        // The zone writes the surname before the given names, separated by '<<'; the result is
        // expected with the given name first.
        Assert.Equal("AMINA BENALI", analysis.Find(DocumentField.FullName)?.Value);
        Assert.Equal("1999-04-15", analysis.Find(DocumentField.BirthDate)?.Value);
        Assert.Equal("AB1234567", analysis.Find(DocumentField.DocumentNumber)?.Value);
    }

    [Fact]
    public async Task CivilStatusCommuneResolvesItsWilaya()
    {
        var image = Render("birth.png",
            "Extrait d'acte de naissance",
            "Nom : BENALI",
            "Prénom : Amina",
            "Né le : 15/04/1999",
            "Commune : BAB EZZOUAR");
        // The raw text is kept apart because the geography resolver reads it next to the analysis.
        var result = await ReadAsync(image);

        // Enrich adds the wilaya the commune belongs to, which the drawn text never states.
        var analysis = new AlgerianOcrGeoResolver().Enrich(Analyze(result), result.Text);

        Assert.Equal(DocumentKind.BirthCertificate, analysis.Kind);
        Assert.Equal("Alger", analysis.Find(DocumentField.Wilaya)?.Value);
        Assert.Equal("Bab Ezzouar", analysis.Find(DocumentField.Commune)?.Value);
    }

    [Fact]
    public async Task PaymentProofIsMatchedCommittedThenFlaggedAsDuplicate()
    {
        using var data = new TestDatabase();
        // The second student has the same price, so the suggested id shows that the matcher chose
        // by the registration number printed on the receipt.
        var amina = data.Add(
            new Student { RegistrationNumber = "AB-2024-X12", FullName = "Amina Benali", FinalPrice = 40000m },
            new Student { RegistrationNumber = "AB-2024-Y34", FullName = "Karim Saidi", FinalPrice = 40000m })[0];
        // Both services keep the current user in static state; the finally block below clears it
        // even when an assertion fails.
        AuditLogService.SetCurrentUser(data.Admin);
        AppPermissionService.SetCurrentUser(data.Admin);
        AppPermissionService.SetLicenseAccessState(data.License);
        var image = Render("receipt.png",
            "Reçu de versement BaridiMob",
            "Dossier : AB-2024-X12",
            "Montant : 15 000 DA",
            "Date : 12/03/2025",
            "Référence : TX98765432");
        var commitService = new PaymentProofCommitService(data.Factory, new AppLanguageService());

        try
        {
            var first = await AnalyzeProofAsync(data, image);
            // '15 000 DA' is expected as 15000, and '12/03/2025' as 12 March, with the day before
            // the month.
            Assert.Equal((15000m, new DateTime(2025, 3, 12), "TX98765432"), (first.Facts.Amount, first.Facts.PaidAt, first.Facts.TransactionReference));
            Assert.Equal(amina.Id, first.Match.SuggestedStudentId);
            Assert.False(first.Duplicate.HasDuplicateSignal);
            // The review callback always confirms, standing for a reviewer who keeps every
            // suggested value.
            var created = await commitService.ReviewAndCommitAsync(first.Request, _ => Task.FromResult(true));
            Assert.True(created.Created);

            // The same file gives the same SHA-256, so this second analysis finds the first
            // payment by its exact fingerprint.
            var second = await AnalyzeProofAsync(data, image);
            Assert.Equal(PaymentProofDuplicateKind.ExactFile, second.Duplicate.Kind);
            var repeated = await commitService.ReviewAndCommitAsync(second.Request, _ => Task.FromResult(true));
            // The repeated commit is refused: the database still holds one payment of 15,000, and
            // the student's paid amount is not doubled.
            Assert.True(repeated.DuplicateDetected);
            await using var db = data.Factory.CreateDbContext();
            Assert.Equal(15000m, (await db.Payments.SingleAsync()).Amount);
            Assert.Equal(15000m, (await db.Students.SingleAsync(student => student.Id == amina.Id)).PaidAmount);
        }
        finally
        {
            AppPermissionService.ClearCurrentUser();
            AuditLogService.ClearCurrentUser();
        }
    }

    [Fact]
    public async Task MissingLanguageDataMakesOcrUnavailable()
    {
        // The folder holds only the rendered image and no traineddata files, so none of the three
        // languages can load.
        using var ocr = new TesseractLocalOcrService(_folder);
        var image = Render("page.png", "Texte");

        var availability = ocr.GetAvailability();

        Assert.False(availability.IsAvailable);
        // The missing files are listed Arabic first, then French, then English.
        Assert.Equal(["ara.traineddata", "fra.traineddata", "eng.traineddata"], availability.MissingLanguageFiles);
        Assert.Equal(LocalOcrReadStatus.Unavailable, (await ocr.ReadAsync(image)).Status);
    }

    // Statuses by name: xunit discovers no case of a theory whose inline data holds an App enum.
    [Theory]
    [InlineData("scan.pdf", "%PDF-1.7", nameof(LocalOcrReadStatus.UnsupportedFormat))]
    [InlineData("scan.png", "not an image", nameof(LocalOcrReadStatus.InvalidImage))]
    [InlineData("scan.bmp", "BM, then no bitmap header", nameof(LocalOcrReadStatus.InvalidImage))]
    [InlineData("scan.png", null, nameof(LocalOcrReadStatus.Failed))]
    public async Task FilesOcrCannotReadAreRefused(string name, string? content, string expected)
    {
        // The extension promises one format while the bytes written below may say another.
        var path = Path.Combine(_folder, name);
        if (content is null)
        {
            // A PNG cut after its header: the size is known, the pixels are not.
            var whole = File.ReadAllBytes(Render("whole.png", "Texte"));
            // The first 64 bytes hold the 8-byte PNG signature and the 25-byte IHDR chunk, so the
            // size is readable but the pixels are not, which gives Failed rather than
            // InvalidImage.
            File.WriteAllBytes(path, whole[..64]);
        }
        else
        {
            // A PDF header names a known but unsupported format, while plain text under .png or
            // .bmp is an invalid image.
            File.WriteAllText(path, content);
        }

        var result = await ReadAsync(path);

        Assert.Equal(expected, result.Status.ToString());
        Assert.Empty(result.Text);
    }

    private static async Task<LocalOcrReadResult> ReadAsync(string path)
    {
        // With no folder argument the service uses its default language data; the assertion makes
        // a missing install fail here, not as a misleading read status.
        using var ocr = new TesseractLocalOcrService();
        Assert.True(ocr.GetAvailability().IsAvailable);
        return await ocr.ReadAsync(path);
    }

    /// <summary>As the main window analyses a read: text passes apart from machine-readable codes.</summary>
    private static DocumentAnalysisResult Analyze(LocalOcrReadResult result)
    {
        Assert.True(result.IsSuccess, result.Message);
        // The machine-readable code passes go in as their own argument, apart from the text
        // passes, and the spatial suggestions are merged into the analysis afterwards.
        return AlgerianDocumentIntelligence.MergeReviewOnlySpatialSuggestions(
            AlgerianDocumentIntelligence.Analyze(
                result.Text,
                result.MeanConfidence,
                result.Passes.Where(pass => pass.Kind != LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text),
                result.Passes.Where(pass => pass.Kind == LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text)),
            result.SpatialSuggestions);
    }

    /// <summary>The main window's payment-proof steps up to the review, with the reviewer keeping every value.</summary>
    private static async Task<(PaymentProofFacts Facts, PaymentProofMatchResult Match, PaymentProofDuplicateAssessment Duplicate, PaymentProofCommitRequest Request)> AnalyzeProofAsync(
        TestDatabase data, string image)
    {
        var result = await ReadAsync(image);
        Assert.True(result.IsSuccess, result.Message);
        string sha256;
        // The fingerprint hashes the file's bytes rather than the recognised text, so the same
        // file matches even if recognition varies.
        await using (var stream = File.OpenRead(image))
            sha256 = PaymentProofFingerprint.ComputeSha256(stream);
        var facts = new PaymentProofParser().Parse(result.Text, sha256);
        await using var db = data.Factory.CreateDbContext();
        // Archived students are never offered as candidates; only 'Actif' ones are flagged active.
        var profiles = (await db.Students.AsNoTracking().Where(student => student.Status != "Archive").ToListAsync())
            .Select(student => new PaymentCandidateProfile(student.Id, student.RegistrationNumber, student.FullName, student.Phone, student.RemainingAmount, student.Status == "Actif"))
            .ToArray();
        var match = new PaymentProofCandidateMatcher().Match(facts, profiles);
        var duplicate = await new PaymentProofDuplicateLookupService(data.Factory).AssessAsync(facts);
        // Missing facts fall back to zero, today or empty text for the reviewed values, while the
        // parsed values, possibly null, travel as the last three arguments.
        var request = new PaymentProofCommitRequest(
            match.SuggestedStudentId ?? 0, facts.Amount ?? 0, facts.PaidAt ?? DateTime.Today, facts.PaymentMethod ?? string.Empty,
            facts.TransactionReference ?? string.Empty, match.Candidates.FirstOrDefault()?.Score ?? 0, sha256,
            facts.Amount, facts.PaidAt, facts.PaymentMethod);
        return (facts, match, duplicate, request);
    }

    /// <summary>Black text on white, one line per entry; MRZ lines (with '&lt;') in the monospaced face.</summary>
    private string Render(string name, params string[] lines)
    {
        // At 34 points with 60-pixel line spacing, five lines make a 1400 by 420 image with
        // baselines at 100, 160, 220, 280 and 340.
        const float size = 34;
        // Both faces load from the system DejaVu font path, so Render needs those fonts installed.
        using var sans = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), size);
        using var mono = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf"), size);
        using var surface = SKSurface.Create(new SKImageInfo(1400, 120 + 60 * lines.Length));
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        surface.Canvas.Clear(SKColors.White);
        for (var index = 0; index < lines.Length; index++)
            surface.Canvas.DrawText(lines[index], 60, 100 + 60 * index, lines[index].Contains('<') ? mono : sans, paint);

        var path = Path.Combine(_folder, name);
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }
}
