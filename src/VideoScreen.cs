/*
 * Owns one floating playback. The constructor builds a world-space canvas with a square
 * RenderTexture, an AudioSource and a VideoPlayer, places it in front of the head and starts
 * preparing the clip. The owner then calls Tick every frame. Tick waits for preparation, starts
 * playback, and sets Finished when the visible time runs out, the clip ends, playback stalls or a
 * hard timeout passes. Follow is called from late update to keep the screen in front of the head.
 * Dispose must still be called to stop the player and destroy the objects and texture, because
 * setting Finished releases nothing.
 */
using System;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using BoneLib;

namespace Jerry
{
    internal sealed class VideoScreen
    {
        /// <summary>
        /// A 1.2 m screen, for example, scales the canvas by 1.2/320 = 0.00375.
        /// </summary>
        private const int CanvasSize = 320; // logical px, scaled down to Size
        private const float PrepareTimeoutSeconds = 12f;
        private const float StartGraceSeconds = 0.5f;   // wait this long before we trust "stalled"
        private const float StallSeconds = 3f;          // clock frozen this long = video died
        private const float HardTimeoutSeconds = 45f;   // absolute cap past the visible window

        private readonly MelonLogger.Instance _log;
        private readonly string _path;
        private float _width;
        private GameObject _root;
        private RenderTexture _texture;
        private VideoPlayer _player;
        private AudioSource _audio;
        private RawImage _image;
        /// <summary>
        /// The head is captured at build time, so Follow tracks that transform even if Player.Head
        /// changes later.
        /// </summary>
        private Transform _head;
        private float _distance;
        private float _volume;
        private bool _follow;
        private float _visibleSeconds;
        /// <summary>
        /// Times in Time.time seconds: _spawnedAt marks the start of preparation, _playingSince the
        /// start of playback, _visibleUntil when the timer ends the show, and _lastProgressAt the
        /// last time the playback clock advanced.
        /// </summary>
        private float _spawnedAt;
        private float _playingSince;
        private float _visibleUntil;
        private float _prepareDeadline;
        private double _length;
        private double _lastPosition;
        private float _lastProgressAt;
        /// <summary>
        /// _failed stops Tick and Follow; _retried allows one second attempt at preparation;
        /// _looping is set when the visible window reaches the clip's end, so a short clip repeats
        /// instead of ending early.
        /// </summary>
        private bool _started;
        private bool _failed;
        private bool _retried;
        private bool _looping;

        public bool Finished { get; private set; }

        public VideoScreen(MelonLogger.Instance log, string path,
                           float width, float distance,
                           float volume, bool follow, float visibleSeconds)
        {
            _log = log;
            _path = path;
            // Values are clamped here and again in the setters: width 0.3..4 m, distance 0.5..5 m,
            // volume 0..1.
            _width = Mathf.Clamp(width, 0.3f, 4f);
            _distance = Mathf.Clamp(distance, 0.5f, 5f);
            _volume = Mathf.Clamp01(volume);
            _follow = follow;
            _visibleSeconds = visibleSeconds;
            Build();
        }

