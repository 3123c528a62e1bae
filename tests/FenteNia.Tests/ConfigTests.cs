/*
 * Covers loading and validating the plug-in's settings. The options file is created with defaults
 * on first load and is parsed into errors, warnings and collected secrets. A broken command
 * blacklist file falls back to blocking everything, and server addresses and the API root are
 * checked for the forms they accept.
 */
using FenteNia.Core.Config;

namespace FenteNia.Tests;

public sealed class ConfigTests
{
    [Fact]
    public void CoreOptionsLoader_creates_the_default_file_and_reads_it_back()
    {
        using var dir = new TempDir();

        var created = CoreOptionsLoader.Load(dir.Path);
        var read = CoreOptionsLoader.Load(dir.Path);

        Assert.Equal(CoreOptionsSource.CreatedDefault, created.Source);
        Assert.Equal(CoreOptionsSource.Loaded, read.Source);
        Assert.Equal(CoreOptions.Defaults, read.Options);
        Assert.Empty(read.Warnings);
    }

    [Fact]
    public void CoreOptionsLoader_reports_every_bad_value_warns_unknown_keys_and_collects_the_token()
    {
        // Three errors here: a number for debug, port 80 below the 1000 floor, and an unknown bots
        // mode. The unknown key extra is only a warning, and the token is trimmed and collected as
        // a secret even though the file is invalid.
        var bad = CoreOptionsLoader.Parse("f", """{ "registration_token": " tok-12345 ", "debug": 1, "address": "1.2.3.4:80", "bots": "all", "extra": 1 }""");
        // Keys match case-sensitively, so Debug is warned as unknown; the trailing comma is
        // accepted.
        var good = CoreOptionsLoader.Parse("f", """{ "registration_token": "tok-12345", "address": "203.0.113.10:27015", "bots": "hidden", "Debug": true, }""");

        Assert.Equal(CoreOptionsSource.Invalid, bad.Source);
        Assert.Equal(3, bad.Errors.Count);
        Assert.Equal(["tok-12345"], bad.Secrets);
        Assert.Equal(CoreOptionsSource.Loaded, good.Source);
        Assert.Equal(BotsMode.Hidden, good.Options.Bots);
        Assert.Equal("203.0.113.10:27015", good.Options.Address!.ToString());
        Assert.Single(good.Warnings, warning => warning.Contains("'Debug'"));
        Assert.Equal(CoreOptionsSource.Invalid, CoreOptionsLoader.Parse("f", "{ \"debug\": ").Source);
    }

    [Fact]
    public void CommandBlacklistLoader_writes_a_working_default_and_denies_all_on_a_broken_file()
    {
        using var dir = new TempDir();

        var created = CommandBlacklistLoader.Load(dir.Path);
        // A non-string entry breaks the file, and a broken blacklist denies every command with a
        // reason saying it was not loaded.
        File.WriteAllText(Path.Combine(dir.Path, CommandBlacklistLoader.FileName), "{ \"commands\": [ 1 ] }");
        var broken = CommandBlacklistLoader.Load(dir.Path);

        Assert.Equal(CoreOptionsSource.CreatedDefault, created.Source);
        // The default list catches rcon_password anywhere in the line and in any case, even after
        // a semicolon.
        Assert.True(created.Blacklist.IsBlocked("echo 1; RCON_PASSWORD 123", out _));
        Assert.False(created.Blacklist.IsBlocked("mp_restartgame 1", out _));
        Assert.Equal(CoreOptionsSource.Invalid, broken.Source);
        Assert.True(broken.Blacklist.IsDenyAll);
        Assert.True(broken.Blacklist.IsBlocked("status", out var reason));
        Assert.Contains("not loaded", reason);
    }

    [Fact]
    public void CommandBlacklist_matches_a_substring_without_case_and_an_empty_list_blocks_nothing()
    {
        // Entries are trimmed, blanks are dropped, and duplicates that differ only in case are
        // kept once, with the first spelling.
        var list = CommandBlacklist.FromEntries([" sv_cheats ", "", "SV_CHEATS"]);

        Assert.Equal(["sv_cheats"], list.Entries);
        Assert.True(list.IsBlocked("Sv_Cheats 1", out var reason));
        Assert.Equal("blocked by 'sv_cheats'", reason);
        Assert.False(CommandBlacklist.FromEntries([]).IsBlocked("quit", out _));
    }

    /// <summary>
    /// Accepted: dotted IPv4 plus a port of at least 1000 in plain digits, with surrounding spaces
    /// trimmed; IPv6, host names, a signed port or a missing port fail.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.10:27015", true)]
    [InlineData(" 10.0.0.1:1000 ", true)]
    [InlineData("203.0.113.10:999", false)]
    [InlineData("203.0.113.10:+27015", false)]
    [InlineData("::1:27015", false)]
    [InlineData("example.com:27015", false)]
    [InlineData("203.0.113.10", false)]
    public void ServerAddress_accepts_only_IPv4_with_a_port_from_1000(string text, bool valid)
        => Assert.Equal(valid, ServerAddress.TryParse(text, out _, out _));

    [Fact]
    public void BuildSettings_combines_an_https_base_with_the_version_only()
    {
        // Repeated slashes are collapsed. The base must be https and must not already end in a
        // version segment, and the version must take the v-number form.
        Assert.Equal(new Uri("https://host/api/v1/"), BuildSettings.CombineApiRoot("https://host//api/", "/v1/"));
        Assert.Throws<FormatException>(() => BuildSettings.CombineApiRoot("http://host/api", "v1"));
        Assert.Throws<FormatException>(() => BuildSettings.CombineApiRoot("https://host/api/v2", "v1"));
        Assert.Throws<FormatException>(() => BuildSettings.CombineApiRoot("https://host/api", "1"));
        Assert.Equal("https", BuildSettings.ApiRoot.Scheme);
    }
}
