/*
 * Runs the mod's timing loop. Each frame OnUpdate checks whether a player head exists, ticks and
 * retires the current VideoScreen, and, when no screen is showing and the feature is enabled,
 * rolls a random delay and then creates a new screen. The clip path is resolved once at load and
 * checked again before every play. It prefers a VideoPath preference copied into the mod folder
 * and otherwise uses the first video file found there. Preferences are created in
 * OnInitializeMelon before anything reads them, the BoneMenu page is built lazily from OnUpdate
 * once its root exists, and late update repositions the active screen after the head has moved.
 */
using System;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(Jerry.JerryMod), "Jerry", "1.0.0", "Unknown")]

namespace Jerry
{
    public class JerryMod : MelonMod
    {
        // Files live where MelonLoader expects mods: Mods/<folder>
        private const string FolderName = "Jerry";

        // Optional override via the VideoPath preference; empty plays any video file in the folder above
        private const string DefaultVideoPath = "";

        // Old hard-coded location; cleared from the preference when still set
        private const string LegacyVideoPath = @"C:\Users\someuser\Videos\jerry.mp4";

        // Video files we will play, first match wins when there is no VideoPath override
        private static readonly string[] VideoExtensions =
        {
            ".mp4", ".mov", ".m4v", ".webm", ".avi", ".mkv"
        };

        /// <summary>
        /// Static entries created once in SetupPreferences and shared across the mod; every one is
        /// null until OnInitializeMelon has run.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<int> MinSeconds;
        internal static MelonPreferences_Entry<int> MaxSeconds;
        internal static MelonPreferences_Entry<float> Volume;
        internal static MelonPreferences_Entry<float> Distance;
        internal static MelonPreferences_Entry<float> Size;
        internal static MelonPreferences_Entry<bool> Follow;
        internal static MelonPreferences_Entry<float> MinVisibleSeconds;
        internal static MelonPreferences_Entry<float> MaxVisibleSeconds;
        internal static MelonPreferences_Entry<string> VideoPath;

        /// <summary>
        /// These make EnsureMenu a one-shot: it stops trying once the page exists or once creation
        /// has thrown.
        /// </summary>
        private Page _page;
        private bool _menuFailed;

        /// <summary>
        /// At most one screen exists at a time; _playPath is the resolved clip, and it is null when
        /// no clip was found.
        /// </summary>
        private VideoScreen _screen;
        private string _playPath;

        /// <summary>
        /// _scheduled means _nextPlayAt holds a pending play time; _lastHead detects a new rig,
        /// which forces a fresh roll; _playedOnce switches from the short first delay to the
        /// configured range; _missingLogged limits the no-video warning to one line per session.
        /// </summary>
        private bool _scheduled;
        private float _nextPlayAt;
        private Transform _lastHead;
        private bool _playedOnce;
        private bool _missingLogged;

        public override void OnInitializeMelon()
        {
            // Preferences must exist before ResolveVideoPath reads VideoPath.
            SetupPreferences();
            ResolveVideoPath();
            LoggerInstance.Msg("Jerry loaded.");
            LoggerInstance.Msg("Open BoneMenu > Jerry. Video: " + (_playPath ?? "<missing>"));
        }

        private static void SetupPreferences()
        {
            MelonPreferences_Category cat = MelonPreferences.CreateCategory(FolderName, FolderName);

            Enabled = cat.CreateEntry("Enabled", true, "Enabled", "Play the video at random intervals while you are in a level.");
            MinSeconds = cat.CreateEntry("MinSeconds", 120, "Min delay (seconds)", "Shortest wait between videos.");
            MaxSeconds = cat.CreateEntry("MaxSeconds", 420, "Max delay (seconds)", "Longest wait between videos.");
            Volume = cat.CreateEntry("Volume", 1f, "Volume", "0 to 1.");
            Distance = cat.CreateEntry("Distance", 1.6f, "Distance (m)", "How far in front of your face the screen floats.");
            Size = cat.CreateEntry("Size", 1.2f, "Screen size (m)", "Width/height of the square screen.");
            Follow = cat.CreateEntry("Follow", true, "Follow player", "Keep the screen in front of you instead of leaving it in the world.");
            MinVisibleSeconds = cat.CreateEntry("MinVisibleSeconds", 0.4f, "Min visible seconds", "Shortest random appearance. Lower = quicker flashes.");
            MaxVisibleSeconds = cat.CreateEntry("MaxVisibleSeconds", 0f, "Max visible seconds", "Longest random appearance. 0 = the whole clip.");
            VideoPath = cat.CreateEntry("VideoPath", DefaultVideoPath, "Video path", "Optional. Any video file in Mods/Jerry plays instead; set this to copy one in.");
        }

