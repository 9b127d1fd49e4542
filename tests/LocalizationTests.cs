/*
 * Tests L10n: Polish source strings are translated when English is configured and pass through
 * unchanged under Polish, and Resolve picks the language.
 */
namespace QuameLia.Tests;

public class LocalizationTests
{
    [Fact]
    public void EnglishTranslatesUiTextAndFillsPlaceholders()
    {
        L10n.Configure("en");
        Assert.Equal("Preferences saved.", L10n.T("Preferencje zapisane."));
        Assert.Equal("Step 2 of 5 · Pair", L10n.Format("Krok {0} z 5 · {1}", 2, "Pair"));
        L10n.Configure("pl");
        Assert.Equal("Preferencje zapisane.", L10n.T("Preferencje zapisane."));
        Assert.Equal("Krok 2 z 5 · Parowanie", L10n.Format("Krok {0} z 5 · {1}", 2, "Parowanie"));
    }

    [Fact]
    public void LanguageChoiceAndMissingTextFallBackAsDocumented()
    {
        // Auto follows a Polish culture and falls back to English for other cultures. An explicit
        // choice ignores the culture.
        Assert.Equal("pl", L10n.Resolve("auto", "pl-PL"));
        Assert.Equal("en", L10n.Resolve("auto", "de-DE"));
        Assert.Equal("en", L10n.Resolve("en", "pl-PL"));
        L10n.Configure("en");
        Assert.Equal("Tekst spoza słownika", L10n.T("Tekst spoza słownika"));
        // A placeholder without a matching argument stays as literal text.
        Assert.Equal("Step 3 of 5 · {1}", L10n.Format("Krok {0} z 5 · {1}", 3));
    }
}
