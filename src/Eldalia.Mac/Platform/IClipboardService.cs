/*
 * Defines a clipboard contract that takes a callback producing text rather than a fixed string.
 */
using System;

namespace Eldalia.Mac.Platform;

public interface IClipboardService
{
    void SetTextProvider(Func<string> provider);
}
