// Stand-in for System.Speech (Microsoft's Windows speech library, System.Speech.Synthesis).
// Only the members HEALER's MyTts calls. The "audio device" here is standard output: speaking
// writes the text there as one line.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; }
        public CultureInfo Culture { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; }
        public VoiceInfo VoiceInfo { get; }
        public bool Enabled { get; set; } = true;
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        // The console device has one voice, in the culture of the machine it runs on.
        static readonly InstalledVoice[] _voices = { new InstalledVoice(new VoiceInfo("Console", CultureInfo.CurrentCulture)) };
        bool _toDevice;

        public VoiceInfo Voice { get; private set; } = _voices[0].VoiceInfo;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => new ReadOnlyCollection<InstalledVoice>(_voices);

        public void SelectVoice(string name)
        {
            foreach (InstalledVoice v in _voices)
                if (v.VoiceInfo.Name == name) { Voice = v.VoiceInfo; return; }
            throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        public void SetOutputToDefaultAudioDevice() => _toDevice = true;

        /// <summary>Blocks until the text is "spoken" (written to standard output).</summary>
        public void Speak(string textToSpeak)
        {
            if (textToSpeak == null) throw new ArgumentNullException(nameof(textToSpeak));
            if (!_toDevice) return;
            lock (_voices) Console.Out.WriteLine("[TTS " + Voice.Name + "] " + textToSpeak.Replace("\r", " ").Replace("\n", " "));
            Console.Out.Flush();
        }

        public void Dispose() { }
    }
}
