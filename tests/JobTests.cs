using System.IO;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace Jerry.Tests
{
    public class JobTests
    {
        private static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 3);
            Assert.Equal(expected.y, actual.y, 3);
            Assert.Equal(expected.z, actual.z, 3);
        }

        [Fact]
        public void LoadingCreatesTheDefaultPreferencesAndNamesTheClip()
        {
            using (var game = new Game())
            {
                game.Load();
                MelonPreferences.Save();
                Assert.Equal("[Jerry]\nEnabled = true\nMinSeconds = 120\nMaxSeconds = 420\nVolume = 1\nDistance = 1.6\n" +
                             "Size = 1.2\nFollow = true\nMinVisibleSeconds = 0.4\nMaxVisibleSeconds = 0\nVideoPath = \"\"\n",
                             File.ReadAllText(game.ConfigPath));
                Assert.True(game.Logged("[Jerry] Jerry loaded."));
                Assert.True(game.Logged("Video: <missing>"));
            }
        }

        [Fact]
        public void AConfiguredClipIsCopiedIntoTheModFolder()
        {
            using (var game = new Game())
            {
                string outside = Path.Combine(game.Folder, "clip.mp4");
                File.WriteAllBytes(outside, Game.Clip(5));
                File.WriteAllText(game.ConfigPath, "[Jerry]\nVideoPath = \"" + outside + "\"\n");
                game.Load();
                string copy = Path.Combine(game.ModFolder, "clip.mp4");
                Assert.Equal(Game.Clip(5), File.ReadAllBytes(copy));
                Assert.True(game.Logged("Video: " + copy));
            }
        }

        [Fact]
        public void WithoutVideoPathAVideoFileInTheModFolderIsChosenByExtension()
        {
            using (var game = new Game())
            {
                File.WriteAllText(Path.Combine(game.ModFolder, "notes.txt"), "x");
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.MOV"), Game.Clip(5));
                game.Load();
                Assert.True(game.Logged("Video: " + Path.Combine(game.ModFolder, "clip.MOV")));
            }
        }

        [Fact]
        public void TheFirstPlayComesEightToFifteenSecondsInAndLaterOnesWithinTheConfiguredRange()
        {
            using (var game = new Game("MinSeconds = 2\nMaxSeconds = 4\n"))
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(1));
                game.Load();
                game.Enter();
                game.Run(25f);
                float[] playing = game.Times("playing."), ended = game.Times("ended.");
                Assert.InRange(playing[0], 7.9f, 15.2f);
                Assert.InRange(playing[1] - ended[0], 1.9f, 4.2f);
            }
        }

        [Fact]
        public void AScreenIsBuiltInFrontOfTheHeadAndTornDownWhenItsTimeIsUp()
        {
            using (var game = new Game("Distance = 2\nSize = 0.8\nVolume = 0.5\nMinVisibleSeconds = 1\nMaxVisibleSeconds = 1\n"))
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(5));
                game.Load();
                game.Enter();
                game.Run(16f, () => game.Screen != null);
                var root = Game.Field<GameObject>(game.Screen, "_root");
                var texture = Game.Field<RenderTexture>(game.Screen, "_texture");
                Near(new Vector3(0f, 0f, 2f), root.transform.position);
                Assert.Equal(0.8f / 320f, root.transform.localScale.x, 6);
                var audio = Game.Field<AudioSource>(game.Screen, "_audio");
                var player = Game.Field<VideoPlayer>(game.Screen, "_player");
                Assert.Equal(0.5f, audio.volume);
                Assert.Equal(VideoAudioOutputMode.AudioSource, player.audioOutputMode);
                Assert.Same(audio, player.GetTargetAudioSource(0));

                game.Run(2f);
                Assert.InRange(game.Times("ended.")[0] - game.Times("playing.")[0], 0.9f, 1.2f);
                Assert.True(game.Screen == null);
                Assert.True(root == null);
                Assert.True(texture == null);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AFollowingScreenKeepsInFrontOfTheHeadAndAnotherStaysPut(bool follow)
        {
            using (var game = new Game("Follow = " + (follow ? "true" : "false") + "\n"))
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(10));
                game.Load();
                Transform head = game.Enter();
                game.Run(16f, () => game.Screen != null);
                head.position = new Vector3(1f, 0f, 0f);
                head.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 0f), Vector3.up);
                game.Run(0.1f);
                Transform screen = Game.Field<GameObject>(game.Screen, "_root").transform;
                Near(follow ? new Vector3(2.6f, 0f, 0f) : new Vector3(0f, 0f, 1.6f), screen.position);
                Near(follow ? new Vector3(1f, 0f, 0f) : Vector3.forward, screen.forward);
            }
        }

        [Fact]
        public void TheMenuTurnsThePlaysOffAndOn()
        {
            using (var game = new Game())
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(10));
                game.Load();
                game.Run(1f);
                game.Enter();
                game.Run(16f, () => game.Screen != null);
                Page page = Page.Root.Pages.Find(p => p.Name == "Jerry");
                Assert.Equal(new[] { "Turn Off", "Turn On" }, page.Functions.Keys);
                var root = Game.Field<GameObject>(game.Screen, "_root");

                game.Press("Turn Off");
                Assert.True(root == null);
                Assert.Contains("Enabled = false", File.ReadAllText(game.ConfigPath));
                game.Run(420f);
                Assert.Empty(game.Times("playing."));

                game.Press("Turn On");
                Assert.Contains("Enabled = true", File.ReadAllText(game.ConfigPath));
                float on = Time.time;
                game.Run(16f);
                Assert.InRange(game.Times("playing.")[0] - on, 7.9f, 15.2f);
            }
        }

        [Fact]
        public void LeavingTheLevelOrUnloadingRemovesTheScreen()
        {
            using (var game = new Game())
            {
                File.WriteAllBytes(Path.Combine(game.ModFolder, "clip.mp4"), Game.Clip(10));
                game.Load();
                game.Enter();
                game.Run(16f, () => game.Screen != null);
                var root = Game.Field<GameObject>(game.Screen, "_root");
                BoneLib.Player.Head = null;
                game.Run(60f);
                Assert.True(root == null);
                Assert.Empty(game.Times("playing."));

                game.Enter();
                game.Run(420f, () => game.Screen != null);
                root = Game.Field<GameObject>(game.Screen, "_root");
                game.Mod.OnDeinitializeMelon();
                Assert.True(root == null);
            }
        }
    }
}
