/*
 * Checks three logging and timing pieces. SecretMasker is tested on overlapping secrets. CoreLog
 * is tested for masking, for the debug switch, and for writing to both the day file and the
 * runtime sink. BotSessionClock is driven by a hand-advanced TimeProvider, so elapsed time is
 * exact.
 */
using FenteNia.Core.Backend.Transport;
using FenteNia.Core.Common.Logging;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Tests;

public sealed class LoggingTests
{
    [Fact]
    public void SecretMasker_masks_longer_secrets_first_and_short_ones_whole()
    {
        var masker = new SecretMasker();
        masker.Register("abcd");
        masker.Register("abcdefgh");

        // "abcdefgh" is masked first and keeps two characters at each end, giving "ab***gh".
        // "abcd" is short, so it becomes "***" as a whole. Masking the short secret first would
        // split the long one.
        Assert.Equal("x ab***gh y ***", masker.Scrub("x abcdefgh y abcd"));
    }

    [Fact]
    public async Task CoreLog_writes_the_day_file_masked_and_without_debug_lines_unless_enabled()
    {
        using var dir = new TempDir();
        var runtime = new TestRuntime(dir.Path);
        var masker = new SecretMasker();
        masker.Register("secret-token");
        // Debug starts off and is switched on through IsDebug while the log is open.
        var log = new CoreLog(runtime, runtime.Paths.Logs, masker, debug: false);

        log.Info("token secret-token");
        log.Debug("hidden");
        log.IsDebug = true;
        log.Debug("shown");
        // CloseAsync is awaited before reading, so the queued lines have reached the file.
        await log.CloseAsync(TimeSpan.FromSeconds(5));

        var text = File.ReadAllText(Path.Combine(runtime.Paths.Logs, FileLogSink.FileName(DateTime.Now)));
        Assert.Contains("[INFO] token se***en", text);
        Assert.DoesNotContain("secret-token", text);
        Assert.DoesNotContain("hidden", text);
        Assert.Contains("[DEBUG] shown", text);
        // The runtime sink gets only the info line and the "shown" debug line. The hidden debug
        // line never reaches it.
        Assert.Equal(2, runtime.Lines.Count);
    }

    [Fact]
    public void BotSessionClock_adds_elapsed_time_to_the_initial_offset_and_restarts_on_reappearance()
    {
        var time = new ManualTime();
        var clock = new BotSessionClock(time, () => TimeSpan.FromMinutes(5));
        // The bot has no connected time of its own, so the clock supplies one.
        var bot = new GamePlayer(3, "BOT Kim", GameTeam.Terrorist, 0, 0, null, true, 9);
        var human = bot with { IsBot = false, Name = "Alice", ConnectedTime = TimeSpan.FromSeconds(1) };

        clock.Apply([bot, human]);
        time.Advance(TimeSpan.FromSeconds(90));
        var later = clock.Apply([bot, human]);
        clock.Apply([human]);
        var back = clock.Apply([bot]);

        // 5 minutes of initial offset plus 90 seconds elapsed gives 390 s. The human keeps the 1 s
        // it already had. A bot that disappears and comes back restarts at the 5-minute offset.
        Assert.Equal(TimeSpan.FromSeconds(390), later[0].ConnectedTime);
        Assert.Equal(TimeSpan.FromSeconds(1), later[1].ConnectedTime);
        Assert.Equal(TimeSpan.FromMinutes(5), back[0].ConnectedTime);
        Assert.InRange(BotSessionClock.RandomInitial(new Random(1)), BotSessionClock.MinInitial, BotSessionClock.MaxInitial);
    }

    /// <summary>
    /// The frequency equals ticks per second, so one timestamp unit is one tick. Advance therefore
    /// moves elapsed time by exactly the given span.
    /// </summary>
    private sealed class ManualTime : TimeProvider
    {
        private long _ticks;

        public override long TimestampFrequency => TimeSpan.TicksPerSecond;

        public override long GetTimestamp() => _ticks;

        public void Advance(TimeSpan span) => _ticks += span.Ticks;
    }
}
