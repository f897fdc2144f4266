/*
 * Registers the French and Arabic display texts for the candidate journey view, the daily
 * priorities and suggestion panels, phone document capture, global search, keyboard shortcuts,
 * backups and recovery files, interface scaling and the data health check. The single method reads
 * the existing "fr" and "ar" tables from the _resources field and sets one entry per key through
 * the indexer, so all of its effect is a change to state held by the class instance. It creates
 * neither table, so both must already be present under those keys before it runs. Many values are
 * composite format strings whose numbered placeholders are filled later. The two languages use the
 * same keys and must agree on what each placeholder index means.
 */
using PribeVo.Core.Services;
using System.ComponentModel;
using System.Windows;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// Fills the two tables in a fixed order, French first and then Arabic, with no branching,
    /// loops or return value. Every write goes through the string indexer rather than an add call,
    /// so for a dictionary-backed table a key that already exists has its value replaced instead of
    /// raising an error. Running the method twice therefore leaves the same content. The method
    /// does not raise a PropertyChanged notification itself.
    /// </summary>
    private void AddCandidateJourneyResources()
    {
        // Takes the table stored under "fr". Nothing here creates it, so this lookup relies on the
        // entry already existing, and every write below goes through this one local.
        var french = _resources["fr"];
        // First group: labels for the candidate journey screen and for quickly recording an exam
        // result. Plain labels carry no placeholders and can be reworded freely. Entries with {n}
        // markers are the ones whose markers must survive any edit.
        french["VisualJourney"] = "Parcours visuel";
        french["CandidateMoreActions"] = "Autres actions";
        french["QuickExamResult"] = "Résultat rapide";
        french["CodeTest"] = "Examen du code";
        french["DrivingTest"] = "Examen de conduite";
        french["MarkSucceeded"] = "Marquer réussi";
        french["MarkFailed"] = "Marquer échoué";
        // The markers appear in text order {2}, {1}, {0} because composite formatting binds by
        // index, not by position. The third argument is the result label, the second is the exam
        // and the first is the candidate. For example, ("C", "Examen du code", "réussi") gives
        // "Enregistrer le résultat « réussi » pour Examen du code de C ?". The Arabic text orders
        // them differently, yet both read the same three arguments.
        french["QuickExamResultConfirm"] = "Enregistrer le résultat « {2} » pour {1} de {0} ? Cette opération sera ajoutée à l’historique.";
        // Takes two arguments: {0} goes before the colon and {1} inside the quotes. A format call
        // with only one argument throws FormatException, because index {1} would have nothing to
        // read.
        french["QuickExamResultSaved"] = "{0} : résultat « {1} » enregistré.";
        french["CandidateNotFound"] = "Le candidat est introuvable.";
        french["AuditActionExamResultQuickRecorded"] = "Résultat d’examen enregistré";
        french["JourneyTitle"] = "Le parcours de {0}";
        french["JourneySubtitle"] = "Chaque étape reflète les données réellement enregistrées dans PribeVo.";
        french["JourneyViewLabel"] = "Vue du parcours";
        french["JourneyViewCutaway"] = "École";
        french["JourneyViewMap"] = "Plan";
        french["JourneyViewStoryboard"] = "Histoire";
        // The percent sign is literal text after the marker, so the formatter must receive a
        // number already scaled to 0–100, not a fraction. Passing 40 yields "Parcours accompli à
        // 40%". Passing 0.4 would yield "0.4%" or "0,4%", depending on the culture.
        french["JourneyProgressFormat"] = "Parcours accompli à {0}%";
        french["JourneyCurrentStation"] = "Étape actuelle";
        french["JourneySelectedStation"] = "Détail de l’étape";
        french["JourneyNextAction"] = "Prochaine action recommandée";
        french["JourneyHistory"] = "Histoire du parcours";
        french["JourneyHistoryHint"] = "Paiements, leçons, examens et contacts, dans leur ordre réel.";
        // One string covers both singular and plural through the "(s)" suffix: 1 gives "1
        // événement(s)" and 12 gives "12 événement(s)". No count-based key choice is needed for
        // this text, unlike the one-action/many-actions pair further down.
        french["JourneyEventCountFormat"] = "{0} événement(s)";
        // The seven station names from registration through success are plain labels. Their order
        // here is only the order in which they are written, not a sequence this method enforces.
        french["JourneyRegistration"] = "Inscription";
        french["JourneyDocuments"] = "Dossier";
        french["JourneyPayment"] = "Paiement";
        french["JourneyCode"] = "Code";
        french["JourneyDriving"] = "Conduite";
        french["JourneyExam"] = "Examen";
        french["JourneySuccess"] = "Réussite";
        // {0} is the count received and {1} the count expected, joined by a literal slash: 3 and 5
        // give "3/5 pièces reçues". Swapping the arguments would print "5/3" without any error.
        french["JourneyDocumentsFormat"] = "{0}/{1} pièces reçues";
        // Both amounts use the standard "N0" numeric format: digit grouping, no decimals, and a
        // separator taken from the culture used to format. For 12500 and 30000, an invariant
        // culture prints "12,500 / 30,000 DA", while a French culture groups with a space.
        // Fractions are rounded, so 999.6 shows as "1,000" under the invariant culture.
        french["JourneyPaymentFormat"] = "{0:N0} / {1:N0} DA";
        french["JourneyLessonsFormat"] = "{0} leçon(s) terminée(s)";
        // Takes two counts in a fixed order: all exams in {0} and passed exams in {1}. Values 4
        // and 1 give "4 examen(s), 1 réussi(s)".
        french["JourneyExamsFormat"] = "{0} examen(s), {1} réussi(s)";
        french["JourneyCompletedHint"] = "Parcours de formation terminé";
        french["JourneySuccessPending"] = "Objectif final du candidat";
        // Four state labels with no placeholders. The displayed text says nothing about which
        // state applies, so it is the key names that must stay stable.
        french["JourneyStateCompleted"] = "Terminé";
        french["JourneyStateCurrent"] = "En cours";
        french["JourneyStateAttention"] = "À compléter";
        french["JourneyStateUpcoming"] = "À venir";
        // {0} is the current step and {1} the total: 3 and 7 give "Étape 3 sur 7". The string adds
        // nothing to the number, so whether steps count from 0 or 1 is decided by whatever
        // supplies {0}.
        french["JourneyStepOfFormat"] = "Étape {0} sur {1}";
        french["JourneyFilterAll"] = "Tout";
        french["JourneyFilterPayments"] = "Paiements";
        french["JourneyFilterLessons"] = "Leçons";
        french["JourneyFilterExams"] = "Examens";
        french["JourneyFilterContact"] = "Contacts";
        french["JourneyMotion"] = "Animation";
        // Among the next-action sentences, only the missing-documents and balance variants take an
        // argument. The others are complete sentences ending in a period.
        french["JourneyActionBringDocuments"] = "Demander au candidat d’apporter les pièces de son dossier.";
        // {0} is inserted as-is before the final period, so several missing items must already be
        // joined into one string. For example, "photo, certificat" gives "Compléter les pièces
        // manquantes : photo, certificat.".
        french["JourneyActionMissingDocuments"] = "Compléter les pièces manquantes : {0}.";
        // Follows the same N0 rule as the payment progress line: 4500 prints "4,500" or "4 500"
        // depending on the culture, while the currency suffix stays fixed in the text.
        french["JourneyActionPayBalance"] = "Régulariser le solde restant de {0:N0} DA.";
        french["JourneyActionContinueCode"] = "Poursuivre les leçons de code et enregistrer leur présence.";
        french["JourneyActionContinueDriving"] = "Programmer la prochaine leçon de conduite.";
        french["JourneyActionPrepareExam"] = "Préparer l’examen ou enregistrer son résultat.";
        french["JourneyActionCompleted"] = "Le parcours est terminé. Vérifier les derniers documents de clôture.";
        french["JourneyActionReviewFile"] = "Vérifier le dossier du candidat avant de poursuivre.";

        // Second group: texts for the daily priorities panel, the suggestion labels and the
        // evidence field names. "ActionCenter" and "ActionTodayTitle" hold the same French text
        // but remain separate keys, so changing one does not change the other.
        french["ActionCenter"] = "Priorités du jour";
        french["ActionTodayTitle"] = "Priorités du jour";
        french["ActionCenterSubtitle"] = "Le plan de travail quotidien, préparé à partir des données réelles de l’auto-école.";
        // {0} has no format specifier, so a date or time value appears in the formatting culture's
        // default full form unless a preformatted string is passed.
        french["ActionCenterUpdatedAt"] = "Actualisé à {0}";
        // The count is split over two keys. The singular text has no placeholder, so the singular
        // case is chosen by key, not by formatting. The plural key with 3 gives "3 actions", but
        // passing 1 to it would still print "1 actions".
        french["ActionCandidateOneAction"] = "1 action";
        french["ActionCandidateManyActions"] = "{0} actions";
        french["AutoPilotTodaySubtitle"] = "Vos priorités, contrôles et opportunités réunis dans un plan explicable.";
        // The badge text is already written in capitals, so a value for another language has to be
        // capitalised in its own entry.
        french["AutoPilotLocalBadge"] = "ANALYSE LOCALE";
        french["AutoPilotNoSilentChanges"] = "Suggestions uniquement · aucune modification silencieuse";
        french["AutoPilotAnalyzeNow"] = "Analyser maintenant";
        // Each of the four stage names has a separate hint entry, so adding a stage means adding
        // two keys in each language.
        french["AutoPilotStageVerify"] = "Vérifier";
        french["AutoPilotStageVerifyHint"] = "Priorités urgentes";
        french["AutoPilotStageDocuments"] = "Compléter";
        french["AutoPilotStageDocumentsHint"] = "Dossiers incomplets";
        french["AutoPilotStagePayments"] = "Rapprocher";
        french["AutoPilotStagePaymentsHint"] = "Soldes à traiter";
        french["AutoPilotStageReady"] = "Préparer";
        french["AutoPilotStageReadyHint"] = "Candidats prêts";
        french["DocumentIntelligenceTitle"] = "Lecture intelligente des documents";
        french["DocumentIntelligenceDetail"] = "Extrayez les données d’une photo ou d’un scan, puis validez chaque champ avant application.";
        french["AnalyzeDocument"] = "Analyser un document";
        french["ScanDocumentWithPhone"] = "Scanner avec le téléphone";
        french["PhoneDocumentReady"] = "Document reçu";
        french["PhoneDocumentsReady"] = "Documents reçus";
        french["PhoneDocumentToastTitle"] = "Un document est prêt";
        french["PhoneDocumentToastDetail"] = "Reçu de PribeVo Mobile. Ouvrez-le pour lancer la lecture locale sur ce PC.";
        french["ReviewPhoneDocument"] = "Vérifier maintenant";
        french["IncomingPhoneDocuments"] = "Documents reçus du téléphone";
        french["PhoneDocumentToastTitleSingle"] = "Un document a été reçu";
        // This pair mirrors the action-count split: the single title has no placeholder, while the
        // multiple title takes the count in {0}. A third title key above, without a suffix, is
        // another separate entry.
        french["PhoneDocumentToastTitleMultiple"] = "{0} documents ont été reçus";
        // Takes two arguments separated by a middle dot: {0} follows "Depuis" and {1} comes after
        // the dot. Neither has a format specifier, so both are printed in their default form.
        french["PhoneDocumentToastDetailFormat"] = "Depuis {0} · {1}. Ouvrez le lot pour lancer la lecture locale.";
        french["PhoneCaptureRequestTitle"] = "Scanner un document avec le téléphone";
        french["PhoneCaptureRequestHint"] = "Choisissez votre appareil PribeVo Mobile autorisé. Le téléphone prendra la photo; l’analyse OCR restera sur ce PC.";
        french["PhoneCaptureDevice"] = "Appareil autorisé";
        french["SendPhoneCaptureRequest"] = "Envoyer la demande";
        french["PhoneCaptureRequestSent"] = "Demande envoyée à {0}. Vous serez averti lorsque le document sera prêt.";
        french["PhoneCaptureUnavailable"] = "Aucun téléphone autorisé n’est disponible. Ouvrez l’accès mobile de cet utilisateur et créez un nouveau QR pour activer la numérisation sécurisée.";
        // A long message with no placeholders. It describes what the user should do but carries no
        // data, so it reads the same for every failed batch.
        french["PhoneDocumentBatchReadFailed"] = "Au moins un document reçu est illisible sur ce PC. Aucun élément du lot n’a été acquitté ni supprimé. Réessayez; si le problème persiste, reprenez le document sur le téléphone et envoyez un nouveau lot.";
        // {0} is appended after "Détail :" at the very end, so a long or multi-line detail ends
        // the message without disturbing the sentences before it.
        french["PhoneDocumentBatchRetryFormat"] = "Le lot reçu n’a pas été acquitté et reste récupérable. Réessayez lorsque le problème est corrigé. Détail : {0}";
        french["PaymentIntelligenceTitle"] = "Preuve de paiement intelligente";
        french["PaymentIntelligenceDetail"] = "Détectez montant, date et référence, rapprochez le candidat et bloquez les doublons.";
        french["AnalyzePaymentProof"] = "Analyser une preuve";
        french["AutoPilotLoadError"] = "Les priorités du jour n’ont pas pu être analysées";
        french["AutoPilotRetry"] = "Réessayer";
        // Four priority labels, stored in capitals and without placeholders, like the
        // local-analysis badge.
        french["AutoPilotPriorityBlocker"] = "BLOQUANT";
        french["AutoPilotPriorityUrgent"] = "URGENT";
        french["AutoPilotPriorityAttention"] = "À PRÉPARER";
        french["AutoPilotPriorityOpportunity"] = "OPPORTUNITÉ";
        french["AutoPilotPrepareMessage"] = "Préparer le message";
        french["AutoPilotReviewLesson"] = "Vérifier la leçon";
        french["AutoPilotReviewExam"] = "Vérifier l’examen";
        french["AutoPilotScheduleExam"] = "Préparer l’examen";
        // Each key is the prefix "AutoPilotKind" followed by a PascalCase name. Any code that
        // builds these keys from a name must reproduce the exact spelling, because entries are
        // matched by key text.
        french["AutoPilotKindMissingDocuments"] = "Dossier incomplet";
        french["AutoPilotKindBalanceDue"] = "Solde à régulariser";
        french["AutoPilotKindFailedExam"] = "Échec à reprendre";
        french["AutoPilotKindExamReady"] = "Candidat prêt pour l’examen";
        french["AutoPilotKindInactiveCandidate"] = "Candidat sans activité";
        french["AutoPilotKindTomorrowLessonReminder"] = "Rappel de leçon pour demain";
        french["AutoPilotKindTomorrowExamReminder"] = "Rappel d’examen pour demain";
        french["AutoPilotKindTomorrowExamMissingDocuments"] = "Examen bloqué par le dossier";
        french["AutoPilotKindCandidateUnavailable"] = "Candidat indisponible";
        french["AutoPilotKindInvalidLessonDuration"] = "Durée de leçon invalide";
        french["AutoPilotKindInstructorUnavailable"] = "Moniteur indisponible";
        french["AutoPilotKindInstructorCategoryMismatch"] = "Catégorie du moniteur incompatible";
        french["AutoPilotKindVehicleRequired"] = "Véhicule requis";
        french["AutoPilotKindVehicleUnavailable"] = "Véhicule indisponible";
        french["AutoPilotKindVehicleCategoryMismatch"] = "Catégorie du véhicule incompatible";
        french["AutoPilotKindVehicleDocumentsExpired"] = "Documents du véhicule expirés";
        french["AutoPilotKindLessonConflict"] = "Conflit de leçons";
        french["AutoPilotKindExamConflict"] = "Conflit d’examens";
        // Evidence keys keep a lowercase, underscore-separated suffix after the PascalCase prefix,
        // unlike the Kind keys above. The casing and underscores are part of the key and must stay
        // as written. Values are short column-style labels, some with units in parentheses.
        french["AutoPilotEvidenceMissing_document_count"] = "Pièces manquantes";
        french["AutoPilotEvidenceWaiting_days"] = "Attente (jours)";
        french["AutoPilotEvidenceAmount_dzd"] = "Montant";
        french["AutoPilotEvidenceExam_type"] = "Examen";
        french["AutoPilotEvidenceAttempt_count"] = "Tentatives";
        french["AutoPilotEvidenceLast_activity_at"] = "Dernière activité";
        french["AutoPilotEvidenceStarts_at"] = "Horaire";
        french["AutoPilotEvidenceLesson_type"] = "Leçon";
        french["AutoPilotEvidenceExam_center"] = "Centre";
        french["AutoPilotEvidenceDuration_minutes"] = "Durée (min)";
        french["AutoPilotEvidenceCandidate_status"] = "Statut candidat";
        french["AutoPilotEvidenceInstructor_active"] = "Moniteur actif";
        french["AutoPilotEvidenceInstructor_categories"] = "Catégories moniteur";
        french["AutoPilotEvidenceRequired_category"] = "Catégorie requise";
        french["AutoPilotEvidenceVehicle_category"] = "Catégorie du véhicule";
        french["AutoPilotEvidenceVehicle_available"] = "Véhicule disponible";
        french["AutoPilotEvidenceVehicle_status"] = "Statut véhicule";
        french["AutoPilotEvidenceExpired_documents"] = "Documents expirés";
        french["AutoPilotEvidenceInsurance_expires_on"] = "Assurance";
        french["AutoPilotEvidenceTechnical_control_expires_on"] = "Contrôle technique";
        // The first/second pairs label the two sides of a conflict. Lessons, exams and start times
        // each need both keys for a pair to read fully.
        french["AutoPilotEvidenceFirst_lesson_id"] = "Première leçon";
        french["AutoPilotEvidenceSecond_lesson_id"] = "Deuxième leçon";
        french["AutoPilotEvidenceFirst_exam_id"] = "Premier examen";
        french["AutoPilotEvidenceSecond_exam_id"] = "Deuxième examen";
        french["AutoPilotEvidenceConflicting_resources"] = "Ressources en conflit";
        french["AutoPilotEvidenceFirst_starts_at"] = "Premier horaire";
        french["AutoPilotEvidenceSecond_starts_at"] = "Deuxième horaire";

        // Third group: global search texts. The start hint states a two-character minimum, but
        // nothing in this method enforces it. The text only describes it.
        french["GlobalSearchButton"] = "Rechercher partout";
        french["GlobalSearchTitle"] = "Recherche rapide";
        french["GlobalSearchSubtitle"] = "Retrouvez un candidat actif ou archivé, un moniteur ou un véhicule sans changer de module.";
        french["GlobalSearchHint"] = "Nom, dossier actif ou archivé, téléphone, marque ou matricule";
        french["GlobalSearchStartTitle"] = "Que recherchez-vous ?";
        french["GlobalSearchStartHint"] = "Saisissez au moins deux caractères pour afficher les résultats.";
        french["GlobalSearchSearching"] = "Recherche en cours...";
        french["GlobalSearchNoResults"] = "Aucun résultat";
        french["GlobalSearchNoResultsHint"] = "Essayez un nom, un numéro de dossier ou un matricule.";
        // The arrows, middle dots and "Ctrl+K" are literal characters in the hint, and the string
        // binds no keys. If the real binding changes, this text has to be edited by hand.
        french["GlobalSearchKeyboardHint"] = "↑ ↓ sélectionner · Entrée ouvrir · Échap fermer · Ctrl+K depuis PribeVo";
        french["GlobalSearchOpen"] = "Ouvrir";
        french["ArchivedCandidateSearchCategory"] = "Candidat archivé";

        // Fourth group: texts for the shortcut guide and editor. Section headings such as
        // "NAVIGATION" are stored in capitals, like the priority badges.
        french["KeyboardShortcutsTitle"] = "Raccourcis clavier";
        french["KeyboardShortcutsButtonLabel"] = "Raccourcis";
        french["KeyboardShortcutsSubtitle"] = "Naviguez et agissez rapidement dans PribeVo.";
        french["KeyboardShortcutsManagerSubtitle"] = "Consultez et personnalisez les raccourcis autorisés pour ce compte local.";
        french["KeyboardShortcutsNavigation"] = "NAVIGATION";
        french["KeyboardShortcutsActions"] = "ACTIONS RAPIDES";
        french["KeyboardShortcutNew"] = "Nouveau dans la section active";
        french["KeyboardShortcutSelectAll"] = "Sélectionner les lignes du tableau actif";
        french["KeyboardShortcutContextActions"] = "Ouvrir les actions intelligentes de la sélection";
        french["KeyboardShortcutRefresh"] = "Actualiser la section active";
        french["KeyboardShortcutShowGuide"] = "Afficher ce guide";
        french["KeyboardShortcutCopy"] = "Copier les numéros de téléphone sélectionnés";
        french["KeyboardShortcutOpen"] = "Valider ou ouvrir dans le contexte actif";
        french["KeyboardShortcutDelete"] = "Supprimer ou archiver la sélection";
        french["KeyboardShortcutEdit"] = "Modifier";
        french["KeyboardShortcutFixed"] = "Protégé";
        // Ends with the single Unicode ellipsis character rather than three separate periods. This
        // and the record hint are shown while a new combination is being captured.
        french["KeyboardShortcutRecordPrompt"] = "En attente…";
        french["KeyboardShortcutRecordHint"] = "Appuyez maintenant sur la nouvelle combinaison. Échap annule la saisie.";
        french["KeyboardShortcutReset"] = "Rétablir ce raccourci";
        french["KeyboardShortcutResetAll"] = "Tout réinitialiser";
        french["KeyboardShortcutSave"] = "Enregistrer";
        french["KeyboardShortcutSaved"] = "Les raccourcis de ce compte local ont été enregistrés.";
        french["KeyboardShortcutSaveFailed"] = "Impossible d’enregistrer les raccourcis sur cet ordinateur.";
        french["KeyboardShortcutConflict"] = "Cette combinaison est déjà attribuée à une autre action.";
        french["KeyboardShortcutInvalid"] = "Cette combinaison est réservée à Windows ou à la saisie de texte.";
        french["KeyboardShortcutChanged"] = "Nouvelle combinaison prête. Enregistrez pour l’appliquer.";
        french["KeyboardShortcutResetDone"] = "Le raccourci par défaut a été rétabli.";
        french["KeyboardShortcutResetAllDone"] = "Tous les raccourcis par défaut ont été rétablis.";
        french["KeyboardShortcutCaptureCancelled"] = "La modification du raccourci a été annulée.";
        french["KeyboardShortcutSafeHint"] = "Les raccourcis système et de saisie restent protégés pour éviter les conflits.";

        // Fifth group: texts for the backup centre, recovery-file import and the local backup
        // catalogue, followed by display scale and onboarding hints.
        french["Backups"] = "Sauvegardes";
        french["BackupWorkspaceTitle"] = "Centre de sauvegarde";
        french["BackupWorkspaceSubtitle"] = "Consultez les copies locales et, lorsqu’il est activé, l’espace cloud Wellalia.";
        french["LocalBackups"] = "Copies locales";
        french["CloudBackups"] = "Copies cloud Wellalia";
        french["CreateLocalBackup"] = "Créer une copie";
        french["CreateCloudBackup"] = "Sauvegarder maintenant";
        french["ImportRecoveryPackage"] = "Importer un fichier de récupération";
        french["ImportRecoveryPackageHint"] = "Vérifier et préparer un fichier .fkb téléchargé depuis le portail Wellalia";
        // Uses the file dialog filter syntax: display text, a vertical bar, then the match
        // pattern. Only the part before the bar is for people. The bar and "*.fkb" must stay
        // intact in every language, because a malformed filter string makes the platform's
        // FileDialog reject it with an ArgumentException.
        french["RecoveryPackageFileFilter"] = "Fichier de récupération Wellalia (*.fkb)|*.fkb";
        // {0} sits inside French guillemets. A file name containing braces is still harmless,
        // because it arrives as an argument, and composite formatting parses only the format text,
        // not the arguments.
        french["RecoveryPackageImportConfirm"] = "Vérifier et préparer « {0} » ? Les données actuelles ne seront remplacées qu’après validation, redémarrage et création d’une copie de sécurité locale.";
        french["RecoveryPackageVerifying"] = "Vérification sécurisée du fichier de récupération…";
        french["RecoveryPackageReady"] = "Le fichier de récupération est vérifié et prêt à être appliqué.";
        french["RecoveryPackageRestartPrompt"] = "Le fichier a été vérifié. Redémarrer PribeVo maintenant pour appliquer la restauration ? Une copie de sécurité locale sera créée avant tout remplacement.";
        // Each recovery outcome below has its own key and no placeholders, so one message maps to
        // one reason with no data inserted.
        french["RecoveryPackageInvalid"] = "Ce fichier de récupération est endommagé, incomplet ou illisible.";
        french["RecoveryPackageUnsupported"] = "Ce format de récupération n’est pas pris en charge. Téléchargez une nouvelle copie depuis le portail Wellalia.";
        french["RecoveryPackageWrongProduct"] = "Ce fichier appartient à un autre produit Wellalia.";
        french["RecoveryPackageWrongAccount"] = "Ce fichier appartient à un autre compte client.";
        french["RecoveryPackageWrongLicense"] = "Ce fichier ne peut pas être associé à l’accès actuel. Connectez-vous au compte client propriétaire de cette sauvegarde, puis réessayez.";
        french["RecoveryPackageNewerVersion"] = "Cette copie a été créée avec une version plus récente de PribeVo. Mettez l’application à jour, puis réessayez.";
        french["RecoveryPackageIntegrityFailed"] = "L’intégrité du fichier n’a pas pu être confirmée. Téléchargez-le de nouveau depuis le portail Wellalia.";
        french["RecoveryPackageTooLarge"] = "Ce fichier dépasse la taille de récupération autorisée.";
        french["RecoveryPackageAuthorizationDenied"] = "Wellalia n’a pas autorisé cette restauration pour ce compte, cette licence ou cet appareil.";
        french["RecoveryPackageSecureReconnectRequired"] = "Reconnectez ce compte et cet appareil à Wellalia avant d’importer le fichier de récupération.";
        french["LocalBackupRestoreConfirm"] = "Restaurer cette copie locale ? Les données actuelles seront d’abord protégées par une copie de sécurité.";
        french["LocalBackupDeleteConfirm"] = "Supprimer définitivement cette copie locale et ses fichiers associés ?";
        french["LocalBackupDeleted"] = "La copie locale a été supprimée.";
        french["LocalBackupDeleteFailed"] = "Impossible de supprimer cette copie locale.";
        french["LocalBackupCatalogLoading"] = "Chargement des copies locales…";
        french["LocalBackupEmpty"] = "Aucune copie locale n’est encore disponible.";
        // A single count with "(s)" plurals, like the event count: 0 gives "0 copie(s) locale(s)
        // disponible(s)". An empty catalogue also has its own dedicated text under
        // LocalBackupEmpty.
        french["LocalBackupCatalogLoaded"] = "{0} copie(s) locale(s) disponible(s)";
        french["LocalBackupCatalogFailed"] = "Impossible de lire le dossier des sauvegardes locales.";
        // Three integrity labels followed by four backup-source labels, none with placeholders.
        french["BackupIntegrityProtected"] = "Intégrité vérifiée";
        french["BackupIntegrityLegacy"] = "Ancienne copie · non vérifiée";
        french["BackupIntegrityDamaged"] = "Vérification échouée";
        french["BackupSourceAutomatic"] = "Automatique";
        french["BackupSourceStartup"] = "Au démarrage";
        french["BackupSourceExit"] = "À la fermeture";
        french["BackupSourceManual"] = "Manuelle";
        french["LocalBackupPathRejected"] = "Ce fichier ne se trouve plus dans un dossier de sauvegarde autorisé.";
        french["KeyboardShortcutsCloseHint"] = "Appuyez sur Échap pour fermer ce guide.";
        french["DisplayScale"] = "Échelle de l’interface";
        french["DisplayScaleDescription"] = "Ajustez la taille des textes et des contrôles. Le changement s’applique immédiatement.";
        french["DisplayScaleAuto"] = "Automatique (recommandé)";
        // The percentages in these labels are typed into the text, not filled from a value.
        // Changing a scale step means editing each label in both languages.
        french["DisplayScaleVeryCompact"] = "Très compact — 85 %";
        french["DisplayScaleCompact"] = "Compact — 90 %";
        french["DisplayScaleStandard"] = "Standard — 100 %";
        french["DisplayScaleComfortable"] = "Confort — 110 %";
        french["DisplayScaleLarge"] = "Grand — 125 %";
        // The character after the second "Ctrl" is the Unicode minus sign, not a hyphen. The whole
        // line is display text only and binds nothing.
        french["DisplayScaleShortcutHint"] = "Ctrl + / Ctrl − pour ajuster · Ctrl 0 pour réinitialiser";
        french["KeyboardShortcutsDisplay"] = "AFFICHAGE";
        french["KeyboardShortcutScaleUp"] = "Agrandir l’interface";
        french["KeyboardShortcutScaleDown"] = "Réduire l’interface";
        french["KeyboardShortcutScaleReset"] = "Rétablir l’échelle standard";
        french["KeyboardCoachmarkTitle"] = "Travaillez plus vite";
        french["KeyboardCoachmarkSubtitle"] = "Utilisez le clavier pour accéder instantanément aux actions courantes.";
        french["KeyboardCoachmarkSearch"] = "Recherche rapide";
        french["KeyboardCoachmarkNew"] = "Nouveau dans la section";
        french["KeyboardCoachmarkAll"] = "Tous les raccourcis";
        french["KeyboardCoachmarkViewAll"] = "Voir tout";
        french["KeyboardCoachmarkDismiss"] = "Compris";

        // Sixth group: states of the data health check, each with a title key and a detail key.
        french["DatabaseHealthCheck"] = "Vérifier la santé";
        french["DatabaseHealthNotChecked"] = "Santé des données";
        french["DatabaseHealthNotCheckedDetail"] = "Lancez un contrôle de la base et de la dernière sauvegarde locale.";
        french["DatabaseHealthChecking"] = "Vérification en cours";
        french["DatabaseHealthCheckingDetail"] = "PribeVo contrôle la base, les relations et la dernière sauvegarde locale.";
        french["DatabaseHealthHealthy"] = "Données en bon état";
        // Takes three arguments: {0} is the database size in megabytes, {1} a count of main
        // operations and {2} the verified backup text. Values 12, 3400 and a time text give "Base
        // 12 Mo · 3400 opérations principales · sauvegarde vérifiée : …". No N0 specifier is used,
        // so 3400 prints without grouping.
        french["DatabaseHealthHealthyWithBackup"] = "Base {0} Mo · {1} opérations principales · sauvegarde vérifiée : {2}";
        // The no-backup variant uses only {0} and {1}. It can be formatted with the same three
        // arguments as the line above, because composite formatting ignores unused extra
        // arguments.
        french["DatabaseHealthHealthyNoBackup"] = "Base {0} Mo · {1} opérations principales · aucune sauvegarde locale trouvée.";
        french["DatabaseHealthProblem"] = "Vérification requise";
        french["DatabaseHealthProblemDetail"] = "Une incohérence a été détectée. Créez une sauvegarde et contactez l’assistance Wellalia avant toute restauration.";

        // Last French group: filter labels, the empty state and the title/detail lines of the
        // daily action list.
        french["ActionUrgent"] = "Urgent";
        french["ActionAttention"] = "À traiter";
        french["ActionReady"] = "Prêt";
        french["ActionDocuments"] = "Dossiers";
        french["ActionPayments"] = "Paiements";
        french["ActionExams"] = "Examens";
        french["ActionInactive"] = "Inactifs";
        french["ActionSearchHint"] = "Rechercher un candidat, matricule ou action";
        french["ActionOpenCandidate"] = "Ouvrir";
        french["ActionNothingPending"] = "Aucune action dans ce filtre";
        french["ActionNothingPendingDetail"] = "Tout est à jour pour le moment.";
        french["ActionMissingDocumentsTitle"] = "Dossier incomplet";
        // {0} is the number of missing pieces and {1} the days since registration: 2 and 15 give
        // "2 pièce(s) manquante(s) · inscrit depuis 15 jour(s)".
        french["ActionMissingDocumentsDetail"] = "{0} pièce(s) manquante(s) · inscrit depuis {1} jour(s)";
        french["ActionBalanceTitle"] = "Solde à régulariser";
        // The amount uses N0, followed by the day count: 8000 and 30 give "8,000 DA restant(s) ·
        // inscrit depuis 30 jour(s)" under an invariant culture.
        french["ActionBalanceDetail"] = "{0:N0} DA restant(s) · inscrit depuis {1} jour(s)";
        // {0} is the exam name. The detail line below takes the attempt count first, then the days
        // since the last failure.
        french["ActionFailedExamTitle"] = "Nouvelle tentative : {0}";
        french["ActionFailedExamDetail"] = "{0} tentative(s) · dernier échec il y a {1} jour(s)";
        french["ActionReadyTitle"] = "Prêt pour : {0}";
        french["ActionReadyDetail"] = "Les prérequis sont validés et aucun examen futur n’est programmé.";
        french["ActionInactiveTitle"] = "Candidat sans activité";
        french["ActionInactiveDetail"] = "Aucune leçon, transaction ou examen depuis {0} jour(s).";

        // Repeats the pattern for the "ar" table, which must also already exist. The Arabic block
        // sets the same keys group by group. Each Arabic format string must use the same
        // placeholder indices with the same meaning as its French counterpart, because one set of
        // arguments serves both languages.
        var arabic = _resources["ar"];
        arabic["VisualJourney"] = "المسار المرئي";
        arabic["CandidateMoreActions"] = "إجراءات أخرى";
        arabic["QuickExamResult"] = "تسجيل النتيجة بسرعة";
        arabic["CodeTest"] = "امتحان الكود";
        arabic["DrivingTest"] = "امتحان السياقة";
        arabic["MarkSucceeded"] = "تسجيل ناجح";
        arabic["MarkFailed"] = "تسجيل راسب";
        // The placeholders appear here as {1}, {0}, {2}, against {2}, {1}, {0} in French. Indices
        // decide where each argument lands, so the Arabic word order needs no change in the
        // arguments passed.
        arabic["QuickExamResultConfirm"] = "هل تريد تسجيل نتيجة {1} للمترشح {0} على أنها «{2}»؟ ستُضاف العملية إلى السجل.";
        arabic["QuickExamResultSaved"] = "تم تسجيل نتيجة {0}: «{1}».";
        arabic["CandidateNotFound"] = "تعذر العثور على المترشح.";
        arabic["AuditActionExamResultQuickRecorded"] = "تسجيل نتيجة امتحان";
        arabic["JourneyTitle"] = "مسار {0}";
        arabic["JourneySubtitle"] = "كل مرحلة تعكس البيانات المسجلة فعلياً في بيرمي برو.";
        arabic["JourneyViewLabel"] = "طريقة عرض المسار";
        arabic["JourneyViewCutaway"] = "المدرسة";
        arabic["JourneyViewMap"] = "الخريطة";
        arabic["JourneyViewStoryboard"] = "القصة";
        // The percent sign follows the number as in French: 40 gives "تم إنجاز 40% من المسار".
        arabic["JourneyProgressFormat"] = "تم إنجاز {0}% من المسار";
        arabic["JourneyCurrentStation"] = "المرحلة الحالية";
        arabic["JourneySelectedStation"] = "تفاصيل المرحلة";
        arabic["JourneyNextAction"] = "الإجراء التالي المقترح";
        arabic["JourneyHistory"] = "سجل المسار";
        arabic["JourneyHistoryHint"] = "الدفعات والدروس والامتحانات والاتصالات حسب ترتيبها الحقيقي.";
        // Unlike French, no plural marker is written, so the same text is used for every count.
        arabic["JourneyEventCountFormat"] = "{0} حدث";
        arabic["JourneyRegistration"] = "التسجيل";
        arabic["JourneyDocuments"] = "الملف";
        arabic["JourneyPayment"] = "الدفع";
        arabic["JourneyCode"] = "الكود";
        arabic["JourneyDriving"] = "السياقة";
        arabic["JourneyExam"] = "الامتحان";
        arabic["JourneySuccess"] = "النجاح";
        arabic["JourneyDocumentsFormat"] = "تم استلام {0}/{1} وثائق";
        // The currency abbreviation follows the amounts. The N0 grouping still comes from the
        // formatting culture, not from this string.
        arabic["JourneyPaymentFormat"] = "{0:N0} / {1:N0} دج";
        arabic["JourneyLessonsFormat"] = "{0} درس مكتمل";
        arabic["JourneyExamsFormat"] = "{0} امتحان، {1} ناجح";
        arabic["JourneyCompletedHint"] = "اكتمل مسار التكوين";
        arabic["JourneySuccessPending"] = "الهدف النهائي للمترشح";
        arabic["JourneyStateCompleted"] = "مكتمل";
        arabic["JourneyStateCurrent"] = "جاري";
        arabic["JourneyStateAttention"] = "يجب إكماله";
        arabic["JourneyStateUpcoming"] = "قادم";
        arabic["JourneyStepOfFormat"] = "المرحلة {0} من {1}";
        arabic["JourneyFilterAll"] = "الكل";
        arabic["JourneyFilterPayments"] = "الدفعات";
        arabic["JourneyFilterLessons"] = "الدروس";
        arabic["JourneyFilterExams"] = "الامتحانات";
        arabic["JourneyFilterContact"] = "الاتصالات";
        arabic["JourneyMotion"] = "الحركة";
        arabic["JourneyActionBringDocuments"] = "اطلب من المترشح إحضار وثائق ملفه.";
        arabic["JourneyActionMissingDocuments"] = "إكمال الوثائق الناقصة: {0}.";
        arabic["JourneyActionPayBalance"] = "تسوية المبلغ المتبقي وقدره {0:N0} دج.";
        arabic["JourneyActionContinueCode"] = "مواصلة دروس الكود وتسجيل الحضور.";
        arabic["JourneyActionContinueDriving"] = "برمجة حصة السياقة القادمة.";
        arabic["JourneyActionPrepareExam"] = "تحضير الامتحان أو تسجيل نتيجته.";
        arabic["JourneyActionCompleted"] = "اكتمل المسار. تحقق من وثائق إغلاق الملف.";
        arabic["JourneyActionReviewFile"] = "راجع ملف المترشح قبل المتابعة.";
        // Arabic group for the priorities panel. As in French, ActionCenter and ActionTodayTitle
        // share one text but remain two keys.
        arabic["ActionCenter"] = "أولويات اليوم";
        arabic["ActionTodayTitle"] = "أولويات اليوم";
        arabic["ActionCenterSubtitle"] = "خطة العمل اليومية المحضّرة انطلاقاً من البيانات الحقيقية لمدرسة السياقة.";
        arabic["ActionCenterUpdatedAt"] = "آخر تحديث {0}";
        // The singular form again has no placeholder. The plural key with 3 gives "3 إجراءات".
        arabic["ActionCandidateOneAction"] = "إجراء واحد";
        arabic["ActionCandidateManyActions"] = "{0} إجراءات";
        arabic["AutoPilotTodaySubtitle"] = "أولوياتك وعمليات التحقق والفرص ضمن خطة واضحة وقابلة للتفسير.";
        arabic["AutoPilotLocalBadge"] = "تحليل محلي";
        arabic["AutoPilotNoSilentChanges"] = "اقتراحات فقط · لا تغييرات دون تأكيدك";
        arabic["AutoPilotAnalyzeNow"] = "تحليل الآن";
        arabic["AutoPilotStageVerify"] = "تحقق";
        arabic["AutoPilotStageVerifyHint"] = "الأولويات العاجلة";
        arabic["AutoPilotStageDocuments"] = "أكمل";
        arabic["AutoPilotStageDocumentsHint"] = "الملفات الناقصة";
        arabic["AutoPilotStagePayments"] = "طابق";
        arabic["AutoPilotStagePaymentsHint"] = "الأرصدة المطلوب معالجتها";
        arabic["AutoPilotStageReady"] = "حضّر";
        arabic["AutoPilotStageReadyHint"] = "المترشحون الجاهزون";
        arabic["DocumentIntelligenceTitle"] = "القراءة الذكية للوثائق";
        arabic["DocumentIntelligenceDetail"] = "استخرج البيانات من صورة أو مسح ضوئي ثم راجع كل حقل قبل تطبيقه.";
        arabic["AnalyzeDocument"] = "تحليل وثيقة";
        arabic["ScanDocumentWithPhone"] = "مسح بالهاتف";
        arabic["PhoneDocumentReady"] = "وثيقة مستلمة";
        arabic["PhoneDocumentsReady"] = "وثائق مستلمة";
        arabic["PhoneDocumentToastTitle"] = "الوثيقة جاهزة";
        arabic["PhoneDocumentToastDetail"] = "تم استلامها من PribeVo Mobile. افتحها لبدء القراءة المحلية على هذا الحاسوب.";
        arabic["ReviewPhoneDocument"] = "مراجعة الآن";
        arabic["IncomingPhoneDocuments"] = "المستندات المستلمة من الهاتف";
        arabic["PhoneDocumentToastTitleSingle"] = "تم استلام مستند واحد";
        // The multiple-document title takes the count in {0}, while the single title has none,
        // matching the French split.
        arabic["PhoneDocumentToastTitleMultiple"] = "تم استلام {0} مستندات";
        arabic["PhoneDocumentToastDetailFormat"] = "من {0} · {1}. افتح الدفعة لبدء القراءة المحلية.";
        arabic["PhoneCaptureRequestTitle"] = "مسح وثيقة بالهاتف";
        arabic["PhoneCaptureRequestHint"] = "اختر جهاز PribeVo Mobile المصرح له. يلتقط الهاتف الصورة وتبقى قراءة OCR على هذا الحاسوب.";
        arabic["PhoneCaptureDevice"] = "الجهاز المصرح له";
        arabic["SendPhoneCaptureRequest"] = "إرسال الطلب";
        arabic["PhoneCaptureRequestSent"] = "تم إرسال الطلب إلى {0}. سننبهك عندما تصبح الوثيقة جاهزة.";
        arabic["PhoneCaptureUnavailable"] = "لا يوجد هاتف مصرح به. افتح الوصول عبر الهاتف لهذا المستخدم وأنشئ رمز QR جديداً لتفعيل المسح الآمن.";
        arabic["PhoneDocumentBatchReadFailed"] = "تعذر على هذا الحاسوب قراءة مستند واحد على الأقل. لم يتم تأكيد أو حذف أي عنصر من الدفعة. أعد المحاولة، وإذا استمرت المشكلة فأعد تصوير المستند بالهاتف وأرسل دفعة جديدة.";
        arabic["PhoneDocumentBatchRetryFormat"] = "لم يتم تأكيد الدفعة المستلمة وما زالت قابلة للاسترجاع. عالج المشكلة ثم أعد المحاولة. التفاصيل: {0}";
        arabic["PaymentIntelligenceTitle"] = "إثبات دفع ذكي";
        arabic["PaymentIntelligenceDetail"] = "اكتشف المبلغ والتاريخ والمرجع، وطابق المترشح وامنع التكرار.";
        arabic["AnalyzePaymentProof"] = "تحليل إثبات";
        arabic["AutoPilotLoadError"] = "تعذّر تحليل أولويات اليوم";
        arabic["AutoPilotRetry"] = "إعادة المحاولة";
        arabic["AutoPilotPriorityBlocker"] = "مانع";
        arabic["AutoPilotPriorityUrgent"] = "عاجل";
        arabic["AutoPilotPriorityAttention"] = "للتحضير";
        arabic["AutoPilotPriorityOpportunity"] = "فرصة";
        arabic["AutoPilotPrepareMessage"] = "تحضير الرسالة";
        arabic["AutoPilotReviewLesson"] = "مراجعة الحصة";
        arabic["AutoPilotReviewExam"] = "مراجعة الامتحان";
        arabic["AutoPilotScheduleExam"] = "تحضير الامتحان";
        arabic["AutoPilotKindMissingDocuments"] = "ملف غير مكتمل";
        arabic["AutoPilotKindBalanceDue"] = "رصيد يحتاج إلى التسوية";
        arabic["AutoPilotKindFailedExam"] = "إخفاق يحتاج إلى متابعة";
        arabic["AutoPilotKindExamReady"] = "مترشح جاهز للامتحان";
        arabic["AutoPilotKindInactiveCandidate"] = "مترشح دون نشاط";
        arabic["AutoPilotKindTomorrowLessonReminder"] = "تذكير بحصة الغد";
        arabic["AutoPilotKindTomorrowExamReminder"] = "تذكير بامتحان الغد";
        arabic["AutoPilotKindTomorrowExamMissingDocuments"] = "الملف يمنع امتحان الغد";
        arabic["AutoPilotKindCandidateUnavailable"] = "المترشح غير متاح";
        arabic["AutoPilotKindInvalidLessonDuration"] = "مدة الحصة غير صالحة";
        arabic["AutoPilotKindInstructorUnavailable"] = "المدرب غير متاح";
        arabic["AutoPilotKindInstructorCategoryMismatch"] = "صنف المدرب غير متوافق";
        arabic["AutoPilotKindVehicleRequired"] = "المركبة مطلوبة";
        arabic["AutoPilotKindVehicleUnavailable"] = "المركبة غير متاحة";
        arabic["AutoPilotKindVehicleCategoryMismatch"] = "صنف المركبة غير متوافق";
        arabic["AutoPilotKindVehicleDocumentsExpired"] = "وثائق المركبة منتهية";
        arabic["AutoPilotKindLessonConflict"] = "تعارض في الحصص";
        arabic["AutoPilotKindExamConflict"] = "تعارض في الامتحانات";
        // Uses the same evidence key spellings as French, underscores included, so both tables
        // answer the same lookups.
        arabic["AutoPilotEvidenceMissing_document_count"] = "الوثائق الناقصة";
        arabic["AutoPilotEvidenceWaiting_days"] = "مدة الانتظار بالأيام";
        arabic["AutoPilotEvidenceAmount_dzd"] = "المبلغ";
        arabic["AutoPilotEvidenceExam_type"] = "الامتحان";
        arabic["AutoPilotEvidenceAttempt_count"] = "المحاولات";
        arabic["AutoPilotEvidenceLast_activity_at"] = "آخر نشاط";
        arabic["AutoPilotEvidenceStarts_at"] = "التوقيت";
        arabic["AutoPilotEvidenceLesson_type"] = "الحصة";
        arabic["AutoPilotEvidenceExam_center"] = "المركز";
        arabic["AutoPilotEvidenceDuration_minutes"] = "المدة بالدقائق";
        arabic["AutoPilotEvidenceCandidate_status"] = "حالة المترشح";
        arabic["AutoPilotEvidenceInstructor_active"] = "المدرب نشط";
        arabic["AutoPilotEvidenceInstructor_categories"] = "أصناف المدرب";
        arabic["AutoPilotEvidenceRequired_category"] = "الصنف المطلوب";
        arabic["AutoPilotEvidenceVehicle_category"] = "صنف المركبة";
        arabic["AutoPilotEvidenceVehicle_available"] = "المركبة متاحة";
        arabic["AutoPilotEvidenceVehicle_status"] = "حالة المركبة";
        arabic["AutoPilotEvidenceExpired_documents"] = "الوثائق المنتهية";
        arabic["AutoPilotEvidenceInsurance_expires_on"] = "التأمين";
        arabic["AutoPilotEvidenceTechnical_control_expires_on"] = "الفحص التقني";
        arabic["AutoPilotEvidenceFirst_lesson_id"] = "الحصة الأولى";
        arabic["AutoPilotEvidenceSecond_lesson_id"] = "الحصة الثانية";
        arabic["AutoPilotEvidenceFirst_exam_id"] = "الامتحان الأول";
        arabic["AutoPilotEvidenceSecond_exam_id"] = "الامتحان الثاني";
        arabic["AutoPilotEvidenceConflicting_resources"] = "الموارد المتعارضة";
        arabic["AutoPilotEvidenceFirst_starts_at"] = "التوقيت الأول";
        arabic["AutoPilotEvidenceSecond_starts_at"] = "التوقيت الثاني";

        arabic["GlobalSearchButton"] = "بحث سريع";
        arabic["GlobalSearchTitle"] = "البحث السريع";
        arabic["GlobalSearchSubtitle"] = "اعثر على مترشح نشط أو مؤرشف، أو مدرب أو مركبة دون التنقل بين الأقسام.";
        arabic["GlobalSearchHint"] = "الاسم أو رقم الملف النشط أو المؤرشف أو الهاتف أو العلامة أو الترقيم";
        arabic["GlobalSearchStartTitle"] = "ما الذي تبحث عنه؟";
        arabic["GlobalSearchStartHint"] = "اكتب حرفين على الأقل لعرض النتائج.";
        arabic["GlobalSearchSearching"] = "جار البحث...";
        arabic["GlobalSearchNoResults"] = "لا توجد نتائج";
        arabic["GlobalSearchNoResultsHint"] = "جرّب اسماً أو رقم ملف أو رقم تسجيل مركبة.";
        // Key names in Latin letters ("Enter", "Esc", "Ctrl+K") stay embedded as literal text
        // inside the Arabic hint.
        arabic["GlobalSearchKeyboardHint"] = "↑ ↓ للتنقل · Enter للفتح · Esc للإغلاق · Ctrl+K من داخل PribeVo";
        arabic["GlobalSearchOpen"] = "فتح";
        arabic["ArchivedCandidateSearchCategory"] = "مترشح مؤرشف";

        arabic["KeyboardShortcutsTitle"] = "اختصارات لوحة المفاتيح";
        arabic["KeyboardShortcutsButtonLabel"] = "الاختصارات";
        arabic["KeyboardShortcutsSubtitle"] = "تنقّل ونفّذ الإجراءات بسرعة داخل PribeVo.";
        arabic["KeyboardShortcutsManagerSubtitle"] = "اعرض الاختصارات المسموح بها وخصّصها لهذا الحساب المحلي.";
        arabic["KeyboardShortcutsNavigation"] = "التنقّل";
        arabic["KeyboardShortcutsActions"] = "إجراءات سريعة";
        arabic["KeyboardShortcutNew"] = "إضافة عنصر في القسم الحالي";
        arabic["KeyboardShortcutSelectAll"] = "تحديد صفوف الجدول الحالي";
        arabic["KeyboardShortcutContextActions"] = "فتح الإجراءات الذكية للعناصر المحددة";
        arabic["KeyboardShortcutRefresh"] = "تحديث القسم الحالي";
        arabic["KeyboardShortcutShowGuide"] = "عرض دليل الاختصارات";
        arabic["KeyboardShortcutCopy"] = "نسخ أرقام الهاتف المحددة";
        arabic["KeyboardShortcutOpen"] = "تأكيد أو فتح العنصر في السياق الحالي";
        arabic["KeyboardShortcutDelete"] = "حذف أو أرشفة العناصر المحددة";
        arabic["KeyboardShortcutEdit"] = "تعديل";
        arabic["KeyboardShortcutFixed"] = "محمي";
        arabic["KeyboardShortcutRecordPrompt"] = "في انتظار الاختصار…";
        arabic["KeyboardShortcutRecordHint"] = "اضغط الآن على التركيبة الجديدة. مفتاح Esc يلغي الإدخال.";
        arabic["KeyboardShortcutReset"] = "استرجاع هذا الاختصار";
        arabic["KeyboardShortcutResetAll"] = "إعادة ضبط الكل";
        arabic["KeyboardShortcutSave"] = "حفظ";
        arabic["KeyboardShortcutSaved"] = "تم حفظ اختصارات هذا الحساب المحلي.";
        arabic["KeyboardShortcutSaveFailed"] = "تعذر حفظ الاختصارات على هذا الجهاز.";
        arabic["KeyboardShortcutConflict"] = "هذه التركيبة مستخدمة من إجراء آخر.";
        arabic["KeyboardShortcutInvalid"] = "هذه التركيبة مخصّصة للنظام أو لتحرير النصوص.";
        arabic["KeyboardShortcutChanged"] = "التركيبة الجديدة جاهزة. احفظ لتطبيقها.";
        arabic["KeyboardShortcutResetDone"] = "تم استرجاع الاختصار الافتراضي.";
        arabic["KeyboardShortcutResetAllDone"] = "تم استرجاع جميع الاختصارات الافتراضية.";
        arabic["KeyboardShortcutCaptureCancelled"] = "تم إلغاء تعديل الاختصار.";
        arabic["KeyboardShortcutSafeHint"] = "تبقى اختصارات النظام والكتابة محمية لتفادي التعارضات.";

        arabic["Backups"] = "النسخ الاحتياطية";
        arabic["BackupWorkspaceTitle"] = "مركز النسخ الاحتياطي";
        arabic["BackupWorkspaceSubtitle"] = "اعرض النسخ المحلية ومساحة Wellalia السحابية عند تفعيلها.";
        arabic["LocalBackups"] = "النسخ المحلية";
        arabic["CloudBackups"] = "نسخ Wellalia السحابية";
        arabic["CreateLocalBackup"] = "إنشاء نسخة";
        arabic["CreateCloudBackup"] = "نسخ احتياطي الآن";
        arabic["ImportRecoveryPackage"] = "استيراد ملف استرجاع";
        arabic["ImportRecoveryPackageHint"] = "التحقق من ملف \u200E.fkb\u200E تم تنزيله من بوابة Wellalia وتجهيزه للاسترجاع";
        // Follows the same filter rule as French: only the text before the bar is translated, and
        // the bar and the "*.fkb" pattern stay unchanged.
        arabic["RecoveryPackageFileFilter"] = "ملف استرجاع Wellalia (*.fkb)|*.fkb";
        arabic["RecoveryPackageImportConfirm"] = "هل تريد التحقق من الملف «{0}» وتجهيزه؟ لن تُستبدل البيانات الحالية إلا بعد التحقق وإعادة التشغيل وإنشاء نسخة أمان محلية.";
        arabic["RecoveryPackageVerifying"] = "جارٍ التحقق الآمن من ملف الاسترجاع…";
        arabic["RecoveryPackageReady"] = "تم التحقق من ملف الاسترجاع وأصبح جاهزاً للتطبيق.";
        arabic["RecoveryPackageRestartPrompt"] = "تم التحقق من الملف. هل تريد إعادة تشغيل PribeVo الآن لتطبيق الاسترجاع؟ سيتم إنشاء نسخة أمان محلية قبل استبدال أي بيانات.";
        arabic["RecoveryPackageInvalid"] = "ملف الاسترجاع تالف أو ناقص أو تعذرت قراءته.";
        arabic["RecoveryPackageUnsupported"] = "تنسيق الاسترجاع غير مدعوم. نزّل نسخة جديدة من بوابة Wellalia.";
        arabic["RecoveryPackageWrongProduct"] = "هذا الملف تابع لمنتج آخر من Wellalia.";
        arabic["RecoveryPackageWrongAccount"] = "هذا الملف تابع لحساب عميل آخر.";
        arabic["RecoveryPackageWrongLicense"] = "تعذر ربط هذا الملف بصلاحية الوصول الحالية. سجّل الدخول بحساب العميل مالك النسخة الاحتياطية ثم أعد المحاولة.";
        arabic["RecoveryPackageNewerVersion"] = "أُنشئت هذه النسخة بإصدار أحدث من PribeVo. حدّث التطبيق ثم أعد المحاولة.";
        arabic["RecoveryPackageIntegrityFailed"] = "تعذر تأكيد سلامة الملف. نزّله مرة أخرى من بوابة Wellalia.";
        arabic["RecoveryPackageTooLarge"] = "يتجاوز هذا الملف الحجم المسموح لملفات الاسترجاع.";
        arabic["RecoveryPackageAuthorizationDenied"] = "لم تسمح Wellalia باسترجاع هذا الملف لهذا الحساب أو الرخصة أو الجهاز.";
        arabic["RecoveryPackageSecureReconnectRequired"] = "أعد ربط الحساب والجهاز بخدمة Wellalia قبل استيراد ملف الاسترجاع.";
        arabic["LocalBackupRestoreConfirm"] = "هل تريد استرجاع هذه النسخة المحلية؟ سيتم أولاً إنشاء نسخة أمان من البيانات الحالية.";
        arabic["LocalBackupDeleteConfirm"] = "هل تريد حذف هذه النسخة المحلية وملفاتها المرافقة نهائياً؟";
        arabic["LocalBackupDeleted"] = "تم حذف النسخة المحلية.";
        arabic["LocalBackupDeleteFailed"] = "تعذر حذف هذه النسخة المحلية.";
        arabic["LocalBackupCatalogLoading"] = "جار تحميل النسخ المحلية…";
        arabic["LocalBackupEmpty"] = "لا توجد نسخ محلية بعد.";
        // The count moves to the end after a colon, so 4 gives a sentence ending in ": 4" and
        // needs no plural handling.
        arabic["LocalBackupCatalogLoaded"] = "عدد النسخ المحلية المتاحة: {0}";
        arabic["LocalBackupCatalogFailed"] = "تعذر قراءة مجلد النسخ المحلية.";
        arabic["BackupIntegrityProtected"] = "تم التحقق من السلامة";
        arabic["BackupIntegrityLegacy"] = "نسخة قديمة · غير متحقق منها";
        arabic["BackupIntegrityDamaged"] = "فشل التحقق";
        arabic["BackupSourceAutomatic"] = "تلقائية";
        arabic["BackupSourceStartup"] = "عند التشغيل";
        arabic["BackupSourceExit"] = "عند الإغلاق";
        arabic["BackupSourceManual"] = "يدوية";
        arabic["LocalBackupPathRejected"] = "لم يعد هذا الملف داخل مجلد نسخ احتياطي معتمد.";
        arabic["KeyboardShortcutsCloseHint"] = "اضغط على Esc لإغلاق هذا الدليل.";
        arabic["DisplayScale"] = "حجم واجهة التطبيق";
        arabic["DisplayScaleDescription"] = "اضبط حجم النصوص وعناصر التحكم. يُطبّق التغيير فوراً.";
        arabic["DisplayScaleAuto"] = "تلقائي (موصى به)";
        // Here the percent sign follows the number with no space, unlike the French labels. In
        // both languages it is literal text.
        arabic["DisplayScaleVeryCompact"] = "مضغوط جداً — 85%";
        arabic["DisplayScaleCompact"] = "مضغوط — 90%";
        arabic["DisplayScaleStandard"] = "قياسي — 100%";
        arabic["DisplayScaleComfortable"] = "مريح — 110%";
        arabic["DisplayScaleLarge"] = "كبير — 125%";
        // The two modifier combinations are joined by an Arabic conjunction, while the key names
        // stay in Latin script and nothing is bound.
        arabic["DisplayScaleShortcutHint"] = "Ctrl + و Ctrl − للتعديل · Ctrl 0 لإعادة الضبط";
        arabic["KeyboardShortcutsDisplay"] = "العرض";
        arabic["KeyboardShortcutScaleUp"] = "تكبير واجهة التطبيق";
        arabic["KeyboardShortcutScaleDown"] = "تصغير واجهة التطبيق";
        arabic["KeyboardShortcutScaleReset"] = "إعادة الحجم القياسي";
        arabic["KeyboardCoachmarkTitle"] = "أنجز عملك بسرعة أكبر";
        arabic["KeyboardCoachmarkSubtitle"] = "استخدم لوحة المفاتيح للوصول مباشرة إلى الإجراءات المتكررة.";
        arabic["KeyboardCoachmarkSearch"] = "البحث السريع";
        arabic["KeyboardCoachmarkNew"] = "إضافة عنصر في القسم";
        arabic["KeyboardCoachmarkAll"] = "كل الاختصارات";
        arabic["KeyboardCoachmarkViewAll"] = "عرض الكل";
        arabic["KeyboardCoachmarkDismiss"] = "فهمت";

        arabic["DatabaseHealthCheck"] = "فحص سلامة البيانات";
        arabic["DatabaseHealthNotChecked"] = "سلامة البيانات";
        arabic["DatabaseHealthNotCheckedDetail"] = "ابدأ فحص قاعدة البيانات وآخر نسخة احتياطية محلية.";
        arabic["DatabaseHealthChecking"] = "جار التحقق";
        arabic["DatabaseHealthCheckingDetail"] = "يتحقق PribeVo من قاعدة البيانات والعلاقات وآخر نسخة محلية.";
        arabic["DatabaseHealthHealthy"] = "البيانات سليمة";
        // Uses the same three indices as French, with the megabyte unit abbreviated in Arabic
        // inside the text.
        arabic["DatabaseHealthHealthyWithBackup"] = "حجم القاعدة {0} م.ب · {1} عملية أساسية · تم التحقق من النسخة: {2}";
        arabic["DatabaseHealthHealthyNoBackup"] = "حجم القاعدة {0} م.ب · {1} عملية أساسية · لم يتم العثور على نسخة محلية.";
        arabic["DatabaseHealthProblem"] = "تحتاج البيانات إلى مراجعة";
        arabic["DatabaseHealthProblemDetail"] = "تم اكتشاف مشكلة. أنشئ نسخة احتياطية واتصل بدعم Wellalia قبل أي استرجاع.";

        arabic["ActionUrgent"] = "عاجل";
        arabic["ActionAttention"] = "يحتاج متابعة";
        arabic["ActionReady"] = "جاهز";
        arabic["ActionDocuments"] = "الملفات";
        arabic["ActionPayments"] = "الدفعات";
        arabic["ActionExams"] = "الامتحانات";
        arabic["ActionInactive"] = "غير نشط";
        arabic["ActionSearchHint"] = "البحث عن مترشح أو رقم تسجيل أو إجراء";
        arabic["ActionOpenCandidate"] = "فتح";
        arabic["ActionNothingPending"] = "لا توجد إجراءات في هذا التصنيف";
        arabic["ActionNothingPendingDetail"] = "كل شيء محيّن حالياً.";
        arabic["ActionMissingDocumentsTitle"] = "ملف غير مكتمل";
        // {0} is the missing count and {1} the days, in the same order as French, so one argument
        // pair fills both texts.
        arabic["ActionMissingDocumentsDetail"] = "{0} وثائق ناقصة · مسجل منذ {1} يوم";
        arabic["ActionBalanceTitle"] = "مبلغ متبقٍ للتسوية";
        // The amount comes after the word for "remaining", followed by the currency. The days go
        // in {1}, as in French.
        arabic["ActionBalanceDetail"] = "متبقٍ {0:N0} دج · مسجل منذ {1} يوم";
        arabic["ActionFailedExamTitle"] = "محاولة جديدة: {0}";
        arabic["ActionFailedExamDetail"] = "{0} محاولة · آخر رسوب منذ {1} يوم";
        arabic["ActionReadyTitle"] = "جاهز لـ: {0}";
        arabic["ActionReadyDetail"] = "تم استيفاء الشروط ولا يوجد امتحان قادم مبرمج.";
        arabic["ActionInactiveTitle"] = "مترشح دون نشاط";
        // This is the last entry. Once the method returns, both tables hold a value for every key
        // written in these groups.
        arabic["ActionInactiveDetail"] = "لا توجد حصة أو دفعة أو امتحان منذ {0} يوم.";
    }
}
