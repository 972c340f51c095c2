/*
 * Holds the application version as a compile-time constant string.
 */
namespace MixVoice;

static class AppInfo {
    public const string Version = "0.1.0";
}
