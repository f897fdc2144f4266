/*
 * Builds one item for the candidate action center about a single student. The Create factory turns
 * an urgency level into a priority score, a localized label and three hex colours for background,
 * text and border, so callers supply only the student facts and a language service.
 */
using System.Security;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using PribeVo.Core.Models;
namespace PribeVo.App.ViewModels;

public sealed record CandidateActionItem(
    Student Student,
    string Category,
    ActionUrgency Urgency,
    PackIconKind Icon,
    string Title,
    string Detail,
    int WaitingDays,
    int PriorityScore,
    string UrgencyLabel,
    string Background,
    string Foreground,
    string Border)
{
    public bool IsUrgent => Urgency == ActionUrgency.Urgent;
    public string CandidateMeta => Student.RegistrationNumber + "  ·  " + Student.LicenseCategory;

    public static CandidateActionItem Create(
        Student student,
        string category,
        ActionUrgency urgency,
        PackIconKind icon,
        string title,
        string detail,
        int waitingDays,
        PribeVo.Core.Services.ILanguageService language)
    {
        // Urgent scores 300 and Attention 200, and any other value gets 100 with the ready label,
        // so sorting by PriorityScore puts urgent items first.
        var (score, label, background, foreground, border) = urgency switch
        {
            ActionUrgency.Urgent => (300, language["ActionUrgent"], "#FFF1F1", "#B42318", "#F2B8B5"),
            ActionUrgency.Attention => (200, language["ActionAttention"], "#FFF7E5", "#9A6700", "#EBCB83"),
            _ => (100, language["ActionReady"], "#EAF7F0", "#157347", "#9BD1B4")
        };
        return new CandidateActionItem(student, category, urgency, icon, title, detail, waitingDays, score, label, background, foreground, border);
    }
}
