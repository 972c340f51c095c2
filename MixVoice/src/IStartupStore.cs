/*
 * Reads and writes one startup command string, where Read may return null.
 */
using Microsoft.Win32;

namespace MixVoice;

internal interface IStartupStore {
    string? Read();
    void Write(string command);
}