        public override void OnUpdate()
        {
            EnsureMenu();

            // A null head counts as being outside a level, so leaving one tears down the screen
            // and clears scheduling, and the next level starts over.
            bool inLevel = Player.Head != null;
            if (!inLevel)
            {
                if (_screen != null) EndScreen();
                _scheduled = false;
                _lastHead = null;
                return;
            }

            // Tick may flag the screen as finished, so it is disposed in the same frame; the
            // second check stops any new play being scheduled while a clip is still up.
            if (_screen != null)
            {
                _screen.Tick();
                if (_screen.Finished) EndScreen();
            }
            if (_screen != null) return;

            if (!Enabled.Value)
            {
                _scheduled = false;
                return;
            }

            Transform head = Player.Head;
            // A changed head reference cancels the pending time, so a new delay is rolled from the
            // moment the new head appears.
            if (head != _lastHead)
            {
                _lastHead = head;
                _scheduled = false;
            }

            if (!_scheduled)
            {
                // The first play after load or after turning on comes 8 to 15 seconds in; later
                // plays use the configured range.
                float delay = _playedOnce ? RollDelay() : FirstDelay();
                _nextPlayAt = Time.time + delay;
                _scheduled = true;
            }

            if (Time.time >= _nextPlayAt) PlayNow();
        }

        public override void OnLateUpdate() { _screen?.Follow(); }

        public override void OnDeinitializeMelon() { EndScreen(); }

        private float RollDelay()
        {
            // Integer Random.Range excludes max, so max is forced to at least min+1 to keep the
            // range non-empty; Min 120 and Max 420 give 120..419 seconds, and Min 0 with Max 0
            // gives min 1 and max 2, so always 1 second.
            int min = Mathf.Max(1, MinSeconds.Value);
            int max = Mathf.Max(min + 1, MaxSeconds.Value);
            return UnityEngine.Random.Range(min, max);
        }

        private float FirstDelay() { return UnityEngine.Random.Range(8f, 15f); }

        private void PlayNow()
        {
            if (_screen != null) EndScreen();

            // Without a clip the play is postponed by 60 seconds instead of being retried every
            // frame, and the warning is logged only once.
            if (!EnsureVideoPath())
            {
                if (!_missingLogged)
                {
                    _missingLogged = true;
                    LoggerInstance.Warning("No video file found. Set VideoPath in UserData/MelonPreferences.cfg.");
                }
                _scheduled = true;
                _nextPlayAt = Time.time + 60f;
                return;
            }

            // Clearing _scheduled makes OnUpdate roll the next delay once this screen has
            // finished.
            _scheduled = false;
            _playedOnce = true;
            float visible = RollVisibleSeconds();
            _screen = new VideoScreen(LoggerInstance, _playPath, Size.Value,
                                      Distance.Value, Volume.Value, Follow.Value, visible);
        }

        // Random flash length each play; 0 means play the whole clip
        private float RollVisibleSeconds()
        {
            // The minimum is floored at 0.15 s, and a max of 0 or less returns float.MaxValue as
            // the sentinel VideoScreen checks for. Otherwise max is raised to at least min+0.05,
            // so Min 0.4 with Max 0.2 draws from 0.4..0.45.
            float min = Mathf.Max(0.15f, MinVisibleSeconds.Value);
            float max = MaxVisibleSeconds.Value;
            if (max <= 0f) return float.MaxValue;
            return UnityEngine.Random.Range(min, Mathf.Max(min + 0.05f, max));
        }

