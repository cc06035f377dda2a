namespace PeakTTS
{
    /// <summary>Mono speech: samples from -1 to 1 at SampleRate samples per second.</summary>
    internal sealed class SpeechClip
    {
        public float[] Samples;
        public int SampleRate;
    }
}
