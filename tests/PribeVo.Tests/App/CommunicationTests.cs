/*
 * Covers the WhatsApp side of candidate contact: rendering saved templates for a candidate,
 * reading Algerian phone numbers, choosing which templates fit a candidate, and the catalogue
 * offered without a licence. The tests that save or load settings, or reach the licence service,
 * hold a throwaway test database open for their whole run. The static import lets the template
 * codes and Evaluate be used without their class name.
 */
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Tests.Data;
using static PribeVo.Core.Services.CandidateMessageTemplateEligibilityPolicy;

namespace PribeVo.Tests.App;

[Collection("Data")]
public sealed class CommunicationTests
{
    /// <summary>
    /// 12500 is still owed and three of five documents are in, so both a payment reminder and a
    /// missing-documents message have something to say.
    /// </summary>
    private static Student Candidate() => new()
    {
        FullName = "Amine Benali", RegistrationNumber = "AB-2025-K7QX", FinalPrice = 40000, PaidAmount = 27500,
        PhotosReceived = true, BirthCertificateReceived = true, ResidenceCertificateReceived = true
    };

    [Fact]
    public void A_payment_reminder_is_built_from_the_saved_template_with_the_balance_and_without_it_for_staff_without_finance()
    {
        using var _ = new TestDatabase();
        // Only the French payment text is saved; the Arabic documents template loaded back still
        // equals the built-in default.
        WhatsAppMessageTemplateSettings.Save(new WhatsAppMessageTemplates { PaymentFr = "Bonjour {candidate} ({dossier}), reste {remainingAmount}." });
        var template = WhatsAppMessageTemplateSettings.Load();
        var school = WhatsAppMessageTemplateSettings.LoadSchoolInfo();

        Assert.Equal(CandidateWhatsAppMessageTemplates.DocumentsArabic, template.DocumentsAr);
        // {remainingAmount} becomes 40000 minus 27500, formatted with N0 in the current culture,
        // followed by " DA".
        Assert.Equal($"Bonjour Amine Benali (AB-2025-K7QX), reste {12500m:N0} DA.",
            WhatsAppMessageTemplateSettings.Render(template.PaymentFr, Candidate(), school, false, null, includeFinance: true));
        // Without finance rights the amount placeholder is replaced by nothing, leaving "reste .".
        Assert.Equal("Bonjour Amine Benali (AB-2025-K7QX), reste .",
            WhatsAppMessageTemplateSettings.Render(template.PaymentFr, Candidate(), school, false, null, includeFinance: false));
        // The Arabic rendering, chosen by the true flag, lists exactly the two documents this
        // candidate has not handed in.
        Assert.Equal("السلام عليكم Amine Benali، يرجى إكمال الوثائق الناقصة: الشهادة الطبية، بطاقة فصيلة الدم.",
            WhatsAppMessageTemplateSettings.Render(template.DocumentsAr, Candidate(), school, true, null, includeFinance: true));
    }

    /// <summary>
    /// Mobile numbers in local, +213 and dotted forms all become 213 followed by nine digits. A
    /// landline, a foreign number and a number too short to be complete get no WhatsApp number.
    /// </summary>
    [Theory]
    [InlineData("0555 12 34 56", "Ooredoo", true, "213555123456")]
    [InlineData("+213 661 23 45 67", "Mobilis", true, "213661234567")]
    [InlineData("07.70.12.34.56", "Djezzy", true, "213770123456")]
    [InlineData("021 23 45 67", "Fixe Algerie Telecom", false, "")]
    [InlineData("+33 6 12 34 56 78", "Inconnu", false, "")]
    [InlineData("0555 12 34", "Ooredoo", false, "")]
    public void Phone_numbers_are_read_for_their_operator_and_whether_they_reach_a_mobile(string phone, string @operator, bool mobile, string whatsApp)
    {
        Assert.Equal(@operator, AlgeriaPhoneInspector.DetectOperator(phone));
        Assert.Equal(mobile, AlgeriaPhoneInspector.LooksMobile(phone));
        Assert.Equal(whatsApp, AlgeriaPhoneInspector.ToWhatsAppInternationalNumber(phone));
    }

    [Fact]
    public void Only_the_templates_that_fit_the_candidate_are_offered()
    {
        // A fixed clock, so the exam falls exactly three days later, on the 13th at 09:00.
        var now = new DateTime(2025, 6, 10, 9, 0, 0);
        var exam = new Exam { Type = "Code", ScheduledAt = now.AddDays(3), Center = "Centre Es Senia", Wilaya = "Oran" };

        // Only the exam list is filled; every other history list is empty.
        var eligibility = Evaluate(Candidate(), [], [], [exam], [], now);

        // Of the seven templates, four fit. The general one always fits, documents are missing, a
        // balance is owed and an exam lies ahead. Nothing passed here calls for the lesson,
        // absence or inactivity templates.
        Assert.Equal(
            [GeneralContact, MissingDocuments, PaymentReminder, ExamAppointment],
            new[] { GeneralContact, MissingDocuments, PaymentReminder, ExamAppointment, LessonReminder, AbsenceFollowUp, InactiveCandidate }
                .Where(eligibility.IsVisible));
        // The upcoming exam chosen by the evaluation fills in the date, time and centre, and a
        // Google Maps search link is built from the URL-encoded "centre, wilaya".
        Assert.Contains("13/06/2025 à 09:00, au centre Centre Es Senia, Oran.\nLocalisation Google Maps : https://www.google.com/maps/search/?api=1&query=Centre+Es+Senia%2C+Oran",
            WhatsAppMessageTemplateSettings.Render(CandidateWhatsAppMessageTemplates.ExamAppointmentFrench, Candidate(), new(), false, eligibility.UpcomingExam, true));
    }

    [Fact]
    public async Task Without_a_licence_only_the_free_general_template_is_offered()
    {
        using var _ = new TestDatabase();

        // With no licence behind the factory-made service, the catalogue is offline and
        // unresolved, premium is off, and only the general template remains.
        var catalog = await new PribeVoCommunicationTemplateService(PribeVoLicenseServiceFactory.Create()).GetCatalogAsync();

        Assert.Equal([GeneralContact], catalog.Templates.Select(template => template.Code));
        Assert.True(catalog is { PremiumEnabled: false, IsOffline: true, IsResolved: false });
    }
}
