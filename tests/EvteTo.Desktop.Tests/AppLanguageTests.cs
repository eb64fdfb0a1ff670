/*
 * Checks that AppLanguage.T returns the English text after Set("EN"), and that an unknown code
 * resets Current to PT, so T returns the Portuguese text.
 */
using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

public class AppLanguageTests
{
    [Fact]
    public void T_follows_the_chosen_language_and_unknown_falls_back_to_PT()
    {
        AppLanguage.Set("EN");
        Assert.True(AppLanguage.IsEnglish);
        Assert.Equal("For", AppLanguage.T("A favor", "For"));
        AppLanguage.Set("xx");
        Assert.Equal("PT", AppLanguage.Current);
        Assert.Equal("A favor", AppLanguage.T("A favor", "For"));
    }
}
