using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MixSpeech {
  /// <summary>
  /// Tidies recognised text: spelled-out Russian and English numbers become digits, hesitation
  /// fillers go, and the first letter is capitalised. Everything else passes through unchanged.
  /// </summary>
  public static class TextPostprocessor {
    // Whole words only, so "human", "umbrella" and "сумма" survive. A filler takes the space before
    // it along. "м" or "мм" right after a digit is a unit (metres, millimetres), not a hesitation.
    static readonly Regex Filler = new Regex(
      @"\s*(?<![\p{L}\p{Nd}-])(?:э+м*(?:-э+м*)*|(?<!\p{Nd}\s?)м+|хм+|uh+m*|um+|hm+|erm+)(?![\p{L}\p{Nd}-])",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // What a removed filler leaves: punctuation at the start, or a comma before other punctuation or
    // the end. A dot glued to a word (".NET") is not punctuation here.
    static readonly Regex Dangling = new Regex(@"^(?:\s|[,.;:!?](?!\w))+|,(?=\s*(?:[,.;:!?](?!\w)|$))");
    static readonly Regex First = new Regex(@"^[^\p{L}\p{Nd}]*\p{Ll}");
    static readonly Regex Word = new Regex(@"\p{L}+(?:-\p{L}+)*");
    static readonly Regex OrdinalEnding = new Regex("^(?:ый|ий|ой|ая|ое|ые|ого|ому|ом|ым|ых|ыми|ую|ь(?:я|е|и|ю|его|ему|ем|им|их|ей|ими))$");
    static readonly Dictionary<string, long> Cardinals = new Dictionary<string, long>(), Ordinals = new Dictionary<string, long>();

    static TextPostprocessor() {
      // Group i of a list has the value i * step.
      Fill(Cardinals, 1, "ноль zero|один одна одно one|два две two|три three|четыре four|пять five|шесть six|семь seven|" +
        "восемь eight|девять nine|десять ten|одиннадцать eleven|двенадцать twelve|тринадцать thirteen|четырнадцать fourteen|" +
        "пятнадцать fifteen|шестнадцать sixteen|семнадцать seventeen|восемнадцать eighteen|девятнадцать nineteen");
      Fill(Cardinals, 10, "||двадцать twenty|тридцать thirty|сорок forty|пятьдесят fifty|шестьдесят sixty|семьдесят seventy|" +
        "восемьдесят eighty|девяносто ninety");
      Fill(Cardinals, 100, "|сто hundred|двести|триста|четыреста|пятьсот|шестьсот|семьсот|восемьсот|девятьсот");
      Fill(Cardinals, 1000, "|тысяча тысячи тысяч thousand");
      Fill(Cardinals, 1000000, "|миллион миллиона миллионов million");
      Fill(Cardinals, 1000000000, "|миллиард миллиарда миллиардов billion");
      // Stems of Russian ordinals; OrdinalEnding supplies the case endings ("шест|ой", "трет|ьего").
      Fill(Ordinals, 1, "|перв|втор|трет|четверт|пят|шест|седьм|восьм|девят|десят|одиннадцат|двенадцат|тринадцат|" +
        "четырнадцат|пятнадцат|шестнадцат|семнадцат|восемнадцат|девятнадцат");
      Fill(Ordinals, 10, "||двадцат|тридцат|сороков|пятидесят|шестидесят|семидесят|восьмидесят|девяност|сот");
    }
    static void Fill(Dictionary<string, long> words, long step, string groups) {
      string[] values = groups.Split('|');
      for (int i = 0; i < values.Length; i++) foreach (string word in values[i].Split(' ')) if (word != "") words[word] = i * step;
    }

    public static string Process(string text) {
      if (text == null) return "";
      text = Dangling.Replace(Filler.Replace(Numbers(text), ""), "").Trim();
      return First.Replace(text, m => m.Value.ToUpperInvariant());
    }

    /// <summary>
    /// Replaces each longest well-formed run of number words with its value. A run spans words
    /// separated by spaces only, so punctuation ends it.
    /// </summary>
    static string Numbers(string text) {
      var result = new StringBuilder(); int copied = 0;
      MatchCollection words = Word.Matches(text);
      for (int i = 0; i < words.Count; ) {
        var number = new Number(); int stop = i;
        for (int end = i; end < words.Count && (end == i || Spaced(text, words[end - 1], words[end])); end++) {
          // A hyphenated word ("twenty-five") joins whole or not at all.
          Number trial = number; bool taken = true;
          foreach (string part in words[end].Value.Split('-')) taken = taken && trial.Take(part);
          if (!taken) break;
          number = trial;
          // A trailing "and" is not part of the number.
          if (!words[end].Value.Equals("and", StringComparison.OrdinalIgnoreCase)) stop = end + 1;
        }
        // A lone "one" ("one by one") or a bare scale word ("тысячи людей") stays a word.
        if (stop > i && (number.Words > 1 || number.Value != 1 && !number.Scaled)) {
          result.Append(text, copied, words[i].Index - copied).Append(number.Value);
          copied = words[stop - 1].Index + words[stop - 1].Length; i = stop;
        } else i++;
      }
      return result.Append(text, copied, text.Length - copied).ToString();
    }
    static bool Spaced(string text, Match left, Match right) {
      int end = left.Index + left.Length;
      return text.Substring(end, right.Index - end).Trim() == "";
    }

    struct Number {
      // free is the largest place value still open in the current group: 0 before the first word,
      // -1 once an ordinal or zero has closed the number. scale is the last scale word (0: none).
      long total, group, free, scale;
      internal int Words; internal bool Scaled;
      internal long Value { get { return total + group; } }
      internal bool Take(string word) {
        word = word.ToLowerInvariant().Replace('ё', 'е');
        if (word == "and") return Words > 0 && free >= 100;
        long value; bool ordinal = false;
        if (!Cardinals.TryGetValue(word, out value)) {
          // Only the last word of a longer number may be an ordinal: "две тысячи двадцать шестой".
          foreach (var stem in Ordinals)
            if (Words > 0 && word.StartsWith(stem.Key, StringComparison.Ordinal) && OrdinalEnding.IsMatch(word.Substring(stem.Key.Length))) {
              value = stem.Value; ordinal = true;
            }
          if (!ordinal) return false;
        }
        if (value >= 1000) {
          if (free < 0 || scale != 0 && value >= scale) return false;
          total += Math.Max(group, 1) * value; group = 0; free = scale = value; Scaled = true;
        } else if (word == "hundred") {
          // English "hundred" multiplies the units before it; Russian hundreds are words of their own.
          if (free < 0 || group >= 10) return false;
          group = Math.Max(group, 1) * 100; free = 100; Scaled = true;
        } else {
          long place = value == 0 ? long.MaxValue : value < 10 ? 10 : value < 100 ? 100 : 1000;
          if (free != 0 && place > free) return false;
          group += value; free = value == 0 ? -1 : value < 20 ? 1 : value < 100 ? 10 : 100;
        }
        if (ordinal) free = -1;
        Words++; return true;
      }
    }
  }
}
