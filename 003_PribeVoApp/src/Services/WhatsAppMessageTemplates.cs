namespace PribeVo.App.Services;

/// <summary>
/// Default text of the general contact message, in French.
/// </summary>
public static class WhatsAppService
{
    public const string GeneralMessageTemplate = "Bonjour {candidate}, c'est {school}. Merci de nous contacter concernant votre dossier {dossier}.";
}

/// <summary>
/// Default texts of the general (Arabic) and urgent candidate messages.
/// </summary>
public static class CandidateWhatsAppMessageService
{
    public const string DefaultGeneralArabicTemplate = "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا بخصوص ملفكم {dossier}.";
    public const string DefaultUrgentFrenchTemplate = "Bonjour {candidate}, c'est {school}. Merci de nous contacter rapidement concernant votre dossier {dossier}.";
    public const string DefaultUrgentArabicTemplate = "السلام عليكم {candidate}، معكم {school}. يرجى التواصل معنا في أقرب وقت بخصوص ملفكم {dossier}.";
}

/// <summary>
/// Default texts of the documents, payment and exam-appointment messages.
/// </summary>
public static class CandidateWhatsAppMessageTemplates
{
    public const string DocumentsFrench = "Bonjour {candidate}, merci de completer les pieces manquantes de votre dossier: {missingDocuments}.";
    public const string DocumentsArabic = "السلام عليكم {candidate}، يرجى إكمال الوثائق الناقصة: {missingDocuments}.";
    public const string PaymentFrench = "Bonjour {candidate}, merci de passer a {school} pour regulariser votre paiement. Reste a payer: {remainingAmount}.";
    public const string PaymentArabic = "السلام عليكم {candidate}، يرجى التقدم إلى {school} لتسوية الدفع. الباقي: {remainingAmount}.";
    public const string ExamAppointmentFrench = "Bonjour {candidate}, votre examen de {examType} est prévu le {examDate} à {examTime}, au centre {examCenter}, {examWilaya}.\nLocalisation Google Maps : {examMapLink}\nMerci de vous présenter en avance avec votre convocation et une pièce d’identité. — {school}";
    public const string ExamAppointmentArabic = "السلام عليكم {candidate}، نعلمكم أن امتحان {examType} مبرمج يوم {examDate} على الساعة {examTime}، في مركز {examCenter}، {examWilaya}.\nرابط الموقع على خرائط Google: {examMapLink}\nيرجى الحضور مسبقاً مع الاستدعاء ووثيقة الهوية. — {school}";
}

/// <summary>
/// The school's own message texts, French and Arabic, as saved in whatsapp-templates.json. A text
/// missing from the file keeps its default.
/// </summary>
public sealed record WhatsAppMessageTemplates
{
    public string GeneralFr { get; init; } = WhatsAppService.GeneralMessageTemplate;
    public string GeneralAr { get; init; } = CandidateWhatsAppMessageService.DefaultGeneralArabicTemplate;
    public string DocumentsFr { get; init; } = CandidateWhatsAppMessageTemplates.DocumentsFrench;
    public string DocumentsAr { get; init; } = CandidateWhatsAppMessageTemplates.DocumentsArabic;
    public string PaymentFr { get; init; } = CandidateWhatsAppMessageTemplates.PaymentFrench;
    public string PaymentAr { get; init; } = CandidateWhatsAppMessageTemplates.PaymentArabic;
    public string ExamAppointmentFr { get; init; } = CandidateWhatsAppMessageTemplates.ExamAppointmentFrench;
    public string ExamAppointmentAr { get; init; } = CandidateWhatsAppMessageTemplates.ExamAppointmentArabic;
    public string UrgentFr { get; init; } = CandidateWhatsAppMessageService.DefaultUrgentFrenchTemplate;
    public string UrgentAr { get; init; } = CandidateWhatsAppMessageService.DefaultUrgentArabicTemplate;
}