        private void EndScreen()
        {
            _screen?.Dispose();
            _screen = null;
        }

        private bool EnsureVideoPath()
        {
            // Reuses the cached clip while it still exists on disk, so a deleted file triggers a
            // fresh search.
            if (!string.IsNullOrEmpty(_playPath) && File.Exists(_playPath)) return true;
            return ResolveVideoPath();
        }

        private bool ResolveVideoPath()
        {
            // Cleared first so that any exit below that finds no clip reports failure.
            _playPath = null;
            string folder = Path.Combine(MelonEnvironment.ModsDirectory, FolderName);
            try { Directory.CreateDirectory(folder); }
            catch (Exception e) { LoggerInstance.Warning("Could not create " + folder + ": " + e.Message); }

            string configured = VideoPath.Value;
            // A preference that still holds the old built-in path is blanked and saved, so the
            // folder scan is used instead.
            if (IsLegacyDefault(configured))
            {
                configured = "";
                VideoPath.Value = "";
                Save();
            }

            // A configured file is copied into the mod folder under its own name and never
            // overwrites anything. A file already there with that name is used as it is, and a
            // failed copy falls back to playing the configured path directly.
            if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            {
                string target = Path.Combine(folder, Path.GetFileName(configured));
                if (File.Exists(target)) { _playPath = target; return true; }
                try
                {
                    File.Copy(configured, target, false);
                    _playPath = target;
                }
                catch (Exception)
                {
                    _playPath = configured;
                }
                return true;
            }

            try
            {
                // Otherwise the first file whose extension matches VideoExtensions wins, in
                // whatever order GetFiles returns them; an unreadable folder leaves _playPath
                // null.
                foreach (string file in Directory.GetFiles(folder))
                {
                    if (!IsVideoFile(file)) continue;
                    _playPath = file;
                    break;
                }
            }
            catch (Exception) { }
            return _playPath != null;
        }

        private static bool IsLegacyDefault(string path)
        {
            return string.Equals(path, LegacyVideoPath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsVideoFile(string path)
        {
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            // The comparison ignores case, so .MP4 matches .mp4.
            for (int i = 0; i < VideoExtensions.Length; i++)
                if (string.Equals(ext, VideoExtensions[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void TurnOff() { SetEnabled(false); LoggerInstance.Msg("Jerry turned off."); }
        private void TurnOn() { SetEnabled(true); LoggerInstance.Msg("Jerry turned on."); }

        /// <summary>
        /// Turning off removes any visible screen. Turning on resets _playedOnce, so the next play
        /// uses the short first delay. Either way the preference is saved.
        /// </summary>
        private void SetEnabled(bool value)
        {
            Enabled.Value = value;
            if (!value)
            {
                EndScreen();
                _scheduled = false;
            }
            else
            {
                _scheduled = false;
                _playedOnce = false;
            }
            Save();
        }

        private void EnsureMenu()
        {
            // Page.Root is null until BoneMenu is ready, so this is polled every frame until the
            // page is created or creation has thrown once.
            if (_page != null || Page.Root == null || _menuFailed) return;
            try
            {
                SetupMenu();
                LoggerInstance.Msg("BoneMenu page 'Jerry' created.");
            }
            catch (Exception e)
            {
                _menuFailed = true;
                LoggerInstance.Error("Could not create the BoneMenu page: " + e);
            }
        }

        private void SetupMenu()
        {
            _page = Page.Root.CreatePage(FolderName, new Color(1f, 0.6f, 0.1f), 0, true);
            _page.CreateFunction("Turn Off", Color.red, TurnOff);
            _page.CreateFunction("Turn On", Color.green, TurnOn);
        }

        private static void Save()
        {
            // Save failures are ignored; the in-memory value still applies for this session.
            try { MelonPreferences.Save(); }
            catch (Exception) { }
        }
    }
}
