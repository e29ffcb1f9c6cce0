/*
 * Tests that drive a simulated Game, disposed by its using block, through loading, entering and
 * running for set spans of seconds. Each test then checks the times of log lines from Times, or
 * the files on disk, against the expected warnings, retries and playback windows. Each Game works
 * in its own folder and config, so a test sets its clip and config before calling Load.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace Jerry.Tests
{
    public class RuleTests
    {
        [Fact]
        public void WithoutAClipItWarnsOnceRetriesEveryMinuteAndFindsOneDroppedInLater()
        {
            using (var game = new Game())
            {
                game.Load();
                game.Enter();
                game.Run(16f);
                float warned = game.Times("No video file found")[0];
                // Runs until 65 s after the warning, past the first one-minute retry, so
                // Assert.Single shows the warning was not logged again.
                game.Run(warned + 65f - Time.time);
                Assert.Single(game.Times("No video file found"));
                Assert.True(game.Screen == null);

                // The clip only appears after that first retry, so the retry at 120 s after the
                // warning is the one that finds it; 60 more seconds reaches 125 s.
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(5));
                game.Run(60f);
                Assert.InRange(game.Times("playing.")[0] - warned, 119.8f, 120.3f);
            }
        }

        [Fact]
        public void TheOldBuiltInVideoPathIsBlankedAndSaved()
        {
            // The doubled escapes make the config hold single backslashes in the path text.
            using (var game = new Game("VideoPath = \"C:\\\\Users\\\\someuser\\\\Videos\\\\jerry.mp4\"\n"))
            {
                game.Load();
                // Load alone must rewrite the config file on disk with the blanked value.
                Assert.Contains("VideoPath = \"\"", File.ReadAllText(game.ConfigPath));
            }
        }

        [Fact]
        public void AConfiguredClipAlreadyInTheModFolderIsUsedAsItIs()
        {
            using (var game = new Game())
            {
                // Both files share one name but differ in length (5 s and 2 s), so the log line
                // and the bytes show which one was used.
                string outside = Path.Combine(game.Folder, "clip.mp4"), inside = Path.Combine(game.ModFolder, "clip.mp4");
                File.WriteAllBytes(outside, Game.Clip(5));
                File.WriteAllBytes(inside, Game.Clip(2));
                File.WriteAllText(game.ConfigPath, "[Jerry]\nVideoPath = \"" + outside + "\"\n");
                game.Load();
                Assert.True(game.Logged("Video: " + inside));
                // The 2 s bytes are unchanged, so the outside clip was not copied over the one
                // inside.
                Assert.Equal(Game.Clip(2), File.ReadAllBytes(inside));
            }
        }

        // A max of 0 plays a 2 s clip to its end; 3 s on a 1 s clip loops it until the timer
        [Theory]
        [InlineData(0f, 2.0, 1.8f, 2.0f)]
        [InlineData(3f, 1.0, 2.9f, 3.2f)]
        public void TheVisibleTimeEndsTheClipAtItsEndOrLoopsIt(float visible, double clip, float low, float high)
        {
            // Whole-number values format with no decimal separator, so the config text does not
            // depend on the culture.
            using (var game = new Game("MinVisibleSeconds = " + visible + "\nMaxVisibleSeconds = " + visible + "\n"))
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(clip));
                game.Load();
                game.Enter();
                game.Run(20f);
                Assert.InRange(game.Times("[Jerry] ended.")[0] - game.Times("playing.")[0], low, high);
            }
        }

        [Fact]
        public void AClipThatNeverPreparesIsRetriedOnceThenDroppedAndANewDelayRolled()
        {
            using (var game = new Game("MinSeconds = 2\nMaxSeconds = 4\n"))
            {
                // An empty file cannot prepare, which forces the retry path and then the failure.
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), new byte[0]);
                game.Load();
                game.Enter();
                game.Run(40f, () => game.Logged("Video failed to prepare"));
                float retried = game.Times("Retrying with plain path")[0], failed = game.Times("Video failed to prepare")[0];
                Assert.InRange(retried, 19.9f, 27.2f);
                // About 12 s pass between the plain-path retry and the failure.
                Assert.InRange(failed - retried, 11.9f, 12.2f);
                game.Run(0.1f);
                Assert.True(game.Screen == null);

                game.Run(20f);
                // The 13.9–16.2 s range is the freshly rolled 2–4 s delay plus the same roughly 12
                // s attempt before the retry.
                Assert.InRange(game.Times("Retrying with plain path")[1] - failed, 13.9f, 16.2f);
            }
        }

        [Fact]
        public void ANewHeadWhileAPlayIsPendingRollsAFreshDelay()
        {
            using (var game = new Game())
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(5));
                game.Load();
                game.Enter();
                game.Run(7.9f);
                // A second Enter at 7.9 s replaces the pending delay, so no play lands in the next
                // 8 s. One play shows up only within the 8 s after that.
                game.Enter();
                game.Run(8f);
                Assert.Empty(game.Times("playing."));
                game.Run(8f);
                Assert.Single(game.Times("playing."));
            }
        }
    }
}
