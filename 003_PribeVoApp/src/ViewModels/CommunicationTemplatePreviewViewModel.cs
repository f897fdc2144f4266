/*
 * A positional record carrying one communication template's codes, bilingual names and bodies, and
 * premium and lock flags.
 */
namespace PribeVo.App.ViewModels;

public sealed record CommunicationTemplatePreviewViewModel(
    string Code,
    string NameFrench,
    string NameArabic,
    string BodyFrench,
    string BodyArabic,
    bool IsPremium,
    bool IsLocked);
