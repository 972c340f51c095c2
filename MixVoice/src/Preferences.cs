/*
 * Loads the stored preferences once, when the class is first used, and writes them back through
 * Persist. The file starts with four positional lines (key code, toggle flag, model id, model
 * revision) followed by name=value lines. The static constructor and ReadSpeech both read the
 * name=value lines, and unknown names are ignored. Persist always rewrites every field from the
 * current static values, except that the key, toggle and model are taken from its arguments.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MixSpeech;

namespace MixVoice {

// Settings remembered between runs: the trigger, its mode, and the chosen model.
internal static class Preferences {

  internal static RecordingKey Key = RecordingKey.RightControl;
  internal static bool ToggleMode;
  internal static string Language = "auto";
  internal static string Microphone = "";
  internal static bool Sounds;
  internal static bool CopyOnly;
  internal static bool WelcomeDone;
  internal static bool ImprovementShown;
  internal static bool ImprovementDeclined;
  internal static bool CheckUpdates = true;
  internal static int WelcomeStep;
  internal static int SuccessfulPhrases;
  internal static bool NeedsSetup { get { return !WelcomeDone; } }
  static readonly string PathName = Path.Combine(StoragePaths.SettingsRoot, "preferences.ini");

  internal static string ModelId = "parakeet-tdt-0.6b-v3-int8";
  internal static string ModelRevision = "";
  internal static SpeechLanguagePolicy Speech = new SpeechLanguagePolicy();

  /// <summary>
  /// A missing file raises FileNotFoundException, which is an IOException, so the defaults above
  /// stay in place. The speech policy keys are not part of the switch below, because ReadSpeech
  /// handles them.
  /// </summary>
  static Preferences() {
    try {
      string[] lines = File.ReadAllLines(PathName);
      Speech = ReadSpeech(lines);
      int code;
      // The key code is accepted only in the range 0 to 2. Model id and revision are read only
      // when both lines are present, and otherwise the defaults are kept.
      if (lines.Length >= 2
          && int.TryParse(lines[0], out code)
          && code >= 0 && code <= 2) {
        Key = (RecordingKey)code;
        ToggleMode = lines[1] == "1";
        if (lines.Length >= 4) { ModelId = lines[2]; ModelRevision = lines[3]; }
      }
      foreach (string line in lines) {
        int equals = line.IndexOf('=');
        if (equals < 0) continue;
        string name = line.Substring(0, equals), value = line.Substring(equals + 1);
        switch (name) {
          case "checkUpdates": CheckUpdates = value != "0"; break;
          case "language": Language = L10n.Preference(value); break;
          case "microphone": Microphone = value; break;
          case "sounds": Sounds = value == "1"; break;
          case "copy": CopyOnly = value == "1"; break;
          case "welcome": WelcomeDone = value == "1"; break;
          // The step is clamped to 0..4, so "7" becomes 4 and "-2" becomes 0. Text that does not
          // parse leaves the current value.
          case "step": { int step; if (int.TryParse(value, out step)) WelcomeStep = Math.Max(0, Math.Min(4, step)); break; }
          case "phrases": { int phrases; if (int.TryParse(value, out phrases)) SuccessfulPhrases = Math.Max(0, phrases); break; }
          case "suggested": ImprovementShown = value == "1"; break;
          case "declined": ImprovementDeclined = value == "1"; break;
        }
      }
    } catch (IOException) {
    } catch (UnauthorizedAccessException) { }
  }

  internal static void SaveModel(string id, string revision) {
    // The file is written before the fields change, and exceptions are not caught here. If the
    // write throws, the in-memory model stays as it was.
    Persist(Key, ToggleMode, id, revision);
    ModelId = id;
    ModelRevision = revision;
  }

  internal static void SaveAll() { Save(Key, ToggleMode); }

  internal static SpeechLanguagePolicy ReadSpeech(string[] values) {
    SpeechLanguagePolicy result = new SpeechLanguagePolicy();
    // Speech languages are valid only if at least one built-in catalog model lists them. Anything
    // else is dropped.
    string[] builtinLanguages = Catalog.Builtin().models.SelectMany(m => m.languages).Distinct().ToArray();
    foreach (string line in values) {
      int equals = line.IndexOf('='); if (equals < 0) continue;
      string name = line.Substring(0, equals), value = line.Substring(equals + 1);
      if (name == "speechMode" && new[] { "auto", "manual", "preferred" }.Contains(value)) result.Mode = value;
      if (name == "speechLanguage" && builtinLanguages.Contains(value)) result.Language = value;
      // With "en,xx,en", where xx is not built-in, the result is ["en"].
      if (name == "speechPreferred") result.Preferred = value.Split(',').Where(l => builtinLanguages.Contains(l)).Distinct().ToArray();
      // The value 10 is the length of "speechPin.". The pinned value must start with a lowercase
      // letter or digit and be at most 80 characters.
      if (name.StartsWith("speechPin.", StringComparison.Ordinal) && builtinLanguages.Contains(name.Substring(10))
          && System.Text.RegularExpressions.Regex.IsMatch(value, "^[a-z0-9][a-z0-9.-]{0,79}$"))
        result.Pins[name.Substring(10)] = value;
    }
    return result;
  }

  // "auto" means follow Windows; otherwise the preference names the language.
  internal static void ApplyLanguage() {
    L10n.Lang = L10n.Resolve(Language == "auto"
      ? System.Globalization.CultureInfo.CurrentUICulture.Name : Language);
  }

  internal static void Save(RecordingKey key, bool toggle) {
    // The in-memory values change even if the write below fails.
    Key = key; ToggleMode = toggle;
    try { Persist(key, toggle, ModelId, ModelRevision); }
    catch (IOException) {
    } catch (UnauthorizedAccessException) { }
  }

  static void Persist(RecordingKey key, bool toggle, string id, string revision) {
    // The directory is created first, so the very first save can succeed.
    Directory.CreateDirectory(Path.GetDirectoryName(PathName));
    string temp = PathName + ".tmp";
    var values = new List<string> { ((int)key).ToString(),
      toggle ? "1" : "0", id, revision,
      "checkUpdates=" + (CheckUpdates ? "1" : "0"),
      "language=" + Language,
      "microphone=" + Microphone,
      "sounds=" + (Sounds ? "1" : "0"),
      "copy=" + (CopyOnly ? "1" : "0"),
      "welcome=" + (WelcomeDone ? "1" : "0"),
      "step=" + WelcomeStep,
      "phrases=" + SuccessfulPhrases,
      "suggested=" + (ImprovementShown ? "1" : "0"),
      "declined=" + (ImprovementDeclined ? "1" : "0"),
      "speechMode=" + Speech.Mode,
      "speechLanguage=" + Speech.Language,
      "speechPreferred=" + string.Join(",", Speech.Preferred),
    };
    // The pins are sorted by key so the file content does not depend on dictionary order.
    values.AddRange(Speech.Pins.OrderBy(p => p.Key).Select(p => "speechPin." + p.Key + "=" + p.Value));
    File.WriteAllLines(temp, values.ToArray());
    // File.Replace needs an existing destination, so the first save moves the temp file into place
    // instead.
    if (File.Exists(PathName)) File.Replace(temp, PathName, null); else File.Move(temp, PathName);
  }
}

}