        private void Build()
        {
            _head = Player.Head;
            // Without a head the screen is marked finished at once, so the owner disposes it after
            // its next Tick and no objects are ever built.
            if (_head == null) { _failed = true; Finished = true; return; }

            _root = new GameObject("Jerry Screen");
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;

            // Small square texture rather than the clip's own resolution
            _texture = new RenderTexture(CanvasSize, CanvasSize, 0, RenderTextureFormat.ARGB32);
            _texture.name = "Jerry Texture";
            _texture.filterMode = FilterMode.Bilinear;
            _texture.Create();

            GameObject imageGo = new GameObject("Jerry Video");
            imageGo.transform.SetParent(_root.transform, false);
            _image = imageGo.AddComponent<RawImage>();
            _image.texture = _texture;
            _image.color = Color.white;
            _image.raycastTarget = false;
            RectTransform imageRect = imageGo.GetComponent<RectTransform>();
            imageRect.sizeDelta = new Vector2(CanvasSize, CanvasSize);
            imageRect.anchoredPosition = Vector2.zero;
            imageRect.localPosition = Vector3.zero;
            imageRect.localRotation = Quaternion.identity;

            RectTransform rootRect = _root.GetComponent<RectTransform>();
            if (rootRect != null) rootRect.sizeDelta = new Vector2(CanvasSize, CanvasSize);
            _root.transform.localScale = Vector3.one * (_width / CanvasSize);

            _audio = _root.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.loop = false;
            // spatialBlend 0 makes the sound 2D, so its volume does not change with distance, and
            // ignoreListenerPause keeps it playing while the listener is paused.
            _audio.spatialBlend = 0f;
            _audio.volume = _volume;
            _audio.dopplerLevel = 0f;
            _audio.ignoreListenerPause = true;

            _player = _root.AddComponent<VideoPlayer>();
            _player.source = VideoSource.Url;
            // The path is first passed as a file URI; RetryWithPlainPath switches to the raw path
            // if this never prepares.
            _player.url = new Uri(_path).AbsoluteUri;
            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.waitForFirstFrame = true;
            _player.skipOnDrop = true;
            _player.renderMode = VideoRenderMode.RenderTexture;
            _player.targetTexture = _texture;
            _player.aspectRatio = VideoAspectRatio.FitInside;

            // Sound goes through _audio so its volume applies. If the audio output cannot be
            // set, only a warning is logged and setup continues.
            try { _player.audioOutputMode = VideoAudioOutputMode.AudioSource; _player.SetTargetAudioSource(0, _audio); }
            catch (Exception e) { _log.Warning("[Jerry] Could not set AudioSource output: " + e.Message); }

            // Placement is forced once even when following is off, so a screen that does not
            // follow still appears in front of the face when it spawns.
            Follow(true);
            _spawnedAt = Time.time;
            _prepareDeadline = Time.time + PrepareTimeoutSeconds;
            _player.Prepare();
        }

        /// <summary>
        /// Second and last preparation attempt, with a new deadline; if setting it up throws, the
        /// screen is marked failed and finished, so the owner disposes it.
        /// </summary>
        private void RetryWithPlainPath()
        {
            try
            {
                _player.Stop();
                _player.url = _path;
                _player.Prepare();
                _spawnedAt = Time.time;
                _prepareDeadline = Time.time + PrepareTimeoutSeconds;
                _log.Msg("[Jerry] Retrying with plain path: " + _path);
            }
            catch (Exception e)
            {
                _log.Warning("[Jerry] Retry failed: " + e.Message);
                _failed = true;
                Finished = true;
            }
        }

        private void Finish(string reason)
        {
            if (Finished) return;
            Finished = true;
            // timer and reached end are normal endings logged as messages; any other reason is a
            // warning that shows the playback time, or ? when the player is gone.
            if (reason == "timer" || reason == "reached end") _log.Msg("[Jerry] ended.");
            else
            {
                string at = _player != null ? _player.time.ToString("F1") : "?";
                _log.Warning("[Jerry] ended early at " + at + "s (" + reason + ").");
            }
        }

