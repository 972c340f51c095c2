/*
 * Enumerates the recording key choices and the key actions None, Press, Release and Cancel.
 */
namespace MixVoice;
internal enum RecordingKey { RightControl, RightAlt, ControlShiftSpace }
internal enum KeyAction { None, Press, Release, Cancel }
