using System.Speech.Synthesis;

namespace BizHawkPadConfig
{
	// Fait entendre un message par la synthèse vocale de Windows.
	static class Speech
	{
		static SpeechSynthesizer _synth;

		public static void Say(string text, bool interrupt)
		{
			// Sans voix sur la machine, le message reste seulement affiché : la parole ne doit
			// jamais arrêter la configuration.
			try
			{
				if (_synth == null) _synth = new SpeechSynthesizer();
				if (interrupt) _synth.SpeakAsyncCancelAll();
				_synth.SpeakAsync(text);
			}
			catch { }
		}
	}
}
