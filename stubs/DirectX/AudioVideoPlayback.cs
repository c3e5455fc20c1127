// Stand-in for Managed DirectX 9 (AudioVideoPlayback): no rendering or audio output.
// An Audio clip reads the file's length (WAV header) and keeps play state by the clock; Ending fires when it runs out.
using System;
using System.IO;

namespace Microsoft.DirectX.AudioVideoPlayback
{
    public class Audio : IDisposable
    {
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        readonly System.Threading.Timer timer;
        bool playing;

        public Audio(string fileName)
        {
            FileName = fileName.Replace('\\', '/');
            if (!File.Exists(FileName)) throw new FileNotFoundException(fileName);
            Duration = Seconds(FileName);
            timer = new System.Threading.Timer(_ => Check(), null, 100, 100);
        }

        public string FileName { get; }
        /// <summary>Length in seconds (WAV: data bytes / bytes per second; other formats: unknown, 0).</summary>
        public double Duration { get; }
        public int Volume { get; set; }
        public bool Stopped => !playing;
        public event EventHandler Ending;

        public void Play() { playing = true; clock.Start(); }
        public void Stop() { playing = false; clock.Reset(); }

        void Check()
        {
            if (playing && Duration > 0 && clock.Elapsed.TotalSeconds >= Duration)
            {
                Stop();
                Ending?.Invoke(this, EventArgs.Empty);
            }
        }

        static double Seconds(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return 0;
            int rate = 0, data = 0;
            for (int o = 12; o + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, o, 4);
                int size = BitConverter.ToInt32(b, o + 4);
                if (id == "fmt ") rate = BitConverter.ToInt32(b, o + 16);
                if (id == "data") data = Math.Min(size, b.Length - o - 8);
                o += 8 + Math.Max(0, size) + (size & 1);
            }
            return rate > 0 ? (double)data / rate : 0;
        }

        public void Dispose() { Stop(); timer.Dispose(); }
    }
}
