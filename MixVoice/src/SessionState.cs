/*
 * Lists session states from Idle through Recording, Finalizing and Inserting, plus Cancelled and
 * Error.
 */
namespace MixVoice;

internal enum SessionState { Idle, Recording, Finalizing, Inserting, Cancelled, Error }
