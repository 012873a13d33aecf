// Stand-in for the Windows Phone SDK's XNA audio (Microsoft.Xna.Framework): there is no audio
// device here, so a sound is read and checked but not heard.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update() { }
    }

    public static class TitleContainer
    {
        /// <summary>Opens a file deployed with the program, under its base folder.</summary>
        public static Stream OpenStream(string name)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, name));
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public class SoundEffect
    {
        /// <summary>How many sounds were played since the program started.</summary>
        public static int PlayedCount { get; private set; }

        /// <summary>Reads a RIFF/WAVE stream to its end; anything else throws.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            byte[] wave = copy.ToArray();
            if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
                throw new ArgumentException("Ensure that the specified stream contains valid PCM wave data.");
            return new SoundEffect();
        }

        public bool Play()
        {
            PlayedCount++;
            return true;
        }
    }
}
