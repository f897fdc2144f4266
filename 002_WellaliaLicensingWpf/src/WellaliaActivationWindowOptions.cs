/*
 * Holds the appearance, text and culture settings for a WPF activation window as an immutable
 * record, and resolves user-facing strings by key. Every property has a default or is nullable, so
 * an empty object initializer still yields a usable instance, and callers change only the values
 * they need. GetText first asks the optional Text delegate. Only when that gives nothing useful
 * does it fall back to a built-in table holding one French and one Arabic string per key, choosing
 * the Arabic one when FlowDirection is RightToLeft. Keys the table does not know come back
 * unchanged, so a missing entry shows up on screen as its own key rather than causing a failure.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Wellalia.Licensing.Wpf;

/// <summary>
/// As a sealed record with init-only properties, an instance cannot change once built. A
/// with-expression copies every value into a new instance. Equality compares all properties,
/// including the delegate members, which are compared by delegate equality rather than by what they
/// return.
/// </summary>
public sealed record WellaliaActivationWindowOptions
{
    /// <summary>
    /// GetText returns this value for the "AppName" key in both directions, unless the Text
    /// delegate supplies its own non-blank translation that differs from the key.
    /// </summary>
    public string AppName { get; init; } = "Application";
    public string Subtitle { get; init; } = "";
    /// <summary>
    /// A comma-separated list in the fallback form that WPF's FontFamily accepts, where later names
    /// are tried when earlier ones are not installed.
    /// </summary>
    public string FontFamily { get; init; } = "Aptos, Segoe UI Variable Text, Segoe UI, Arial";
    /// <summary>
    /// Null unless set; unlike the string above, it holds an already-built WPF FontFamily object
    /// rather than a list of names.
    /// </summary>
    public FontFamily? FontFamilyOverride { get; init; }
    /// <summary>
    /// Besides layout direction, this also picks the language of GetText's fallback table:
    /// RightToLeft selects the Arabic strings and any other value selects the French ones.
    /// </summary>
    public FlowDirection FlowDirection { get; init; } = FlowDirection.LeftToRight;
    /// <summary>
    /// Color.FromRgb sets alpha to 255, so this default and AccentColor are fully opaque; here the
    /// channels are red 30, green 58, blue 95.
    /// </summary>
    public Color PrimaryColor { get; init; } = Color.FromRgb(30, 58, 95);
    public Color AccentColor { get; init; } = Color.FromRgb(194, 138, 46);
    public ImageSource? Logo { get; init; }
    /// <summary>
    /// A new Uri is created for each instance that keeps the default; a caller who replaces it
    /// passes an already-constructed Uri.
    /// </summary>
    public Uri AccountCreationUrl { get; init; } = new("https://accounts.example/user/signup");
    /// <summary>
    /// Maps a key to a translation. GetText treats a null, empty or whitespace result, or one equal
    /// to the key under ordinal comparison, as untranslated and uses its own table instead. A
    /// delegate that echoes unknown keys back therefore still gets the built-in strings.
    /// </summary>
    public Func<string, string?>? Text { get; init; }
    public Func<string>? CurrentCulture { get; init; }
    public Action<string>? SwitchCulture { get; init; }
    public Func<FlowDirection>? CurrentFlowDirection { get; init; }
    public bool UseImmersiveAccountLayout { get; init; } = false;
    public bool UseDarkAccountTheme { get; init; } = false;
    public bool StartInSignUpMode { get; init; } = true;

    /// <summary>
    /// Resolves a display string for key in three stages: the delegate's answer when it is usable,
    /// otherwise the table entry for the current direction, otherwise key itself. For example, with
    /// Text unset and FlowDirection LeftToRight, GetText("AccountClose") returns "Fermer", while
    /// with RightToLeft it returns the Arabic entry. GetText("Unknown") returns "Unknown" in either
    /// direction.
    /// </summary>
    public string GetText(string key)
    {
        // The null-conditional call leaves translated null when no Text delegate is set, and the
        // next check treats that like a missing translation. Exceptions thrown by the delegate are
        // not caught here and propagate to the caller.
        var translated = Text?.Invoke(key);
        // Because the comparison is ordinal, a result that differs from the key only in case, such
        // as "accountclose" for "AccountClose", counts as a real translation and is returned as
        // is.
        if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal))
        {
            // The check above has already ruled out null, so the null-forgiving operator only
            // quiets the compiler's nullable analysis.
            return translated!;
        }

        // Only the FlowDirection property fixed at construction decides the language here. A
        // record built with LeftToRight keeps giving French strings until a new instance, for
        // example one made with a with-expression, sets RightToLeft.
        var rtl = FlowDirection == FlowDirection.RightToLeft;
        // Each arm is a constant string pattern matched with case-sensitive ordinal equality, so
        // "accountclose" falls through to the discard arm and is returned unchanged. Every entry
        // except AppName pairs an Arabic string with a French one. The LicenseFileFilter entry
        // keeps the label|pattern pairs of a file dialog filter with the same extensions in both
        // languages, so only the labels change between directions.
        return key switch
        {
            "AppName" => AppName,
            "AccountActivationWindowTitle" => rtl ? "تسجيل الدخول" : "Connexion",
            "AccountActivationSubtitle" => rtl ? "سجل الدخول لإدارة مدرسة تعليم السياقة." : "Connectez-vous pour gerer votre auto-ecole.",
            "AccountActivationFooter" => rtl ? "منصة إدارة مدرسة تعليم السياقة." : "Plateforme de gestion d'auto-ecole.",
            "AccountHeroBadge" => rtl ? "إدارة احترافية" : "GESTION PROFESSIONNELLE",
            "AccountHeroTitle" => rtl ? "مدرستك تحت السيطرة." : "Votre auto-ecole, parfaitement pilotee.",
            "AccountHeroBody" => rtl ? "سجل الدخول، فعّل الرخصة وواصل إدارة مدرسة تعليم السياقة بسهولة." : "Connectez-vous, activez votre licence et retrouvez tout votre espace de gestion.",
            "AccountCountrySearch" => rtl ? "ابحث عن بلد أو رمز اتصال" : "Rechercher un pays ou un indicatif",
            "AccountFeatureAccount" => rtl ? "إدارة المترشحين والدروس والامتحانات." : "Gestion des candidats, lecons et examens.",
            "AccountFeatureTrial" => rtl ? "متابعة المدفوعات والملفات بسهولة." : "Suivi simple des paiements et dossiers.",
            "AccountFeatureMachine" => rtl ? "واجهة عملية للعمل اليومي داخل المدرسة." : "Interface pratique pour le travail quotidien.",
            "AccountSignIn" => rtl ? "دخول" : "Connexion",
            "AccountSignUp" => rtl ? "حساب جديد" : "Nouveau compte",
            "AccountSignInTitle" => rtl ? "الدخول إلى حسابك" : "Connexion au compte",
            "AccountSignInHint" => rtl ? "استعمل البريد الإلكتروني وكلمة المرور للدخول." : "Utilisez votre email et mot de passe pour entrer.",
            "AccountSignInButton" => rtl ? "دخول" : "Se connecter",
            "AccountSignUpTitle" => rtl ? "إنشاء حساب" : "Créer un compte",
            "AccountSignUpHint" => rtl ? "أنشئ حسابك لتفعيل البرنامج على هذا الجهاز." : "Créez votre compte pour activer le logiciel sur cet appareil.",
            "AccountCreateTrialButton" => rtl ? "إنشاء حسابي" : "Créer mon compte",
            "AccountPhoneOptional" => rtl ? "الهاتف (اختياري)" : "Téléphone (facultatif)",
            "AccountPasswordRule" => rtl ? "8 أحرف على الأقل" : "8 caractères minimum",
            "AccountPasswordStrength" => rtl ? "قوة كلمة المرور" : "Sécurité du mot de passe",
            "AccountPasswordWeak" => rtl ? "ضعيفة" : "Faible",
            "AccountPasswordMedium" => rtl ? "متوسطة" : "Moyenne",
            "AccountPasswordStrong" => rtl ? "قوية" : "Forte",
            "AccountStepDetails" => rtl ? "المعلومات" : "Informations",
            "AccountStepVerify" => rtl ? "التحقق" : "Vérification",
            "AccountStepActivate" => rtl ? "التفعيل" : "Activation",
            "AccountSecurityNote" => rtl ? "اتصال آمن وبيانات محمية" : "Connexion sécurisée et données protégées",
            "AccountShowPassword" => rtl ? "إظهار كلمة المرور" : "Afficher le mot de passe",
            "AccountHidePassword" => rtl ? "إخفاء كلمة المرور" : "Masquer le mot de passe",
            "AccountMinimize" => rtl ? "تصغير" : "Minimiser",
            "AccountClose" => rtl ? "إغلاق" : "Fermer",
            "AccountActivationReady" => rtl ? "أدخل معلومات حسابك للمتابعة." : "Saisissez les informations du compte pour continuer.",
            "AccountActivationOnlineReady" => rtl ? "يمكنك تسجيل الدخول أو إنشاء حساب." : "Vous pouvez vous connecter ou creer un compte.",
            "AccountActivationOnlineRequired" => rtl ? "يلزم الاتصال بالإنترنت لتسجيل الدخول أو إنشاء الحساب." : "Une connexion internet est necessaire pour se connecter ou creer un compte.",
            "AccountSigninRequired" => rtl ? "البريد الإلكتروني وكلمة المرور إلزاميان." : "Email et mot de passe sont obligatoires.",
            "AccountSigningIn" => rtl ? "جاري تسجيل الدخول..." : "Connexion en cours...",
            "AccountSigninFailed" => rtl ? "تعذر تسجيل الدخول." : "Connexion impossible.",
            "AccountLicenseReplacementPrompt" => rtl ? "توجد رخصة بديلة لهذا الحساب. اضغط استبدال الرخصة لتأكيد تثبيتها على هذا الجهاز." : "Une licence de remplacement est disponible. Cliquez sur Remplacer la licence pour confirmer son installation sur cet appareil.",
            "AccountReplaceLicenseButton" => rtl ? "استبدال الرخصة" : "Remplacer la licence",
            "AccountReplacingLicense" => rtl ? "جاري استبدال الرخصة..." : "Remplacement de la licence...",
            "AccountInstalledLicenseUnavailable" => rtl ? "الرخصة المثبتة لم تعد متاحة. اطلب من المسؤول إصدار رخصة جديدة لهذا الحساب، ثم سجّل الدخول مجدداً." : "La licence installée n’est plus disponible. Demandez à l’administrateur d’attribuer une nouvelle licence à ce compte, puis reconnectez-vous.",
            "AccountCreatingTrial" => rtl ? "جاري إنشاء الحساب..." : "Creation du compte...",
            "ActivationWindowTitle" => rtl ? "تفعيل البرنامج" : "Activation du logiciel",
            "ActivationWindowSubtitle" => rtl ? "ادخل مفتاح التفعيل الخاص بهذا الجهاز قبل فتح البرنامج." : "Saisissez la cle d'activation de cet ordinateur avant d'ouvrir le logiciel.",
            "ActivationMethodTitle" => rtl ? "طريقة التفعيل" : "Methode d'activation",
            "ActivationOfflineMode" => rtl ? "تفعيل بدون اتصال" : "Activation hors ligne",
            "ActivationOnlineMode" => rtl ? "تفعيل عبر الانترنت" : "Activation en ligne",
            "ActivationOfflineHint" => rtl ? "فعّل البرنامج بمفتاح أو بملف رخصة موقّع، دون اتصال بالانترنت." : "Activez le logiciel avec une cle ou un fichier de licence signe, sans connexion internet.",
            "ActivationOnlineHint" => rtl ? "فعّل مفتاحك مباشرة لدى خادم الرخص عبر الانترنت." : "Activez votre cle directement aupres du serveur de licences en ligne.",
            "ActivationSignedFileHint" => rtl ? "ادخل مفتاح التفعيل الصادر من مدير الرخص." : "Saisissez la cle fournie par le gestionnaire de licences.",
            "ActivationReadyHint" => rtl ? "بعد التفعيل يمكن فتح البرنامج مباشرة." : "Apres activation, le logiciel peut s'ouvrir directement.",
            "ActivationAutoRestartHint" => rtl ? "بعد التفعيل يمكن فتح البرنامج مباشرة." : "Apres activation, le logiciel peut s'ouvrir directement.",
            "MachineCode" => rtl ? "رمز الجهاز" : "Code machine",
            "ActivationMachineHint" => rtl ? "ارسل هذا الرمز للحصول على مفتاح التفعيل." : "Envoyez ce code pour recevoir la cle d'activation.",
            "CopyMachineCode" => rtl ? "نسخ رمز الجهاز" : "Copier le code",
            "ActivationKey" => rtl ? "مفتاح التفعيل" : "Cle d'activation",
            "ActivationOfflineKeyHint" => rtl ? "الصق المفتاح القصير أو المفتاح التسلسلي هنا." : "Collez ici la cle courte ou la cle serie.",
            "ActivationOnlineKeyHint" => rtl ? "الصق مفتاح التفعيل عبر الانترنت هنا." : "Collez ici la cle d'activation en ligne.",
            "ActivationOnlineProcedureTitle" => rtl ? "كيف تحصل على رخصة؟" : "Comment obtenir une licence ?",
            "ActivationOnlineProcedureBody" => rtl ? "أنشئ حسابا، ثم اطلب نسخة تجريبية لهذا البرنامج. بعد استلام مفتاح التفعيل، الصقه في الخانة أعلاه ثم اضغط تفعيل عبر الانترنت." : "Creez un compte, puis demandez une version d'essai pour cette application. Apres reception de la cle, collez-la ci-dessus puis cliquez sur Activer en ligne.",
            "ActivationCreateAccount" => rtl ? "إنشاء حساب وطلب تجربة" : "Creer un compte et demander un essai",
            "ActivationTrialFullName" => rtl ? "الاسم الكامل" : "Nom complet",
            "ActivationTrialEmail" => rtl ? "البريد الإلكتروني" : "Email",
            "ActivationTrialPassword" => rtl ? "كلمة المرور" : "Mot de passe",
            "ActivationTrialConfirmPassword" => rtl ? "التأكيد" : "Confirmer",
            "ActivationTrialPhone" => rtl ? "الهاتف" : "Telephone",
            "ActivationTrialCountry" => rtl ? "البلد" : "Pays",
            "ActivationTrialVerificationHint" => rtl ? "قد يتم إرسال رمز تأكيد إلى البريد الإلكتروني." : "Un code de verification peut etre envoye par email.",
            "ActivationTrialRequired" => rtl ? "الاسم والبريد الإلكتروني وكلمة المرور إلزامية." : "Nom, email et mot de passe sont obligatoires.",
            "ActivationTrialPasswordMismatch" => rtl ? "كلمتا المرور غير متطابقتين." : "Les mots de passe ne correspondent pas.",
            "ActivationTrialPasswordShort" => rtl ? "كلمة المرور يجب أن تحتوي على 8 أحرف على الأقل." : "Le mot de passe doit contenir au moins 8 caracteres.",
            "ActivationTrialTerms" => rtl ? "أوافق على الشروط وسياسة الخصوصية" : "J'accepte les conditions et la politique de confidentialite",
            "ActivationTrialTermsRequired" => rtl ? "وافق على الشروط لإنشاء الحساب." : "Acceptez les conditions pour creer le compte.",
            "ActivationTrialPhoneInvalid" => rtl ? "أدخل رقم هاتف صالحا للبلد المحدد." : "Entrez un numero de telephone valide pour le pays selectionne.",
            "ActivationTrialCreating" => rtl ? "جاري إنشاء الحساب ورخصة التجربة..." : "Creation du compte et de la licence d'essai...",
            "ActivationTrialCreated" => rtl ? "تم إنشاء الحساب. مفتاح التجربة جاهز في خانة الرخصة." : "Compte cree. La cle d'essai est prete dans le champ de licence.",
            "ActivationTrialCreatedVerifyEmail" => rtl ? "تم إنشاء الحساب. أكد بريدك الإلكتروني ثم فعّل مفتاح التجربة." : "Compte cree. Verifiez votre email, puis activez la cle d'essai.",
            "ActivationTrialTestingCode" => rtl ? "رمز الاختبار" : "Code test",
            "ActivationTrialFailed" => rtl ? "تعذر إنشاء الحساب." : "Impossible de creer le compte.",
            "ActivationAccountLinkFailed" => rtl ? "تعذر فتح رابط إنشاء الحساب." : "Impossible d'ouvrir le lien de creation de compte.",
            "ActivationLicenseFile" => rtl ? "ملف الرخصة" : "Fichier de licence",
            "ActivationLicenseFileHint" => rtl ? "يمكنك اختيار ملف رخصة موقّع عند التفعيل بدون اتصال." : "Vous pouvez choisir un fichier de licence signe pour l'activation hors ligne.",
            "ActivationChooseFile" => rtl ? "اختيار ملف" : "Choisir un fichier",
            "LicenseFileFilter" => rtl ? "ملفات الرخصة|*.fiklic;*.json;*.license|كل الملفات|*.*" : "Fichiers de licence|*.fiklic;*.json;*.license|Tous les fichiers|*.*",
            "ActivationWindowHint" => rtl ? "استعمل مفتاح التفعيل الصادر من برنامج ادارة الرخص." : "Utilisez la cle fournie par le gestionnaire de licences.",
            "ActivationWindowInfo" => rtl ? "نافذة تفعيل موحدة لجميع برامجك. يتغير الشكل حسب البرنامج فقط." : "Fenetre d'activation commune a tous vos logiciels. Seul le theme change selon le produit.",
            "ActivationOffline" => rtl ? "بدون اتصال" : "Hors ligne",
            "ActivationOnline" => rtl ? "متصل" : "En ligne",
            "ActivationCheckingOnline" => rtl ? "جاري التحقق من الاتصال..." : "Verification de la connexion...",
            "ActivationOnlineAvailable" => rtl ? "التفعيل عبر الانترنت متاح." : "Activation en ligne disponible.",
            "ActivationOfflineAvailable" => rtl ? "التفعيل بدون اتصال جاهز." : "Activation hors ligne prete.",
            "ActivationOnlineReadyHint" => rtl ? "الخادم متاح، يمكنك تفعيل المفتاح مباشرة." : "Le serveur est disponible, vous pouvez activer la cle directement.",
            "ActivationInstalling" => rtl ? "جاري التفعيل..." : "Activation en cours...",
            "ActivationOfflineActivating" => rtl ? "جاري التفعيل بدون اتصال..." : "Activation hors ligne en cours...",
            "ActivationOnlineConnecting" => rtl ? "جاري الاتصال بخادم التفعيل..." : "Connexion au serveur d'activation...",
            "ActivationLicenseFileSelected" => rtl ? "تم اختيار ملف الرخصة." : "Fichier de licence selectionne.",
            "ActivationKeyOrFileRequired" => rtl ? "ادخل مفتاحا أو اختر ملف رخصة." : "Saisissez une cle ou choisissez un fichier de licence.",
            "ActivationOnlineKeyRequired" => rtl ? "ادخل مفتاح التفعيل عبر الانترنت." : "Saisissez la cle d'activation en ligne.",
            "ActivationSuccess" => rtl ? "تم تسجيل الدخول بنجاح." : "Connexion reussie.",
            "ActivationExit" => rtl ? "خروج" : "Quitter",
            "ActivateLicense" => rtl ? "تفعيل" : "Activer",
            "ActivationActivateOffline" => rtl ? "تفعيل بدون اتصال" : "Activer hors ligne",
            "ActivationActivateOnline" => rtl ? "تفعيل عبر الانترنت" : "Activer en ligne",
            "ActivationOnlineFailed" => rtl ? "فشل التفعيل عبر الانترنت" : "Echec de l'activation en ligne",
            "MachineCodeCopied" => rtl ? "تم نسخ رمز الجهاز." : "Code machine copie.",
            "MachineCodeCopyFailed" => rtl ? "تعذر نسخ رمز الجهاز." : "Impossible de copier le code machine.",
            "LicenseMissing" => rtl ? "لم يتم تثبيت رخصة بعد." : "Aucune licence n'est installee.",
            "LicenseKeyRequired" => rtl ? "ادخل مفتاح التفعيل." : "Saisissez la cle d'activation.",
            "LicenseInvalid" => rtl ? "مفتاح التفعيل غير صحيح." : "Cle d'activation invalide.",
            "LicenseExpired" => rtl ? "انتهت صلاحية الرخصة." : "La licence a expire.",
            "LicenseActivationFailed" => rtl ? "فشل التفعيل" : "Echec de l'activation",
            _ => key
        };
    }
}
