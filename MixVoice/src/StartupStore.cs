/*
 * Keeps the autostart command as the MixVoice value under the current user's Run registry key.
 * Startup builds the quoted executable path and writes it, or null when autostart is disabled.
 */
using System.IO;
using Microsoft.Win32;
namespace MixVoice {
internal sealed class WindowsStartupStore : IStartupStore
{
    private const string Path = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public string Read()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(Path))
            return key == null ? null : key.GetValue("MixVoice") as string;
    }
    public void Write(string command)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(Path)) {
            // A null command deletes the value, and false means no exception is raised when it is
            // already absent.
            if (command == null) key.DeleteValue("MixVoice", false);
            else key.SetValue("MixVoice", command);
        }
    }
}
internal static class Startup { internal static string Command(string exe) { return "\"" + exe + "\""; } internal static void Set(IStartupStore store, bool enabled, string exe) { store.Write(enabled ? Command(exe) : null); } }
}
