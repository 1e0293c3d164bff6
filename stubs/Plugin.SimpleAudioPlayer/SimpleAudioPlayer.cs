// Replacement for Xam.Plugin.SimpleAudioPlayer, which the package registry does not serve. There
// is no sound device here: Load reads the sound and Play says on the console that it played.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);

        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new ConsoleAudioPlayer();
    }

    class ConsoleAudioPlayer : ISimpleAudioPlayer
    {
        byte[] _sound;

        public bool Load(Stream audioStream)
        {
            if (audioStream == null) return false;

            using (var memory = new MemoryStream())
            {
                audioStream.CopyTo(memory);
                _sound = memory.ToArray();
            }
            return true;
        }

        public void Play()
        {
            if (_sound != null) Console.WriteLine($"Sound played ({_sound.Length} bytes)");
        }
    }
}
