using System.ComponentModel;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// Texts only the start and the main window look up (sign-in surface, module pages, the edit
    /// dialogs of lessons, exams and payments), each row with both translations.
    /// </summary>
    private void AddStartResources()
    {
        var keys = new (string Key, string French, string Arabic)[]
        {
            ("ActiveStudents", "Candidats actifs", "المترشحون النشطون"),
            ("AddUser", "Ajouter un compte", "إضافة حساب"),
            ("AddressAr", "Adresse en arabe", "العنوان بالعربية"),
            ("AgreementNumber", "Numéro d’agrément", "رقم الاعتماد"),
            ("Alerts", "Alertes", "التنبيهات"),
            ("AutoBackup", "Sauvegarde automatique", "النسخ الاحتياطي التلقائي"),
            ("Back", "Retour", "رجوع"),
            ("CanDeleteRecords", "Supprimer et archiver", "الحذف والأرشفة"),
            ("CanManageBackups", "Gérer les sauvegardes", "إدارة النسخ الاحتياطية"),
            ("CanManageExpenses", "Gérer les dépenses", "إدارة المصاريف"),
            ("CanManagePayments", "Gérer les paiements", "إدارة المدفوعات"),
            ("CanViewAuditLog", "Consulter le journal", "الاطلاع على السجل"),
            ("CancellationReason", "Motif de l’annulation", "سبب الإلغاء"),
            ("CandidateApplyTariff", "Appliquer le tarif du permis", "تطبيق سعر الرخصة"),
            ("CandidateDrivingHoursCompleted", "Heures de conduite effectuées", "ساعات السياقة المنجزة"),
            ("CandidateManualEntry", "Saisie manuelle", "إدخال يدوي"),
            ("CandidateRemoveOcrSource", "Retirer le document", "إزالة الوثيقة"),
            ("CandidateTimeline", "Historique du candidat", "سجل المترشح"),
            ("CapsLockOn", "Le verrouillage des majuscules est activé.", "تفعيل الأحرف الكبيرة مشغّل."),
            ("Categories", "Catégories", "الأصناف"),
            ("Category", "Catégorie", "الصنف"),
            ("CheckAnswer", "Vérifier la réponse", "التحقق من الإجابة"),
            ("CheckForUpdates", "Rechercher une mise à jour", "البحث عن تحديث"),
            ("Confirm", "Confirmer", "تأكيد"),
            ("ConfirmPassword", "Confirmer le mot de passe", "تأكيد كلمة المرور"),
            ("CopyLicenseKey", "Copier la clé", "نسخ المفتاح"),
            ("CopyMachineCode", "Copier le code machine", "نسخ رمز الجهاز"),
            ("CreateBackup", "Créer une sauvegarde", "إنشاء نسخة احتياطية"),
            ("DataFolder", "Dossier des données", "مجلد البيانات"),
            ("Director", "Directeur", "المدير"),
            ("Download", "Télécharger", "تنزيل"),
            ("DurationMinutes", "Durée (minutes)", "المدة (بالدقائق)"),
            ("Email", "E-mail", "البريد الإلكتروني"),
            ("ExportPdf", "Exporter en PDF", "تصدير PDF"),
            ("FinalPrice", "Prix final", "السعر النهائي"),
            ("FinishReview", "Terminer la révision", "إنهاء المراجعة"),
            ("ForgotPassword", "Mot de passe oublié", "نسيت كلمة المرور"),
            ("HaveRecoveryCode", "J’ai un code de récupération", "لدي رمز استرجاع"),
            ("InstallUpdate", "Installer la mise à jour", "تثبيت التحديث"),
            ("Instructor", "Moniteur", "المدرب"),
            ("Language", "Langue", "اللغة"),
            ("LessonType", "Type de séance", "نوع الحصة"),
            ("Logout", "Se déconnecter", "تسجيل الخروج"),
            ("MachineCode", "Code machine", "رمز الجهاز"),
            ("Mobile", "Mobile", "الهاتف النقال"),
            ("MobileReadSync", "Synchroniser la consultation sur téléphone", "مزامنة الاطلاع على الهاتف"),
            ("New", "Nouveau", "جديد"),
            ("NewPassword", "Nouveau mot de passe", "كلمة المرور الجديدة"),
            ("NewTest", "Nouveau test", "اختبار جديد"),
            ("OcrPrivacyNotice", "La lecture des documents se fait sur cet ordinateur ; aucun document n’est envoyé en ligne sans votre choix.", "تتم قراءة الوثائق على هذا الحاسوب، ولا تُرسل أي وثيقة عبر الإنترنت دون اختيارك."),
            ("OpenDataFolder", "Ouvrir le dossier des données", "فتح مجلد البيانات"),
            ("OpenLicensePortal", "Ouvrir le portail", "فتح البوابة"),
            ("OpenLogsFolder", "Ouvrir le dossier des journaux", "فتح مجلد السجلات"),
            ("Password", "Mot de passe", "كلمة المرور"),
            ("PaymentAging", "Soldes en attente", "الأرصدة المعلقة"),
            ("PendingPayments", "Paiements en attente", "المدفوعات المعلقة"),
            ("PracticeStudyMode", "Mode entraînement", "وضع التدريب"),
            ("PrintContract", "Imprimer le contrat", "طباعة العقد"),
            ("PrintDailyAgenda", "Imprimer l’agenda du jour", "طباعة جدول اليوم"),
            ("RecentPayments", "Derniers paiements", "آخر المدفوعات"),
            ("RecentStudents", "Derniers inscrits", "آخر المسجلين"),
            ("Refresh", "Actualiser", "تحديث"),
            ("RegistrationNumber", "N° de dossier", "رقم الملف"),
            ("RemoveSchoolLogo", "Retirer le logo", "إزالة الشعار"),
            ("RequiredUpdateCheckUnavailable", "PribeVo doit vérifier les mises à jour obligatoires avant de démarrer, mais le serveur est injoignable. Connectez-vous à Internet puis relancez PribeVo.", "يجب على PribeVo التحقق من التحديثات الإلزامية قبل التشغيل، لكن تعذر الوصول إلى الخادم. اتصل بالإنترنت ثم أعد تشغيل PribeVo."),
            ("ResetFilters", "Réinitialiser les filtres", "إعادة ضبط عوامل التصفية"),
            ("ResetPassword", "Réinitialiser le mot de passe", "إعادة تعيين كلمة المرور"),
            ("Restart", "Recommencer", "إعادة البدء"),
            ("Restore", "Restaurer", "استعادة"),
            ("Result", "Résultat", "النتيجة"),
            ("ReviewWrongAnswers", "Revoir les erreurs", "مراجعة الأخطاء"),
            ("Rib", "RIB", "الحساب البنكي"),
            ("SchoolName", "Nom de l’auto-école", "اسم مدرسة السياقة"),
            ("SchoolNameAr", "Nom en arabe", "الاسم بالعربية"),
            ("SchoolSubTitle", "Description", "الوصف"),
            ("SchoolSubTitleAr", "Description en arabe", "الوصف بالعربية"),
            ("SelectSchoolLogo", "Choisir un logo", "اختيار شعار"),
            ("Send", "Envoyer", "إرسال"),
            ("SendReminder", "Envoyer un rappel", "إرسال تذكير"),
            ("SettingsSearchEmpty", "Aucun réglage ne correspond.", "لا يوجد إعداد مطابق."),
            ("SettingsSearchPlaceholder", "Rechercher un réglage…", "ابحث عن إعداد…"),
            ("ShowPassword", "Afficher le mot de passe", "إظهار كلمة المرور"),
            ("StartTest", "Commencer le test", "بدء الاختبار"),
            ("StartTime", "Heure de début", "وقت البدء"),
            ("Student", "Candidat", "المترشح"),
            ("SyncNow", "Synchroniser maintenant", "المزامنة الآن"),
            ("TaxNumber", "NIF", "الرقم الجبائي"),
            ("Time", "Heure", "الساعة"),
            ("TimelineFilterCalls", "Appels", "المكالمات"),
            ("TimelineFilterSms", "SMS", "الرسائل القصيرة"),
            ("TimelineFilterWhatsApp", "WhatsApp", "واتساب"),
            ("Title", "Titre", "العنوان"),
            ("TodayLessons", "Séances du jour", "حصص اليوم"),
            ("TransferReview", "Vérifier", "مراجعة"),
            ("UpcomingExams", "Examens à venir", "الامتحانات القادمة"),
            ("UrgentAlertInterval", "Vérifier toutes les (minutes)", "التحقق كل (دقيقة)"),
            ("UrgentAlertPopup", "Afficher les alertes urgentes", "عرض التنبيهات العاجلة"),
            ("Vehicle", "Véhicule", "المركبة"),
            ("ViewOnly", "Consultation seule", "اطلاع فقط"),
            ("Website", "Site web", "الموقع الإلكتروني"),
        };

        foreach (var (key, french, arabic) in keys)
        {
            _resources["fr"][key] = french;
            _resources["ar"][key] = arabic;
        }
    }
}
