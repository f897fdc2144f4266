using System.Data;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Models;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.App.Services.Ocr;
using Microsoft.EntityFrameworkCore;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Idle time after which the active user's session expires.
    /// </summary>
    private static readonly TimeSpan SessionIdleLimit = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Per-user marker under the local application data folder recording that the keyboard shortcut
    /// guide has already been seen.
    /// </summary>
    private static readonly string ShortcutGuideSeenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "keyboard-shortcuts-guide-v2.seen");

    /// <summary>
    /// Per-user marker under the local application data folder recording that the keyboard shortcut
    /// toast has already been shown.
    /// </summary>
    private static readonly string ShortcutToastSeenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "keyboard-shortcuts-toast-v2.seen");

    /// <summary>
    /// The per-user Documents folder exports are written to.
    /// </summary>
    private static readonly string ExportsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "PribeVo",
        "Exports");

    /// <summary>
    /// Ties an open StudentEditDialog to its view model and a Baseline Student so the three are
    /// handed around as one value. As a sealed record, two drafts compare equal only when every
    /// member compares equal under that member type's own Equals.
    /// </summary>
    private sealed record CandidatePhoneDraft(
        StudentEditDialog Owner,
        StudentEditViewModel Model,
        Student Baseline);

    /// <summary>
    /// Keeps a Student together with a template eligibility value from
    /// CandidateMessageTemplateEligibilityPolicy. Positional record properties are init-only, so
    /// neither reference can be swapped after construction, though the Student itself can still be
    /// changed.
    /// </summary>
    private sealed record CandidateCommunicationContext(
        Student Student,
        PribeVo.Core.Services.CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility TemplateEligibility);

    /// <summary>
    /// Analyzes OCR output, passing ordinary text passes and machine-readable-code passes separately.
    /// </summary>
    internal static DocumentAnalysisResult AnalyzeCandidateDocument(LocalOcrReadResult result) =>
        PribeVo.Core.Intelligence.Documents.AlgerianDocumentIntelligence.Analyze(
            result.Text,
            result.MeanConfidence,
            result.Passes.Where(pass => pass.Kind != LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text),
            result.Passes.Where(pass => pass.Kind == LocalOcrPassKind.MachineReadableCode).Select(pass => pass.Text));
}
