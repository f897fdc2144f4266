/*
 * Loads the French and Arabic display texts for three parts of the interface into the shared
 * _resources table: the permit-category editor, the phone transfer activity panel, and the
 * per-form display size settings. Each method writes the same set of keys under both "fr" and
 * "ar", so a key looked up in either culture finds a text. The first two methods keep each key's
 * two translations together on one row of a tuple table and copy them in a loop. The third writes
 * each culture's entries one by one. The methods share no state besides _resources and can run in
 * any order relative to each other, as long as the "fr" and "ar" inner dictionaries already exist.
 */
using System.ComponentModel;
using System.Text.Json;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    // The outer key of _resources is the culture code ("fr" or "ar") and the inner key is the
    // resource name. The methods below only write into inner dictionaries that already exist and
    // never create them.
    private void AddPermitEditorResources()
    {
        // Each row holds a key with its French and Arabic text, so neither language can be given a
        // key the other lacks. "PermitEditorTitleFormat" is a composite format string whose {0}
        // the caller fills. For example, with "B" it becomes "Configurer le permis B". The unit
        // keys (DA, mois, h) are separate entries so the interface can place them next to the
        // numbers it shows.
        var keys = new (string Key, string French, string Arabic)[]
        {
            ("PermitEditorTitleFormat", "Configurer le permis {0}", "إعداد رخصة {0}"),
            ("PermitEditorSubtitle", "Tarif, durée et circuit de formation.", "السعر والمدة وحلبة التكوين."),
            ("PermitEditorTariffAndDurationTitle", "Tarif et durée", "السعر والمدة"),
            ("PermitEditorLabelsAndCircuitTitle", "Libellés et circuit", "التسميات والحلبة"),
            ("PermitEditorCategoryLabel", "Catégorie de permis", "صنف الرخصة"),
            ("PermitEditorTheoryLabel", "Formation théorique", "التكوين النظري"),
            ("PermitEditorPracticeLabel", "Formation pratique", "التكوين التطبيقي"),
            ("PermitEditorLockedHint", "La catégorie et les heures sont non modifiables.", "الصنف والساعات غير قابلة للتعديل."),
            ("PermitEditorPriceLabel", "Prix de base", "السعر الأساسي"),
            ("PermitEditorDurationLabel", "Durée estimée", "المدة التقديرية"),
            ("PermitEditorOptionalFrenchNameLabel", "Libellé (FR) (facultatif)", "التسمية (الفرنسية) (اختياري)"),
            ("PermitEditorOptionalArabicNameLabel", "Libellé (AR) (facultatif)", "التسمية (العربية) (اختياري)"),
            ("PermitEditorOptionalCircuitAddressLabel", "Adresse du circuit (facultatif)", "عنوان الحلبة (اختياري)"),
            ("PermitEditorOptionalMapUrlLabel", "Lien Google Maps du circuit (facultatif)", "رابط خرائط جوجل للحلبة (اختياري)"),
            ("PermitEditorOptionalNotesLabel", "Notes (facultatif)", "ملاحظات (اختياري)"),
            ("PermitEditorCurrencyUnit", "DA", "دج"),
            ("PermitEditorMonthsUnit", "mois", "شهر"),
            ("PermitEditorHoursUnit", "h", "ساعة"),
            ("PermitEditorActiveLabel", "Catégorie active", "صنف نشط"),
            ("PermitEditorActiveState", "Actif", "نشط"),
            ("PermitEditorInactiveState", "Inactif", "غير نشط"),
            ("PermitEditorActiveHint", "Le statut est enregistré avec la catégorie.", "تُحفظ الحالة مع إعدادات الصنف."),
            ("PermitEditorFooterHint", "Vérifiez les paramètres avant l’enregistrement.", "راجع الإعدادات قبل الحفظ."),
            ("PermitEditorSaveLabel", "Enregistrer les paramètres", "حفظ الإعدادات"),
            ("PermitEditorSavedPermitLabel", "Permis enregistré", "الرخصة المحفوظة"),
            ("PermitEditorChooseSavedPermit", "Choisir un permis enregistré", "اختر رخصة محفوظة"),
            ("PermitEditorDiscardTitle", "Modifications non enregistrées", "تغييرات غير محفوظة"),
            ("PermitEditorDiscardMessage", "Changer de permis abandonnera les modifications de ce formulaire. Les données déjà enregistrées restent inchangées. Voulez-vous continuer ?", "سيؤدي تغيير الرخصة إلى إلغاء تعديلات هذا النموذج. تبقى البيانات المحفوظة دون تغيير. هل تريد المتابعة؟"),
            ("PermitEditorDiscardChanges", "Abandonner les modifications", "إلغاء التعديلات"),
            ("PermitEditorKeepEditing", "Continuer la saisie", "متابعة التعديل"),
        };

        // Deconstructs each row and writes its key into both cultures in the same pass. This keeps
        // the two languages' key sets identical for this group.
        foreach (var (key, french, arabic) in keys)
        {
            // A keyed assignment rather than an add, so a key already present in the inner
            // dictionary receives this text instead of causing an error.
            _resources["fr"][key] = french;
            // The Arabic write mirrors the French one with the same key. The order of the two
            // writes does not affect the result.
            _resources["ar"][key] = arabic;
        }
    }

    /// <summary>
    /// Registers the texts for the transfer panel that follows scans and uploads between the phone
    /// and this computer. It also covers the panel's data-sync messages. It uses the same
    /// tuple-table-and-loop pattern as the permit editor.
    /// </summary>
    private void AddTransferActivityResources()
    {
        // Most status keys come in pairs, a short title plus a "…Hint" line with the same stem
        // (for example "TransferExpired" and "TransferExpiredHint"). "TransferSyncReconnectHint",
        // "TransferSyncRejectedHint" and "TransferSyncTooLargeHint" are hint-only entries with no
        // matching title. "TransferActiveCount" takes {0}. "TransferDocumentNumber" takes {0} and
        // {1}, so formatting it with 2 and 5 gives "Document 2 sur 5" in French. The names PribeVo
        // and Wellalia are written unchanged in both languages.
        var keys = new (string Key, string French, string Arabic)[]
        {
            ("TransfersTitle", "Transferts téléphone", "التحويلات مع الهاتف"),
            ("TransferActiveCount", "Transferts · {0}", "التحويلات · {0}"),
            ("TransferMinimize", "Réduire le suivi", "تصغير متابعة التحويل"),
            ("TransferPrevious", "Transfert précédent", "التحويل السابق"),
            ("TransferNext", "Transfert suivant", "التحويل التالي"),
            ("TransferRetry", "Réessayer", "إعادة المحاولة"),
            ("TransferDocumentNumber", "Document {0} sur {1}", "المستند {0} من {1}"),
            ("TransferSchoolData", "Données de l’auto-école", "بيانات مدرسة تعليم السياقة"),
            ("TransferEmpty", "Aucun transfert pour le moment", "لا توجد تحويلات حالياً"),
            ("TransferEmptyHint", "Les envois, réceptions et demandes de scan apparaîtront ici.", "ستظهر هنا عمليات الإرسال والاستلام وطلبات التصوير."),
            ("TransferToPhone", "Ordinateur vers téléphone", "من الحاسوب إلى الهاتف"),
            ("TransferToComputer", "Téléphone vers ordinateur", "من الهاتف إلى الحاسوب"),
            ("TransferKilobytes", "Ko", "ك.ب"),
            ("TransferMegabytes", "Mo", "م.ب"),
            ("TransferRequesting", "Envoi de la demande…", "جارٍ إرسال الطلب…"),
            ("TransferRequestingHint", "Nous demandons au téléphone de photographier les documents.", "نرسل إلى الهاتف طلب تصوير المستندات."),
            ("TransferWaitingForPhone", "En attente du téléphone", "في انتظار الهاتف"),
            ("TransferWaitingForPhoneHint", "La demande est envoyée. Ouvrez le scanner sur ce téléphone pour prendre les photos.", "تم إرسال الطلب. افتح الماسح على هذا الهاتف لتصوير المستندات."),
            ("TransferPhoneUploading", "Le téléphone envoie le document…", "الهاتف يرسل المستند…"),
            ("TransferPhoneUploadingHint", "Gardez l’application du téléphone ouverte jusqu’à la fin de l’envoi.", "أبقِ تطبيق الهاتف مفتوحاً حتى يكتمل الإرسال."),
            ("TransferReadyToDownload", "Prêt à recevoir sur ce PC", "جاهز للاستلام على هذا الحاسوب"),
            ("TransferReadyToDownloadHint", "L’envoi du téléphone est terminé. Ouvrez la vérification pour recevoir et lire le lot complet.", "اكتمل إرسال الهاتف. افتح المراجعة لاستلام الدفعة كاملة وقراءة مستنداتها."),
            ("TransferBatchPartReady", "Document reçu · lot incomplet", "وصل مستند · الحزمة غير مكتملة"),
            ("TransferBatchPartReadyHint", "Cette photo est prête. PribeVo attend encore les autres documents avant d’ouvrir la vérification.", "هذه الصورة جاهزة. ينتظر PribeVo بقية المستندات قبل فتح المراجعة."),
            ("TransferDownloading", "Réception du document…", "جارٍ استلام المستند…"),
            ("TransferDownloadingHint", "Le document est en cours de téléchargement sur cet ordinateur.", "يجري تنزيل المستند على هذا الحاسوب."),
            ("TransferValidating", "Vérification du fichier…", "جارٍ التحقق من الملف…"),
            ("TransferValidatingHint", "Nous vérifions que le document reçu est complet et intact.", "نتحقق من وصول المستند كاملاً دون تلف."),
            ("TransferReceived", "Document reçu sur ce PC", "تم استلام المستند على هذا الحاسوب"),
            ("TransferReceivedHint", "Le fichier a été reçu et vérifié. La lecture du document va commencer.", "وصل الملف وتم التحقق منه. ستبدأ قراءة المستند."),
            ("TransferReading", "Lecture des documents…", "جارٍ قراءة المستندات…"),
            ("TransferReadingHint", "Les fichiers sont reçus. PribeVo prépare les informations à vérifier. Aucun candidat n’est ajouté automatiquement.", "وصلت الملفات. يجهّز PribeVo المعلومات للمراجعة. لا تتم إضافة أي مترشح تلقائياً."),
            ("TransferReadingFailed", "Lecture à réessayer", "تحتاج القراءة إلى إعادة المحاولة"),
            ("TransferReadingFailedHint", "Un document n’a pas pu être lu. Le lot reste disponible pour une nouvelle tentative.", "تعذرت قراءة أحد المستندات. تبقى الدفعة متاحة لإعادة المحاولة."),
            ("TransferReceiptPending", "Confirmation au téléphone en cours…", "جارٍ تأكيد الاستلام للهاتف…"),
            ("TransferReceiptPendingHint", "Les documents ont été ouverts sur ce PC. Le téléphone sera informé dès que la connexion le permettra.", "تم فتح المستندات على هذا الحاسوب. سيُبلّغ الهاتف فور سماح الاتصال بذلك."),
            ("TransferCompleted", "Réception confirmée", "تم تأكيد الاستلام"),
            ("TransferCompletedHint", "Les documents ont été ouverts sur ce PC et la confirmation est disponible sur le téléphone.", "تم فتح المستندات على هذا الحاسوب وأصبح تأكيد الاستلام متاحاً للهاتف."),
            ("TransferRetrying", "Connexion interrompue", "انقطع الاتصال"),
            ("TransferRetryingHint", "PribeVo réessaie automatiquement. Vous pouvez aussi relancer maintenant.", "يعيد PribeVo المحاولة تلقائياً. يمكنك أيضاً إعادة المحاولة الآن."),
            ("TransferFailed", "Transfert à réessayer", "تحتاج العملية إلى إعادة المحاولة"),
            ("TransferFailedHint", "La réception ou le traitement n’a pas abouti. Vérifiez la connexion puis réessayez.", "لم يكتمل الاستلام أو معالجة المستند. تحقق من الاتصال ثم أعد المحاولة."),
            ("TransferCancelled", "Transfert annulé", "تم إلغاء التحويل"),
            ("TransferCancelledHint", "Ce transfert a été annulé. Vous pouvez lancer un nouveau scan si nécessaire.", "تم إلغاء هذا التحويل. يمكنك بدء تصوير جديد عند الحاجة."),
            ("TransferExpired", "Délai de transfert écoulé", "انتهت مهلة التحويل"),
            ("TransferExpiredHint", "Ce document n’est plus disponible. Demandez un nouveau scan au téléphone.", "لم يعد هذا المستند متاحاً. اطلب تصويراً جديداً من الهاتف."),
            ("TransferReceiptUnconfirmed", "Reçu ici, confirmation indisponible", "وصل هنا، والتأكيد غير متاح"),
            ("TransferReceiptUnconfirmedHint", "Ce PC a reçu le document, mais la confirmation au téléphone n’a pas pu être vérifiée.", "استلم هذا الحاسوب المستند، لكن تعذر التحقق من تأكيد الاستلام للهاتف."),
            ("TransferSyncSending", "Envoi des données vers le mobile…", "جارٍ إرسال البيانات إلى الهاتف…"),
            ("TransferSyncSendingHint", "Les informations autorisées de l’auto-école sont en cours de mise à jour.", "يجري تحديث بيانات المدرسة المسموح بعرضها على الهاتف."),
            ("TransferSyncAvailable", "Données disponibles pour les téléphones", "البيانات متاحة للهواتف"),
            ("TransferSyncAvailableHint", "L’envoi est terminé. Chaque téléphone connecté recevra la mise à jour à sa prochaine actualisation.", "اكتمل الإرسال. سيستلم كل هاتف مرتبط البيانات عند التحديث التالي."),
            ("TransferSyncInterrupted", "Envoi des données interrompu", "توقف إرسال البيانات"),
            ("TransferSyncInterruptedHint", "Les dernières données envoyées restent disponibles. La mise à jour sera réessayée automatiquement.", "تبقى آخر بيانات مرسلة متاحة. ستتم إعادة محاولة التحديث تلقائياً."),
            ("TransferSyncReconnectHint", "Reconnectez votre licence au compte Wellalia pour reprendre l’envoi.", "أعد ربط الترخيص بحساب Wellalia لاستئناف الإرسال."),
            ("TransferSyncRejectedHint", "Vérifiez l’activation et les droits d’accès mobile avant de réessayer.", "تحقق من التفعيل وصلاحيات الوصول عبر الهاتف قبل إعادة المحاولة."),
            ("TransferSyncTooLargeHint", "Le volume de données dépasse la limite d’envoi. Contactez l’assistance Wellalia.", "يتجاوز حجم البيانات حد الإرسال. تواصل مع دعم Wellalia."),
        };

        // Copies every row into both cultures, the same loop as in the permit method. A row added
        // to the table above needs no other change to appear in French and Arabic.
        foreach (var (key, french, arabic) in keys)
        {
            // Like the permit loop, this assigns by key, so an earlier value for the same key is
            // replaced.
            _resources["fr"][key] = french;
            // Arabic counterpart of the same key, written in the same iteration.
            _resources["ar"][key] = arabic;
        }
    }

    /// <summary>
    /// Unlike the two methods above, this one sets each entry on its own line, once per culture. A
    /// new key therefore has to be added to both the French block and the Arabic block by hand. At
    /// present each block sets the same 19 keys.
    /// </summary>
    private void AddFormDisplayScaleResources()
    {
        // French block. Its keys must match the Arabic block below one for one.
        _resources["fr"]["FormDisplayScaleSettingsTitle"] = "Taille des formulaires";
        _resources["fr"]["FormDisplayScaleSettingsSubtitle"] = "Ajustez chaque fenêtre de saisie indépendamment de l’interface principale.";
        _resources["fr"]["FormDisplayScaleChooseForm"] = "Choisissez un formulaire";
        // The "eight forms" wording matches the eight form-name keys set at the end of this block,
        // from Candidate to Vehicle. Changing that list would leave this sentence out of step.
        _resources["fr"]["FormDisplayScaleChooseFormHint"] = "Les huit formulaires ont chacun leur propre taille.";
        _resources["fr"]["FormDisplayScaleSizeTitle"] = "Taille du formulaire sélectionné";
        _resources["fr"]["FormDisplayScaleSizeHint"] = "Choisissez un pourcentage confortable pour ce formulaire.";
        _resources["fr"]["FormDisplayScaleOnlyThisForm"] = "Ce réglage modifie uniquement ce formulaire. Le reste de PribeVo ne change pas.";
        // Describes the behaviour the settings screen promises: a size is saved at once but takes
        // effect only when the form is next opened.
        _resources["fr"]["FormDisplayScaleAutomaticSave"] = "Enregistré immédiatement · appliqué à la prochaine ouverture";
        // {0} is the form's display name and {1} the percentage. For example, "Paiement" and 110
        // give "Taille de « Paiement » enregistrée : 110 %.".
        _resources["fr"]["FormDisplayScaleSaved"] = "Taille de « {0} » enregistrée : {1} %.";
        // The 100 here is literal text, not a placeholder, so it does not change with any stored
        // value.
        _resources["fr"]["FormDisplayScaleResetAll"] = "Tout rétablir à 100 %";
        _resources["fr"]["FormDisplayScaleResetAllDone"] = "Tous les formulaires ont été rétablis à 100 %.";
        // One label per adjustable form, used as that form's name in the size settings and as {0}
        // in the saved message.
        _resources["fr"]["FormDisplayScaleCandidate"] = "Candidat";
        _resources["fr"]["FormDisplayScaleLesson"] = "Leçon";
        _resources["fr"]["FormDisplayScaleExam"] = "Examen";
        _resources["fr"]["FormDisplayScaleExpense"] = "Dépense";
        _resources["fr"]["FormDisplayScaleInstructor"] = "Moniteur";
        _resources["fr"]["FormDisplayScalePayment"] = "Paiement";
        _resources["fr"]["FormDisplayScalePermit"] = "Type de permis";
        _resources["fr"]["FormDisplayScaleVehicle"] = "Véhicule";

        // Arabic block, with the same keys in the same order as the French block above.
        _resources["ar"]["FormDisplayScaleSettingsTitle"] = "حجم نوافذ الإدخال";
        _resources["ar"]["FormDisplayScaleSettingsSubtitle"] = "اضبط حجم كل نافذة إدخال بشكل مستقل عن واجهة التطبيق الرئيسية.";
        _resources["ar"]["FormDisplayScaleChooseForm"] = "اختر الاستمارة";
        // Arabic counterpart of the "eight forms" hint. It depends on the same eight form-name
        // keys at the end of this block.
        _resources["ar"]["FormDisplayScaleChooseFormHint"] = "لكل استمارة من الاستمارات الثماني حجم مستقل.";
        _resources["ar"]["FormDisplayScaleSizeTitle"] = "حجم الاستمارة المحددة";
        _resources["ar"]["FormDisplayScaleSizeHint"] = "اختر النسبة المناسبة والمريحة لهذه الاستمارة.";
        _resources["ar"]["FormDisplayScaleOnlyThisForm"] = "يغيّر هذا الإعداد حجم هذه الاستمارة فقط. تبقى بقية واجهة PribeVo دون تغيير.";
        _resources["ar"]["FormDisplayScaleAutomaticSave"] = "حفظ فوري · يُطبّق عند فتح الاستمارة مجدداً";
        // U+200F is the Unicode right-to-left mark. Placing it before {1} keeps the inserted
        // number and its percent sign in right-to-left order inside the Arabic sentence. {0} and
        // {1} mean the same as in the French text.
        _resources["ar"]["FormDisplayScaleSaved"] = "تم حفظ حجم استمارة «{0}»: \u200F{1}%.";
        // As in French, 100% is fixed text rather than a formatted value.
        _resources["ar"]["FormDisplayScaleResetAll"] = "إعادة الكل إلى 100%";
        _resources["ar"]["FormDisplayScaleResetAllDone"] = "أُعيدت جميع الاستمارات إلى حجم 100%.";
        // Arabic form names, one per French label above. They keep the same eight keys so either
        // language can name every form.
        _resources["ar"]["FormDisplayScaleCandidate"] = "المترشح";
        _resources["ar"]["FormDisplayScaleLesson"] = "الحصة";
        _resources["ar"]["FormDisplayScaleExam"] = "الامتحان";
        _resources["ar"]["FormDisplayScaleExpense"] = "المصروف";
        _resources["ar"]["FormDisplayScaleInstructor"] = "المدرب";
        _resources["ar"]["FormDisplayScalePayment"] = "الدفعة";
        _resources["ar"]["FormDisplayScalePermit"] = "صنف الرخصة";
        // Last of the 19 Arabic entries, closing the set that mirrors the French block key for
        // key.
        _resources["ar"]["FormDisplayScaleVehicle"] = "المركبة";
    }
}
