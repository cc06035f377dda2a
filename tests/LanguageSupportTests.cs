/*
 * Pins down the language helper's rules. Stepping through the language list wraps at both ends.
 * Detection returns an empty code when it is unsure. Resolution falls from the setting to
 * detection, then to a single voice family, then to English. A voice language matches a request
 * exactly before it matches by family.
 */
using PeakTTS;
using Xunit;

namespace PeakTTS.Tests
{
    public class LanguageSupportTests
    {
        [Fact]
        public void StepWrapsBothWaysAndCountsUnknownCodesAsAuto()
        {
            // Finnish sits just before auto, so forward from fi wraps to auto and back from auto
            // gives fi; the unknown xx behaves like auto, whose next entry is en.
            Assert.Equal("auto", LanguageSupport.Step("fi", 1));
            Assert.Equal("fi", LanguageSupport.Step("auto", -1));
            Assert.Equal("en", LanguageSupport.Step("xx", 1));
        }

        /// <summary>
        /// Mixed kana, hangul and han text gives ko, so hangul outranks kana; kana with kanji gives
        /// ja and han alone gives zh-cn; short or unmarked Latin text gives an empty code rather
        /// than a guess.
        /// </summary>
        [Theory]
        [InlineData("こんにちは 안녕 你好", "ko")]
        [InlineData("漢字とかな", "ja")]
        [InlineData("你好世界", "zh-cn")]
        [InlineData("Zażółć gęślą jaźń", "pl")]
        [InlineData("¡Hola! ¿Dónde está la biblioteca?", "es")]
        [InlineData("Das ist nicht mein Hund", "de")]
        [InlineData("the cat", "")]
        [InlineData("jeg er ikke her og det", "")]
        public void DetectionTakesScriptsInOrderThenLatinMarkersThenWordScores(string text, string expected)
        {
            Assert.Equal(expected, LanguageSupport.DetectConfident(text));
        }

        [Fact]
        public void ResolveTakesTheSettingThenDetectionThenOneVoiceFamilyThenEnglish()
        {
            // An explicit setting wins even against the text; auto uses detection even when no
            // voice speaks that language; with nothing detected, voices sharing one family (fr_FR,
            // fr-CA) give that family, while several families give en.
            Assert.Equal("ko", LanguageSupport.ResolveRequestedLanguage("ko", "Das ist nicht mein Hund", new[] { "de" }));
            Assert.Equal("de", LanguageSupport.ResolveRequestedLanguage("auto", "Das ist nicht mein Hund", new[] { "fr" }));
            Assert.Equal("fr", LanguageSupport.ResolveRequestedLanguage("auto", "ok", new[] { "fr_FR", "fr-CA" }));
            Assert.Equal("en", LanguageSupport.ResolveRequestedLanguage("auto", "ok", new[] { "fr", "de" }));
        }

        [Fact]
        public void VoiceLanguagesMatchExactlyThenByFamily()
        {
            // pt-br counts as supporting pt because they share the pt family.
            Assert.True(LanguageSupport.SupportsLanguage(new[] { "pt-br" }, "pt"));
            Assert.False(LanguageSupport.SupportsLanguage(new[] { "en_US" }, "fr"));
            // An exact code beats a family match; otherwise a voice code of the same family is
            // returned, so pt-pt gets pt-br and zh-tw gets zh-cn; auto yields an empty code.
            Assert.Equal("pt", LanguageSupport.BestLanguageCodeForBackend(new[] { "pt-br", "pt" }, "pt"));
            Assert.Equal("pt-br", LanguageSupport.BestLanguageCodeForBackend(new[] { "pt-br" }, "pt-pt"));
            Assert.Equal("zh-cn", LanguageSupport.BestLanguageCodeForBackend(new[] { "en", "zh-cn" }, "zh-tw"));
            Assert.Equal("", LanguageSupport.BestLanguageCodeForBackend(new[] { "en" }, "auto"));
        }
    }
}