        public void Tick()
        {
            if (_failed || Finished) return;
            if (_player == null) { Finish("player gone"); return; }

            if (!_started)
            {
                // Any sign of readiness counts: the player is prepared, a frame has been decoded,
                // or the clock has moved.
                if (_player.isPrepared || _player.frameCount > 0 || _player.time > 0)
                {
                    _started = true;
                    _length = _player.length;

                    // float.MaxValue means play the whole clip, so the visible time becomes the
                    // clip length, or 30 s if the length is unknown. A requested time longer than
                    // the length minus 0.05 s turns on looping; 10 s requested on a 4 s clip loops
                    // for 10 s.
                    if (_visibleSeconds >= float.MaxValue / 2f)
                    {
                        _looping = false;
                        _visibleSeconds = _length > 0 ? (float)_length : 30f;
                    }
                    else if (_length > 0 && _visibleSeconds > (float)_length - 0.05f)
                    {
                        _looping = true;
                    }
                    else
                    {
                        _looping = false;
                    }

                    try { _player.isLooping = _looping; }
                    catch (Exception e) { _log.Warning("[Jerry] Could not set looping: " + e.Message); }

                    _player.Play();
                    _playingSince = Time.time;
                    _lastProgressAt = Time.time;
                    _lastPosition = 0;
                    _visibleUntil = Time.time + _visibleSeconds;
                    _log.Msg("[Jerry] playing.");
                }
                else if (Time.time >= _prepareDeadline)
                {
                    if (!_retried)
                    {
                        _retried = true;
                        RetryWithPlainPath();
                    }
                    else
                    {
                        _log.Warning("[Jerry] Video failed to prepare: " + _path);
                        _failed = true;
                        Finished = true;
                    }
                }
                return;
            }

            // Progress counts when the clock moves forward by more than a millisecond, or, while
            // looping, when it jumps back as the clip wraps.
            double position = _player.time;
            if (position > _lastPosition + 0.001 || (_looping && position < _lastPosition))
            {
                _lastPosition = position;
                _lastProgressAt = Time.time;
            }

            // Checks run in this order: timer, natural end, stall, hard timeout; the first one
            // that fires names the reason that is logged.
            if (Time.time >= _visibleUntil)
            {
                Finish("timer");
                return;
            }

            // A non-looping clip counts as ended within 0.12 s of its length, for example at 4.88
            // s of a 5 s clip; looping clips skip this check and end on the timer.
            if (!_looping && _length > 0 && position >= _length - 0.12)
            {
                Finish("reached end");
                return;
            }

            // Stall detection waits 0.5 s after playback starts, then ends the show if the clock
            // has not advanced for 3 s.
            if (Time.time - _playingSince > StartGraceSeconds &&
                Time.time - _lastProgressAt > StallSeconds)
            {
                Finish("stalled");
                return;
            }

            // Last-resort cap, measured from the start of playback: 45 s past the visible window.
            if (Time.time - _playingSince > _visibleSeconds + HardTimeoutSeconds)
                Finish("timeout");
        }

        /// <summary>
        /// Puts the screen _distance metres along the head's forward axis and turns it to face the
        /// same way as the head; when following is off, only an immediate call moves it.
        /// </summary>
        public void Follow(bool immediate = false)
        {
            if (_root == null || _failed) return;
            if (!_follow && !immediate) return;

            if (_head == null) return;

            Vector3 want = _head.position + _head.forward * _distance;
            _root.transform.position = want;
            _root.transform.rotation = Quaternion.LookRotation(want - _head.position, Vector3.up);
        }

        /// <summary>
        /// The setters clamp to the constructor's ranges and apply at once; SetDistance and
        /// SetFollow also reposition the screen immediately.
        /// </summary>
        public void SetDistance(float value)
        {
            _distance = Mathf.Clamp(value, 0.5f, 5f);
            Follow(true);
        }

        public void SetSize(float value)
        {
            _width = Mathf.Clamp(value, 0.3f, 4f);
            if (_root != null) _root.transform.localScale = Vector3.one * (_width / CanvasSize);
        }

        public void SetVolume(float value)
        {
            _volume = Mathf.Clamp01(value);
            if (_audio != null) _audio.volume = _volume;
        }

        public void SetFollow(bool value)
        {
            _follow = value;
            if (_follow) Follow(true);
        }

        /// <summary>
        /// Stops the player and detaches the texture before destroying the root. The RenderTexture
        /// is not a component of the root, so it is released and destroyed separately. The fields
        /// are then nulled, so a second call does nothing beyond setting Finished.
        /// </summary>
        public void Dispose()
        {
            Finished = true;
            try
            {
                if (_player != null) { _player.Stop(); _player.targetTexture = null; }
            }
            catch (Exception) { }

            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }

            _root = null;
            _texture = null;
            _player = null;
            _audio = null;
            _image = null;
        }
    }
}
