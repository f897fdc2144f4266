using System;
using System.Collections.Generic;
using PribeVo.Core.Models;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Value is text, and Share is the only numeric field of a breakdown line.
/// </summary>
public sealed record FinancialReportBreakdown(string Title, string Subtitle, string Value, double Share);
public sealed record FinancialReportUpcomingItem(DateTime Date, string Kind, string Title, string Subtitle);
/// <summary>
/// DaysPending and RemainingAmount are strings, not numbers, so the caller supplies them already in
/// display form.
/// </summary>
public sealed record FinancialReportPaymentAgingCandidate(string FullName, string RegistrationNumber, string Phone, string Bucket, string DaysPending, string RemainingAmount);

/// <summary>
/// Façade unique des documents PDF. Délègue le rendu réel aux templates
/// Quest. Les données métier restent calculées ailleurs.
/// </summary>
public sealed class PdfReportService
{
    /// <summary>
    /// Both fields are fixed at construction, so every document built by one instance shares the
    /// same school details and culture.
    /// </summary>
    private readonly SchoolInfo _school;
    private readonly string _culture;

    public PdfReportService(SchoolInfo? school = null, string culture = "fr")
    {
        // A null school is replaced by a default instance, so the renderers never receive null.
        _school = school ?? new SchoolInfo();
        // A blank or whitespace culture also falls back to "fr", because passing it explicitly
        // bypasses the parameter default. Any other value is passed to the renderers unchecked.
        _culture = string.IsNullOrWhiteSpace(culture) ? "fr" : culture;
    }

    /// <summary>
    /// Dossier candidat (PribeVo-5b). `includeFinance` ajoute la
    /// situation financière.
    /// </summary>
    public string BuildStudentFile(Student student, PermitType permit, string outputDirectory, bool includeFinance = false) =>
        QuestStudentDocumentRenderer.BuildStudentFile(student, permit, _school, outputDirectory, _culture, includeFinance);

    /// <summary>Reçu de paiement (PribeVo-5c). Compact par défaut.</summary>
    public string BuildPaymentReceipt(Payment payment, Student student, string outputDirectory, ReceiptFormat format = ReceiptFormat.Compact) =>
        QuestPaymentReceiptRenderer.Build(payment, student, _school, outputDirectory, _culture, format);

    /// <summary>Attestation d'éligibilité à l'examen (PribeVo-5c).</summary>
    public string BuildAttestation(Student student, PermitType permit, string outputDirectory) =>
        QuestStudentDocumentRenderer.BuildAttestation(student, permit, _school, outputDirectory, _culture);

    /// <summary>
    /// Contrat de formation du candidat (PribeVo-5d).
    /// `includeFinance` ajoute un encart financier.
    /// </summary>
    public string BuildTrainingContract(Student student, PermitType permit, string outputDirectory, bool includeFinance = false) =>
        QuestStudentDocumentRenderer.BuildTrainingContract(student, permit, _school, outputDirectory, _culture, includeFinance);

    /// <summary>Convocation d'examen personnalisée (PribeVo-5d).</summary>
    public string BuildExamConvocation(Exam exam, Student student, string outputDirectory) =>
        QuestStudentDocumentRenderer.BuildExamConvocation(exam, student, _school, outputDirectory, _culture);

    /// <summary>
    /// Rapport journalier multi-moniteurs (PribeVo-5d). `lessons` doit
    /// déjà être filtrée au jour `date`. Retourne le chemin du PDF.
    /// </summary>
    public string BuildDailyAgenda(DateTime date, IReadOnlyList<DailyAgendaLesson> lessons, IReadOnlyList<DailyAgendaExam> exams, string outputDirectory) =>
        QuestDailyAgendaRenderer.Build(date, lessons, exams, _school, outputDirectory, _culture);

    /// <summary>
    /// Bilan financier (PribeVo-5d).
    /// <see cref="FinancialReportSnapshot"/> est passé en bloc par
    /// l'appelant. Retourne le chemin du PDF.
    /// </summary>
    public string BuildFinancialReport(FinancialReportSnapshot snapshot, string outputDirectory) =>
        QuestFinancialReportRenderer.Build(snapshot, _school, outputDirectory, _culture);
}
