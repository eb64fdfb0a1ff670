using EvteTo.Desktop.Services;
using Xunit;

namespace EvteTo.Desktop.Tests;

/// <summary>
/// The Settings page's broker login save. SettingsPage itself can't be built without a running UI (its brushes
/// need Uno's dispatcher), so this makes the store calls its handler makes, with the values it builds.
/// </summary>
public class SettingsTests
{
    [Fact]
    public async Task Broker_logins_land_under_the_keys_the_page_and_the_engine_read()
    {
        TestRoot.UseStubs();
        // SaveCred_Click for Bullex, with the keys SettingsPage.CredChaves names (and the BULLUX_* spellings).
        File.WriteAllText(LocalPrefsStore.EnvPath(), "OUTRA=1\n");
        Assert.True(LocalPrefsStore.SaveEnvValues(new Dictionary<string, string>
        {
            ["BULLEX_EMAIL"] = "ana@x.example", ["BULLUX_EMAIL"] = "ana@x.example",
            ["BULLEX_PASSWORD"] = "senha-bullex", ["BULLUX_PASS"] = "senha-bullex",
        }).Ok);
        // ShowCredBroker reads the e-mail and the first secret back; the engine logs in with them.
        Assert.Equal(("ana@x.example", "senha-bullex"), (LocalPrefsStore.ReadEnvValue("BULLEX_EMAIL"), LocalPrefsStore.ReadEnvValue("BULLEX_PASSWORD")));
        Assert.True((await new PythonProcessBridge().TestBrokerLoginAsync("bullex", "demo")).Ok);
        Assert.Equal("1", LocalPrefsStore.ReadEnvValue("OUTRA"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(LocalPrefsStore.UserRoot(), "backup_env")));
    }
}
