using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MixVoice;

/// <summary>
/// Delivers recognised text: copy only, or paste into the window that had focus when recording
/// started. Both need an STA thread for the clipboard.
/// </summary>
internal static class TextInserter
{
    /// <summary>Throws when the clipboard cannot be written.</summary>
    internal static void Copy(string text) { new WindowsClipboard().Write(text); }

    internal static DeliveryResult Insert(string text, FocusTarget destination, CancellationToken token)
    {
        if (token.IsCancellationRequested) return DeliveryResult.Cancelled;
        // Safe still holds the initial inspection: a field refused then (password, higher
        // integrity) is never pasted into.
        if (!destination.Safe) return DeliveryResult.Protected;
        // A chord such as Ctrl+Shift+Space may still be held; Ctrl+V with extra modifiers would
        // be another shortcut, so up to 1 s is given for their release.
        for (int i = 0; i < 50 && Native.ModifiersHeld() && !token.IsCancellationRequested; i++) Thread.Sleep(20);
        bool attempted = false;
        try
        {
            if (!destination.CanInsert()) return DeliveryResult.FocusChanged;
            using (DeferredClipboard clipboard = new DeferredClipboard(destination.Window))
                if (ClipboardTransfer.Run(clipboard, text, () => !token.IsCancellationRequested && !Native.ModifiersHeld() && destination.CanInsert(), Paste, () => Wait(clipboard, token), out attempted)) return DeliveryResult.Done;
        }
        catch { }
        // Once pasted without a receipt the text stays on the clipboard, so the user can paste
        // it by hand.
        if (attempted) return DeliveryResult.ClipboardPending;
        return token.IsCancellationRequested ? DeliveryResult.Cancelled : destination.Safe ? DeliveryResult.Failed : DeliveryResult.FocusChanged;
    }
    /// <summary>Ctrl down, V down, V up, Ctrl up; flag 2 is KEYEVENTF_KEYUP.</summary>
    private static void Paste()
    {
        Native.Input[] keys = { Key(0x11, 0), Key(0x56, 0), Key(0x56, 2), Key(0x11, 2) };
        Native.SendInput((uint)keys.Length, keys, Marshal.SizeOf(typeof(Native.Input)));
    }
    private static Native.Input Key(ushort key, uint flags) { return new Native.Input { Type = 1, Key = key, Flags = flags }; }
    /// <summary>
    /// The target reads the text through WM_RENDERFORMAT sent to this thread's clipboard window,
    /// so messages are pumped while waiting, for up to 2 s.
    /// </summary>
    private static void Wait(DeferredClipboard clipboard, CancellationToken token)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!clipboard.Received && watch.ElapsedMilliseconds < 2000 && !token.IsCancellationRequested) { Application.DoEvents(); Thread.Sleep(10); }
    }
}
