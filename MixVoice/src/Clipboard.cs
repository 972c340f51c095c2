/*
 * Abstracts a clipboard that can report a sequence number, capture and restore an opaque snapshot,
 * and write text.
 */
namespace MixVoice;

internal interface IClipboardStore {
    uint Sequence { get; }
    object Capture();
    void Write(string text);
    void Restore(object data);
}

internal interface IReceiptClipboard : IClipboardStore {
    bool Received { get; }
    uint OfferedSequence { get; }
    void Preserve();
}
