/*
 * Picks, names and matches language codes for TTS voices. NormalizeLanguageCode and LanguageFamily
 * reduce codes to a lower-case dash form and its primary subtag, and the other methods compare
 * codes through them. ResolveRequestedLanguage turns the user's setting into a concrete code. An
 * explicit setting wins; otherwise DetectConfident guesses from the text's script, special Latin
 * letters or common words, then a single language family shared by the voice's languages is used,
 * and finally English. SupportsLanguage and BestLanguageCodeForBackend match that code against a
 * backend's list, while Step and GetDisplayName drive a cycling selector over the fixed choice
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeakTTS
{
    internal sealed class LanguageChoice
    {
        public string Code;
        public string DisplayName;

        /// <summary>
        /// Falls back to Code, then to a generic label, when fields are null.
        /// </summary>
        public override string ToString() { return DisplayName ?? Code ?? "Language"; }
    }

    internal static class LanguageSupport
    {
        /// <summary>
        /// The order here is the cycling order used by Step. Auto sits at index 0, which is also
        /// the fallback position for unknown codes; there are 25 entries.
        /// </summary>
        private static readonly LanguageChoice[] Choices = new[]
        {
            new LanguageChoice { Code = "auto", DisplayName = "Auto" },
            new LanguageChoice { Code = "en", DisplayName = "English (en)" },
            new LanguageChoice { Code = "ko", DisplayName = "Korean (ko)" },
            new LanguageChoice { Code = "ja", DisplayName = "Japanese (ja)" },
            new LanguageChoice { Code = "zh-cn", DisplayName = "Chinese (zh-cn)" },
            new LanguageChoice { Code = "es", DisplayName = "Spanish (es)" },
            new LanguageChoice { Code = "fr", DisplayName = "French (fr)" },
            new LanguageChoice { Code = "de", DisplayName = "German (de)" },
            new LanguageChoice { Code = "it", DisplayName = "Italian (it)" },
            new LanguageChoice { Code = "pt", DisplayName = "Portuguese (pt)" },
            new LanguageChoice { Code = "pl", DisplayName = "Polish (pl)" },
            new LanguageChoice { Code = "tr", DisplayName = "Turkish (tr)" },
            new LanguageChoice { Code = "ru", DisplayName = "Russian (ru)" },
            new LanguageChoice { Code = "nl", DisplayName = "Dutch (nl)" },
            new LanguageChoice { Code = "cs", DisplayName = "Czech (cs)" },
            new LanguageChoice { Code = "ar", DisplayName = "Arabic (ar)" },
            new LanguageChoice { Code = "hu", DisplayName = "Hungarian (hu)" },
            new LanguageChoice { Code = "hi", DisplayName = "Hindi (hi)" },
            new LanguageChoice { Code = "el", DisplayName = "Greek (el)" },
            new LanguageChoice { Code = "he", DisplayName = "Hebrew (he)" },
            new LanguageChoice { Code = "th", DisplayName = "Thai (th)" },
            new LanguageChoice { Code = "sv", DisplayName = "Swedish (sv)" },
            new LanguageChoice { Code = "da", DisplayName = "Danish (da)" },
            new LanguageChoice { Code = "no", DisplayName = "Norwegian (no)" },
            new LanguageChoice { Code = "fi", DisplayName = "Finnish (fi)" }
        };

        /// <summary>
        /// Lookup ignores case. It includes bare zh, which is what traditional Chinese codes
        /// normalize to.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English",
            ["ko"] = "Korean",
            ["ja"] = "Japanese",
            ["zh"] = "Chinese",
            ["zh-cn"] = "Chinese",
            ["es"] = "Spanish",
            ["fr"] = "French",
            ["de"] = "German",
            ["it"] = "Italian",
            ["pt"] = "Portuguese",
            ["pl"] = "Polish",
            ["tr"] = "Turkish",
            ["ru"] = "Russian",
            ["nl"] = "Dutch",
            ["cs"] = "Czech",
            ["ar"] = "Arabic",
            ["hu"] = "Hungarian",
            ["hi"] = "Hindi",
            ["el"] = "Greek",
            ["he"] = "Hebrew",
            ["th"] = "Thai",
            ["sv"] = "Swedish",
            ["da"] = "Danish",
            ["no"] = "Norwegian",
            ["fi"] = "Finnish"
        };

        public static LanguageChoice[] SnapshotChoices()
        {
            // Returns copies so callers can edit entries without changing the shared list.
            return Choices.Select(c => new LanguageChoice { Code = c.Code, DisplayName = c.DisplayName }).ToArray();
        }

        /// <summary>
        /// Unknown or blank codes start from auto. The modulo plus the correction below wraps in
        /// both directions: from auto with delta -1, (0 - 1) % 25 is -1, then adding 25 gives 24,
        /// which is fi.
        /// </summary>
        public static string Step(string current, int delta)
        {
            string normalized = NormalizeLanguageCode(current);
            if (string.IsNullOrEmpty(normalized)) normalized = "auto";
            int index = Array.FindIndex(Choices, c => string.Equals(c.Code, normalized, StringComparison.OrdinalIgnoreCase));
            if (index < 0) index = 0;
            int next = (index + delta) % Choices.Length;
            if (next < 0) next += Choices.Length;
            return Choices[next].Code;
        }

        /// <summary>
        /// Uses the list's label when the code is listed, otherwise builds one. zh-TW normalizes to
        /// zh, which is not listed, and gives Chinese (zh); an unknown xx-yy gives xx-yy (xx-yy).
        /// </summary>
        public static string GetDisplayName(string code)
        {
            string normalized = NormalizeLanguageCode(code);
            if (string.IsNullOrEmpty(normalized) || normalized == "auto") return "Auto";
            return Choices.FirstOrDefault(c => string.Equals(c.Code, normalized, StringComparison.OrdinalIgnoreCase))?.DisplayName
                   ?? (FriendlyLanguageName(normalized) + " (" + normalized + ")");
        }

        /// <summary>
        /// Tries the exact code, then its family, then returns the normalized code itself, so pt-BR
        /// gives Portuguese through the pt family.
        /// </summary>
        public static string FriendlyLanguageName(string code)
        {
            string normalized = NormalizeLanguageCode(code);
            if (string.IsNullOrEmpty(normalized) || normalized == "auto") return "Auto";
            string family = LanguageFamily(normalized);
            if (FriendlyNames.TryGetValue(normalized, out string name)) return name;
            if (FriendlyNames.TryGetValue(family, out string familyName)) return familyName;
            return normalized;
        }

        public static string ResolveRequestedLanguage(string setting, string text)
        {
            return ResolveRequestedLanguage(setting, text, null);
        }

        /// <summary>
        /// Precedence is explicit setting, confident detection, one unambiguous voice language,
        /// then en. With setting auto, text hello (one English marker, under the threshold of two)
        /// and voice languages de_DE and de_AT, the result is de.
        /// </summary>
        public static string ResolveRequestedLanguage(string setting, string text, IEnumerable<string> preferredVoiceLanguages)
        {
            string normalized = NormalizeLanguageCode(setting);
            if (!string.IsNullOrEmpty(normalized) && normalized != "auto") return normalized;
            string confidentDetected = DetectConfident(text);
            if (!string.IsNullOrEmpty(confidentDetected)) return confidentDetected;
            string voiceLanguage = PreferredVoiceLanguage(preferredVoiceLanguages);
            if (!string.IsNullOrEmpty(voiceLanguage)) return voiceLanguage;
            return "en";
        }

        /// <summary>
        /// Unlike DetectConfident, this never returns an empty string.
        /// </summary>
        public static string Detect(string text)
        {
            string confident = DetectConfident(text);
            return !string.IsNullOrEmpty(confident) ? confident : "en";
        }

        /// <summary>
        /// Any single character of a listed non-Latin script decides, since the counts are only
        /// tested for being above zero. The order of the checks sets precedence: text with both
        /// kana and kanji gives ja, while kanji alone gives zh-cn. Text with none of these scripts
        /// goes to the Latin heuristics, which may return empty.
        /// </summary>
        public static string DetectConfident(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            int korean = 0, japanese = 0, chinese = 0, arabic = 0, cyrillic = 0, devanagari = 0, greek = 0, hebrew = 0, thai = 0;
            foreach (char c in text)
            {
                if ((c >= '\uAC00' && c <= '\uD7AF') || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F')) korean++;
                else if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u31F0' && c <= '\u31FF')) japanese++;
                else if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF')) chinese++;
                else if ((c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F') || (c >= '\u08A0' && c <= '\u08FF')) arabic++;
                else if (c >= '\u0400' && c <= '\u052F') cyrillic++;
                else if (c >= '\u0900' && c <= '\u097F') devanagari++;
                else if (c >= '\u0370' && c <= '\u03FF') greek++;
                else if (c >= '\u0590' && c <= '\u05FF') hebrew++;
                else if (c >= '\u0E00' && c <= '\u0E7F') thai++;
            }
            if (korean > 0) return "ko";
            if (japanese > 0) return "ja";
            if (chinese > 0) return "zh-cn";
            if (arabic > 0) return "ar";
            if (cyrillic > 0) return "ru";
            if (devanagari > 0) return "hi";
            if (greek > 0) return "el";
            if (hebrew > 0) return "he";
            if (thai > 0) return "th";
            return DetectLatinLanguage(text);
        }

        /// <summary>
        /// Null, empty or all-auto lists yield empty. With en-US and en-GB the single family en is
        /// returned; en with de gives empty.
        /// </summary>
        private static string PreferredVoiceLanguage(IEnumerable<string> languages)
        {
            if (languages == null) return string.Empty;

            string[] normalized = languages
                .Select(NormalizeLanguageCode)
                .Where(v => !string.IsNullOrEmpty(v) && v != "auto")
                .ToArray();
            if (normalized.Length == 0) return string.Empty;

            // A single voice model can still provide many speaker IDs for the same language.
            // Treat that as unambiguous; with several language families, pick none.
            string[] families = normalized
                .Select(LanguageFamily)
                .Where(v => !string.IsNullOrEmpty(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return families.Length == 1 ? families[0] : string.Empty;
        }

        /// <summary>
        /// Trims, turns underscores into dashes and lower-cases. Bare zh and simplified forms map
        /// to zh-cn, and traditional forms map to bare zh, so ZH_Hans gives zh-cn and zh_TW gives
        /// zh. Other codes, known or not, pass through in this normalized form.
        /// </summary>
        public static string NormalizeLanguageCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            string normalized = code.Trim().Replace('_', '-').ToLowerInvariant();
            if (normalized == "automatic") return "auto";
            if (normalized == "zh" || normalized.StartsWith("zh-cn", StringComparison.Ordinal) || normalized.StartsWith("zh-hans", StringComparison.Ordinal)) return "zh-cn";
            if (normalized.StartsWith("zh-tw", StringComparison.Ordinal) || normalized.StartsWith("zh-hk", StringComparison.Ordinal) || normalized.StartsWith("zh-hant", StringComparison.Ordinal)) return "zh";
            return normalized;
        }

        /// <summary>
        /// Returns the part before the first dash, and zh for every Chinese variant; empty and auto
        /// come back unchanged. A code starting with a dash is kept whole, because the dash must be
        /// past index 0.
        /// </summary>
        public static string LanguageFamily(string code)
        {
            string normalized = NormalizeLanguageCode(code);
            if (string.IsNullOrEmpty(normalized) || normalized == "auto") return normalized;
            if (normalized.StartsWith("zh", StringComparison.Ordinal)) return "zh";
            int dash = normalized.IndexOf('-');
            return dash > 0 ? normalized.Substring(0, dash) : normalized;
        }

        /// <summary>
        /// A null list supports nothing, but an empty or auto request is accepted by any non-null
        /// list, even an empty one. Otherwise an exact or same-family match counts, so a list with
        /// en-gb supports a request for en-us.
        /// </summary>
        public static bool SupportsLanguage(IEnumerable<string> supportedLanguages, string requestedLanguage)
        {
            if (supportedLanguages == null) return false;
            string requested = NormalizeLanguageCode(requestedLanguage);
            if (string.IsNullOrEmpty(requested) || requested == "auto") return true;
            string requestedFamily = LanguageFamily(requested);
            foreach (string value in supportedLanguages)
            {
                string supported = NormalizeLanguageCode(value);
                if (string.IsNullOrEmpty(supported)) continue;
                if (string.Equals(supported, requested, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(LanguageFamily(supported), requestedFamily, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the backend's own normalized code, not the request: an exact match first, else
        /// the first same-family entry in list order. For the list en-us, en-gb and the request en,
        /// the result is en-us. Empty means no match or no concrete request.
        /// </summary>
        public static string BestLanguageCodeForBackend(IEnumerable<string> supportedLanguages, string requestedLanguage)
        {
            if (supportedLanguages == null) return string.Empty;
            string requested = NormalizeLanguageCode(requestedLanguage);
            if (string.IsNullOrEmpty(requested) || requested == "auto") return string.Empty;
            string requestedFamily = LanguageFamily(requested);
            string[] normalizedSupported = supportedLanguages.Select(NormalizeLanguageCode).Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            string exact = normalizedSupported.FirstOrDefault(v => string.Equals(v, requested, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(exact)) return exact;
            return normalizedSupported.FirstOrDefault(v => string.Equals(LanguageFamily(v), requestedFamily, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }

        /// <summary>
        /// Works on the lower-cased text and returns a code, or empty when unsure.
        /// </summary>
        private static string DetectLatinLanguage(string text)
        {
            string value = (text ?? string.Empty).ToLowerInvariant();
            // Letters used only by one language decide the result before word scoring starts.
            if (ContainsAny(value, "ą", "ć", "ę", "ł", "ń", "ś", "ź", "ż")) return "pl";
            // The first matching list wins, so text holding both a Polish and a Czech letter is
            // classed as Polish.
            if (ContainsAny(value, "č", "ď", "ě", "ň", "ř", "š", "ť", "ů", "ž")) return "cs";
            if (ContainsAny(value, "ğ", "ı", "ş")) return "tr";
            if (ContainsAny(value, "ő", "ű")) return "hu";
            if (ContainsAny(value, "ß")) return "de";
            if (ContainsAny(value, "ñ", "¿", "¡")) return "es";
            if (ContainsAny(value, "ã", "õ")) return "pt";
            if (ContainsAny(value, "œ", "æ")) return "fr";

            // Each language scores the number of its distinct marker words present. A winner needs
            // at least two and a strict lead. The cat is here gives en 2 (the, is) against nl 1
            // (is), while det er ties da and no at 2 and yields empty.
            string[] words = Tokenize(value);
            if (words.Length == 0) return string.Empty;
            var scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            scores["en"] = Score(words, "the", "and", "you", "is", "are", "this", "that", "with", "for", "not", "hello", "what");
            scores["es"] = Score(words, "el", "la", "los", "las", "que", "de", "y", "es", "una", "por", "para", "hola");
            scores["fr"] = Score(words, "le", "la", "les", "des", "que", "et", "est", "une", "pour", "pas", "bonjour", "avec");
            scores["de"] = Score(words, "der", "die", "das", "und", "ist", "nicht", "ich", "du", "mit", "für", "ein", "eine");
            scores["it"] = Score(words, "il", "lo", "la", "gli", "che", "e", "è", "non", "una", "per", "con", "ciao");
            scores["pt"] = Score(words, "o", "a", "os", "as", "que", "de", "e", "não", "uma", "para", "com", "olá");
            scores["nl"] = Score(words, "de", "het", "een", "en", "is", "niet", "ik", "je", "met", "voor", "dat", "hallo");
            scores["tr"] = Score(words, "ve", "bir", "bu", "de", "da", "için", "ile", "ben", "sen", "değil", "merhaba");
            scores["hu"] = Score(words, "és", "egy", "hogy", "nem", "az", "a", "van", "én", "te", "meg", "szia", "ez", "itt", "ott", "vagy", "vagyok", "volt", "lesz", "mert", "mint", "csak", "igen", "mit", "miért", "jó", "köszönöm", "köszi", "magyar");
            scores["sv"] = Score(words, "och", "det", "är", "inte", "en", "ett", "jag", "du", "med", "för", "hej");
            scores["da"] = Score(words, "og", "det", "er", "ikke", "en", "et", "jeg", "du", "med", "for", "hej");
            scores["no"] = Score(words, "og", "det", "er", "ikke", "en", "et", "jeg", "du", "med", "for", "hei");
            scores["fi"] = Score(words, "ja", "on", "ei", "että", "se", "minä", "sinä", "kanssa", "hei");
            var ranked = scores.OrderByDescending(kv => kv.Value).ToArray();
            if (ranked.Length > 0 && ranked[0].Value >= 2 && (ranked.Length == 1 || ranked[0].Value > ranked[1].Value)) return ranked[0].Key;
            return string.Empty;
        }

        /// <summary>
        /// Every non-letter, including digits and apostrophes, becomes a separator, so don't splits
        /// into don and t.
        /// </summary>
        private static string[] Tokenize(string text)
        {
            char[] chars = new char[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                chars[i] = char.IsLetter(c) ? c : ' ';
            }
            return new string(chars).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Words go into a set, so a marker repeated in the text still counts once.
        /// </summary>
        private static int Score(string[] words, params string[] markers)
        {
            if (words == null || markers == null) return 0;
            var set = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
            int score = 0;
            foreach (string marker in markers) if (set.Contains(marker)) score++;
            return score;
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value) || needles == null) return false;
            // Matching is ordinal on the already lower-cased text, and blank needles are skipped.
            foreach (string needle in needles) if (!string.IsNullOrEmpty(needle) && value.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
