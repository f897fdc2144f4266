using System;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Dialogs;
using PribeVo.App.Documents;
using PribeVo.App.Views;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Data.Repositories;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// The toolkit generates IsDocumentAiInstalled, with change notification, from this field;
    /// every field here follows that pattern.
    /// </summary>
    [ObservableProperty]
    private bool isDocumentAiInstalled;

    /// <summary>
    /// Starts as not activated, consistent with IsDocumentAiInstalled starting false.
    /// </summary>
    [ObservableProperty]
    private string documentAiStatusText = "Non activée";

    [ObservableProperty]
    private string schoolName = "Centre de conduite Horizon";

    [ObservableProperty]
    private string schoolNameAr = "مركز الأفق";

    [ObservableProperty]
    private string schoolSubTitle = "Gestion administrative";

    [ObservableProperty]
    private string schoolSubTitleAr = "التدبير الإداري";

    [ObservableProperty]
    private string schoolAddressLine1 = "Adresse de l'auto-école";

    [ObservableProperty]
    private string schoolAddressLine2 = string.Empty;

    [ObservableProperty]
    private string schoolAddressAr = string.Empty;

    [ObservableProperty]
    private string schoolPhone = string.Empty;

    [ObservableProperty]
    private string schoolMobile = string.Empty;

    [ObservableProperty]
    private string schoolEmail = string.Empty;

    [ObservableProperty]
    private string schoolAgreementNumber = string.Empty;

    [ObservableProperty]
    private string schoolTaxNumber = string.Empty;

    [ObservableProperty]
    private string schoolRib = string.Empty;

    [ObservableProperty]
    private string schoolDirector = string.Empty;

    [ObservableProperty]
    private string schoolLogoPath = string.Empty;

    /// <summary>
    /// Templates come in French/Arabic pairs per purpose; an empty string means none is set.
    /// </summary>
    [ObservableProperty]
    private string whatsAppGeneralTemplateFr = string.Empty;

    [ObservableProperty]
    private string whatsAppGeneralTemplateAr = string.Empty;

    [ObservableProperty]
    private string whatsAppDocumentsTemplateFr = string.Empty;

    [ObservableProperty]
    private string whatsAppDocumentsTemplateAr = string.Empty;

    [ObservableProperty]
    private string whatsAppPaymentTemplateFr = string.Empty;

    [ObservableProperty]
    private string whatsAppPaymentTemplateAr = string.Empty;

    [ObservableProperty]
    private string whatsAppExamAppointmentTemplateFr = string.Empty;

    [ObservableProperty]
    private string whatsAppExamAppointmentTemplateAr = string.Empty;

    [ObservableProperty]
    private string whatsAppUrgentTemplateFr = string.Empty;

    [ObservableProperty]
    private string whatsAppUrgentTemplateAr = string.Empty;

    [ObservableProperty]
    private bool premiumCommunicationsEnabled;

    /// <summary>
    /// Kept apart from PremiumCommunicationsEnabled so that a false value there can be read as not
    /// yet checked rather than refused; both start false.
    /// </summary>
    [ObservableProperty]
    private bool premiumCommunicationEntitlementResolved;

    /// <summary>
    /// The default wording describes a check in progress, matching the unresolved starting state
    /// rather than a result.
    /// </summary>
    [ObservableProperty]
    private string premiumCommunicationEntitlementText = "Entitlement premium en cours de vérification";

    [ObservableProperty]
    private bool isPaidExtensionsBusy;
}
