/*
 * Runs the review step for a batch of OCR-analysed documents before their values go into a
 * candidate file. The constructor wraps each source in an item view model and accepts by default
 * the kinds allowed to contribute. Every later acceptance toggle reruns RebuildReview, which
 * re-analyses the batch and regenerates the field rows, the summary, the warnings and the
 * candidate choices with duplicate detection. CanConfirm combines the chosen destination, the
 * accepted documents and the selected field values, and BuildConfirmedResult packages the same
 * three into the result. All visible text is chosen between Arabic and French through T.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed partial class CandidateDocumentBatchReviewViewModel : ObservableObject
{
    private readonly ILanguageService _language;
    /// <summary>
    /// Materialised once in the constructor; it feeds both duplicate detection and the list of
    /// existing candidates offered as destinations.
    /// </summary>
    private readonly CandidateDocumentProfile[] _candidates;

    [ObservableProperty]
    private CandidateDocumentBatchItemViewModel? selectedDocument;

    [ObservableProperty]
    private CandidateDocumentChoiceViewModel? selectedCandidate;

    /// <summary>
    /// Set by OnSelectedDocumentChanged to 1 for reference-only documents that have raw OCR text
    /// and to 0 otherwise.
    /// </summary>
    [ObservableProperty]
    private int selectedPreviewIndex;

    [ObservableProperty]
    private string batchSummary = string.Empty;

    [ObservableProperty]
    private string warningText = string.Empty;

    [ObservableProperty]
    private bool hasWarnings;

    [ObservableProperty]
    private string duplicateWarning = string.Empty;

    [ObservableProperty]
    private bool hasDuplicateWarning;

    public ObservableCollection<CandidateDocumentBatchItemViewModel> Documents { get; } = new();
    public ObservableCollection<CandidateDocumentBatchFieldViewModel> Fields { get; } = new();
    public ObservableCollection<CandidateDocumentChoiceViewModel> CandidateChoices { get; } = new();

    public CandidateDocumentBatchReviewViewModel(
        IEnumerable<CandidateDocumentBatchSource> sources,
        IEnumerable<CandidateDocumentProfile> candidates,
        ILanguageService language)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(language);

        _language = language;
        _candidates = candidates.ToArray();
        // Every field row added by a rebuild refreshes CanConfirm when the operator edits it.
        Fields.CollectionChanged += (_, args) =>
        {
            // Clear raises a Reset event whose NewItems is null, so the empty fallback keeps the
            // loop from failing on each rebuild.
            foreach (var field in args.NewItems?.OfType<CandidateDocumentBatchFieldViewModel>() ?? Enumerable.Empty<CandidateDocumentBatchFieldViewModel>())
            {
                // Any property change on a row, such as its selection or its proposed value, can
                // change CanConfirm, so the row's change is relayed as a CanConfirm change.
                field.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanConfirm));
            }
        };

        foreach (var source in sources)
        {
            // This flag decides both the default acceptance and the labels of the item. Kinds that
            // cannot contribute start unaccepted and are labelled as text references.
            var isCandidateDocument = CandidateFileDocumentPolicy.CanContributeToCandidate(source.Analysis.Kind);
            // ConfidenceHint joins the OCR reading confidence with either an unknown-type note or
            // the kind-detection confidence. A document of Unknown kind therefore never shows a
            // kind confidence.
            var item = new CandidateDocumentBatchItemViewModel
            {
                Source = source,
                KindLabel = KindLabel(source.Analysis.Kind),
                AcceptLabel = T("قبول الوثيقة", "Accepter"),
                ReviewModeLabel = isCandidateDocument
                    ? T("وثيقة ملف المترشح", "Pièce du dossier candidat")
                    : T("مرجع نصي فقط", "Référence texte uniquement"),
                ReviewModeHint = isCandidateDocument
                    ? T("يمكن أن تقترح معلومات بعد موافقتك.", "Peut proposer des données après votre validation.")
                    : T("لا تساهم في معلومات المترشح.", "Ne contribue jamais aux données du candidat."),
                ExtractedFactsTitle = T("المعلومات المكتشفة", "Informations détectées"),
                RawTextTitle = T("النص الكامل المستخرج", "Texte intégral extrait"),
                EmptyRawText = T("لم يتم استخراج نص مقروء.", "Aucun texte lisible n’a été extrait."),
                ConfidenceHint = T(
                    $"ثقة قراءة النص OCR: {CandidateDocumentBatchItemViewModel.FormatConfidence(source.OcrResult.MeanConfidence)}. ",
                    $"Confiance de lecture OCR : {CandidateDocumentBatchItemViewModel.FormatConfidence(source.OcrResult.MeanConfidence)}. ") +
                    (source.Analysis.Kind == DocumentKind.Unknown
                        ? T(
                            "نوع غير معروف؛ يبقى النص متاحاً للمراجعة.",
                            "Type non reconnu ; le texte reste disponible pour vérification.")
                        : T(
                            $"ثقة تحديد نوع الوثيقة: {CandidateDocumentBatchItemViewModel.FormatConfidence(source.Analysis.KindConfidence)}.",
                            $"Confiance du type de document : {CandidateDocumentBatchItemViewModel.FormatConfidence(source.Analysis.KindConfidence)}.")),
                AnalysisWarningsText = string.Join(
                    Environment.NewLine,
                    source.Analysis.Warnings.Select(LocalizeAnalysisWarning)),
                DetectedFacts = BuildDetectedFacts(source.Analysis),
                IsAccepted = isCandidateDocument
            };
            // The handler is attached after the initializer has set IsAccepted, so building the
            // item triggers no rebuild. Every later toggle rebuilds the whole review.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(CandidateDocumentBatchItemViewModel.IsAccepted)) RebuildReview();
            };
            Documents.Add(item);
        }

        // Setting the selection runs OnSelectedDocumentChanged. With no sources it stays null, and
        // the single RebuildReview call that follows produces the initial fields and choices.
        SelectedDocument = Documents.FirstOrDefault();
        RebuildReview();
    }

    /// <summary>
    /// Counts documents that are able to contribute whether or not they are accepted, unlike
    /// CanConfirm, which requires acceptance too.
    /// </summary>
    public bool HasCandidateDocuments => Documents.Any(item => item.CanContributeToCandidate);

    /// <summary>
    /// An empty batch is not treated as reference-only, so it still shows the candidate-file
    /// wording.
    /// </summary>
    public bool IsReferenceOnlyBatch => Documents.Count > 0 && !HasCandidateDocuments;

    public FlowDirection ContentFlowDirection =>
        _language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// These header texts are computed on each read from IsReferenceOnlyBatch and the current
    /// language. They are not stored.
    /// </summary>
    public string HeaderEyebrow => IsReferenceOnlyBatch
        ? T("قراءة نص محلية", "LECTURE DE TEXTE LOCALE")
        : T("OCR لملف المترشح", "OCR DU DOSSIER CANDIDAT");

    public string HeaderTitle => IsReferenceOnlyBatch
        ? T("راجع المستندات والنصوص المستخرجة", "Consulter les documents et les textes extraits")
        : T("راجع الوثائق قبل إنشاء ملف المترشح أو إكماله", "Réviser les documents avant de créer ou compléter le dossier");

    public string HeaderSubtitle => IsReferenceOnlyBatch
        ? T("هذه المستندات مراجع للقراءة فقط ولن تضيف أي معلومات إلى ملف المترشح.", "Ces documents sont des références en lecture seule et n’ajouteront aucune donnée au dossier candidat.")
        : T("لا يتم حفظ أي معلومة دون تأكيدك.", "Aucune information n’est enregistrée sans votre confirmation.");

    public string DocumentsTitle => T("وثائق الحزمة", "Documents du lot");

    public string DocumentsHint => T(
        "اقبل وثائق الملف الواضحة فقط؛ تبقى الوثائق الأخرى متاحة كمرجع نصي.",
        "Acceptez uniquement les pièces lisibles du dossier ; les autres restent consultables comme références texte.");

    public string DocumentPreviewLabel => T("المستند", "Document");

    public string TextPreviewLabel => T("النص", "Texte");

    public string AuthenticityNotice => T(
        "نوع الوثيقة والقيم هي اقتراحات OCR ولا تثبت أصالة الوثيقة.",
        "Le type et les valeurs sont des suggestions OCR. Ils ne prouvent pas l’authenticité du document.");

    public string DestinationTitle => T("وجهة المعلومات", "Destination");

    public string DestinationHint => T("اختر ملفا موجودا أو حضّر مترشحا جديدا.", "Choisissez un dossier existant ou préparez un nouveau candidat.");

    public string ReferenceBatchTitle => T("مراجع نصية — قراءة فقط", "Références texte — lecture seule");

    public string ReferenceBatchHint => T(
        "استخدم علامتي المستند والنص لمراجعة كل صورة. لا يمكن تأكيد إدراج مترشح من هذه الأنواع.",
        "Utilisez les onglets Document et Texte pour consulter chaque image. Ces types ne permettent pas de confirmer une insertion candidat.");

    /// <summary>
    /// A reference-only batch cannot be confirmed, so the dismiss button reads as closing rather
    /// than cancelling.
    /// </summary>
    public string CancelText => IsReferenceOnlyBatch ? T("إغلاق", "Fermer") : T("إلغاء", "Annuler");

    public string ConfirmText => T("تطبيق المعلومات المختارة", "Appliquer les valeurs sélectionnées");

    public string ShortcutText => IsReferenceOnlyBatch
        ? T("Esc للإغلاق", "Échap pour fermer")
        : T("Ctrl + Entrée للتأكيد · Échap للإلغاء", "Ctrl + Entrée pour confirmer · Échap pour annuler");

    public string CalibrationNotice => T(
        "يمكن لـ Wellalia معايرة الدقة بصور حقيقية من مدرستك فقط بموافقة صريحة؛ لا يبدأ أي تدريب تلقائيا.",
        "Wellalia peut calibrer la précision avec des photos réelles de votre école uniquement après consentement explicite ; aucun entraînement ne démarre automatiquement.");

    /// <summary>
    /// All three conditions must hold. A destination must be chosen, at least one contributing
    /// document must be accepted, and at least one selected row must have a non-blank value. A
    /// conflict row alone satisfies the last condition only once the operator has both selected it
    /// and entered or picked a value.
    /// </summary>
    public bool CanConfirm =>
        SelectedCandidate is not null &&
        Documents.Any(item => item.IsAccepted && item.CanContributeToCandidate) &&
        Fields.Any(item => item.IsSelected && !string.IsNullOrWhiteSpace(item.ProposedValue));

    public CandidateDocumentBatchReviewResult BuildConfirmedResult()
    {
        // The null test repeats part of CanConfirm so that SelectedCandidate is known non-null
        // below. The exception message is localised like the rest of the dialog.
        if (!CanConfirm || SelectedCandidate is null)
        {
            throw new InvalidOperationException(T(
                "اقبل وثيقة واحدة على الأقل واختر المعلومات التي تريد استخدامها.",
                "Acceptez au moins un document et sélectionnez les informations à utiliser."));
        }

        // Accepted kinds are collected into a set, so two accepted birth certificates yield one
        // entry. When two selected rows share a field, Last wins. Conflict rows are added after
        // consensus rows, so a selected conflict row overrides the consensus row for the same
        // field. Values are trimmed.
        return new CandidateDocumentBatchReviewResult(
            SelectedCandidate.CandidateId,
            Documents.Where(item => item.IsAccepted && item.CanContributeToCandidate).Select(item => item.Kind).ToHashSet(),
            Fields
                .Where(item => item.IsSelected && !string.IsNullOrWhiteSpace(item.ProposedValue))
                .GroupBy(item => item.Field)
                .ToDictionary(group => group.Key, group => group.Last().ProposedValue.Trim()));
    }

    partial void OnSelectedDocumentChanged(CandidateDocumentBatchItemViewModel? value)
    {
        // Reference-only documents that have extracted text open on the text view, because their
        // image alone contributes nothing. Every other document, and a null selection, opens on
        // index 0.
        SelectedPreviewIndex = value is { IsReferenceOnly: true, HasRawOcrText: true } ? 1 : 0;
    }

    partial void OnSelectedCandidateChanged(CandidateDocumentChoiceViewModel? value)
    {
        // CanConfirm depends on the selected destination, so a change of destination must
        // re-notify it.
        OnPropertyChanged(nameof(CanConfirm));
    }

    private void RebuildReview()
    {
        // The analyser receives accepted documents plus every reference-only document, whatever
        // its acceptance. Rejecting a contributing document therefore removes its values from
        // consensus and conflicts.
        var batch = CandidateDocumentBatchAnalyzer.Analyze(
            Documents
                .Where(item => item.IsAccepted || item.IsReferenceOnly)
                .Select(item => new CandidateDocumentBatchItem(item.SourceId, item.FileName, item.Source.Analysis)));

        // Rebuilding discards every existing row, including operator edits and selections, so each
        // acceptance toggle resets the field choices.
        Fields.Clear();
        // Consensus rows come first, in DocumentField order, preselected with their single option.
        // A confidence of 0.874 displays as "87% · " followed by the evidence text.
        foreach (var field in batch.ConsensusFields.OrderBy(item => item.Key))
        {
            Fields.Add(new CandidateDocumentBatchFieldViewModel
            {
                Field = field.Key,
                Label = FieldLabel(field.Key),
                IsSelected = true,
                ProposedValue = field.Value.Value,
                Options = new ObservableCollection<CandidateDocumentBatchFieldOption>
                {
                    new(field.Value.Value, $"{Math.Round(field.Value.Confidence * 100):0}% · {field.Value.Evidence}", field.Value.Confidence)
                },
                StateLabel = T("متطابق", "Concordant")
            });
        }

        // Conflict rows keep the analyser's order and start unselected with an empty value. They
        // offer one option per competing value, labelled with its confidence and the kinds of the
        // documents that produced it.
        foreach (var conflict in batch.Conflicts)
        {
            Fields.Add(new CandidateDocumentBatchFieldViewModel
            {
                Field = conflict.Field,
                Label = FieldLabel(conflict.Field),
                IsSelected = false,
                ProposedValue = string.Empty,
                Options = new ObservableCollection<CandidateDocumentBatchFieldOption>(conflict.Values.Select(value =>
                    new CandidateDocumentBatchFieldOption(
                        value.Value,
                        $"{Math.Round(value.Confidence * 100):0}% · {string.Join(", ", value.DocumentKinds.Select(KindLabel))}",
                        value.Confidence))),
                StateLabel = T("تعارض — اختر يدويا", "Conflit — choisissez manuellement")
            });
        }

        // The accepted count includes only contributing documents. The reference count includes
        // every reference-only document, accepted or not.
        var acceptedFiles = Documents.Count(item => item.IsAccepted && item.CanContributeToCandidate);
        var referenceFiles = Documents.Count(item => item.IsReferenceOnly);
        BatchSummary = T(
            $"{acceptedFiles} وثيقة ملف مقبولة · {referenceFiles} مرجع نصي · {Fields.Count} معلومة مقترحة",
            $"{acceptedFiles} pièce(s) acceptée(s) · {referenceFiles} référence(s) texte · {Fields.Count} valeur(s) proposée(s)");
        // Each warning becomes one bullet line. With no warnings the text is empty and HasWarnings
        // is false.
        WarningText = string.Join(Environment.NewLine, batch.Warnings.Select(warning => $"• {LocalizeBatchWarning(warning)}"));
        HasWarnings = !string.IsNullOrWhiteSpace(WarningText);
        // Candidate choices are rebuilt from the same analysis, and CanConfirm is re-notified
        // because the rows, the documents and the destination may all have changed.
        RebuildCandidateChoices(batch);
        OnPropertyChanged(nameof(CanConfirm));
    }

    private void RebuildCandidateChoices(CandidateDocumentBatchResult batch)
    {
        // The current destination is captured first, so that a rebuild can restore it when the
        // same candidate is still offered.
        var previousId = SelectedCandidate?.CandidateId;
        var hasCandidateDocuments = Documents.Any(item => item.IsAccepted && item.CanContributeToCandidate);
        // With no accepted contributing document there is nothing to apply. The choices, the
        // duplicate warning and the selection are all cleared, which keeps CanConfirm false.
        if (!hasCandidateDocuments)
        {
            DuplicateWarning = string.Empty;
            HasDuplicateWarning = false;
            CandidateChoices.Clear();
            SelectedCandidate = null;
            return;
        }

        var values = batch.ConsensusFields.ToDictionary(item => item.Key, item => item.Value.Value);
        // Only consensus values are compared, and no phone number is supplied. Fields still in
        // conflict play no part in duplicate matching.
        var duplicateResult = CandidateFileDuplicateDetector.Assess(values, phone: null, candidates: _candidates);
        // The warning lists every match with its score as a percentage, for example a score of
        // 0.91 shown as "(91%)".
        DuplicateWarning = duplicateResult.Matches.Count == 0
            ? string.Empty
            : T(
                "يوجد مترشح مشابه: "
                    + string.Join(" · ", duplicateResult.Matches.Select(match => $"{match.CandidateName} ({Math.Round(match.Score * 100):0}%)")),
                "Candidat similaire : " + string.Join(" · ", duplicateResult.Matches.Select(match => $"{match.CandidateName} ({Math.Round(match.Score * 100):0}%)")));
        HasDuplicateWarning = duplicateResult.Matches.Count > 0;
        CandidateChoices.Clear();
        // The "new candidate" entry uses CandidateId 0 and always comes first. It is recommended
        // unless the detector reports a likely duplicate.
        CandidateChoices.Add(new CandidateDocumentChoiceViewModel
        {
            CandidateId = 0,
            DisplayName = T("مترشح جديد", "Nouveau candidat"),
            Detail = T("إنشاء ملف بعد المراجعة", "Créer le dossier après révision"),
            IsRecommended = !duplicateResult.HasLikelyDuplicate
        });

        // Existing candidates follow in name order. Only the candidate of the first match is
        // marked recommended.
        foreach (var candidate in _candidates.OrderBy(candidate => candidate.FullName))
        {
            CandidateChoices.Add(new CandidateDocumentChoiceViewModel
            {
                CandidateId = candidate.CandidateId,
                DisplayName = candidate.FullName,
                Detail = candidate.BirthDate is { } birthDate ? birthDate.ToString("dd/MM/yyyy") : T("ملف موجود", "Dossier existant"),
                IsRecommended = duplicateResult.Matches.FirstOrDefault()?.CandidateId == candidate.CandidateId
            });
        }

        // The previous destination wins if it is still listed, then the first recommended entry,
        // then the first entry. If there are matches but no likely duplicate, both "new candidate"
        // and the top match are recommended, and "new candidate" is picked because it comes first.
        var candidateChoice = CandidateChoices.FirstOrDefault(choice => choice.CandidateId == previousId)
            ?? CandidateChoices.FirstOrDefault(choice => choice.IsRecommended)
            ?? CandidateChoices[0];
        SelectedCandidate = candidateChoice;
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// Every kind without its own label, including Unknown, falls back to the generic "other
    /// document" label.
    /// </summary>
    private string KindLabel(DocumentKind kind) => kind switch
    {
        DocumentKind.BirthCertificate => T("شهادة الميلاد", "Acte de naissance"),
        DocumentKind.ResidenceCertificate => T("شهادة الإقامة", "Certificat de résidence"),
        DocumentKind.MedicalCertificate => T("الشهادة الطبية", "Certificat médical"),
        DocumentKind.BloodTypeCard => T("بطاقة فصيلة الدم", "Carte de groupe sanguin"),
        DocumentKind.NationalIdentityCard => T("بطاقة التعريف الوطنية", "Carte nationale d’identité"),
        DocumentKind.Passport => T("جواز السفر البيومتري", "Passeport biométrique"),
        DocumentKind.PaymentProof => T("إثبات الدفع", "Justificatif de paiement"),
        _ => T("وثيقة أخرى / نص حر", "Autre document / texte libre"),
    };

    /// <summary>
    /// Fields without a translation show their enum name as the label.
    /// </summary>
    private string FieldLabel(DocumentField field) => field switch
    {
        DocumentField.FullName => T("الاسم واللقب", "Nom et prénom"),
        DocumentField.BirthDate => T("تاريخ الميلاد", "Date de naissance"),
        DocumentField.BirthPlace => T("مكان الميلاد", "Lieu de naissance"),
        DocumentField.NationalIdNumber => T("رقم التعريف الوطني", "NIN"),
        DocumentField.Address => T("العنوان", "Adresse"),
        DocumentField.Wilaya => T("الولاية", "Wilaya"),
        DocumentField.Commune => T("البلدية", "Commune"),
        DocumentField.DocumentNumber => T("رقم المستند", "Numéro du document"),
        DocumentField.Nationality => T("الجنسية", "Nationalité"),
        DocumentField.Sex => T("الجنس", "Sexe"),
        DocumentField.IssueDate => T("تاريخ الإصدار", "Date de délivrance"),
        DocumentField.ExpiryDate => T("تاريخ انتهاء الصلاحية", "Date d’expiration"),
        DocumentField.IssuingAuthority => T("سلطة الإصدار", "Autorité de délivrance"),
        _ => field.ToString()
    };

    /// <summary>
    /// Blank values are dropped and only the highest-confidence reading of each field is kept.
    /// Results are ordered by field. Confidence is clamped before formatting, so 1.2 shows as 100%
    /// and a negative value as 0%.
    /// </summary>
    private ObservableCollection<CandidateDocumentDetectedFactViewModel> BuildDetectedFacts(DocumentAnalysisResult analysis) =>
        new(analysis.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Value))
            .GroupBy(field => field.Field)
            .Select(group => group.OrderByDescending(field => field.Confidence).First())
            .OrderBy(field => field.Field)
            .Select(field => new CandidateDocumentDetectedFactViewModel
            {
                Field = field.Field,
                FieldLabel = FieldLabel(field.Field),
                Value = field.Value.Trim(),
                ConfidenceText = $"{Math.Round(Math.Clamp(field.Confidence, 0, 1) * 100):0}%"
            }));

    /// <summary>
    /// Matches the analyser's English warning texts and returns them translated. A text that does
    /// not match is returned unchanged in English.
    /// </summary>
    private string LocalizeBatchWarning(string warning)
    {
        if (warning.EndsWith("document(s) are available for text/reference review only and cannot contribute candidate values.", StringComparison.Ordinal))
        {
            // The count is the first space-delimited token, so "3 document(s) are available…"
            // gives "3".
            var count = warning.Split(' ', 2, StringSplitOptions.None)[0];
            return T(
                $"{count} وثيقة متاحة كمرجع نصي فقط ولا تساهم في معلومات المترشح.",
                $"{count} document(s) disponible(s) comme référence texte uniquement, sans contribution aux données du candidat.");
        }

        // Any warning starting this way gets the same generic message, whatever document type it
        // names.
        if (warning.StartsWith("More than one ", StringComparison.Ordinal))
        {
            return T(
                "تم توفير أكثر من وثيقة من النوع نفسه. تأكد من أنها تخص المترشح نفسه.",
                "Plusieurs pièces du même type ont été fournies. Vérifiez qu’elles concernent le même candidat.");
        }

        if (warning == "Conflicting candidate values were found. The operator must choose or enter the correct value.")
        {
            return T(
                "تم العثور على معلومات مترشح متعارضة. اختر القيمة الصحيحة أو أدخلها يدوياً.",
                "Des valeurs candidat contradictoires ont été détectées. Choisissez ou saisissez la valeur correcte.");
        }

        return warning;
    }

    /// <summary>
    /// Only exact matches of these messages are translated. Any other warning passes through as
    /// given.
    /// </summary>
    private string LocalizeAnalysisWarning(string warning) => warning switch
    {
        "Values were extracted locally and must be reviewed before saving." => T(
            "تم استخراج القيم محلياً ويجب مراجعتها.",
            "Les valeurs ont été extraites localement et doivent être vérifiées."),
        "PribeVo does not verify document authenticity." => T(
            "لا يتحقق PribeVo من أصالة المستند.",
            "PribeVo ne vérifie pas l’authenticité du document."),
        "No supported field could be extracted confidently." => T(
            "لم يتم استخراج أي معلومة منظمة بثقة كافية؛ راجع النص الكامل.",
            "Aucune information structurée n’a été extraite avec assez de confiance ; consultez le texte intégral."),
        "Geography OCR found conflicting or ambiguous places. Wilaya and commune require manual review." => T(
            "اكتشفت قراءة الموقع أماكن متعارضة أو غير واضحة. راجع الولاية والبلدية يدوياً.",
            "La lecture a détecté des lieux ambigus ou contradictoires. Vérifiez la wilaya et la commune."),
        "A reviewed OCR location could not be matched safely to the official Algerian geography list." => T(
            "تعذر ربط الموقع المقروء بأمان بالقائمة الرسمية. صحح الولاية أو البلدية يدوياً.",
            "Le lieu lu n’a pas pu être associé avec certitude à la liste officielle. Corrigez la wilaya ou la commune manuellement."),
        _ => warning
    };

    /// <summary>
    /// Any right-to-left language gets the Arabic text and every other language gets French. The
    /// flag is read on each call.
    /// </summary>
    private string T(string arabic, string french) => _language.IsRightToLeft ? arabic : french;
}
