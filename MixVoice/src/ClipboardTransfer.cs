/*
 * Puts text on the clipboard, runs the paste action and then puts the earlier clipboard content
 * back. It stops before writing if capture fails, the clipboard sequence has moved or the safe
 * check fails. attempted reports whether paste was called.
 */
using System;
namespace MixVoice
{
internal static class ClipboardTransfer
{
    public static bool Run(IClipboardStore store, string text, Func<bool> safe, Action paste, Action pause, out bool attempted)
    {
        attempted = false;
        uint start=store.Sequence;
        object saved=store.Capture();
        if(saved==null||start!=store.Sequence||!safe())return false;
        uint offered=0;bool wrote=false;
        try
        {
            // The sequence is checked again because the clipboard may have changed after the safe
            // check.
            if(start!=store.Sequence)return false;
            store.Write(text);offered=store.Sequence;wrote=true;
            if(!safe())return false;
            attempted=true;
            paste();
            pause();
            var receipt=store as IReceiptClipboard;
            return receipt==null||receipt.Received;
        }
        finally
        {
            var receipt=store as IReceiptClipboard;
            bool received=receipt==null||receipt.Received;
            if(receipt!=null)offered=receipt.OfferedSequence;
            // Restores only when no other write followed the offer. Otherwise the newer content
            // stays, or an offer that was not received is kept through Preserve.
            if(wrote&&received&&store.Sequence==offered)store.Restore(saved);
            else if(wrote&&receipt!=null&&!received)receipt.Preserve();
        }
    }
}
}
