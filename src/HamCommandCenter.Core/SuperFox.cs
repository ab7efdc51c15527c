/*
 * Holds one public key per Fox call and checks SuperFox frames against it. Keys are added with Add
 * or TryLoadLine before Verify is called. Verify asks the native wrapper first; when the wrapper
 * is absent or declines, it returns Failed for empty frames and Unknown otherwise.
 */
using System.Text;

namespace HamCommandCenter.Core;

/// <summary>SuperFox frame: Fox call, payload and signature bytes.</summary>
public readonly record struct SuperFoxSignature(string FoxCall, ReadOnlyMemory<byte> Payload, ReadOnlyMemory<byte> Signature);

/// <summary>
/// Detail names the source of the verdict, such as "hcc_sf_verify".
/// </summary>
public readonly record struct SuperFoxVerifyResult(SuperFoxTrust Trust, string FoxCall, string Detail);

/// <summary>Per-Fox public key ring; signatures are checked by the native <c>hcc_sf_*</c> wrapper when it is loaded.</summary>
public sealed class SuperFoxKeyRing : ISuperFoxVerifier
{
    /// <summary>
    /// Lookups ignore case, and Add also stores calls trimmed and upper-cased.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Calls shorter than three characters and null or empty keys are ignored; adding the same call
    /// again replaces its key.
    /// </summary>
    public void Add(string foxCall, byte[] publicKey)
    {
        foxCall = (foxCall ?? "").Trim().ToUpperInvariant();
        if (foxCall.Length < 3 || publicKey is not { Length: > 0 })
            return;
        _keys[foxCall] = publicKey;
    }

    /// <summary>
    /// Expects "CALL,HEX". Splitting into at most two parts keeps any later commas in the hex part,
    /// which then fails to parse. For example, "ABC,0A1B" stores the bytes 0x0A and 0x1B under ABC.
    /// True means the hex parsed, not that Add kept the key.
    /// </summary>
    public bool TryLoadLine(string line)
    {
        var parts = (line ?? "").Split(',', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
            return false;
        try
        {
            Add(parts[0], Convert.FromHexString(parts[1]));
            return true;
        }
        catch
        {
            // Convert.FromHexString throws on odd-length or non-hex text.
            return false;
        }
    }

    public SuperFoxVerifyResult Verify(SuperFoxSignature frame)
    {
        string call = (frame.FoxCall ?? "").Trim().ToUpperInvariant();
        // Without a key, no native call is made.
        if (!_keys.TryGetValue(call, out var registered))
            return new SuperFoxVerifyResult(SuperFoxTrust.NoKey, call, "no public key");

        // Ed25519 verification needs the native wrapper (hcc_sf_verify).
        if (Ft8LibNative.WrapperLoaded && TryNative(frame, call, registered, out var native))
            return native;

        // Reached when the wrapper is not loaded or TryNative returned false.
        var payload = frame.Payload.Span;
        var sig = frame.Signature.Span;
        if (payload.Length == 0 || sig.Length == 0)
            return new SuperFoxVerifyResult(SuperFoxTrust.Failed, call, "empty frame");

        return new SuperFoxVerifyResult(SuperFoxTrust.Unknown, call, "sha256-not-superfox");
    }

    private static unsafe bool TryNative(SuperFoxSignature frame, string call, byte[] publicKey, out SuperFoxVerifyResult result)
    {
        result = default;
        try
        {
            var payload = frame.Payload.ToArray();
            var signature = frame.Signature.ToArray();
            var foxOut = new byte[16];
            fixed (byte* p = payload)
            fixed (byte* s = signature)
            fixed (byte* k = publicKey)
            fixed (byte* f = foxOut)
            {
                // A negative rc makes Verify fall back, zero means Verified, and a positive value
                // means Unverified.
                int rc = HccFt8Native.SuperFoxVerify(p, payload.Length, s, signature.Length, k, publicKey.Length, f, foxOut.Length);
                if (rc < 0)
                    return false;
                // The native side writes the Fox call into the 16-byte buffer; trailing NULs and
                // spaces are trimmed, and an empty result falls back to the looked-up call.
                string fox = Encoding.ASCII.GetString(foxOut).TrimEnd('\0', ' ');
                result = new SuperFoxVerifyResult(
                    rc == 0 ? SuperFoxTrust.Verified : SuperFoxTrust.Unverified,
                    fox.Length > 0 ? fox : call,
                    "hcc_sf_verify");
                return true;
            }
        }
        catch (DllNotFoundException)
        {
            // A missing library or entry point is treated like a negative rc, so Verify uses its
            // managed fallback.
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
