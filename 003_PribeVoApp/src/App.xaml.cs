using System.Windows;
using System.Windows.Threading;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Licensing;
using PribeVo.Data;
using Wellalia.Licensing;

namespace PribeVo.App;

/// <summary>
/// The application and its start: error logging, the services, the database, the required-update
/// and licence gates, first launch, then the main window with its sign-in surface.
/// </summary>
public partial class App : Application
{
    private static PribeVoAutomaticErrorReporter? s_errorReporter;

    /// <summary>
    /// Appends a caught exception, tagged with where it was caught, to logs\crash.log under the
    /// PribeVo data folder, and queues it for the automatic error report. Never throws: a failed
    /// write is dropped.
    /// </summary>
    internal static void LogHandledException(Exception exception, string source)
    {
        WriteCrashLog(exception, source, "handled");
        s_errorReporter?.Capture(exception, source, isFatal: false);
    }

    private static void LogFatalException(Exception exception, string source)
    {
        WriteCrashLog(exception, source, "fatal");
        s_errorReporter?.Capture(exception, source, isFatal: true);
    }

    private static void WriteCrashLog(Exception exception, string source, string kind)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "crash.log"),
                $"{DateTime.UtcNow:O} [{source}] {kind}: {exception}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until the main window shows, closing a dialog must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += (_, args) => LogFatalException(args.Exception, "dispatcher");
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception) LogFatalException(exception, "domain");
        };
        TaskScheduler.UnobservedTaskException += (_, args) => LogHandledException(args.Exception, "unobserved-task");

        try
        {
            if (!await StartAsync())
            {
                Shutdown();
            }
        }
        catch (Exception exception)
        {
            LogFatalException(exception, "startup");
            PribeVoMessageBox.Show(exception.Message, "PribeVo", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// False when the start ends before the main window: an update is required or could not be
    /// checked, the licence was not activated, or first launch was left unfinished.
    /// </summary>
    private async Task<bool> StartAsync()
    {
        var language = new AppLanguageService();
        var licenseState = new LicenseAccessState();
        var userState = new UserAccessState();
        var dbFactory = new AppDbContextFactory(licenseState, userState);
        var authService = new AuthService(dbFactory, licenseState);
        var licenseService = PribeVoLicenseServiceFactory.Create();
        s_errorReporter = new PribeVoAutomaticErrorReporter(licenseService);
        _ = s_errorReporter.FlushAsync();

        await AppDatabaseInitializer.CreateSchemaAsync(dbFactory);

        var (decision, release) = await StartupGates.CheckRequiredUpdateAsync(
            licenseService, new RequiredUpdateGateCheckpointStore(StartupGates.CheckpointPath), DateTimeOffset.UtcNow);
        if (decision == RequiredUpdateOfflineDecision.BlockKnownMandatoryRelease)
        {
            // True means the installer started, false that the user left: both end this run.
            new RequiredUpdateWindow(licenseService, release!, language).ShowDialog();
            return false;
        }

        if (decision == RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable)
        {
            PribeVoMessageBox.Show(language["RequiredUpdateCheckUnavailable"], language["RequiredUpdateTitle"],
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // A missing or invalid licence asks for activation until it validates; an expired one goes
        // on read-only.
        while (!await StartupGates.ApplyLicenseAsync(licenseService, licenseState, language))
        {
            if (PribeVoActivationWindowFactory.Create(licenseService, language).ShowDialog() != true)
            {
                return false;
            }
        }

        var setup = new FirstLaunchSetupService(dbFactory, language);
        if (await setup.IsRequiredAsync() && new FirstLaunchWindow(setup, language).ShowDialog() != true)
        {
            return false;
        }

        await AppDatabaseInitializer.InitializeAsync(dbFactory);

        var main = new MainViewModel(authService, language, dbFactory, licenseService, licenseState, userState);
        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
        return true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        (MainWindow?.DataContext as MainViewModel)?.Shell?.RunCleanExitAutoBackup();
        base.OnExit(e);
    }
}
