/*
 * Keeps the shell view model's paid-extension state in private fields, and the toolkit's
 * ObservableProperty attribute generates a public property for each that raises change
 * notification when set.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PribeVo.App.Views;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    [ObservableProperty]
    private bool isDocumentAiInstalled;

    [ObservableProperty]
    private string documentAiStatusText = "Non activée";

    [ObservableProperty]
    private string premiumCommunicationEntitlementText = "Entitlement premium en cours de vérification";

    /// <summary>
    /// Starts false, and bindings see changes through the generated IsPaidExtensionsBusy property.
    /// </summary>
    [ObservableProperty]
    private bool isPaidExtensionsBusy;
}
