using System.Speech.Synthesis;

namespace ConfigManettesRA {
    // Fait entendre un message par la synthèse vocale de Windows.
    internal static class Speech {
        private static SpeechSynthesizer _synth;

        public static void Say(string text, bool interrupt) {
            // Without a voice on the machine the message is only shown; speech must never stop
            // the configuration.
            try {
                if (_synth == null) _synth = new SpeechSynthesizer();
                if (interrupt) _synth.SpeakAsyncCancelAll();
                _synth.SpeakAsync(text);
            } catch { }
        }
    }
}
