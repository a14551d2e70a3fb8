/*
 * Speaks text aloud on a pool task so the caller returns at once. One lock guards lazy creation of
 * the shared synthesizer, which takes the first enabled voice whose culture starts with "ko",
 * otherwise the default voice. Errors go to the MM log.
 */
using System;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;

namespace HEALER
{
    /// <summary>한국어 음성 안내 (System.Speech). 호출자를 막지 않고 차례로 읽는다.</summary>
    public static class MyTts
    {
        static readonly object _lock = new object();
        static SpeechSynthesizer _synth;

        public static void Speak(string text)
        {
            Task.Run(() =>
            {
                try
                {
                    lock (_lock)
                    {
                        if (_synth == null)
                        {
                            _synth = new SpeechSynthesizer();
                            InstalledVoice ko = _synth.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
                            if (ko != null) _synth.SelectVoice(ko.VoiceInfo.Name);
                            _synth.SetOutputToDefaultAudioDevice();
                        }
                        // Speak blocks inside the lock until done, so only one text plays at a
                        // time.
                        _synth.Speak(text);
                    }
                }
                catch (Exception ex) { MyLog.AddLogMM("[TTS] " + ex.Message); }
            });
        }
    }
}
