/*
 * Builds the app's dependency-injection container in one pass: domain services, Windows platform
 * adapters, UI-thread services, licensing, cloud backup and sync, and the view models. Nearly
 * every registration is a singleton, so each resolve returns one shared instance per provider;
 * PadDetailViewModel is the one transient. Several interfaces are mapped by factory onto an
 * already registered concrete singleton, so those interfaces share a single object and its state.
 */
namespace Eldalia.WinUI;

using System.Net.Http;

using Eldalia.Core.CloudBackup;
using Eldalia.Core.Licensing;
using Eldalia.Core.Services;
using Eldalia.Core.Sync;
using Eldalia.Opaque;
using Eldalia.WinUI.Services;
using Eldalia.WinUI.ViewModels;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Composition root. Everything resolves from here.
/// </summary>
internal static class ServiceRegistration
{
    /// <summary>
    /// Must run before the service provider is built, because the container reads the collection
    /// only at build time.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        // ---- Domain (OS-independent) -----------------------------------
        services.AddSingleton<IOtpGenerator, OtpGenerator>();
        services.AddSingleton<IAegisVaultService, AegisVaultService>();
        services.AddSingleton<IQrEncoder, QrEncoder>();
        services.AddSingleton<IQrDecoder, QrDecoder>();
        services.AddSingleton<UnlockSession>();

        // ---- Platform (Windows adapters) -------------------------------
        services.AddSingleton<IAppDataFolder, WindowsAppDataFolder>();
        services.AddSingleton<IVaultKeyProvider, WindowsHelloKeyProvider>();
        services.AddSingleton<IVaultPrompts, WindowsVaultPrompts>();
        services.AddSingleton<ILockTimer, DispatcherLockTimer>();
        services.AddSingleton<IUnlockHandler, LegacyVaultMigrationHandler>();
        services.AddSingleton<PasswordVaultSecretStore>();
        services.AddSingleton<ISecretStore, EncryptedFileSecretStore>();
        services.AddSingleton<IVaultLockService, VaultLockService>();
        services.AddSingleton<IPadRepository, PadRepository>();

        // UI-thread services
        services.AddSingleton<IFilePickerService, FilePickerService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<OtpTickService>();

        // ---- Licensing + cloud backup ----------------------------------
        // Browser-based OAuth sign-in for licensing, plus OPAQUE cloud backups.
        services.AddSingleton<IAuthorizationBrowser, WindowsAuthorizationBrowser>();
        services.AddSingleton<ILicenseStore, SettingsLicenseStore>();
        // Resolve() runs immediately during Register rather than on first use, so the resolved
        // endpoints stay fixed for the container's lifetime and are what the OAuth factory below
        // requests as LicenseEndpoints.
        services.AddSingleton(LicenseEndpointResolver.Resolve());
        // The licence service's public signing key; the client only trusts
        // what verifies against it.
        services.AddSingleton(new LicenseKeyValidator(
            "-----BEGIN PUBLIC KEY-----\r\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0JUEabC+3k0Oe2arF001\r\n5DswotC9jYBaoKWDqVDVSCObzCA0uJc9AOUUgA1Noh4HdYVZKbptqJ4h9RI5IMAA\r\n3MwYLZJhHtkZlh1CGH8gCq7D9FHLg5LRGLUNpjX6Bj9r3Rhy5bU7Hu3JlU+5yrSV\r\n06dKCqM7JsHnX+hdJ+EKZpiQzaQEOAWCPkvivdjmjYxCpnECVboyn6qAvgYIMCgb\r\nQaydZMgVoIViOv0R8G7EwRP82LSnmlBaIbU+LQsYPTO3LYxQVjSrFrD0WBIeS0FT\r\n1ZNJY4yetvNM4ps5ie8G7al888PCXptAe2g+Mk2QRsopqXFAIgkYYYkMvBBRkcft\r\nmQIDAQAB\r\n-----END PUBLIC KEY-----"));
        // The factory runs once, on first resolve, and creates an HttpClient with a 30-second
        // timeout that belongs to this provider instance.
        services.AddSingleton(sp => new OAuthLicenseProvider(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            sp.GetRequiredService<IAuthorizationBrowser>(),
            sp.GetRequiredService<ILicenseStore>(),
            sp.GetRequiredService<LicenseEndpoints>(),
            sp.GetRequiredService<LicenseKeyValidator>(),
            TimeProvider.System));
        // One OAuth sign-in serves both the cloud-backup provider and the
        // licence sign-in.
        services.AddSingleton<ILicenseProvider>(sp => sp.GetRequiredService<OAuthLicenseProvider>());
        // Forwarding both interfaces to the concrete registration makes ILicenseProvider and
        // ILicenseSignIn the same object; separate AddSingleton<Interface, OAuthLicenseProvider>
        // calls would create two instances with separate state.
        services.AddSingleton<ILicenseSignIn>(sp => sp.GetRequiredService<OAuthLicenseProvider>());
        services.AddSingleton<IOpaqueClient, NativeOpaqueClient>();
        // CloudBackupEndpoint.Resolve() is inside the factory, so unlike the licence endpoints it
        // runs only when ICloudBackupService is first resolved; this client allows 60 seconds.
        services.AddSingleton<ICloudBackupService>(sp => new CloudBackupService(
            new HttpClient { BaseAddress = CloudBackupEndpoint.Resolve(), Timeout = TimeSpan.FromSeconds(60) },
            sp.GetRequiredService<IOpaqueClient>(),
            sp.GetRequiredService<IAegisVaultService>(),
            sp.GetRequiredService<ILicenseProvider>()));
        services.AddSingleton<ICloudBackupSettings, SettingsCloudBackupSettings>();
        services.AddSingleton<ICloudBackupUi, WindowsCloudBackupUi>();
        // Multi-vault sync. The same instance is also registered as an
        // IUnlockHandler.
        services.AddSingleton<CloudSyncService>();
        // This is the second IUnlockHandler registration, so resolving IEnumerable<IUnlockHandler>
        // yields the migration handler and then the sync service, while resolving a single
        // IUnlockHandler returns this last one.
        services.AddSingleton<IUnlockHandler>(sp => sp.GetRequiredService<CloudSyncService>());
        services.AddSingleton<CloudBackupFlow>();
        services.AddSingleton<ShellViewModel>();
        // Transient, so each resolve creates a new view model instead of sharing one.
        services.AddTransient<PadDetailViewModel>();
    }
}
