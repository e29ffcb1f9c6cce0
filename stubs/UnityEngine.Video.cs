/*
 * Stand-in for Unity's VideoPlayer. It decodes and draws nothing; it only keeps the playback
 * clock. Prepare succeeds for an existing, non-empty file, and the clip's length is read from
 * its MP4/QuickTime movie header. Once played, time follows the game clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { RenderTexture }
    public enum VideoAspectRatio { FitInside }
    public enum VideoAudioOutputMode { Direct, AudioSource }

    public class VideoPlayer : Component
    {
        private bool _playing;
        private float _playedAt;
        private readonly Dictionary<ushort, AudioSource> _targetAudio = new Dictionary<ushort, AudioSource>();

        public VideoSource source { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; }
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; }
        public bool skipOnDrop { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isPrepared { get; private set; }
        public double length { get; private set; }
        public long frameCount => 0;

        public double time
        {
            get
            {
                if (!_playing) return 0;
                double t = Time.time - _playedAt;
                if (isLooping && length > 0) return t % length;
                return Math.Min(t, length);
            }
        }

        public void Prepare()
        {
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url;
            if (!File.Exists(path) || new FileInfo(path).Length == 0) return;
            length = ReadLength(path);
            isPrepared = true;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { _targetAudio[trackIndex] = source; }

        public AudioSource GetTargetAudioSource(ushort trackIndex)
        {
            return _targetAudio.TryGetValue(trackIndex, out AudioSource source) ? source : null;
        }

        public void Play()
        {
            _playing = true;
            _playedAt = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            isPrepared = false;
        }

        // Walks the boxes down to moov/mvhd: duration divided by time scale, 0 without one
        private static double ReadLength(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    long end = stream.Length;
                    while (stream.Position + 8 <= end)
                    {
                        long start = stream.Position;
                        long size = (long)ReadNumber(stream, 4);
                        string type = Encoding.ASCII.GetString(ReadBytes(stream, 4));
                        if (size == 1) size = (long)ReadNumber(stream, 8);
                        else if (size == 0) size = end - start;

                        if (type == "moov") { end = start + size; continue; }
                        if (type == "mvhd")
                        {
                            int version = ReadBytes(stream, 4)[0];
                            ReadBytes(stream, version == 1 ? 16 : 8);
                            double scale = ReadNumber(stream, 4);
                            double duration = ReadNumber(stream, version == 1 ? 8 : 4);
                            return scale > 0 ? duration / scale : 0;
                        }
                        if (size < 8) break;
                        stream.Position = start + size;
                    }
                }
            }
            catch (EndOfStreamException) { }
            return 0;
        }

        private static ulong ReadNumber(Stream stream, int bytes)
        {
            ulong value = 0;
            foreach (byte b in ReadBytes(stream, bytes)) value = (value << 8) | b;
            return value;
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }
    }
}
