// Stand-in for SpeechLib, the Windows speech interop, which these machines lack. The form only
// creates a voice and calls nothing on it, so these two types are all it holds.
namespace SpeechLib {

    /// <summary>
    /// Voix
    /// </summary>
    public interface SpVoice {
    }

    /// <summary>
    /// Voix créée par le programme
    /// </summary>
    public class SpVoiceClass : SpVoice {
    }
}
