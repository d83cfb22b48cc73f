/*
 * Sets up the macOS app. At launch it builds the dependency container, creates the main window and
 * menu bar, and wires the lock triggers, then runs the startup work in the background. Startup
 * loads the saved pads, may show a first-run welcome that can lead into cloud sign-in, waits for
 * the vault to unlock and then sweeps orphaned secrets. One lock service instance is shared by the
 * window, the menu's Lock item, the background timer and the sleep observers. Menu items either
 * send standard AppKit selectors through the responder chain or call pad and cloud actions
 * directly.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Eldalia.Core.Services;
using Eldalia.Mac.Platform;
using Eldalia.Mac.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace Eldalia.Mac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        //An app that stays in the background (the menu bar, a backgrounded window) must
        // still lock, so the pads
        // never sit in memory indefinitely on a desktop Mac.
        static readonly TimeSpan BackgroundGrace = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This is null until DidFinishLaunching builds it, so Service&lt;T&gt; must not be called
        /// before then.
        /// </summary>
        ServiceProvider _services;
        MainWindowController _window;
        /// <summary>
        /// Holds the single pending background lock timer, or null when the app is active or no
        /// timer is pending.
        /// </summary>
        NSTimer _backgroundLock;

        /// <summary>
        /// Throws when T has no registration, so a missing service fails loudly instead of passing
        /// null along.
        /// </summary>
        T Service<T>() where T : notnull => _services.GetRequiredService<T>();

        public override void DidFinishLaunching(NSNotification notification)
        {
            // Forces the light appearance for the app, whatever the system appearance setting is.
            NSApplication.SharedApplication.Appearance = NSAppearance.GetAppearance(NSAppearance.NameAqua);

                ServiceCollection services = new ServiceCollection();
                ServiceRegistration.Register(services);
                // Registered as a singleton after the shared registrations, so the window and the
                // menu items get the same PadActions instance.
                services.AddSingleton<PadActions>();
                _services = services.BuildServiceProvider();

                IVaultLockService vaultLock = Service<IVaultLockService>();
                // The window gets the same lock service instance that the menu and the observers
                // below use.
                _window = new MainWindowController(
                Service<IPadRepository>(),
                vaultLock,
                Service<IOtpGenerator>(),
                Service<PadActions>(),
                Service<Eldalia.Core.CloudBackup.CloudBackupFlow>());
                
                // Building the menu needs the finished provider; its Copy Code item reads _window
                // only when it is clicked.
                NSApplication.SharedApplication.MainMenu = BuildMenu();
                
                // The window appears before the pads are loaded or the vault is unlocked;
                // RunStartupAsync does that work afterwards.
                _window.ShowWindow(this);
                NSApplication.SharedApplication.Activate();

                // Lock when the app is backgrounded or the Mac sleeps; reload on next unlock.
                NSNotificationCenter.DefaultCenter.AddObserver(NSApplication.DidResignActiveNotification,
                    _ => { _backgroundLock?.Invalidate(); _backgroundLock = NSTimer.CreateScheduledTimer(BackgroundGrace, _ => vaultLock.Lock()); });
                // Each resign-active invalidates any earlier timer before it schedules a new
                // one-shot lock, so at most one timer is pending. Becoming active again inside the
                // grace period cancels it: away for 10 seconds and back leaves the vault unlocked,
                // while 30 seconds away fires the lock.
                NSNotificationCenter.DefaultCenter.AddObserver(NSApplication.DidBecomeActiveNotification,
                    _ => { _backgroundLock?.Invalidate(); _backgroundLock = null; });
                // System sleep, display sleep and a switch away from the user session lock at
                // once, with no grace period.
                foreach (var name in new[] { NSWorkspace.WillSleepNotification, NSWorkspace.ScreensDidSleepNotification,
                    NSWorkspace.SessionDidResignActiveNotification })
                    NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(name, _ => vaultLock.Lock());

                // The method itself may not be async, so kick it off
                _ = RunStartupAsync(vaultLock);
        }

        /// <summary>
        /// Wraps startup so its exceptions are written to standard error and shown in a dialog
        /// rather than lost in the discarded task.
        /// </summary>
        async Task RunStartupAsync(IVaultLockService vaultLock)
        {
            
            try
            {
                await InitializeAsync(vaultLock);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                
                 await Dialogs.MessageAsync("Something went wrong", $"{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Closing the only window quits the app, including through the Close Window menu item.
        /// </summary>
        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => true;

        async Task InitializeAsync(IVaultLockService vaultLock)
        {
            // The pads load before the welcome and before any unlock prompt.
            var repository = Service<IPadRepository>();
            await repository.LoadAsync();

            // First-run welcome
            MacSettings settings = Service<MacSettings>();
            // The welcome shows only while the flag is unset and settings.Load() returns null.
            if (!settings.WelcomeShown && settings.Load() is null)
            {
                await ShowWelcomeAsync(settings);
            }

            // Startup waits here until the vault is unlocked, after any welcome flow has finished.
            await vaultLock.EnsureUnlockedAsync();

            //Shouldn't need but if we have orphaned keychain items, sweep em away
            try
            {
                // Any failure in the sweep is swallowed by the empty catch, so it never reaches
                // the startup error dialog.
                await repository.PruneOrphanedSecretsAsync();
            }
            
            catch
            {}
        }

        /// <summary>
        /// The first-run message. It is marked as shown once they sign in or skip; a dismissed sign-in
        /// or a visit to the sign-up page gets it straight back.
        /// </summary>
        async Task ShowWelcomeAsync(MacSettings settings)
        {
            // Each pass builds a fresh alert and disposes it; the loop ends only after a
            // successful sign-in or a response other than the first two buttons.
            while (true)
            {
                using NSAlert alert = new NSAlert
                {
                    MessageText = "Never lose your codes",
                    InformativeText =
                        "Eldalia keeps your one-time pads on this Mac, locked behind Touch ID or your Mac password. "
                        + "Cloud Backup adds a safety net and keeps every device in step: add a pad on one device and it appears on the others, "
                        + "and if you lose or replace your Mac you get every pad back.\n\n" +

                        "Private by design. Your pads are encrypted on this device with a cloud password only you know, "
                        + "before anything is uploaded. We can't read them.\n\n" +

                        "Automatic sync. Pads, edits, deletions and their order sync between your devices on their own. Set up a new device, sign in, and everything is there.\n\n" +

                        "$10 USD per year. One simple subscription — no tiers, no ads.\n\n" + 

                        "You can turn this on any time from Cloud Backup."
                };

                alert.AddButton("Sign in");
                alert.AddButton("Sign up — $10/year");
                alert.AddButton("Skip for now");

                // AppKit numbers responses by the order the buttons were added, so First is Sign
                // in and Second is Sign up.
                var response = await Dialogs.RunAsync(alert);

                if (response == Dialogs.First) 
                { 
                    // Sign in  
                    var flow = Service<Eldalia.Core.CloudBackup.CloudBackupFlow>(); 
                    if (await flow.SignInAndOfferRestoreAsync()) 
                    { 
                        settings.WelcomeShown = true; break; 
                    } // sign-in dismissed or failed — back to the welcome so they can try again 
                    continue; 
                } 
                
                if (response == Dialogs.Second) 
                { 
                    // Opens the sign-up page in the default browser and leaves the welcome flag
                    // unset.
                    NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl("https://customer.vendor.example/Signup/SIGNUP_ID_PLACEHOLDER")); 
                    continue; // show the welcome again until they sign in or skip 
                } 
                
                // Skip for now, or any other response, ends the loop with the welcome marked as
                // shown.
                settings.WelcomeShown = true; break; 
            }
        }

        /// <summary>
        /// Standard items use selectors that AppKit sends through the responder chain to whichever
        /// view or window handles them. ActionItem entries call the resolved services directly.
        /// </summary>
        NSMenu BuildMenu()
        {
            var actions = Service<PadActions>();
            var vaultLock = Service<IVaultLockService>();
            var cloud = Service<Eldalia.Core.CloudBackup.CloudBackupFlow>();

            NSMenuItem appMenu = Submenu("Eldalia", new[]
            {
                new NSMenuItem("About Eldalia", new ObjCRuntime.Selector("orderFrontStandardAboutPanel:"), ""),
                NSMenuItem.SeparatorItem,
                new NSMenuItem("Hide Eldalia", new ObjCRuntime.Selector("hide:"), "h"),
                NSMenuItem.SeparatorItem,
                new NSMenuItem("Quit Eldalia", new ObjCRuntime.Selector("terminate:"), "q"),
            });
            NSMenuItem fileMenu = Submenu("File", new[]
            {
                ActionItem("Add from Setup Key…", () => actions.AddFromSetupKeyAsync(), "n"),
                ActionItem("Add from QR Image…", () => actions.AddFromQrImageAsync(), "o"),                                                                                
                ActionItem("Import Aegis Vault…", () => actions.ImportAegisAsync(), "i"),
                NSMenuItem.SeparatorItem,
                ActionItem("Export All as Aegis Vault…", () => actions.ExportAllAegisAsync(), "e"),
                NSMenuItem.SeparatorItem,
                ActionItem("Cloud Backup…", () => cloud.ShowAsync(), "b"),
                ActionItem("Lock", vaultLock.Lock, "l"),
                NSMenuItem.SeparatorItem,
                new NSMenuItem("Close Window", new ObjCRuntime.Selector("performClose:"), "w"),
            });
            NSMenuItem editMenu = Submenu("Edit", new[]
            {
                ActionItem("Copy Code", () => actions.CopyAsync(_window.SelectedPad), "c"),
                NSMenuItem.SeparatorItem,
                new NSMenuItem("Cut", new ObjCRuntime.Selector("cut:"), "x"),
                new NSMenuItem("Copy", new ObjCRuntime.Selector("copy:"), ""),
                new NSMenuItem("Paste", new ObjCRuntime.Selector("paste:"), "v"),
                new NSMenuItem("Select All", new ObjCRuntime.Selector("selectAll:"), "a"),
            });
            NSMenuItem windowMenu = Submenu("Window", new[]
            {
                new NSMenuItem("Minimize", new ObjCRuntime.Selector("performMiniaturize:"), "m"),
                new NSMenuItem("Zoom", new ObjCRuntime.Selector("performZoom:"), ""),
            });

            // Marking this submenu as the windows menu lets AppKit add its list of open windows to
            // it.
            NSApplication.SharedApplication.WindowsMenu = windowMenu.Submenu;

            var main = new NSMenu();
            foreach (var item in new[] { appMenu, fileMenu, editMenu, windowMenu })
                main.AddItem(item);
            return main;
        }

        /// <summary>
        /// The handler ignores the sender and event arguments. When the lambda calls an async
        /// action, the returned task is discarded and the menu handler returns at once. When no
        /// modifiers are given, AppKit keeps its default Command mask, so the key "n" means
        /// Command-N.
        /// </summary>
        internal static NSMenuItem ActionItem(string title, Action action, string key = "", NSEventModifierMask? modifiers = null)
        {
            var item = new NSMenuItem(title, (_, _) => action())
            {
                KeyEquivalent = key,
            };
            if (modifiers is { } m) item.KeyEquivalentModifierMask = m;
            return item;
        }

        /// <summary>
        /// Adds the items in order to an NSMenu with the given title and returns a top-level item
        /// that carries that menu as its submenu.
        /// </summary>
        internal static NSMenuItem Submenu(string title, params NSMenuItem[] items)
        {
            var submenu = new NSMenu(title);
            foreach (var item in items) submenu.AddItem(item);
            return new NSMenuItem(title) { Submenu = submenu };
        }
    }
}
