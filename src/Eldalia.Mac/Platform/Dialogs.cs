using AppKit;
using CoreGraphics;
using ObjCRuntime;
using Foundation;
using Eldalia.Core;
using Eldalia.Core.CloudBackup;

namespace Eldalia.Mac.Platform;

// One field of a form: its placeholder label, whether it is secure, and its initial text.
public sealed record FormField(string Label, bool Password = false, string Initial = "");

public static class Dialogs
{
    // Responses of an alert's first three buttons.
    public const nint First = 1000, Second = 1001, Third = 1002;

    // The window dialogs attach to: the main window, else the key window, and from a sheet the
    // window it is attached to.
    public static NSWindow? FrontWindow
    {
        get
        {
            NSWindow? window = NSApplication.SharedApplication.MainWindow ?? NSApplication.SharedApplication.KeyWindow;
            while (window?.SheetParent is { } parent)
            {
                window = parent;
            }
            return window;
        }
    }

    public static Task<nint> RunAsync(NSAlert alert)
    {
        NSWindow? window = FrontWindow;
        if (window is null)
        {
            // No window to attach a sheet to: run as a modal.
            NSApplication.SharedApplication.Activate();
            return Task.FromResult(alert.RunModal());
        }

        TaskCompletionSource<nint> result = new();
        alert.BeginSheetForResponse(window, response => result.TrySetResult(response));
        return result.Task;
    }

    // Ends whichever form the alert is running in: the sheet's end, else the modal's break.
    public static void Dismiss(NSAlert alert, nint code)
    {
        if (alert.Window.SheetParent is { } parent)
        {
            parent.EndSheet(alert.Window, (NSModalResponse)code);
        }
        else
        {
            NSApplication.SharedApplication.StopModalWithCode(code);
        }
    }

    public static async Task MessageAsync(string title, string message)
    {
        using NSAlert alert = new()
        {
            MessageText = title,
            InformativeText = message,
            AlertStyle = NSAlertStyle.Informational,
        };
        alert.AddButton("OK");
        await RunAsync(alert);
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string primaryText)
    {
        using NSAlert alert = new()
        {
            MessageText = title,
            InformativeText = message,
            AlertStyle = NSAlertStyle.Warning,
        };
        alert.AddButton(primaryText);
        alert.AddButton("Cancel");
        return await RunAsync(alert) == First;
    }

    // Text and secure fields in an accessory view, labelled by their placeholders. Returns null on
    // Cancel; `validate` states a problem and the form reopens. An alert resizes to its accessory
    // view, so the stack's frame is set.
    public static async Task<string[]?> FormAsync(string title, string message, string primaryText,
        FormField[] fields, Func<string[], string?>? validate = null)
    {
        while (true)
        {
            using NSAlert alert = new() { MessageText = title, InformativeText = message };
            alert.AddButton(primaryText);
            alert.AddButton("Cancel");

            NSTextField[] inputs = new NSTextField[fields.Length];
            NSStackView stack = new()
            {
                Orientation = NSUserInterfaceLayoutOrientation.Vertical,
                Spacing = 6,
                Alignment = NSLayoutAttribute.Leading,
            };
            for (int i = 0; i < fields.Length; i++)
            {
                NSTextField field = fields[i].Password ? new NSSecureTextField() : new NSTextField();
                field.PlaceholderString = fields[i].Label;
                field.StringValue = fields[i].Initial;
                field.Frame = new CGRect(0, 0, 280, 24);
                field.TranslatesAutoresizingMaskIntoConstraints = false;
                field.WidthAnchor.ConstraintEqualTo(280).Active = true;
                inputs[i] = field;
                stack.AddArrangedSubview(field);
            }
            stack.Frame = new CGRect(0, 0, 280, 30 * fields.Length);
            alert.AccessoryView = stack;
            alert.Layout();
            alert.Window.InitialFirstResponder = inputs[0];

            // only the primary response reads the fields
            if (await RunAsync(alert) != First)
            {
                return null;
            }

            string[] values = inputs.Select(i => i.StringValue).ToArray();
            string? problem = validate?.Invoke(values);
            if (problem is null)
            {
                return values;
            }
            await MessageAsync(title, problem);
        }
    }

    public static async Task<string?> PasswordAsync(string title, string message, string primaryText,
        bool confirm = false, int minimumLength = 0, bool allowEmpty = false)
    {
        // confirmed-new, or plain
        FormField[] fields = confirm
            ? [new FormField("Password", Password: true), new FormField("Confirm password", Password: true)]
            : [new FormField("Password", Password: true)];
        string[]? values = await FormAsync(title, message, primaryText, fields,
            v => v[0].Length < minimumLength ? $"Password must be at least {minimumLength} characters."
                : confirm ? CloudPasswordPolicy.ValidateNew(v[0], v[1])
                : allowEmpty ? null : CloudPasswordPolicy.ValidateExisting(v[0]));
        return values?[0];
    }

    // Work under an indeterminate progress sheet, which leaves when the work ends.
    public static async Task<T?> BusyAsync<T>(string title, string busyText, Func<Task<T>> work)
    {
        using ProgressSheet sheet = new(title, busyText, false);
        return await work();
    }

    // Report(done) may arrive off the main thread; Progress<T> marshals onto the context that created
    // it — here, the main thread — and the sheet API is main-thread-only.
    public static async Task ProgressAsync(string title, string verb, int total,
        Func<IProgress<int>, Task> work)
    {
        using ProgressSheet sheet = new(title, $"{verb} 0 of {total}…", determinate: true, maximum: total);
        await work(new Progress<int>(done => sheet.Report($"{verb} {done} of {total}…", done)));
    }

    // A determinate or indeterminate bar (optionally cancellable), as a sheet, or as a plain panel
    // when there is no window. `using` disposal on the main thread.
    public sealed class ProgressSheet : IDisposable
    {
        private readonly NSWindow? _parent;
        private readonly NSPanel _panel;
        private readonly NSProgressIndicator _bar;
        private readonly NSTextField _label;

        public ProgressSheet(string title, string text, bool determinate, double maximum = 0,
            Action? cancel = null)
        {
            _parent = FrontWindow;
            _panel = new NSPanel(new CGRect(0, 0, 360, cancel is null ? 110 : 140),
                NSWindowStyle.Titled, NSBackingStore.Buffered, false) { Title = title };
            NSView content = _panel.ContentView!;
            _label = NSTextField.CreateLabel(text);
            _label.Frame = new CGRect(20, content.Frame.Height - 50, 320, 20);
            content.AddSubview(_label);
            _bar = new NSProgressIndicator
            {
                Style = NSProgressIndicatorStyle.Bar,
                Indeterminate = !determinate,
                MinValue = 0,
                MaxValue = maximum,
                Frame = new CGRect(20, content.Frame.Height - 80, 320, 16),
            };
            content.AddSubview(_bar);
            if (!determinate)
            {
                _bar.StartAnimation(null);
            }
            if (cancel is not null)
            {
                NSButton button = NSButton.CreateButton("Cancel", () => cancel());
                button.Frame = new CGRect(260, 12, 80, 28);
                content.AddSubview(button);
            }
            if (_parent is not null)
            {
                _parent.BeginSheet(_panel, _ => { });
            }
            else
            {
                _panel.MakeKeyAndOrderFront(null);
            }
        }

        public void Report(string text, double value)
        {
            _label.StringValue = text;
            _bar.DoubleValue = value;
        }

        public void Dispose()
        {
            _bar.StopAnimation(null);
            if (_parent is not null)
            {
                _parent.EndSheet(_panel);
            }
            _panel.OrderOut(null);
        }
    }
}
