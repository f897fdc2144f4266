/*
 * Prepares an extracted payment proof for operator review and confirmation. The constructor seeds
 * the editable amount, date, method and reference from the extracted facts. It builds a ranked
 * list of students with one entry per student and preselects the suggested one. It also fixes the
 * duplicate and match banners for the dialog's lifetime. Search text changes refilter the visible
 * candidates from that fixed list. CanConfirm and ConfirmBlockedReason are recomputed from the
 * duplicate recommendation, the selected student and the parsed amount, and
 * TryCreateConfirmedResult returns the edited values only when CanConfirm holds.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class PaymentProofReviewViewModel : ObservableObject
{
    /// <summary>
    /// Read once from the language service, so the Arabic or French choice in Text cannot change
    /// after construction.
    /// </summary>
    private readonly bool _isArabic;
    /// <summary>
    /// Full ranked candidate list, built once in the constructor; CandidateItems is only the
    /// currently visible, filtered copy of it.
    /// </summary>
    private readonly IReadOnlyList<PaymentProofReviewCandidateItem> _allCandidateItems;

    /// <summary>
    /// Cleared and refilled by RefreshCandidateItems in the same order as the full list.
    /// </summary>
    public ObservableCollection<PaymentProofReviewCandidateItem> CandidateItems { get; } = new();
    [ObservableProperty]
    private DateTime paidAt;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParsedAmount), nameof(HasValidAmount), nameof(CanConfirm), nameof(ConfirmBlockedReason))]
    private string amountText = string.Empty;
    [ObservableProperty]
    private string method = "Autre";
    [ObservableProperty]
    private string reference = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedStudentId), nameof(CanConfirm), nameof(ConfirmBlockedReason))]
    private PaymentProofReviewCandidateItem? selectedCandidate;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCandidateSearchText))]
    private string candidateSearchText = string.Empty;
    /// <summary>
    /// These presentation values have private setters and raise no change notification; they are
    /// assigned only during construction.
    /// </summary>
    public string DuplicateTitle { get; private set; } = string.Empty;
    public string DuplicateText { get; private set; } = string.Empty;
    public string DuplicateBackground { get; private set; } = "#FFF7ED";
    public string DuplicateBorderBrush { get; private set; } = "#FDBA74";
    public string DuplicateForeground { get; private set; } = "#9A3412";
    public string MatchRecommendationText { get; private set; } = string.Empty;
    public string MatchRecommendationBackground { get; private set; } = "#EEF2F7";
    public string MatchRecommendationForeground { get; private set; } = "#475569";

    public PaymentProofReviewViewModel(
        ILanguageService language,
        string imagePath,
        PaymentProofFacts facts,
        PaymentProofMatchResult matchResult,
        PaymentProofDuplicateAssessment duplicateAssessment,
        IEnumerable<PaymentCandidateProfile> studentChoices)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(matchResult);
        ArgumentNullException.ThrowIfNull(duplicateAssessment);
        ArgumentNullException.ThrowIfNull(studentChoices);

        // Must run before any Text call below, because Text reads this flag.
        _isArabic = language.IsRightToLeft;
        ImagePath = imagePath ?? string.Empty;
        ImageFileName = string.IsNullOrWhiteSpace(imagePath)
            ? Text("إثبات بدون اسم", "Justificatif sans nom")
            : Path.GetFileName(imagePath);
        // Normalized once here and passed unchanged into the confirmed result.
        FileSha256 = PaymentProofNormalization.NormalizeSha256(facts.FileSha256);
        DuplicateAssessment = duplicateAssessment;
        MatchResult = matchResult;
        // Keeps the displayed percentage in range, e.g. an extracted 130 is shown as "100%".
        ExtractionConfidence = Math.Clamp(facts.ExtractionConfidence, 0, 100);
        // Uses the invariant "0.##" format so the prefilled text parses on TryParseAmount's first
        // reading; 12500.5 becomes "12500.5" and a missing amount leaves the field empty.
        AmountText = facts.Amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
        // Falls back to the current business local time when the proof has no date.
        PaidAt = facts.PaidAt ?? AlgeriaBusinessTime.LocalNow;
        Reference = facts.TransactionReference;
        MethodOptions = new[]
        {
            new PaymentProofReviewMethodOption("Especes", Text("نقدا", "Espèces")),
            new PaymentProofReviewMethodOption("CCP", Text("بريدي موب والحساب البريدي", "BaridiMob / CCP")),
            new PaymentProofReviewMethodOption("Virement", Text("تحويل بنكي", "Virement")),
            new PaymentProofReviewMethodOption("Carte", Text("بطاقة CIB", "Carte CIB")),
            new PaymentProofReviewMethodOption("Autre", Text("أخرى", "Autre"))
        };
        // Maps the detected method onto one of the five option values so the picker shows a valid
        // selection.
        Method = MapToExistingPaymentMethod(facts.PaymentMethod);

        // The full list has to exist before the refresh and the preselection that follow read it.
        _allCandidateItems = BuildCandidateItems(studentChoices, matchResult);
        RefreshCandidateItems();
        // If no candidate has the suggested id, the selection stays null and confirmation is
        // blocked until the operator picks someone.
        SelectedCandidate = _allCandidateItems.FirstOrDefault(candidate =>
            candidate.StudentId == matchResult.SuggestedStudentId);

        // Both presentation setters run only here, after the candidate list is built.
        SetDuplicatePresentation(duplicateAssessment);
        SetMatchPresentation(matchResult);
    }

    public string ImagePath { get; }
    public string ImageFileName { get; }
    public string FileSha256 { get; }
    public int ExtractionConfidence { get; }
    public string ExtractionConfidenceText => $"{ExtractionConfidence}%";
    public PaymentProofMatchResult MatchResult { get; }
    public PaymentProofDuplicateAssessment DuplicateAssessment { get; }
    public IReadOnlyList<PaymentProofReviewMethodOption> MethodOptions { get; }
    public bool IsRightToLeft => _isArabic;

    public decimal ParsedAmount =>
        TryParseAmount(AmountText, out var amount) ? amount : 0m;

    /// <summary>
    /// Zero, negative values such as "-5", and unparseable text all count as invalid.
    /// </summary>
    public bool HasValidAmount => ParsedAmount > 0m;
    public bool HasCandidateSearchText => !string.IsNullOrWhiteSpace(CandidateSearchText);
    public int? SelectedStudentId => SelectedCandidate?.StudentId;
    public bool IsLikelyDuplicate =>
        DuplicateAssessment.Recommendation == PaymentProofDuplicateRecommendation.LikelyDuplicate;

    public bool HasDuplicateWarning => DuplicateAssessment.HasDuplicateSignal;

    /// <summary>
    /// The pattern `is &gt; 0` rejects both a missing selection and a non-positive student id.
    /// </summary>
    public bool CanConfirm => !IsLikelyDuplicate
        && SelectedStudentId is > 0
        && HasValidAmount;

    public string Title => Text("مراجعة إثبات الدفع", "Vérifier le justificatif");
    public string Subtitle => Text(
        "راجع البيانات المقروءة واختر المترشح قبل المتابعة.",
        "Contrôlez les données détectées et choisissez le candidat.");
    public string ProofPreviewTitle => Text("الإثبات الأصلي", "Justificatif original");
    public string ImageUnavailableText => Text("تعذرت معاينة الصورة", "Aperçu indisponible");
    public string ConfidenceLabel => Text("اكتمال البيانات المكتشفة", "Complétude des données détectées");
    public string DetailsTitle => Text("بيانات العملية", "Données de l’opération");
    public string DetailsHint => Text(
        "يمكنك تصحيح القيم قبل التأكيد.",
        "Vous pouvez corriger les valeurs avant confirmation.");
    public string AmountLabel => Text("المبلغ (دج)", "Montant (DZD)");
    public string DateLabel => Text("تاريخ الدفع", "Date du paiement");
    public string MethodLabel => Text("وسيلة الدفع", "Mode de paiement");
    public string ReferenceLabel => Text("مرجع العملية", "Référence de l’opération");
    public string CandidateTitle => Text("ربط بالمترشح", "Associer au candidat");
    public string CandidateHint => Text(
        "الترتيب اقتراح فقط؛ تحقق من الهوية والمبلغ.",
        "Le classement est une suggestion : vérifiez l’identité et le montant.");
    public string CandidateSearchHint => Text(
        "ابحث بالاسم أو رقم الملف أو الهاتف",
        "Rechercher par nom, dossier ou téléphone");
    public string CancelText => Text("إلغاء", "Annuler");
    public string ConfirmText => Text("اعتماد المراجعة", "Confirmer la vérification");
    public string LocalOnlyTitle => Text("مراجعة محلية وآمنة", "Vérification locale et sûre");
    public string LocalOnlyText => Text(
        "لا تُرسل الصورة ولا يُنشأ أي دفع من هذه النافذة. النتيجة اقتراح وقد تخطئ؛ يبقى القرار للمستخدم.",
        "L’image n’est pas envoyée et aucun paiement n’est créé ici. La suggestion peut se tromper : la décision reste à l’opérateur.");
    public string MatchLabel => Text("اقتراح المطابقة", "Suggestion de rapprochement");
    public string ScoreLabel => Text("درجة", "Score");

    /// <summary>
    /// Checks run in priority order, so a likely duplicate is reported even when no student is
    /// selected. The text is empty when none of these checks fail.
    /// </summary>
    public string ConfirmBlockedReason
    {
        get
        {
            if (IsLikelyDuplicate)
                return Text("لا يمكن اعتماد إثبات مستخدم سابقا.", "Ce justificatif semble déjà utilisé.");
            if (SelectedStudentId is null)
                return Text("اختر المترشح أولا.", "Choisissez d’abord un candidat.");
            if (!HasValidAmount)
                return Text("أدخل مبلغا صحيحا أكبر من صفر.", "Saisissez un montant valide supérieur à zéro.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Revalidates before building the result, so calling it while blocked returns false instead of
    /// saving a partial review.
    /// </summary>
    public bool TryCreateConfirmedResult(out PaymentProofConfirmedReviewResult result)
    {
        if (!CanConfirm || SelectedCandidate is null)
        {
            // The out value is null on failure; callers must test the return value before using
            // it.
            result = null!;
            return false;
        }

        // Re-maps the method and trims the reference so the saved values use the same keys as the
        // picker. The score is the selected candidate's ranking score.
        result = new PaymentProofConfirmedReviewResult(
            SelectedCandidate.StudentId,
            ParsedAmount,
            PaidAt,
            MapToExistingPaymentMethod(Method),
            Reference.Trim(),
            SelectedCandidate.Score,
            FileSha256);
        return true;
    }

    private void RefreshCandidateItems()
    {
        // Three queries come from the same text: a normalized name, a digits-only phone, and a
        // normalized registration number.
        var normalizedQuery = PaymentProofNormalization.NormalizeName(CandidateSearchText);
        var phoneQuery = new string((CandidateSearchText ?? string.Empty)
            .Where(char.IsDigit)
            .ToArray());
        var registrationQuery = PaymentProofNormalization.NormalizeRegistrationNumber(CandidateSearchText);

        IEnumerable<PaymentProofReviewCandidateItem> visibleItems =
            _allCandidateItems;

        // Only a non-blank name query or at least one digit turns filtering on; otherwise every
        // candidate stays visible. A candidate is kept when any one of the active comparisons
        // contains its query, e.g. typing "05" can match by phone digits alone.
        if (!string.IsNullOrWhiteSpace(normalizedQuery) || phoneQuery.Length > 0)
        {
            visibleItems = visibleItems.Where(candidate =>
                (!string.IsNullOrWhiteSpace(normalizedQuery)
                 && PaymentProofNormalization.NormalizeName(candidate.FullName).Contains(
                     normalizedQuery,
                     StringComparison.Ordinal))
                || (!string.IsNullOrWhiteSpace(registrationQuery)
                    && PaymentProofNormalization.NormalizeRegistrationNumber(
                        candidate.RegistrationNumber).Contains(
                        registrationQuery,
                        StringComparison.Ordinal))
                || (phoneQuery.Length > 0
                    && PaymentProofNormalization.NormalizePhone(candidate.Phone).Contains(
                        phoneQuery,
                        StringComparison.Ordinal)));
        }

        // The filter is evaluated once before the visible collection is cleared and refilled.
        var items = visibleItems.ToArray();

        CandidateItems.Clear();
        foreach (var item in items)
            CandidateItems.Add(item);
    }

    private IReadOnlyList<PaymentProofReviewCandidateItem> BuildCandidateItems(
        IEnumerable<PaymentCandidateProfile> studentChoices,
        PaymentProofMatchResult matchResult)
    {
        // ToDictionary throws if matchResult.Candidates lists the same StudentId twice.
        var matches = matchResult.Candidates.ToDictionary(candidate => candidate.StudentId);

        return studentChoices
            // A candidate can retain multiple payment rows. Collapse repeated
            // identity rows so one query result maps to one student choice.
            .GroupBy(student => student.StudentId)
            .Select(group => group.First())
            .Select(student =>
            {
                // Students with no match entry get score 0 and the no-signal explanation.
                matches.TryGetValue(student.StudentId, out var match);
                var score = match?.Score ?? 0;
                return new PaymentProofReviewCandidateItem(
                    student.StudentId,
                    student.FullName,
                    student.RegistrationNumber,
                    student.Phone,
                    score,
                    $"{score}%",
                    BuildWhyText(match),
                    student.StudentId == matchResult.SuggestedStudentId,
                    BuildInitials(student.FullName));
            })
            .OrderByDescending(candidate => candidate.IsSuggested)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Turns the match signals into localized labels joined with " · ". For example, ExactPhone
    /// plus PlausibleAmount gives "Téléphone identique · Montant plausible" in French. Signal
    /// values not listed map to empty text and are dropped.
    /// </summary>
    private string BuildWhyText(PaymentProofCandidateMatch? match)
    {
        if (match is null || match.Signals.Count == 0)
            return Text("لا توجد قرينة مطابقة", "Aucun indice rapproché");

        return string.Join(" · ", match.Signals
            .Select(signal => signal.Signal switch
            {
                PaymentProofMatchSignal.ExactRegistrationNumber => Text("رقم الملف مطابق", "Dossier identique"),
                PaymentProofMatchSignal.ExactPhone => Text("الهاتف مطابق", "Téléphone identique"),
                PaymentProofMatchSignal.StrongName => Text("الاسم مطابق", "Nom très proche"),
                PaymentProofMatchSignal.SimilarName => Text("الاسم متشابه", "Nom similaire"),
                PaymentProofMatchSignal.ExactRemainingAmount => Text("الباقي مطابق", "Solde exact"),
                PaymentProofMatchSignal.PlausibleAmount => Text("المبلغ محتمل", "Montant plausible"),
                _ => string.Empty
            })
            .Where(value => value.Length > 0));
    }

    /// <summary>
    /// ExactFile and SameTransaction share the same brushes. ReferenceCollision keeps the default
    /// brushes from the property initializers. Any other kind leaves the title and text empty.
    /// </summary>
    private void SetDuplicatePresentation(PaymentProofDuplicateAssessment assessment)
    {
        switch (assessment.Kind)
        {
            case PaymentProofDuplicateKind.ExactFile:
                DuplicateTitle = Text("إثبات مستخدم سابقا", "Justificatif déjà utilisé");
                DuplicateText = Text(
                    "نفس بصمة الملف موجودة ضمن دفعة مقبولة. لا يمكن التأكيد.",
                    "La même empreinte de fichier existe sur un paiement accepté. Confirmation bloquée.");
                DuplicateBackground = "#FEF2F2";
                DuplicateBorderBrush = "#FCA5A5";
                DuplicateForeground = "#B91C1C";
                break;
            case PaymentProofDuplicateKind.SameTransaction:
                DuplicateTitle = Text("عملية مستخدمة سابقا", "Opération déjà rapprochée");
                DuplicateText = Text(
                    "مرجع العملية والمبلغ أو التاريخ يطابق إثباتا مقبولا. لا يمكن التأكيد.",
                    "La référence et les données de l’opération correspondent à un justificatif accepté. Confirmation bloquée.");
                DuplicateBackground = "#FEF2F2";
                DuplicateBorderBrush = "#FCA5A5";
                DuplicateForeground = "#B91C1C";
                break;
            case PaymentProofDuplicateKind.ReferenceCollision:
                DuplicateTitle = Text("مرجع يحتاج التحقق", "Référence à vérifier");
                DuplicateText = Text(
                    "هذا المرجع موجود لكن بياناته مختلفة. قارن الإثبات قبل المتابعة.",
                    "Cette référence existe avec d’autres données. Comparez le justificatif avant de continuer.");
                break;
        }
    }

    /// <summary>
    /// Any recommendation other than the two listed gets the no-match text and keeps the default
    /// brushes.
    /// </summary>
    private void SetMatchPresentation(PaymentProofMatchResult result)
    {
        switch (result.Recommendation)
        {
            case PaymentProofMatchRecommendation.NeedsReview:
                MatchRecommendationText = Text("تحتاج مراجعة", "À vérifier");
                MatchRecommendationBackground = "#FFF7ED";
                MatchRecommendationForeground = "#B45309";
                break;
            case PaymentProofMatchRecommendation.LikelyMatch:
                MatchRecommendationText = Text("مطابقة مرجحة", "Correspondance probable");
                MatchRecommendationBackground = "#ECFDF5";
                MatchRecommendationForeground = "#047857";
                break;
            default:
                MatchRecommendationText = Text("بدون مطابقة", "Aucune correspondance");
                break;
        }
    }

    /// <summary>
    /// The checks run in order, so mixed text matches its first rule, e.g. "Virement CIB" maps to
    /// "Virement", not "Carte". Examples: "Cash" maps to "Especes", "BaridiMob" maps to "CCP", and
    /// null or unrecognized text such as "cheque" maps to "Autre".
    /// </summary>
    private static string MapToExistingPaymentMethod(string? detectedMethod)
    {
        var normalized = (detectedMethod ?? string.Empty).Trim();
        if (normalized.Equals("Especes", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Espèces", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Cash", StringComparison.OrdinalIgnoreCase)) return "Especes";
        if (normalized.Contains("Baridi", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("CCP", StringComparison.OrdinalIgnoreCase)) return "CCP";
        if (normalized.Contains("Virement", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("Transfer", StringComparison.OrdinalIgnoreCase)) return "Virement";
        if (normalized.Contains("Carte", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("CIB", StringComparison.OrdinalIgnoreCase)) return "Carte";

        // This final comparison is case-sensitive, but a lowercase "autre" still ends as "Autre"
        // through the fallback.
        return normalized is "Especes" or "CCP" or "Virement" or "Carte" or "Autre"
            ? normalized
            : "Autre";
    }

    /// <summary>
    /// Tries four readings in turn and keeps the first that succeeds. A plain invariant number with
    /// a dot as the decimal point and no group separators goes first, then the current culture, then
    /// a comma read as the decimal point, then dots dropped as thousand separators with the comma as
    /// the decimal point. For example, "12.500,00" fails the third reading ("12.500.00") and parses
    /// on the fourth as 12500.00. When all four fail, ParsedAmount falls back to 0 and confirmation
    /// stays blocked.
    /// </summary>
    private static bool TryParseAmount(string? text, out decimal amount)
    {
        // After digit normalization, ordinary and non-breaking spaces are removed, so "12 500"
        // becomes "12500". The Arabic comma and Arabic decimal separator are mapped to their Latin
        // forms before the readings are tried.
        var normalized = PaymentProofNormalization.NormalizeDigits(text ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace('،', ',')
            .Replace('٫', '.');

        return decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out amount)
            || decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(
                normalized.Replace(".", string.Empty).Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out amount);
    }

    /// <summary>
    /// Builds one or two uppercase letters for the candidate badge. For example, "ab cd ef" gives
    /// "AB", a single word gives its first letter, and a blank name gives "?".
    /// </summary>
    private static string BuildInitials(string? name)
    {
        var parts = (name ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0].Substring(0, 1).ToUpperInvariant(),
            _ => string.Concat(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])))
        };
    }

    /// <summary>
    /// Every user-facing string goes through this helper, which picks the Arabic text when the
    /// layout is right-to-left and the French text otherwise.
    /// </summary>
    private string Text(string arabic, string french) => _isArabic ? arabic : french;

    /// <summary>
    /// Generated change hook that refilters the visible candidates after every edit of the search
    /// box.
    /// </summary>
    partial void OnCandidateSearchTextChanged(string value)
    {
        RefreshCandidateItems();
    }
}

#region Review support types

/// <summary>
/// Read-only row for one student in the review list, carrying the ranking score, its display text,
/// the signal explanation and whether it is the suggested match.
/// </summary>
public sealed class PaymentProofReviewCandidateItem
{
    public PaymentProofReviewCandidateItem(
        int studentId,
        string fullName,
        string? registrationNumber,
        string? phone,
        int score,
        string scoreText,
        string whyText,
        bool isSuggested,
        string initials)
    {
        StudentId = studentId;
        FullName = fullName;
        // Missing registration numbers and phones become empty strings, so the search filter
        // always gets a string to normalize.
        RegistrationNumber = registrationNumber ?? string.Empty;
        Phone = phone ?? string.Empty;
        Score = score;
        ScoreText = scoreText;
        WhyText = whyText;
        IsSuggested = isSuggested;
        Initials = initials;
    }

    public int StudentId { get; }
    public string FullName { get; }
    public string RegistrationNumber { get; }
    public string Phone { get; }
    public int Score { get; }
    public string ScoreText { get; }
    public string WhyText { get; }
    public bool IsSuggested { get; }
    public string Initials { get; }
}

/// <summary>
/// Pairs a stored method key, matching the outputs of MapToExistingPaymentMethod, with its
/// localized label.
/// </summary>
public sealed class PaymentProofReviewMethodOption
{
    public PaymentProofReviewMethodOption(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }
}

#endregion
