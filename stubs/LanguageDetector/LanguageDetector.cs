// Stands in for the LanguageDetector library: Detect gives the ISO 639-1 code of a short text, by its
// script, and for Latin script by the letters and common words of each language; BASIC_LATIN and
// EXTENDED_LATIN list the Latin-script codes without and with accented letters.
using System;
using System.Collections.Generic;
using System.Linq;

public class LanguageDetector
{
    public readonly List<string> BASIC_LATIN = new List<string> { "en", "id", "la", "sw", "eu" };

    public readonly List<string> EXTENDED_LATIN = new List<string> { "cs", "pl", "ro", "sk", "hu", "tr", "es", "fr", "de", "nl", "it", "da", "sv", "fi", "pt" };

    private static readonly Dictionary<string, string> LETTERS = new Dictionary<string, string>
    {
        { "de", "äöüß" }, { "fr", "éèêëçàâîïôûœ" }, { "es", "ñáíóú¿¡" }, { "pt", "ãõçáâêó" }, { "it", "àèéìòù" },
        { "pl", "ąćęłńśźż" }, { "cs", "řěůčšžý" }, { "hu", "őűáéö" }, { "tr", "şğıİç" }, { "sv", "åäö" },
        { "da", "æøå" }, { "ro", "ășțâî" }, { "sk", "ľĺŕôäč" }, { "nl", "ĳë" }, { "fi", "äö" }
    };

    private static readonly Dictionary<string, string[]> WORDS = new Dictionary<string, string[]>
    {
        { "en", new[] { "the", "and", "of", "to", "is", "for", "with", "from", "fax", "please", "this" } },
        { "de", new[] { "der", "die", "das", "und", "ist", "nicht", "mit", "für", "ein", "eine", "von" } },
        { "fr", new[] { "le", "la", "les", "et", "est", "pour", "avec", "une", "des", "du", "de" } },
        { "es", new[] { "el", "los", "las", "y", "es", "para", "con", "una", "por", "del", "que" } },
        { "it", new[] { "il", "lo", "gli", "e", "è", "per", "con", "una", "di", "che", "non" } },
        { "pt", new[] { "o", "os", "as", "e", "é", "para", "com", "uma", "não", "do", "que" } },
        { "nl", new[] { "de", "het", "een", "en", "is", "voor", "met", "van", "niet", "op" } }
    };

    /// <summary>Returns null when the text holds no letters.</summary>
    public string Detect(string text)
    {
        if (string.IsNullOrEmpty(text)) { return null; }
        var letters = text.Where(char.IsLetter).ToList();
        if (letters.Count == 0) { return null; }

        string script = letters.GroupBy(Script).OrderByDescending(g => g.Count()).First().Key;
        if (script != "latin") { return script; }

        string lower = text.ToLowerInvariant();
        var words = lower.Split(new[] { ' ', ',', '.', ';', ':', '!', '?', '-', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var scores = new Dictionary<string, int>();
        foreach (var lang in LETTERS) { scores[lang.Key] = 3 * lower.Count(c => lang.Value.IndexOf(c) >= 0); }
        foreach (var lang in WORDS)
        {
            int found = words.Count(w => lang.Value.Contains(w));
            scores[lang.Key] = (scores.ContainsKey(lang.Key) ? scores[lang.Key] : 0) + 2 * found;
        }
        var best = scores.OrderByDescending(s => s.Value).First();
        return best.Value > 0 ? best.Key : "en";
    }

    private static string Script(char c)
    {
        if (c >= '\u0590' && c <= '\u05FF') { return "he"; }
        if (c >= '\u0400' && c <= '\u04FF') { return "ru"; }
        if (c >= '\u0600' && c <= '\u06FF') { return "ar"; }
        if (c >= '\u0370' && c <= '\u03FF') { return "el"; }
        if (c >= '\u0E00' && c <= '\u0E7F') { return "th"; }
        if (c >= '\u3040' && c <= '\u30FF') { return "ja"; }
        if (c >= '\uAC00' && c <= '\uD7AF') { return "ko"; }
        if (c >= '\u4E00' && c <= '\u9FFF') { return "zh"; }
        return "latin";
    }
}
