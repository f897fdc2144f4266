/*
 * Renders a birth-certificate image with SkiaSharp, reads it with the local Tesseract OCR, and
 * runs the document analysis chain on the result. The analysis is matched against two stored
 * candidates, the operator's choice is confirmed in the review view model, and the chosen fields
 * are applied through the candidates' view model. The constructor signs the admin in to the
 * permission and audit services. A temporary folder holds the rendered image. Dispose signs both
 * services out, then deletes the folder and the database. Render loads a DejaVu font from a fixed
 * system path.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.App.ViewModels;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Tests.Data;
using SkiaSharp;

namespace PribeVo.Tests.App;

/// <summary>
/// A document photo read by the App's own OCR, analysed and matched as the main window does, then
/// reviewed and applied through the candidates' view model. The candidate editor the apply step
/// opens is a WPF dialog; here the operator saves it unchanged.
/// </summary>
[Collection("Data")]
public sealed class DocumentReviewTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly AppLanguageService _language = new();
    /// <summary>
    /// A fresh temporary folder whose name starts with the given prefix.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pribevo-review-").FullName;

    public DocumentReviewTests()
    {
        AppPermissionService.SetLicenseAccessState(new LicenseAccessState());
        AppPermissionService.SetCurrentUser(_db.Admin);
        AuditLogService.SetCurrentUser(_db.Admin);
    }

    public void Dispose()
    {
        // Signing out here means no later test in the collection inherits the admin.
        AppPermissionService.ClearCurrentUser();
        AuditLogService.ClearCurrentUser();
        Directory.Delete(_folder, recursive: true);
        _db.Dispose();
    }

    [Fact]
    public async Task BirthCertificate_IsReviewedAndAppliedToTheMatchingCandidate()
    {
        // Two candidates, so the matcher has a choice; [0] is the first one added, the one the
        // document describes.
        var amina = _db.Add(
            new Student { RegistrationNumber = "R1", FullName = "Amina Benali", BirthDate = new DateTime(1999, 4, 15) },
            new Student { RegistrationNumber = "R2", FullName = "Karim Saidi", BirthDate = new DateTime(2001, 2, 3) })[0];
        var image = Render("Extrait d'acte de naissance", "Nom : BENALI", "Prénom : Amina", "Né le : 15/04/1999", "Commune : BAB EZZOUAR");
        using var ocr = new TesseractLocalOcrService();
        var read = await ocr.ReadAsync(image);
        // On failure, the OCR's own message is shown.
        Assert.True(read.IsSuccess, read.Message);
        // Plain-text passes and machine-readable-code passes go to Analyze separately, along with
        // the full text and mean confidence. Spatial suggestions are merged in for review only,
        // then the geo resolver enriches the result from the text. No wilaya is written on the
        // image, so the Wilaya fact checked later comes from this chain.
        var analysis = new AlgerianOcrGeoResolver().Enrich(AlgerianDocumentIntelligence.MergeReviewOnlySpatialSuggestions(
            AlgerianDocumentIntelligence.Analyze(read.Text, read.MeanConfidence,
                read.Passes.Where(pass => pass.Kind != LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text),
                read.Passes.Where(pass => pass.Kind == LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text)),
            read.SpatialSuggestions), read.Text);
        List<Student> students;
        // Loaded untracked: matching and the review need only a snapshot of the candidates.
        await using (var db = _db.Factory.CreateDbContext())
            students = await db.Students.AsNoTracking().ToListAsync();
        // Each profile carries id, name, birth date, birth place, national id and phone for the
        // matcher to compare.
        var match = CandidateDocumentMatcher.Match(analysis, students.Select(student => new CandidateDocumentProfile(
            student.Id, student.FullName, student.BirthDate, student.BirthPlace, student.NationalIdNumber, student.Phone)));

        var review = new CandidateDocumentReviewViewModel(image, read, analysis, match, students, _language);
        // The operator points the read at Amina's file and keeps every value read.
        review.SelectedCandidate = review.CandidateChoices.Single(choice => choice.CandidateId == amina.Id);
        // Keeps every value read.
        review.SelectAllCommand.Execute(null);
        var confirmed = review.BuildConfirmedResult();
        // The editor host confirms without changes, standing for the operator saving the dialog as
        // it stands.
        var candidates = new StudentsViewModel(_db.Factory, _language) { EditDialogHost = _ => Task.FromResult(true) };
        var applied = await candidates.ReviewDocumentSuggestionsAsync(confirmed.CandidateId, confirmed.DocumentKind, confirmed.SelectedFields);

        Assert.Equal(DocumentKind.BirthCertificate, confirmed.DocumentKind);
        // Commune and Wilaya are kept as facts of the document alone, not as values to apply to
        // the candidate.
        Assert.Equal(["Commune", "Wilaya"], review.DocumentOnlyFacts.Select(fact => fact.Field.ToString()).Order());
        Assert.True(applied);
        await using var check = _db.Factory.CreateDbContext();
        var stored = await check.Students.AsNoTracking().SingleAsync(student => student.Id == amina.Id);
        // The name becomes surname then first name, as read; the birth date is unchanged and the
        // birth certificate is marked as received.
        Assert.Equal(("BENALI Amina", new DateTime(1999, 4, 15), true), (stored.FullName, stored.BirthDate, stored.BirthCertificateReceived));
        // The existing candidate was updated; no new one was created.
        Assert.Equal(2, await check.Students.CountAsync());
    }

    private string Render(params string[] lines)
    {
        // Size 34 text from a font file loaded at a fixed path.
        using var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), 34);
        // 1400 pixels wide and 120 + 60 per line tall, so five lines give 420 pixels.
        using var surface = SKSurface.Create(new SKImageInfo(1400, 120 + 60 * lines.Length));
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        surface.Canvas.Clear(SKColors.White);
        // Baselines start at 100 and step 60 pixels down for each line, starting 60 pixels from
        // the left edge.
        for (var index = 0; index < lines.Length; index++)
            surface.Canvas.DrawText(lines[index], 60, 100 + 60 * index, font, paint);
        // A fixed file name, so a second call would overwrite the first image.
        var path = Path.Combine(_folder, "birth.png");
        using var png = surface.Snapshot().Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }
}
