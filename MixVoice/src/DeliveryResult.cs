/*
 * Lists the outcomes a delivery can end with, from Done to Cancelled.
 */
using MixSpeech;

namespace MixVoice;

internal enum DeliveryResult { Done, ClipboardPending, FocusChanged, Protected, Failed, Cancelled }
