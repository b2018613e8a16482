/// <summary>
/// Holds fixed download locations, release tags, package version specs and 64-hex-character digests
/// as constants and static arrays, with no logic of its own. Rows are string arrays whose fields
/// are read by position, so field order inside each row must stay as laid out.
/// </summary>
static class Pins
{
    /// <summary>
    /// Three standalone 64-hex-character digests; unlike the arrays below, none is paired with a
    /// file name here.
    /// </summary>
    public const string AppSha = "d1d5347972f59dd6bf5d25467600c67ff1c84d53083c9560df3cd4212008453c";
    public const string BaseSha = "35f027888ab9b735398ef92e64961389961e450b60e21d822d7107804072f784";
    public const string AdapterSha = "6595f0a5f39a62ece0aba5263e79d0376f961770e6d38ce781c266f6c483069b";

    /// <summary>
    /// Base host with no trailing slash.
    /// </summary>
    public const string HF = "https://huggingface.co";
    public const string VoiceRelease =
        "https://github.com/thewh1teagle/kokoro-onnx/releases/download/model-files-v1.0";
    /// <summary>
    /// The build tag also appears literally inside the zip names in LlamaCuda and LlamaCpu, so
    /// changing it here means editing those names too.
    /// </summary>
    public const string LlamaBuild = "b11429";
    /// <summary>
    /// Being const, this is joined at compile time, so it always matches LlamaBuild.
    /// </summary>
    public const string LlamaBase = "https://github.com/ggml-org/llama.cpp/releases/download/" + LlamaBuild;

    public const string FunAsr = "funasr==1.4.23";
    public const string Phone = "(555) 010-0100";

    // (folder, repository, comma-separated file list, file to check, sha256 of that file)
    public static readonly string[][] Models =
    {
        new[] { "whisper", "deepdml/faster-whisper-large-v3-turbo-ct2",
            "config.json,preprocessor_config.json,tokenizer.json,vocabulary.json,model.bin",
            "model.bin", "e76620f83d5f5b69efd3d87e3dc180c1bd21df9fbebacfd4335e5e1efcc018da" },
        new[] { "whisper-small", "Systran/faster-whisper-small.en",
            "config.json,tokenizer.json,vocabulary.txt,model.bin",
            "model.bin", "62b2a45b05ee59acb4a5341b33ee35e041395d378d418a18acfe4c9e768ee37a" },
        new[] { "emotion2vec", "emotion2vec/emotion2vec_plus_large",
            "config.yaml,configuration.json,tokens.txt,model.pt",
            "model.pt", "be501a01f26fcdc7663a062dff86af839afbaef7c4de32f5e42d7e1ad2784da4" },
    };

    /// <summary>
    /// Each row is a file name, then its digest in the same form as the last field of a Models row.
    /// </summary>
    public static readonly string[][] VoiceFiles =
    {
        new[] { "kokoro-v1.0.int8.onnx", "6e742170d309016e5891a994e1ce1559c702a2ccd0075e67ef7157974f6406cb" },
        new[] { "voices-v1.0.bin", "bca610b8308e8d99f32e6fe4197e7ec01679264efed0cac9140fe9c29f1fbf7d" },
    };
    /// <summary>
    /// Two archives, both named for CUDA 13.4 x64.
    /// </summary>
    public static readonly string[][] LlamaCuda =
    {
        new[] { "llama-b11429-bin-win-cuda-13.4-x64.zip",
                "76ddc6eff2389570789ed608881efc6977751a722015d8e8c94f302224ff1a3a" },
        new[] { "cudart-llama-bin-win-cuda-13.4-x64.zip",
                "738f8c251ac22b70c3ae6f83a10cf222725df0395246a2cf58f32bdb85fbe668" },
    };
    /// <summary>
    /// One archive, the CPU counterpart of the LlamaCuda build.
    /// </summary>
    public static readonly string[][] LlamaCpu =
    {
        new[] { "llama-b11429-bin-win-cpu-x64.zip",
                "1283323272b04cd07905816a597a0da810918102de958f4ff6f7bbaa70ed2efe" },
    };

    /// <summary>
    /// Mixes exact pins using == with bare names (numpy, pyyaml, setuptools) that take whatever
    /// version the index offers.
    /// </summary>
    public static readonly string[] PythonPackages =
    {
        "faster-whisper==1.2.1",
        "numpy",
        "pyyaml",
        "setuptools",
        "omegaconf==2.4.0",
        "soundcard==0.4.6",
    };
    /// <summary>
    /// The last entry is a direct wheel URL rather than a package name.
    /// </summary>
    public static readonly string[] VoicePackages =
    {
        "misaki==0.9.4",
        "spacy==3.8.18",
        "num2words==0.5.14",
        "onnxruntime",
        "https://github.com/explosion/spacy-models/releases/download/en_core_web_sm-3.8.0/en_core_web_sm-3.8.0-py3-none-any.whl",
    };
    /// <summary>
    /// A pip argument sequence: the package spec, then an option and its value, which must stay
    /// adjacent and in this order.
    /// </summary>
    public static readonly string[] TorchCpu =
    {
        "torch==2.9.0", "--index-url", "https://download.pytorch.org/whl/cpu",
    };

    // winget exits with one of these when the package is already on the machine, which for our
    // purposes is a success -- the prerequisite is there, same as if we had installed it.
    public static readonly int[] WingetAlreadyThere = { unchecked((int)0x8A15002B), unchecked((int)0x8A150061) };
}
