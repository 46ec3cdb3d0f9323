/*
 * Builds the application's dependency-injection container and configures render diagnostics before
 * any service exists. Most services are singletons, and several are built by factory lambdas so
 * their dependencies and settings are read when first resolved, not when registered. Platform
 * helpers choose the machine-ID reader and license-state protector from the running OS. A single
 * machine-ID reader instance is both registered and handed to the protector, and one
 * license-client instance backs two interfaces.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Persistence.Sqlite;
using Elvoro.Persistence.Sqlite.Backups;

namespace Elvoro.AvaloniaUI.Composition;

public static class AppServices
{
    public static IServiceProvider BuildAppProvider()
    {
        // The gate lambda is passed rather than its value, so diagnostics follow later changes to
        // PipelineStats.Enabled; the callback passes zero for RecordRender's last two arguments.
        AmbientRenderDiagnostics.Configure(
            () => PipelineStats.Enabled,
            (elapsedMilliseconds, itemCount, effectType, cadenceMilliseconds) =>
            {
                PipelineStats.Ambient.RecordRender(elapsedMilliseconds, itemCount, 0, 0);
                PipelineStats.Ambient.RecordAmbient(effectType, cadenceMilliseconds);
            });

        var services = new ServiceCollection();

        // File-only logging available everywhere, including before settings persistence exists.
        services.AddSingleton<ILoggerFactory>(AppLogging.Factory);
        // The open generic registration lets any ILogger<T> resolve through the shared factory
        // registered above.
        services.AddSingleton(typeof(ILogger<>), typeof(Logger<>));

        services.AddSingleton<ISettingsService, UserSettingsService>();
        services.AddSingleton<IThemeService, ThemeService>();
        // A factory is used so the spell checker is created from the settings service on first
        // request.
        services.AddSingleton<ISpellChecker>(provider => SpellCheckerFactory.Create(provider.GetRequiredService<ISettingsService>()));
        services.AddSingleton<IAmbientEnvironment, DesktopAmbientEnvironment>();
        services.AddSingleton<AmbientRenderer>();

        // Platform-specific local license storage.
        IPlatformMachineIdReader machineIdReader = CreateMachineIdReader();
        // This same reader instance is handed to the protector below, so on Linux the container
        // and the protector share one reader.
        services.AddSingleton(machineIdReader);
        services.AddSingleton(CreateLicenseStateProtector(machineIdReader));
        services.AddSingleton<ILicenseStateStore, LicenseStateStore>();
        services.AddSingleton<LicenseClient>();
        // Forwarding both interfaces to the concrete registration keeps a single LicenseClient;
        // registering each interface with its own implementation type would create separate
        // instances.
        services.AddSingleton<ILicenseClient>(provider => provider.GetRequiredService<LicenseClient>());
        services.AddSingleton<ITrialLedgerClient>(provider => provider.GetRequiredService<LicenseClient>());
        services.AddSingleton<IInstallationIdProvider, InstallationIdProvider>();
        // The public key is resolved inside the factory, so a build without it throws when
        // LicenseService is first resolved, not while the provider is built.
        services.AddSingleton(provider => new LicenseService(
            provider.GetRequiredService<ILicenseClient>(),
            provider.GetRequiredService<ILicenseStateStore>(),
            provider.GetRequiredService<IInstallationIdProvider>(),
            ResolveLicenseSigningPublicKeyPem(),
            trialLedgerClient: provider.GetRequiredService<ITrialLedgerClient>()));
        services.AddSingleton<IStatusNotificationService, StatusNotificationService>();
        services.AddSingleton<DockedEditorSlot>();
        services.AddSingleton<ProjectPathService>();
        // Settings are read once when the coordinator is created, so a later BackupRoot change
        // does not reach this instance.
        services.AddSingleton(_ => CreateStoreCoordinator(_.GetRequiredService<ISettingsService>()));
        services.AddSingleton<ProjectScopeFactory>();
        services.AddSingleton(provider => ProjectLifecycleService.CreateProduction(
            provider.GetRequiredService<ProjectScopeFactory>(),
            provider.GetRequiredService<SqliteProjectStoreCoordinator>(),
            provider.GetRequiredService<ILogger<ProjectLifecycleService>>()));
        services.AddSingleton(provider => new MainWindowViewModel(
            provider.GetRequiredService<ILogger<MainWindowViewModel>>(),
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<IThemeService>(),
            provider.GetRequiredService<ISpellChecker>(),
            provider.GetRequiredService<AmbientRenderer>(),
            provider.GetRequiredService<DockedEditorSlot>(),
            provider.GetRequiredService<ProjectPathService>(),
            provider.GetRequiredService<ProjectLifecycleService>(),
            provider.GetRequiredService<LicenseService>(),
            provider.GetRequiredService<IStatusNotificationService>()));

        // Without validation options, resolution problems surface on first request rather than
        // here.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Takes the value of the first assembly metadata attribute whose key matches; an absent, empty
    /// or whitespace value throws instead of falling back.
    /// </summary>
    private static string ResolveLicenseSigningPublicKeyPem()
    {
        // Distribution builds embed the key as assembly metadata.
        string? embedded = typeof(AppServices).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(metadata => metadata.Key == "ElvoroLicenseSigningPublicKeyPem")?.Value;
        if (!string.IsNullOrWhiteSpace(embedded))
        {
            return embedded;
        }

        throw new InvalidOperationException("The build does not contain a license signing public key.");
    }

    /// <summary>
    /// Checks Windows, then macOS, then Linux; any other OS gets the unsupported protector. Only
    /// the Linux protector uses the machine-ID reader.
    /// </summary>
    private static ILicenseStateProtector CreateLicenseStateProtector(IPlatformMachineIdReader machineIdReader)
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsDpapiLicenseStateProtector();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacKeychainLicenseStateProtector();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxFileLicenseStateProtector(machineIdReader);
        }

        return new UnsupportedPlatformLicenseStateProtector();
    }

    /// <summary>
    /// Uses the same OS order as the protector, so both pick implementations for the same platform.
    /// </summary>
    private static IPlatformMachineIdReader CreateMachineIdReader()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsRegistryMachineIdReader();
        }

        if (OperatingSystem.IsMacOS())
        {
            return new MacIoKitMachineIdReader();
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxMachineIdReader();
        }

        return new UnsupportedPlatformMachineIdReader();
    }

    private static SqliteProjectStoreCoordinator CreateStoreCoordinator(ISettingsService settings)
    {
        // A blank BackupRoot places backups in a "backups" folder under the logging root
        // directory. One layout object is shared by the catalog and the backup service.
        var layout = new SqliteBackupLayout(string.IsNullOrWhiteSpace(settings.Current.BackupRoot)
            ? System.IO.Path.Combine(AppLogging.RootDirectory, "backups")
            : settings.Current.BackupRoot);
        // The catalog is passed both to the backup service and directly to the coordinator, so
        // both use the same instance.
        var catalog = new SqliteBackupCatalog(layout, new SqliteBackupSemanticVerifier());
        var locator = UnfiledStoreLocator.CreateDefault();
        return new SqliteProjectStoreCoordinator(locator, new SqliteProjectBackupService(layout, catalog), catalog);
    }
}
