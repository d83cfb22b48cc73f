/*
 * Registers the Mac app's services in the dependency-injection container as singletons. It pairs
 * core interfaces with Mac implementations for OTP and QR handling, vault locking and storage,
 * licensing and cloud backup. Some interfaces share one instance by forwarding to a concrete
 * registration: MacSettings backs both the license store and the cloud-backup settings,
 * OAuthLicenseProvider backs both licensing interfaces, and CloudSyncService is also the unlock
 * handler. Register only adds descriptors, and each object is built when the provider first
 * resolves it.
 */
using Eldalia.Core.CloudBackup;
using Eldalia.Core.Licensing;
using Eldalia.Core.Services;
using Eldalia.Core.Sync;
using Eldalia.Mac.Platform;
using Eldalia.Opaque;
using Microsoft.Extensions.DependencyInjection;

namespace Eldalia.Mac;

internal static class ServiceRegistration
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<IOtpGenerator, OtpGenerator>();
        services.AddSingleton<IAegisVaultService, AegisVaultService>();
        services.AddSingleton<IQrEncoder, QrEncoder>();
        services.AddSingleton<IQrDecoder, MacQrDecoder>();

        services.AddSingleton<MacSettings>();
        services.AddSingleton<IAppDataFolder, MacAppDataFolder>();
        services.AddSingleton<IClipboardService, MacClipboardService>();

        services.AddSingleton<UnlockSession>();
        services.AddSingleton<IVaultKeyProvider, MacSecureEnclaveKeyProvider>();
        services.AddSingleton<IVaultPrompts, MacVaultPrompts>();
        services.AddSingleton<ILockTimer, MacLockTimer>();
        services.AddSingleton<ISecretStore, EncryptedFileSecretStore>();
        services.AddSingleton<IVaultLockService, VaultLockService>();
        services.AddSingleton<IPadRepository, PadRepository>();

        services.AddSingleton<IAuthorizationBrowser, MacAuthorizationBrowser>();
        // Forwarding through GetRequiredService keeps one MacSettings instance behind this
        // interface and ICloudBackupSettings, where a plain type mapping would give each
        // registration its own object.
        services.AddSingleton<ILicenseStore>(sp => sp.GetRequiredService<MacSettings>());
        // Resolve is called once, during registration, and its result is stored as a ready-made
        // instance rather than built on first use.
        services.AddSingleton(LicenseEndpointResolver.Resolve());
        services.AddSingleton(new LicenseKeyValidator(
            "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA0JUEabC+3k0Oe2arF001\n5DswotC9jYBaoKWDqVDVSCObzCA0uJc9AOUUgA1Noh4HdYVZKbptqJ4h9RI5IMAA\n3MwYLZJhHtkZlh1CGH8gCq7D9FHLg5LRGLUNpjX6Bj9r3Rhy5bU7Hu3JlU+5yrSV\n06dKCqM7JsHnX+hdJ+EKZpiQzaQEOAWCPkvivdjmjYxCpnECVboyn6qAvgYIMCgb\nQaydZMgVoIViOv0R8G7EwRP82LSnmlBaIbU+LQsYPTO3LYxQVjSrFrD0WBIeS0FT\n1ZNJY4yetvNM4ps5ie8G7al888PCXptAe2g+Mk2QRsopqXFAIgkYYYkMvBBRkcft\nmQIDAQAB\n-----END PUBLIC KEY-----"));
        // A factory is used because the HttpClient, with its 30-second timeout, and the system
        // TimeProvider are not registered in the container.
        services.AddSingleton(sp => new OAuthLicenseProvider(
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            sp.GetRequiredService<IAuthorizationBrowser>(),
            sp.GetRequiredService<ILicenseStore>(),
            sp.GetRequiredService<LicenseEndpoints>(),
            sp.GetRequiredService<LicenseKeyValidator>(),
            TimeProvider.System));
        // Both license interfaces resolve to the single OAuthLicenseProvider, so sign-in and
        // license queries act on the same state.
        services.AddSingleton<ILicenseProvider>(sp => sp.GetRequiredService<OAuthLicenseProvider>());
        services.AddSingleton<ILicenseSignIn>(sp => sp.GetRequiredService<OAuthLicenseProvider>());
        services.AddSingleton<IOpaqueClient, NativeOpaqueClient>();
        // CloudBackupEndpoint.Resolve runs inside the factory, so it is called when
        // ICloudBackupService is first resolved, unlike the license endpoints above.
        services.AddSingleton<ICloudBackupService>(sp => new CloudBackupService(new System.Net.Http.HttpClient
            {
                BaseAddress = CloudBackupEndpoint.Resolve(), Timeout = TimeSpan.FromSeconds(60),
            },
            sp.GetRequiredService<IOpaqueClient>(),
            sp.GetRequiredService<IAegisVaultService>(),
            sp.GetRequiredService<ILicenseProvider>()));
        services.AddSingleton<ICloudBackupSettings>(sp => sp.GetRequiredService<MacSettings>());
        services.AddSingleton<ICloudBackupUi, MacCloudBackupUi>();
        services.AddSingleton<CloudSyncService>();
        // CloudSyncService is registered by its concrete type and also exposed as IUnlockHandler,
        // so both resolve to one instance.
        services.AddSingleton<IUnlockHandler>(sp => sp.GetRequiredService<CloudSyncService>());
        services.AddSingleton<CloudBackupFlow>();
    }
}
