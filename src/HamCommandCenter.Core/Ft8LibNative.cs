/*
 * P/Invoke bindings for the native FT8/FT4 library: encoding, LDPC decoding, CRC, candidate search
 * and message packing. The static constructor installs an assembly-wide DllImport resolver, so the
 * first binding the runtime resolves goes through Resolve. Resolve loads one of three known
 * library names, first from the application's native directories and then from the default search
 * path. It also records what was loaded in IsLoaded, WrapperLoaded and LoadedPath. Probe and
 * TryLoad can be called directly to test for a library, but they leave those status properties
 * unchanged.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

/// <summary>P/Invoke bindings for ft8_lib and the native wrapper libraries.</summary>
public static partial class Ft8LibNative
{
    /// <summary>
    /// Base name only; NativeFileName turns it into ft8.dll, libft8.dylib or libft8.so.
    /// </summary>
    public const string LibraryName = "ft8";

    // ── Wire constants ───────────────────────────────────────
    public const int PayloadBytes = 10;
    public const int MaxMessageChars = 35;
    public const int MaxMessageFields = 3;
    /// <summary>
    /// Tone counts per transmission, which set the size of the tone buffers passed to Ft8Encode and
    /// Ft4Encode.
    /// </summary>
    public const int Ft8Symbols = 79;
    public const int Ft4Symbols = 105;
    /// <summary>
    /// FT8/FT4 use a (174, 91) LDPC code: 91 message bits (77 payload plus 14 CRC) in a 174-bit
    /// codeword, leaving 174 - 91 = 83 parity checks.
    /// </summary>
    public const int LdpcN = 174;
    public const int LdpcK = 91;
    public const int LdpcM = 83;

    // ── Native library resolution ────────────────────────────
    public const string WrapperLibraryName = "hcc_ft8";
    /// <summary>
    /// One of the three names Resolve accepts.
    /// </summary>
    public const string Q65LibraryName = "hcc_q65";
    /// <summary>
    /// Runs before any member of this class is used, so the resolver is in place before the first
    /// native call made through these bindings.
    /// </summary>
    static Ft8LibNative() => BindResolver();

    /// <summary>
    /// SetDllImportResolver throws InvalidOperationException if a resolver is already registered
    /// for the assembly; catching it lets BindResolver be called more than once.
    /// </summary>
    internal static void BindResolver()
    {
        try { NativeLibrary.SetDllImportResolver(typeof(Ft8LibNative).Assembly, Resolve); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Any name other than the three known libraries gets a zero handle, which makes the runtime
    /// fall back to its default loading.
    /// </summary>
    internal static IntPtr Resolve(string libraryName, Assembly assembly,
                                   DllImportSearchPath? search)
    {
        if (libraryName is not (LibraryName or WrapperLibraryName or Q65LibraryName))
            return 0;
        if (TryLoad(libraryName, out var handle, out var path))
        {
            // The wrapper sets LoadedPath only if nothing is recorded yet, but an ft8 or hcc_q65
            // load always overwrites it. If the wrapper loads first and ft8 loads later,
            // LoadedPath ends up as the ft8 path.
            if (libraryName == WrapperLibraryName)
            {
                WrapperLoaded = true;
                if (LoadedPath.Length == 0)
                    LoadedPath = path;
            }
            else
            {
                // IsLoaded is set by both the ft8 and the hcc_q65 library.
                IsLoaded = true;
                LoadedPath = path;
            }
            return handle;
        }
        // A zero handle lets the runtime try its own probing; if that also fails, the call throws
        // DllNotFoundException.
        return 0;
    }

    /// <summary>
    /// These are set only inside Resolve, so they change only when the runtime resolves a binding.
    /// </summary>
    public static bool IsLoaded { get; private set; }
    public static bool WrapperLoaded { get; private set; }
    public static string LoadedPath { get; private set; } = "";

    /// <summary>Loads a native library from the known native directories, then from the default search path.</summary>
    public static bool TryLoad(string name, out IntPtr handle, out string path)
    {
        // Outputs are cleared up front, so a failed search returns a zero handle and an empty
        // path.
        handle = 0;
        path = "";
        string file = NativeFileName(name);
        foreach (string dir in SearchDirs())
        {
            string full = Path.Combine(dir, file);
            // A missing file is skipped, and so is a file that exists but fails to load, so the
            // search moves on to the next directory.
            if (!File.Exists(full) || !NativeLibrary.TryLoad(full, out handle))
                continue;
            path = full;
            return true;
        }
        // The bare name lets NativeLibrary apply platform naming and the OS search path; in that
        // case path records only the name.
        if (NativeLibrary.TryLoad(name, out handle))
        {
            path = name;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Short-circuits: ft8 is tried only if the wrapper fails to load. IsLoaded, WrapperLoaded and
    /// LoadedPath are left unchanged.
    /// </summary>
    public static bool Probe()
        => TryLoad(WrapperLibraryName, out _, out _) || TryLoad(LibraryName, out _, out _);

    /// <summary>
    /// Search order: the configured native directory (only when non-empty), the app base, its
    /// native subfolder, then the data root's native folder.
    /// </summary>
    private static IEnumerable<string> SearchDirs()
    {
        if (DigiEngineHost.NativeDir.Length > 0)
            yield return DigiEngineHost.NativeDir;
        yield return AppContext.BaseDirectory;
        yield return Path.Combine(AppContext.BaseDirectory, "native");
        yield return Path.Combine(DigiEngineHost.DataRoot(), "native");
    }

    /// <summary>
    /// For example, hcc_ft8 becomes hcc_ft8.dll, libhcc_ft8.dylib or libhcc_ft8.so.
    /// </summary>
    private static string NativeFileName(string name)
    {
        if (OperatingSystem.IsWindows()) return name + ".dll";
        if (OperatingSystem.IsMacOS()) return "lib" + name + ".dylib";
        return "lib" + name + ".so";
    }

    // ── Encoder ──────────────────────────────────────────────
    // Payload is the 77-bit message packed into 10 bytes; 79 tones for FT8, 105 for FT4.
    [LibraryImport(LibraryName, EntryPoint = "ft8_encode")]
    public static unsafe partial void Ft8Encode(byte* payload /*[10]*/, byte* tones /*[79]*/);

    /// <summary>
    /// The tones buffer must hold Ft4Symbols (105) bytes.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ft4_encode")]
    public static unsafe partial void Ft4Encode(byte* payload /*[10]*/, byte* tones /*[105]*/);

    // ── LDPC / OSD ───────────────────────────────────────────
    [LibraryImport(LibraryName, EntryPoint = "ldpc_decode")]
    public static unsafe partial void LdpcDecode(float* codeword /*[174]*/, int maxIters,
                                                 byte* plain /*[10]*/, int* ok);

    /// <summary>
    /// Same buffers as LdpcDecode: LdpcN soft bits in, a packed payload out, and a result flag
    /// through ok.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "bp_decode")]
    public static unsafe partial void BpDecode(float* codeword, int maxIters,
                                               byte* plain, int* ok);

    // ── CRC ──────────────────────────────────────────────────
    [LibraryImport(LibraryName, EntryPoint = "ftx_compute_crc")]
    public static unsafe partial ushort FtxComputeCrc(byte* message, int numBits);

    /// <summary>
    /// Reads the 14-bit CRC that follows the 77 payload bits in the 91-bit block.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_extract_crc")]
    public static unsafe partial ushort FtxExtractCrc(byte* a91 /*[10]*/);

    /// <summary>
    /// Appends the CRC to a 77-bit payload, producing the 91-bit block that is LDPC-encoded.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_add_crc")]
    public static unsafe partial void FtxAddCrc(byte* payload, byte* a91 /*[10]*/);

    // ── Candidate search + decode ────────────────────────────
    //
    // The waterfall is passed by pointer, never by value.

    [LibraryImport(LibraryName, EntryPoint = "ftx_find_candidates")]
    public static unsafe partial int FtxFindCandidates(FtxWaterfall* power, int numCandidates,
                                                       FtxCandidate* heap /*[numCandidates]*/,
                                                       int minScore);

    // ── Message ──────────────────────────────────────────────

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_init")]
    public static unsafe partial void FtxMessageInit(FtxMessage* msg);

    /// <summary>
    /// i3 is the FT8 message-type field and n3 its subtype; FtxMessageGetType combines them into an
    /// FtxMessageType.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_message_get_i3")]
    public static unsafe partial byte FtxMessageGetI3(FtxMessage* msg);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_get_n3")]
    public static unsafe partial byte FtxMessageGetN3(FtxMessage* msg);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_get_type")]
    public static unsafe partial FtxMessageType FtxMessageGetType(FtxMessage* msg);

    [LibraryImport(LibraryName, EntryPoint = "pack_basecall")]
    public static unsafe partial int PackBasecall(byte* callsign, int length);

    /// <summary>
    /// The text has no length argument, so it must be a zero-terminated byte string.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_message_encode")]
    public static unsafe partial FtxMessageRc FtxMessageEncode(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* messageText);

    /// <summary>
    /// Std and nonstd take the call-to, call-de and extra fields as separate zero-terminated
    /// strings instead of one message.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_message_encode_std")]
    public static unsafe partial FtxMessageRc FtxMessageEncodeStd(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* callTo, byte* callDe, byte* extra);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_encode_nonstd")]
    public static unsafe partial FtxMessageRc FtxMessageEncodeNonstd(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* callTo, byte* callDe, byte* extra);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_encode_free")]
    public static unsafe partial FtxMessageRc FtxMessageEncodeFree(FtxMessage* msg, byte* text);

    /// <summary>
    /// The native side writes the decoded text into the message buffer and field positions into
    /// offsets; hashIf resolves hashed callsigns.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_message_decode")]
    public static unsafe partial FtxMessageRc FtxMessageDecode(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* message, FtxMessageOffsets* offsets);

    /// <summary>
    /// Like FtxMessageDecode, but it returns the fields separately and reports each field's kind
    /// through fieldTypes.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_message_decode_std")]
    public static unsafe partial FtxMessageRc FtxMessageDecodeStd(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* callTo, byte* callDe, byte* extra,
        FtxField* fieldTypes);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_decode_nonstd")]
    public static unsafe partial FtxMessageRc FtxMessageDecodeNonstd(FtxMessage* msg,
        FtxCallsignHashInterface* hashIf, byte* callTo, byte* callDe, byte* extra,
        FtxField* fieldTypes);

    [LibraryImport(LibraryName, EntryPoint = "ftx_message_decode_free")]
    public static unsafe partial void FtxMessageDecodeFree(FtxMessage* msg, byte* text);

    /// <summary>
    /// Upstream returns C99 bool; it is marshalled as a single byte.
    /// </summary>
    [LibraryImport(LibraryName, EntryPoint = "ftx_decode_candidate")]
    [return: MarshalAs(UnmanagedType.U1)]
    public static unsafe partial bool FtxDecodeCandidate(FtxWaterfall* power, FtxCandidate* cand,
                                                         int maxIterations, FtxMessage* message,
                                                         FtxDecodeStatus* status);
}
