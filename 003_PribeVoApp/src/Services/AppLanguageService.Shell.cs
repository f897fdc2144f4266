/*
 * Adds the shell's texts to the service's _resources tables under the "fr" and "ar" cultures. Each
 * row carries a key with both of its translations, and one loop copies every row into the two
 * tables.
 */
using System.ComponentModel;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// Texts only the shell's core looks up, each row with both translations. Rows built from a
    /// name read "MobileReadSync" plus the sync state and "OcrMode" plus the OCR mode; {0} is the
    /// value the caller formats in.
    /// </summary>
    private void AddShellResources()
    {
        // Keeping each key's French and Arabic on one row means a key cannot be added in one
        // language and forgotten in the other. In the {0} rows the caller supplies the value; for
        // example, DisplayScaleApplied formatted with 125 reads "Taille d’affichage : 125 %".
        var keys = new (string Key, string French, string Arabic)[]
        {
            ("DisplayScaleApplied", "Taille d’affichage : {0} %", "حجم العرض: {0}%"),
            ("DocumentAiInstalled", "Installée", "مثبّتة"),
            ("DocumentAiNotInstalled", "Non installée", "غير مثبّتة"),
            ("OcrModeAutomatic", "Automatique", "تلقائي"),
            ("OcrModeLocal", "Local", "محلي"),
            ("OcrModeFast", "Rapide", "سريع"),
            ("OcrModeAdvanced", "Avancé", "متقدم"),
            ("OcrModeDocumentAi", "Document AI", "Document AI"),
            ("OcrModeCloudRecovery", "Récupération en ligne", "الاسترجاع عبر الإنترنت"),
            ("MobileReadSyncDisabled", "Synchronisation mobile désactivée", "المزامنة مع الهاتف معطلة"),
            ("MobileReadSyncWaiting", "En attente de la prochaine synchronisation", "في انتظار المزامنة القادمة"),
            ("MobileReadSyncSyncing", "Synchronisation en cours…", "جاري المزامنة…"),
            ("MobileReadSyncSynchronized", "Téléphones à jour", "الهواتف محدّثة"),
            ("MobileReadSyncNotConnected", "Poste non connecté au service mobile", "الجهاز غير متصل بخدمة الهاتف"),
            ("MobileReadSyncUnavailable", "Service mobile indisponible", "خدمة الهاتف غير متاحة"),
            ("MobileReadSyncPayloadTooLarge", "Données trop volumineuses pour les téléphones", "البيانات كبيرة جداً بالنسبة للهواتف"),
            ("MobileReadSyncRejected", "Synchronisation refusée par le service", "رفضت الخدمة المزامنة"),
            ("NoAutoBackupYet", "Aucune sauvegarde automatique", "لا توجد نسخة احتياطية تلقائية"),
            ("CloudBackupDeleteConfirm", "Supprimer la sauvegarde en ligne {0} ?", "حذف النسخة على الإنترنت {0}؟"),
            ("CloudBackupsCount", "{0} sauvegarde(s) en ligne", "{0} نسخة على الإنترنت"),
            ("CloudRestoreConfirm", "La sauvegarde sera appliquée à la prochaine connexion, puis PribeVo redémarrera. Continuer ?", "ستُطبق النسخة عند الدخول القادم ثم يُعاد تشغيل PribeVo. متابعة؟"),
        };

        // The "fr" and "ar" tables must already exist when this runs, because the loop only fills
        // them and never creates them.
        foreach (var (key, french, arabic) in keys)
        {
            // An assignment by key, so a row whose key is already present replaces that entry
            // instead of adding a second one.
            _resources["fr"][key] = french;
            _resources["ar"][key] = arabic;
        }
    }
}
