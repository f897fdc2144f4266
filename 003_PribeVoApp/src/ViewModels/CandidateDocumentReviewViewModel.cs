/*
 * Drives the review of one OCR-read candidate document. The constructor checks its inputs and
 * builds candidate choices, but only when the document kind may contribute data. It then builds
 * editable field rows, empty manual-entry rows and read-only fact rows, and fills every localized
 * text. Each field row reports back through Field_PropertyChanged, which re-marks edited values as
 * manual and re-raises CanConfirm. BuildConfirmedResult turns the ticked, non-blank rows into a
 * dictionary that the field policy filters once more. The language subscription made in the
 * constructor is removed only by DetachLanguageListener.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Services.Ocr;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Review state for a single candidate document photo. OCR output stays read-only here;
/// the caller receives only the fields the operator explicitly confirms.
/// </summary>
public sealed partial class CandidateDocumentReviewViewModel : ObservableObject
{
    private readonly ILanguageService _language;

    public CandidateDocumentReviewViewModel(
        string imagePath,
        LocalOcrReadResult ocrResult,
        DocumentAnalysisResult analysis,
        CandidateDocumentMatchResult matchResult,
        IEnumerable<CandidateDocumentProfile> candidates,
        ILanguageService language,
        CandidateDocumentImageSource imageSource = CandidateDocumentImageSource.LocalFile)
    {
        // A blank image path or any null dependency throws here, before any field is assigned.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        ArgumentNullException.ThrowIfNull(ocrResult);
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(matchResult);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(language);

        _language = language;
        ImagePath = imagePath;
        OcrResult = ocrResult;
        Analysis = analysis;
        MatchResult = matchResult;
        ImageSource = imageSource;

        // Reference-only kinds skip this, which leaves CandidateChoices empty and
        // SelectedCandidate null; that alone keeps CanConfirm false.
        if (IsCandidateInsertionAllowed)
        {
            BuildCandidateChoices(candidates);
        }

        BuildFieldRows(analysis.Fields);
        // Must run after BuildFieldRows, because it only adds rows for mappable fields that have
        // no OCR row yet.
        BuildFallbackRows(analysis.Kind);
        // Runs once all rows exist, so the fact count in DocumentOnlyFactsTitle is final and every
        // row gets its label and provenance text.
        ApplyLanguage();
        // The handler relabels the screen on every later culture or direction change.
        _language.PropertyChanged += Language_PropertyChanged;
    }

    /// <summary>
    /// Construction path for callers that hold student records; each student is projected
    /// to a CandidateDocumentProfile.
    /// </summary>
    public CandidateDocumentReviewViewModel(
        string imagePath,
        LocalOcrReadResult ocrResult,
        DocumentAnalysisResult analysis,
        CandidateDocumentMatchResult matchResult,
        IEnumerable<Student> candidates,
        ILanguageService language,
        CandidateDocumentImageSource imageSource = CandidateDocumentImageSource.LocalFile)
        : this(
            imagePath,
            ocrResult,
            analysis,
            matchResult,
            candidates.Select(candidate => new CandidateDocumentProfile(
                candidate.Id,
                candidate.FullName,
                candidate.BirthDate,
                candidate.BirthPlace,
                candidate.NationalIdNumber,
                candidate.Phone)),
            language,
            imageSource)
    {
    }

    public string ImagePath { get; }

    public LocalOcrReadResult OcrResult { get; }

    public DocumentAnalysisResult Analysis { get; }

    public CandidateDocumentMatchResult MatchResult { get; }

    /// <summary>
    /// Picks which privacy warning ApplyLanguage shows; it defaults to LocalFile when the caller
    /// passes nothing.
    /// </summary>
    public CandidateDocumentImageSource ImageSource { get; }

    /// <summary>
    /// Only document kinds accepted by the candidate-file policy may contribute values;
    /// every other kind is shown for reference only.
    /// </summary>
    public bool IsCandidateInsertionAllowed =>
        CandidateFileDocumentPolicy.CanContributeToCandidate(Analysis.Kind);

    public bool IsReferenceOnly => !IsCandidateInsertionAllowed;

    /// <summary>
    /// The raw text panel starts open only for reference-only documents whose OCR text is not
    /// blank.
    /// </summary>
    public bool IsRawOcrExpanded => IsReferenceOnly && !string.IsNullOrWhiteSpace(RawOcrText);

    /// <summary>
    /// When filled, the first entry is always the new-candidate choice with id 0, followed by
    /// existing candidates.
    /// </summary>
    public ObservableCollection<CandidateDocumentChoiceViewModel> CandidateChoices { get; } = [];

    public ObservableCollection<CandidateDocumentFieldReviewViewModel> CandidateFields { get; } = [];

    /// <summary>
    /// Holds values the policy will not map, or every value for a reference-only kind; they are
    /// shown but never returned.
    /// </summary>
    public ObservableCollection<CandidateDocumentDetectedFactViewModel> DocumentOnlyFacts { get; } = [];

    /// <summary>
    /// Computed from the collection, so BuildFieldRows raises its change notification by hand once
    /// the facts are added.
    /// </summary>
    public bool HasDocumentOnlyFacts => DocumentOnlyFacts.Count > 0;

    public bool IsRightToLeft => _language.IsRightToLeft;

    /// <summary>
    /// Both this and IsRightToLeft read the language service directly, so ApplyLanguage raises
    /// their notifications explicitly.
    /// </summary>
    public FlowDirection ContentFlowDirection => IsRightToLeft
        ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    /// <summary>
    /// Every change re-raises CanConfirm, since a null choice blocks confirmation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private CandidateDocumentChoiceViewModel? selectedCandidate;

    /// <summary>
    /// All of these texts stay empty until ApplyLanguage fills them.
    /// </summary>
    [ObservableProperty] private string windowTitle = string.Empty;
    [ObservableProperty] private string eyebrow = string.Empty;
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string subtitle = string.Empty;
    [ObservableProperty] private string previewTitle = string.Empty;
    [ObservableProperty] private string sourceFileLabel = string.Empty;
    [ObservableProperty] private string documentKindLabel = string.Empty;
    [ObservableProperty] private string documentKindText = string.Empty;
    [ObservableProperty] private string documentConfidenceText = string.Empty;
    [ObservableProperty] private string ocrEngineText = string.Empty;
    [ObservableProperty] private string ocrStatusText = string.Empty;
    [ObservableProperty] private string privacyWarningTitle = string.Empty;
    [ObservableProperty] private string privacyWarningText = string.Empty;
    [ObservableProperty] private string candidateSectionTitle = string.Empty;
    [ObservableProperty] private string candidateSectionHint = string.Empty;
    [ObservableProperty] private string candidateLabel = string.Empty;
    [ObservableProperty] private string recommendationText = string.Empty;
    [ObservableProperty] private string fieldsSectionTitle = string.Empty;
    [ObservableProperty] private string fieldsSectionHint = string.Empty;
    [ObservableProperty] private string selectAllText = string.Empty;
    [ObservableProperty] private string clearText = string.Empty;
    [ObservableProperty] private string fieldColumnText = string.Empty;
    [ObservableProperty] private string valueColumnText = string.Empty;
    [ObservableProperty] private string confidenceColumnText = string.Empty;
    [ObservableProperty] private string evidenceColumnText = string.Empty;
    [ObservableProperty] private string cancelText = string.Empty;
    [ObservableProperty] private string confirmText = string.Empty;
    [ObservableProperty] private string reviewFooterText = string.Empty;
    [ObservableProperty] private string analysisWarningsText = string.Empty;
    [ObservableProperty] private string documentOnlyFactsTitle = string.Empty;
    [ObservableProperty] private string documentOnlyFactsHint = string.Empty;
    [ObservableProperty] private string rawOcrTitle = string.Empty;
    [ObservableProperty] private string rawOcrHint = string.Empty;
    [ObservableProperty] private string referenceOnlyTitle = string.Empty;
    [ObservableProperty] private string referenceOnlyHint = string.Empty;

    public string SourceFileName => Path.GetFileName(ImagePath);

    /// <summary>
    /// The value is clamped before formatting, so 0.934 shows as 93 percent in the current
    /// culture's percent format.
    /// </summary>
    public string DocumentConfidencePercent => FormatConfidence(Analysis.KindConfidence);

    public bool IsDocumentKindRecognized => Analysis.Kind != DocumentKind.Unknown;

    public string OcrConfidencePercent => FormatConfidence(OcrResult.MeanConfidence);

    public string OcrConfidenceText => $"OCR {OcrConfidencePercent}";

    /// <summary>
    /// Null OCR text becomes empty, so the raw text view and IsRawOcrExpanded never see null.
    /// </summary>
    public string RawOcrText => OcrResult.Text ?? string.Empty;

    /// <summary>
    /// A ticked row only counts if its value is not blank, so a ticked but empty manual row does
    /// not enable confirmation.
    /// </summary>
    public bool CanConfirm => IsCandidateInsertionAllowed
        && SelectedCandidate is not null
        && CandidateFields.Any(item => item.IsSelected && !string.IsNullOrWhiteSpace(item.ProposedValue));

    /// <summary>
    /// Converts the user's explicit field selection into candidate-file data. Options that are
    /// not selected never leave this screen, and only values the field policy can map are kept.
    /// </summary>
    public CandidateDocumentReviewResult BuildConfirmedResult()
    {
        // The message language follows the current setting, like every other text.
        if (!IsCandidateInsertionAllowed)
        {
            throw new InvalidOperationException(T(
                "هذه الوثيقة متاحة لقراءة النص والمراجعة فقط، ولا يمكنها إضافة معلومات إلى ملف المترشح.",
                "Ce document est disponible pour la lecture du texte et la consultation uniquement ; il ne peut pas ajouter de données au dossier candidat."));
        }

        // This repeats the CanConfirm check so a direct call cannot bypass it; the explicit null
        // test also lets SelectedCandidate be used below without a null warning.
        if (!CanConfirm || SelectedCandidate is null)
        {
            throw new InvalidOperationException(T(
                "اختر قيمة واحدة على الأقل قبل التأكيد.",
                "Sélectionnez au moins une valeur avant de confirmer."));
        }

        // Trimmed values are used, so " 1990 " is returned as "1990". The grouping stops
        // ToDictionary from throwing if two ticked rows share a field, and Last keeps the later
        // row.
        var fields = CandidateFields
            .Where(field => field.IsSelected && !string.IsNullOrWhiteSpace(field.ProposedValue))
            // The file mapping is deliberately allow-listed even in the confirmation layer.
            .GroupBy(field => field.Field)
            .ToDictionary(group => group.Key, group => group.Last().ProposedValue.Trim());

        // This second policy pass means the returned dictionary holds only values the
        // candidate-file mapping accepts for this kind.
        var mappableFields = CandidateDocumentFieldPolicy.KeepMappableValues(Analysis.Kind, fields);

        // CandidateId 0 here means the operator chose to prepare a new candidate rather than link
        // an existing one.
        return new CandidateDocumentReviewResult(SelectedCandidate.CandidateId, Analysis.Kind, mappableFields);
    }

    /// <summary>
    /// This is the only place that undoes the subscription made in the constructor.
    /// </summary>
    public void DetachLanguageListener() => _language.PropertyChanged -= Language_PropertyChanged;

    /// <summary>
    /// Ticks only rows that have a value, so untouched manual-entry rows stay unticked.
    /// </summary>
    [RelayCommand]
    private void SelectAll()
    {
        foreach (var field in CandidateFields.Where(field => !string.IsNullOrWhiteSpace(field.ProposedValue)))
        {
            field.IsSelected = true;
        }
    }

    /// <summary>
    /// Unticks every row, blank or not.
    /// </summary>
    [RelayCommand]
    private void ClearAll()
    {
        foreach (var field in CandidateFields)
        {
            field.IsSelected = false;
        }
    }

    /// <summary>
    /// The new-candidate entry is added first and marked recommended only when the match result
    /// names no candidate.
    /// </summary>
    private void BuildCandidateChoices(IEnumerable<CandidateDocumentProfile> candidates)
    {
        var recommendation = MatchResult.RecommendedCandidateId;
        CandidateChoices.Add(new CandidateDocumentChoiceViewModel
        {
            CandidateId = 0,
            DisplayName = T("مترشح جديد", "Nouveau candidat"),
            Detail = T(
                "دون ربط بسجل موجود",
                "Sans rattachement à un dossier existant"),
            IsRecommended = recommendation is null
        });

        // Profiles sharing an id collapse to the first one seen. They are then sorted by name
        // ignoring case in the current culture, with id as the tie-break, e.g. two entries named
        // "Ali" order by id.
        var uniqueCandidates = candidates
            .GroupBy(candidate => candidate.CandidateId)
            .Select(group => group.First())
            .OrderBy(candidate => candidate.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(candidate => candidate.CandidateId);

        foreach (var candidate in uniqueCandidates)
        {
            var detailParts = new List<string>();
            if (candidate.BirthDate is not null)
            {
                // In a custom .NET format the "/" is the current culture's date separator.
                detailParts.Add(candidate.BirthDate.Value.ToString("dd/MM/yyyy"));
            }

            // Only a masked form of the national id is shown, e.g. "123456789" becomes "••••
            // 6789"; an id without digits adds nothing.
            var maskedNationalId = MaskNationalId(candidate.NationalIdNumber);
            if (!string.IsNullOrEmpty(maskedNationalId))
            {
                detailParts.Add($"NIN {maskedNationalId}");
            }

            CandidateChoices.Add(new CandidateDocumentChoiceViewModel
            {
                CandidateId = candidate.CandidateId,
                DisplayName = string.IsNullOrWhiteSpace(candidate.FullName)
                    ? $"#{candidate.CandidateId}"
                    : candidate.FullName.Trim(),
                Detail = detailParts.Count == 0
                    ? T("سجل مترشح موجود", "Dossier candidat existant")
                    : string.Join("  ·  ", detailParts),
                IsRecommended = recommendation == candidate.CandidateId
            });
        }

        // If the recommended id is not among the listed candidates, this falls back to entry 0,
        // the new-candidate choice, which always exists at this point.
        SelectedCandidate = recommendation is int selectedId
            ? CandidateChoices.FirstOrDefault(candidate => candidate.CandidateId == selectedId) ?? CandidateChoices[0]
            : CandidateChoices[0];
    }

    /// <summary>
    /// Blank suggestions are dropped. Among same-field suggestions the highest confidence wins, and
    /// on a tie the stable sort keeps the earlier one. Rows are ordered by the field enum's order.
    /// </summary>
    private void BuildFieldRows(IEnumerable<DocumentFieldSuggestion> suggestions)
    {
        // One value per field keeps the table readable; the highest-confidence suggestion wins.
        var staged = suggestions
            .Where(suggestion => !string.IsNullOrWhiteSpace(suggestion.Value))
            .GroupBy(suggestion => suggestion.Field)
            .Select(group => group.OrderByDescending(suggestion => suggestion.Confidence).First())
            .OrderBy(suggestion => suggestion.Field)
            .ToArray();

        foreach (var suggestion in staged)
        {
            // Values for reference-only kinds, and fields the policy cannot map for this kind,
            // become read-only facts instead of selectable rows.
            if (!IsCandidateInsertionAllowed
                || !CandidateDocumentFieldPolicy.IsMappable(Analysis.Kind, suggestion.Field))
            {
                DocumentOnlyFacts.Add(new CandidateDocumentDetectedFactViewModel
                {
                    Field = suggestion.Field,
                    FieldLabel = FieldLabel(suggestion.Field),
                    Value = suggestion.Value.Trim(),
                    ConfidenceText = FormatConfidence(suggestion.Confidence)
                });
                continue;
            }

            // NaN or infinite confidence becomes 0, and out-of-range values are clamped, e.g. 1.3
            // becomes 1.
            var confidence = NormalizeConfidence(suggestion.Confidence);
            // The trimmed value is stored as both ProposedValue and OriginalProposedValue, so
            // UpdateFieldProvenance treats an untouched row as OCR-sourced. The raw evidence is
            // kept in SourceEvidence so it can be relabeled in another language later. The 0.78
            // preselection threshold matches the High band.
            var row = new CandidateDocumentFieldReviewViewModel
            {
                Field = suggestion.Field,
                FieldLabel = FieldLabel(suggestion.Field),
                ProposedValue = suggestion.Value.Trim(),
                Confidence = confidence,
                OriginalProposedValue = suggestion.Value.Trim(),
                SourceEvidence = suggestion.Evidence,
                ConfidenceText = FormatConfidence(confidence),
                ConfidenceBand = ConfidenceBand(confidence),
                Evidence = EvidenceLabel(suggestion.Field, suggestion.Evidence),
                // Only high-confidence values from a recognized document are
                // preselected; everything else needs a deliberate selection.
                IsSelected = Analysis.Kind != DocumentKind.Unknown
                    && confidence >= 0.78
            };
            // The subscription is made after the initializers, so setting the initial values does
            // not run the handler.
            row.PropertyChanged += Field_PropertyChanged;
            CandidateFields.Add(row);
        }

        // Adding to DocumentOnlyFacts does not notify HasDocumentOnlyFacts, so the change is
        // raised here.
        OnPropertyChanged(nameof(HasDocumentOnlyFacts));
    }

    /// <summary>
    /// Adds an empty, unticked row for each field this kind may fill that the OCR did not read, so
    /// the operator can type it; reference-only kinds get none.
    /// </summary>
    private void BuildFallbackRows(DocumentKind kind)
    {
        // Reference-only kinds get no editable rows at all.
        if (!IsCandidateInsertionAllowed)
        {
            return;
        }

        // Each missing field gets one row, in enum order, appended after the OCR rows.
        foreach (var field in CandidateDocumentFieldPolicy.MappableFieldsFor(kind)
            .Where(field => CandidateFields.All(row => row.Field != field))
            .Order())
        {
            // ProposedValue and OriginalProposedValue both start empty, so the row is not manual
            // until the operator types. The "Manual entry" marker makes EvidenceLabel show the
            // not-read label. IsSelected keeps its default of false.
            var row = new CandidateDocumentFieldReviewViewModel
            {
                Field = field,
                FieldLabel = FieldLabel(field),
                Confidence = 0,
                OriginalProposedValue = string.Empty,
                SourceEvidence = "Manual entry",
                ConfidenceText = FormatConfidence(0),
                ConfidenceBand = DocumentReviewConfidenceBand.Low,
                Evidence = EvidenceLabel(field, "Manual entry")
            };
            row.PropertyChanged += Field_PropertyChanged;
            CandidateFields.Add(row);
        }
    }

    /// <summary>
    /// Runs at construction and on each language change, and overwrites every text by choosing
    /// Arabic or French through T.
    /// </summary>
    private void ApplyLanguage()
    {
        // Reference-only documents get reading-oriented titles, while contributing kinds get
        // review-and-confirm wording.
        WindowTitle = IsReferenceOnly
            ? T("قراءة المستند · PribeVo", "Lecture du document · PribeVo")
            : T("مراجعة المستند · PribeVo", "Révision du document · PribeVo");
        Eyebrow = IsReferenceOnly
            ? T("قراءة نص محلية", "LECTURE DE TEXTE LOCALE")
            : T("استخراج محلي ذكي", "LECTURE LOCALE ASSISTÉE");
        Title = IsReferenceOnly
            ? T("راجع المستند والنص المستخرج", "Consultez le document et le texte extrait")
            : T("راجع المعلومات قبل اعتمادها", "Vérifiez les informations avant validation");
        Subtitle = IsReferenceOnly
            ? T(
                "هذه وثيقة مرجعية فقط. لن تُقترح أي معلومة لإضافتها إلى ملف المترشح.",
                "Ce document sert uniquement de référence. Aucune donnée ne sera proposée pour le dossier candidat.")
            : T(
                "لم يغيّر PribeVo أي سجل. أنت من يختار المترشح والحقول المعتمدة.",
                "PribeVo n’a modifié aucun dossier. Vous choisissez le candidat et chaque champ à retenir.");
        PreviewTitle = T("المستند الأصلي", "Document source");
        SourceFileLabel = T("الملف", "Fichier");
        DocumentKindLabel = T("نوع المستند المقترح", "Type de document proposé");
        DocumentKindText = DocumentKindLabelFor(Analysis.Kind);
        DocumentConfidenceText = T(
            "ثقة تحديد نوع الوثيقة " + DocumentConfidencePercent,
            "Confiance du type de document " + DocumentConfidencePercent);
        OcrEngineText = T("محرك محلي · " + OcrResult.Engine, "Moteur local · " + OcrResult.Engine);
        OcrStatusText = LocalOcrStatusLabel(OcrResult.Status);
        PrivacyWarningTitle = T("مراجعة بشرية إلزامية", "Validation humaine obligatoire");
        // The phone-capture wording describes a transfer, and the local-file wording describes
        // purely local reading.
        PrivacyWarningText = ImageSource == CandidateDocumentImageSource.PhoneCapture
            ? T(
                "تم نقل الصورة بأمان من هاتف مصرح به. يُطلب حذف نسخة النقل من الخادم فور الاستلام، وتنتهي تلقائياً إذا انقطع تأكيد الحذف. تتم قراءة OCR محلياً على Windows، والنتائج اقتراحات فقط.",
                "L’image a été transférée de manière sécurisée depuis un téléphone autorisé. Sa suppression du serveur est demandée dès réception et, si la confirmation est interrompue, elle expire automatiquement. L’OCR est exécuté localement sous Windows; les résultats restent des suggestions.")
            : T(
                "تمت قراءة الصورة محلياً ولم تُرفع إلى خدمة سحابية. النتائج اقتراحات فقط ولا تثبت أصالة المستند أو هوية صاحبه.",
                "L’image a été lue localement, sans envoi vers un service cloud. Les résultats sont des suggestions et ne prouvent ni l’authenticité du document ni l’identité de son porteur.");
        CandidateSectionTitle = T("1. اختر وجهة المعلومات", "1. Choisir la destination");
        CandidateSectionHint = T(
            "يمكن ربط الاقتراح بسجل موجود أو إعداد مترشح جديد. لن يتم الدمج تلقائياً.",
            "Rattachez la proposition à un dossier existant ou préparez un nouveau candidat. Aucune fusion automatique.");
        CandidateLabel = T("المترشح", "Candidat");
        RecommendationText = RecommendationLabel();
        FieldsSectionTitle = T("2. راجع الحقول المقترحة", "2. Réviser les champs proposés");
        FieldsSectionHint = T(
            "هذه فقط المعلومات المفيدة لملف المترشح. الحقول عالية الثقة محددة مبدئياً.",
            "Seules les informations utiles au dossier candidat sont proposées. Les champs fiables sont présélectionnés.");
        // The count is read at call time; the facts never change after construction, so it stays
        // accurate on relabel.
        DocumentOnlyFactsTitle = IsReferenceOnly
            ? T($"تم اكتشاف {DocumentOnlyFacts.Count} معلومات في المستند", $"{DocumentOnlyFacts.Count} information(s) détectée(s) dans le document")
            : T($"تم اكتشاف {DocumentOnlyFacts.Count} معلومات إضافية في المستند", $"{DocumentOnlyFacts.Count} autres informations détectées dans le document");
        DocumentOnlyFactsHint = T(
            "للمراجعة فقط · لن تُضاف إلى ملف المترشح",
            "Consultation uniquement · jamais ajoutées au dossier candidat");
        RawOcrTitle = T("النص الكامل المقروء محلياً", "Texte OCR local complet");
        RawOcrHint = T("للقراءة فقط · يبقى في جلسة المراجعة الحالية", "Lecture seule · conservé uniquement dans cette session de révision");
        ReferenceOnlyTitle = T("وثيقة مرجعية — قراءة فقط", "Document de référence — lecture seule");
        ReferenceOnlyHint = T(
            "يمكنك مراجعة المعلومات المكتشفة والنص الكامل. هذا النوع ليس من وثائق ملف المترشح الأربع ولن يضيف أو يعدل أي بيانات.",
            "Vous pouvez consulter les informations détectées et le texte complet. Ce type ne fait pas partie des quatre pièces du dossier candidat et ne peut ajouter ni modifier aucune donnée.");
        SelectAllText = T("تحديد الكل", "Tout sélectionner");
        ClearText = T("إلغاء التحديد", "Tout désélectionner");
        FieldColumnText = T("الحقل", "Champ");
        ValueColumnText = T("القيمة المقترحة", "Valeur proposée");
        ConfidenceColumnText = T("الثقة", "Confiance");
        EvidenceColumnText = T("الدليل", "Indice détecté");
        CancelText = IsReferenceOnly ? T("إغلاق", "Fermer") : T("إلغاء", "Annuler");
        ConfirmText = T("اعتماد الحقول المحددة", "Confirmer les champs sélectionnés");
        ReviewFooterText = IsReferenceOnly
            ? T("هذه معاينة للقراءة فقط؛ لن يتم إرسال أي قيمة إلى ملف المترشح.", "Cette consultation est en lecture seule ; aucune valeur ne sera envoyée au dossier candidat.")
            : T("لن يتم الحفظ إلا بعد أن تستخدم الشاشة المستدعية هذه النتيجة صراحةً.", "Rien n’est enregistré tant que l’écran appelant n’utilise pas explicitement ce résultat.");
        // Warnings without a known translation pass through in their original English text.
        AnalysisWarningsText = Analysis.Warnings.Count == 0
            ? string.Empty
            : string.Join(
                "  ·  ",
                Analysis.Warnings.Select(LocalizeAnalysisWarning));

        // This rebuilds labels and provenance texts in the new language and recomputes the manual
        // flag from the current value.
        for (var index = 0; index < CandidateFields.Count; index++)
        {
            CandidateFields[index].FieldLabel = FieldLabel(CandidateFields[index].Field);
            UpdateFieldProvenance(CandidateFields[index]);
        }

        for (var index = 0; index < DocumentOnlyFacts.Count; index++)
        {
            DocumentOnlyFacts[index].FieldLabel = FieldLabel(DocumentOnlyFacts[index].Field);
        }

        OnPropertyChanged(nameof(IsRightToLeft));
        OnPropertyChanged(nameof(ContentFlowDirection));
    }

    /// <summary>
    /// An empty or null property name is the standard signal that all properties changed, so it
    /// also triggers a relabel.
    /// </summary>
    private void Language_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName is nameof(ILanguageService.CurrentCulture) or nameof(ILanguageService.IsRightToLeft))
        {
            ApplyLanguage();
        }
    }

    /// <summary>
    /// UpdateFieldProvenance sets other row properties, which raise PropertyChanged again. Those
    /// names match neither check below, so the handler does not loop.
    /// </summary>
    private void Field_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is CandidateDocumentFieldReviewViewModel field && e.PropertyName == nameof(CandidateDocumentFieldReviewViewModel.ProposedValue))
        {
            UpdateFieldProvenance(field);
        }

        if (e.PropertyName is nameof(CandidateDocumentFieldReviewViewModel.IsSelected)
            or nameof(CandidateDocumentFieldReviewViewModel.ProposedValue))
        {
            OnPropertyChanged(nameof(CanConfirm));
        }
    }

    private void UpdateFieldProvenance(CandidateDocumentFieldReviewViewModel field)
    {
        // A row is manual when its trimmed value differs ordinally from the original. For example,
        // changing "ABC" to "abc" counts as manual, but adding only spaces does not.
        var isManualEntry = !string.Equals(
            field.ProposedValue?.Trim() ?? string.Empty,
            field.OriginalProposedValue,
            StringComparison.Ordinal);

        field.IsManualEntry = isManualEntry;
        if (isManualEntry)
        {
            field.ConfidenceText = T("يدوي", "Manuel");
            field.ConfidenceBand = DocumentReviewConfidenceBand.Manual;
            field.Evidence = T("تم تعديل القيمة يدوياً", "Valeur modifiée manuellement");
            return;
        }

        // Typing back the original text restores the OCR confidence, band and evidence display.
        field.ConfidenceText = FormatConfidence(field.Confidence);
        field.ConfidenceBand = ConfidenceBand(field.Confidence);
        field.Evidence = EvidenceLabel(field.Field, field.SourceEvidence);
    }

    /// <summary>
    /// For reference-only documents CandidateChoices is empty, so the first branch never applies
    /// and only the match count decides the text.
    /// </summary>
    private string RecommendationLabel()
    {
        // Needs both a recommended id and a matching choice; an id filtered out of the candidate
        // list falls through to the texts below.
        if (MatchResult.RecommendedCandidateId is int candidateId
            && CandidateChoices.FirstOrDefault(candidate => candidate.CandidateId == candidateId) is { } choice)
        {
            return T(
                $"اقتراح قوي للمراجعة: {choice.DisplayName}. تحقق قبل المتابعة.",
                $"Correspondance forte à vérifier : {choice.DisplayName}. Contrôlez avant de continuer.");
        }

        return MatchResult.RankedCandidates.Count == 0
            ? T("لم نجد تطابقاً موثوقاً؛ تم اختيار مترشح جديد مبدئياً.", "Aucune correspondance fiable ; un nouveau candidat est présélectionné.")
            : T(
                "النتائج متقاربة أو ناقصة؛ اختر المترشح يدوياً بعد التحقق.",
                "La correspondance est ambiguë ou incomplète ; choisissez manuellement après vérification.");
    }

    /// <summary>
    /// The document-number label depends on whether the kind is a passport. An unlisted field shows
    /// its enum name.
    /// </summary>
    private string FieldLabel(DocumentField field) => field switch
    {
        DocumentField.FullName => T("الاسم واللقب", "Nom complet"),
        DocumentField.BirthDate => T("تاريخ الميلاد", "Date de naissance"),
        DocumentField.BirthPlace => T("مكان الميلاد", "Lieu de naissance"),
        DocumentField.NationalIdNumber => T("رقم التعريف الوطني", "Numéro d’identification national"),
        DocumentField.Address => T("العنوان", "Adresse"),
        DocumentField.Wilaya => T("الولاية", "Wilaya"),
        DocumentField.Commune => T("البلدية", "Commune"),
        DocumentField.DocumentNumber => Analysis.Kind == DocumentKind.Passport
            ? T("رقم جواز السفر", "Numéro du passeport")
            : T("رقم المستند", "Numéro du document"),
        DocumentField.Nationality => T("الجنسية", "Nationalité"),
        DocumentField.Sex => T("الجنس", "Sexe"),
        DocumentField.IssueDate => T("تاريخ الإصدار", "Date de délivrance"),
        DocumentField.ExpiryDate => T("تاريخ انتهاء الصلاحية", "Date d’expiration"),
        DocumentField.IssuingAuthority => T("سلطة الإصدار", "Autorité de délivrance"),
        _ => field.ToString()
    };

    /// <summary>
    /// Unknown and any unlisted kinds share the "other document / free text" label.
    /// </summary>
    private string DocumentKindLabelFor(DocumentKind kind) => kind switch
    {
        DocumentKind.NationalIdentityCard => T("بطاقة التعريف الوطنية", "Carte nationale d’identité"),
        DocumentKind.BirthCertificate => T("شهادة الميلاد", "Acte de naissance"),
        DocumentKind.ResidenceCertificate => T("بطاقة / شهادة الإقامة", "Carte / certificat de résidence"),
        DocumentKind.MedicalCertificate => T("الشهادة الطبية", "Certificat médical"),
        DocumentKind.BloodTypeCard => T("بطاقة فصيلة الدم", "Carte de groupe sanguin"),
        DocumentKind.PaymentProof => T("إثبات الدفع", "Justificatif de paiement"),
        DocumentKind.Passport => T("جواز السفر البيومتري", "Passeport biométrique"),
        _ => T("وثيقة أخرى / نص حر", "Autre document / texte libre")
    };

    /// <summary>
    /// Any status not listed, including future ones, shows the generic read-failure text.
    /// </summary>
    private string LocalOcrStatusLabel(LocalOcrReadStatus status) => status switch
    {
        LocalOcrReadStatus.Success => T("اكتملت القراءة المحلية", "Lecture locale terminée"),
        LocalOcrReadStatus.Unavailable => T("المحرك المحلي غير متاح", "Moteur local indisponible"),
        LocalOcrReadStatus.FileNotFound => T("الملف غير موجود", "Fichier introuvable"),
        LocalOcrReadStatus.UnsupportedFormat => T("صيغة غير مدعومة", "Format non pris en charge"),
        LocalOcrReadStatus.FileTooLarge => T("الملف كبير جداً", "Fichier trop volumineux"),
        LocalOcrReadStatus.InvalidImage => T("الصورة غير صالحة", "Image non valide"),
        _ => T("تعذرت القراءة المحلية", "Échec de la lecture locale")
    };

    /// <summary>
    /// Checks run in order: blank, then an MRZ mention, then the manual-entry marker, then a
    /// generic per-field label. Raw evidence text is shown only for fields with no label.
    /// </summary>
    private string EvidenceLabel(DocumentField field, string? rawEvidence)
    {
        if (string.IsNullOrWhiteSpace(rawEvidence))
        {
            return T("دون دليل نصي", "Aucun indice textuel");
        }

        if (rawEvidence.Contains("MRZ", StringComparison.OrdinalIgnoreCase))
        {
            return T("المنطقة المقروءة آلياً (MRZ)", "Zone de lecture automatique (MRZ)");
        }

        if (rawEvidence.Contains("Manual entry", StringComparison.OrdinalIgnoreCase))
        {
            return T("لم تتم قراءته · إدخال يدوي", "Non lu · saisie manuelle");
        }

        return field switch
        {
            DocumentField.FullName => T("تسميات الاسم واللقب", "Libellés nom et prénom"),
            DocumentField.BirthDate => T("تسمية تاريخ الميلاد", "Libellé date de naissance"),
            DocumentField.BirthPlace => T("تسمية مكان الميلاد", "Libellé lieu de naissance"),
            DocumentField.NationalIdNumber => T("تسمية رقم التعريف الوطني", "Libellé NIN / identification nationale"),
            DocumentField.Address => T("تسمية العنوان", "Libellé adresse"),
            DocumentField.Wilaya => T("تسمية الولاية", "Libellé wilaya"),
            DocumentField.Commune => T("تسمية البلدية", "Libellé commune"),
            DocumentField.DocumentNumber => T("تسمية رقم المستند", "Libellé numéro du document"),
            DocumentField.Nationality => T("تسمية الجنسية", "Libellé nationalité"),
            DocumentField.Sex => T("تسمية الجنس", "Libellé sexe"),
            DocumentField.IssueDate => T("تسمية تاريخ الإصدار", "Libellé date de délivrance"),
            DocumentField.ExpiryDate => T("تسمية تاريخ الانتهاء", "Libellé date d’expiration"),
            DocumentField.IssuingAuthority => T("تسمية سلطة الإصدار", "Libellé autorité de délivrance"),
            _ => rawEvidence.Trim()
        };
    }

    /// <summary>
    /// Matches exact English warning strings, so any change in wording upstream falls through and
    /// shows the text untranslated.
    /// </summary>
    private string LocalizeAnalysisWarning(string warning) => warning switch
    {
        "Values were extracted locally and must be reviewed before saving." =>
            T("تم استخراج القيم محلياً ويجب مراجعتها قبل الحفظ.", "Les valeurs ont été extraites localement et doivent être vérifiées avant enregistrement."),
        "PribeVo does not verify document authenticity." =>
            T("لا يتحقق PribeVo من أصالة المستند.", "PribeVo ne vérifie pas l’authenticité du document."),
        "No supported field could be extracted confidently." =>
            T("لم يتم استخراج أي حقل مدعوم بثقة كافية.", "Aucun champ pris en charge n’a pu être extrait avec une confiance suffisante."),
        "No readable text was available. Review the image quality and enter values manually." =>
            T("لم يتوفر نص مقروء. تحقق من جودة الصورة وأدخل القيم يدوياً.", "Aucun texte lisible. Vérifiez la qualité de l’image et saisissez les valeurs manuellement."),
        "The OCR confidence is low. Retake the photo straight-on with sharper light." =>
            T("جودة القراءة منخفضة. أعد التصوير بشكل مستقيم مع إضاءة أوضح.", "La qualité de lecture est faible. Reprenez la photo bien droite avec un meilleur éclairage."),
        "The machine-readable zone was found, but one or more OCR check digits did not match." =>
            T("تم العثور على منطقة MRZ، لكن بعض أرقام التحقق لا تتطابق. راجع القيم بعناية.", "La zone MRZ a été détectée, mais certains chiffres de contrôle ne concordent pas. Vérifiez attentivement."),
        "The visual zone and machine-readable zone disagree. Review the highlighted identity fields." =>
            T("تختلف البيانات المطبوعة عن منطقة MRZ. راجع حقول الهوية المقترحة.", "Les données imprimées et la zone MRZ diffèrent. Vérifiez les champs d’identité proposés."),
        "The birth year was inferred from the passport MRZ. Confirm it against the printed date." =>
            T("تم استنتاج سنة الميلاد من منطقة MRZ. أكدها بمقارنتها بالتاريخ المطبوع.", "L’année de naissance a été déduite de la MRZ. Confirmez-la avec la date imprimée."),
        "Geography OCR found conflicting or ambiguous places. Wilaya and commune require manual review." =>
            T("اكتشفت قراءة الموقع أماكن متعارضة أو غير واضحة. راجع الولاية والبلدية يدوياً.", "La lecture a détecté des lieux ambigus ou contradictoires. Vérifiez la wilaya et la commune."),
        "A reviewed OCR location could not be matched safely to the official Algerian geography list." =>
            T("تعذر ربط الموقع المقروء بأمان بالقائمة الرسمية. صحح الولاية أو البلدية يدوياً.", "Le lieu lu n’a pas pu être associé avec certitude à la liste officielle. Corrigez la wilaya ou la commune manuellement."),
        _ => warning
    };

    /// <summary>
    /// Only two languages exist here: right-to-left selects Arabic, anything else selects French.
    /// </summary>
    private string T(string arabic, string french) => _language.IsRightToLeft ? arabic : french;

    private static double NormalizeConfidence(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;

    /// <summary>
    /// P0 multiplies by 100 and rounds to whole percent, e.g. 0.555 shows as 56 percent; NaN shows
    /// as 0 percent.
    /// </summary>
    private static string FormatConfidence(double value) => $"{NormalizeConfidence(value):P0}";

    /// <summary>
    /// Worked bands: 0.78 is High, 0.60 is Medium, 0.54 is Low. Manual is never returned here.
    /// </summary>
    private static DocumentReviewConfidenceBand ConfidenceBand(double value) =>
        value >= 0.78 ? DocumentReviewConfidenceBand.High :
        value >= 0.55 ? DocumentReviewConfidenceBand.Medium :
        DocumentReviewConfidenceBand.Low;

    /// <summary>
    /// Non-digits are stripped first, so "12-34" becomes "1234". Four or fewer digits are shown
    /// whole, and longer values show only the last four.
    /// </summary>
    private static string MaskNationalId(string? value)
    {
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            0 => string.Empty,
            <= 4 => digits,
            _ => "•••• " + digits[^4..]
        };
    }
}

/// <summary>
/// Chooses the privacy warning text; LocalFile is the constructor default.
/// </summary>
public enum CandidateDocumentImageSource
{
    LocalFile,
    PhoneCapture
}

/// <summary>
/// High, Medium and Low come from the ConfidenceBand thresholds; Manual is set only by
/// UpdateFieldProvenance when a value was edited.
/// </summary>
public enum DocumentReviewConfidenceBand
{
    High,
    Medium,
    Low,
    Manual
}
