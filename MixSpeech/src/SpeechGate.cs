/*
 * Decides whether audio contains speech by counting 20 ms frames of sufficient mean energy, both
 * over a whole buffer and incrementally as audio arrives. It also chooses an installed model for a
 * language policy, and checks catalog text against strict JSON syntax. The two speech checks use
 * the same frame size, threshold and count, so a session's running verdict matches what HasSpeech
 * returns for everything pushed from the start.
 */
using System;

namespace MixSpeech {
  public static class SpeechGate {
    // Counts 20 ms frames whose mean energy reaches the threshold; six such frames mean speech.
    public static bool HasSpeech(float[] pcm) {
      int voiced = 0;
      // A trailing partial frame is ignored: 1000 samples give three full frames, and 40 samples
      // are left over.
      for (int i = 0; i + 320 <= pcm.Length; i += 320) {
        double sum = 0;
        for (int j = i; j < i + 320; j++) sum += (double)pcm[j] * pcm[j];
        if (sum / 320 >= 0.00002512) voiced++;
      }
      // Six voiced frames total 120 ms and need not be consecutive.
      return voiced >= 6;
    }
  }
  /// <summary>
  /// Keeps the running sum and sample count between Add calls, so a frame can straddle pushed
  /// chunks: pushing 200 and then 120 samples completes one frame.
  /// </summary>
  sealed class SpeechActivity {
    int samples, voiced;
    double energy;
    internal bool HasSpeech { get { return voiced >= 6; } }
    internal void Add(float[] pcm) {
      foreach (float sample in pcm) {
        energy += (double)sample * sample;
        if (++samples == 320) {
          if (energy / 320 >= 0.00002512) voiced++;
          samples = 0; energy = 0;
        }
      }
    }
  }

  public sealed class SpeechLanguagePolicy {
    public string Mode = "auto", Language = "ru";
    public string[] Preferred = new string[0];
    public readonly System.Collections.Generic.Dictionary<string,string> Pins =
      new System.Collections.Generic.Dictionary<string,string>();
    /// <summary>
    /// Null becomes auto, and input is trimmed and lowercased, so " EN " yields en; anything other
    /// than auto or two or three ASCII letters throws.
    /// </summary>
    public static string Normalize(string code) {
      code = (code ?? "auto").Trim().ToLowerInvariant();
      if (code != "auto" && !System.Text.RegularExpressions.Regex.IsMatch(code, "^[a-z]{2,3}$"))
        throw new ArgumentException("InvalidSpeechLanguage");
      return code;
    }
    public string Hint { get { return Mode == "manual" ? Normalize(Language) : "auto"; } }
    /// <summary>
    /// Only non-revoked, compatible models with ready status are eligible. The default must match
    /// the id and, when a revision is given, that revision too.
    /// </summary>
    public ModelInfo Select(ModelInfo[] installed, string defaultId, string defaultRevision) {
      ModelInfo[] eligible = System.Linq.Enumerable.ToArray(
        System.Linq.Enumerable.Where(installed, (ModelInfo m) =>
          !m.Revoked && m.Definition.Compatible && m.Definition.status == "ready"));
      ModelInfo chosen = System.Linq.Enumerable.FirstOrDefault(eligible, (ModelInfo m) =>
        m.Id == defaultId && (string.IsNullOrEmpty(defaultRevision) || m.Revision == defaultRevision));
      string hint = Hint;
      if (hint != "auto") {
        string pin;
        // A pin for the hint overrides everything else, and returns null rather than falling back
        // when the pinned model is ineligible or lacks the language.
        if (Pins.TryGetValue(hint, out pin))
          return System.Linq.Enumerable.FirstOrDefault(eligible, (ModelInfo m) =>
            m.Id == pin && System.Linq.Enumerable.Contains(m.Definition.languages, hint));
        if (chosen == null || !System.Linq.Enumerable.Contains(chosen.Definition.languages, hint))
          return System.Linq.Enumerable.FirstOrDefault(eligible, (ModelInfo m) =>
            System.Linq.Enumerable.Contains(m.Definition.languages, hint));
        return chosen;
      }
      // Preferred mode requires a model covering every preferred language, favours the default
      // among those, and returns null when none qualifies.
      if (Mode == "preferred" && Preferred.Length > 0) {
        ModelInfo[] matches = System.Linq.Enumerable.ToArray(
          System.Linq.Enumerable.Where(eligible, (ModelInfo m) =>
            System.Linq.Enumerable.All(Preferred,
              (string l) => System.Linq.Enumerable.Contains(m.Definition.languages, l))));
        return System.Linq.Enumerable.FirstOrDefault(matches,
          (ModelInfo m) => object.ReferenceEquals(m, chosen)) ?? System.Linq.Enumerable.FirstOrDefault(matches);
      }
      return chosen ?? System.Linq.Enumerable.FirstOrDefault(eligible);
    }
  }

  // ECMA-404 syntax required by catalog trust before fixed-schema deserialization.
  sealed class StrictJson {
    readonly string text; int at;
    StrictJson(string value) { text = value; }
    /// <summary>
    /// Parses one value and then requires the end of the text, so trailing content fails; any
    /// violation throws IOException.
    /// </summary>
    internal static void Check(string value) {
      var parser = new StrictJson(value); parser.Value(0); parser.SkipWhitespace();
      if (parser.at != value.Length) parser.Bad();
    }
    void Bad() { throw new System.IO.IOException("CatalogSchema"); }
    void SkipWhitespace() { while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++; }
    bool Take(char c) { SkipWhitespace(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }
    void Need(char c) { if (!Take(c)) Bad(); }
    void Value(int depth) {
      // Nesting deeper than 64 containers is rejected before recursion goes further.
      if (depth > 64) Bad(); SkipWhitespace(); if (at == text.Length) Bad();
      char c = text[at];
      if (c == '{') {
        at++; if (Take('}')) return; var names = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        do { SkipWhitespace(); string name = String(); if (!names.Add(name)) Bad(); Need(':'); Value(depth + 1); }
        while (Take(',')); Need('}'); return;
      }
      if (c == '[') { at++; if (Take(']')) return; do Value(depth + 1); while (Take(',')); Need(']'); return; }
      if (c == '"') { String(); return; }
      if (c == 't') { Literal("true"); return; } if (c == 'f') { Literal("false"); return; } if (c == 'n') { Literal("null"); return; }
      var number = Number.Match(text, at);
      if (!number.Success) Bad(); at += number.Length;
    }
    void Literal(string value) { if (at + value.Length > text.Length || text.Substring(at, value.Length) != value) Bad(); at += value.Length; }
    string String() {
      int start = at;
      if (at == text.Length || text[at++] != '"') Bad();
      while (true) {
        if (at == text.Length) Bad(); char c = text[at++];
        // The quoted token is decoded with the catalog serializer only after its escapes have been
        // checked here.
        if (c == '"') return Catalog.Serializer.Deserialize<string>(text.Substring(start, at - start));
        // Raw control characters below U+0020 must be escaped in JSON.
        if (c < ' ') Bad();
        if (c == '\\') {
          if (at == text.Length) Bad(); c = text[at++];
          if (c == 'u') { for (int i = 0; i < 4; i++) { if (at == text.Length || !System.Uri.IsHexDigit(text[at++])) Bad(); } }
          else if ("\"\\/bfnrt".IndexOf(c) < 0) Bad();
        }
      }
    }
    /// <summary>
    /// \G anchors the match at the current position; leading zeros, a bare dot and a leading plus
    /// sign do not match.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Number =
      new System.Text.RegularExpressions.Regex(@"\G-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
  }
}
