namespace PeakTTS
{
    internal enum VoiceBackend
    {
        Piper,
        Coqui
    }

    /// <summary>
    /// One installed voice: a Piper .onnx model with its .onnx.json, or a Coqui .pth model with its
    /// config.json, and the language codes that the config file gives.
    /// </summary>
    internal sealed class VoiceOption
    {
        public VoiceBackend Backend;
        public string Name;
        public string ModelPath;
        public string ConfigPath;
        public string[] Languages;
    }
}
