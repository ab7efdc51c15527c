/*
 * Sequential-layout structs and enums with explicit integer values let FT4, FT8 and Q65 decoder
 * data cross into native code unchanged. Field order, field types and enum numbers make up the
 * binary contract, so reordering or retyping any member silently breaks interop. FtxWaterfall
 * carries a raw magnitude pointer, and FtxCallsignHashInterface carries native-callable function
 * pointers.
 */
using System.Runtime.InteropServices;

namespace HamCommandCenter.Core;

#pragma warning disable CA1028 // Interop enums mirror ftx_protocol_t exactly.

public enum FtxProtocol
{
    Ft4 = 0,
    Ft8 = 1,
    Q65 = 2,
}

public enum FtxField
{
    Unknown = 0,
    None = 1,
    Token = 2,
    TokenWithArg = 3,
    Call = 4,
    Grid = 5,
    Rst = 6,
}

public enum FtxMessageRc
{
    Ok = 0,
    ErrorCallsign1 = 1,
    ErrorCallsign2 = 2,
    ErrorSuffix = 3,
    ErrorGrid = 4,
    ErrorType = 5,
}

public enum FtxMessageType
{
    FreeText = 0,
    Dxpedition = 1,
    EuVhf = 2,
    ArrlFd = 3,
    Telemetry = 4,
    Contesting = 5,
    Standard = 6,
    ArrlRtty = 7,
    NonstdCall = 8,
    Wwrof = 9,
    Unknown = 10,
}

/// <summary>
/// Field order and the short and byte widths fix this struct's size and offsets, so they must stay
/// exactly as the native side expects.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FtxCandidate
{
    public short Score;
    public short TimeOffset;
    public short FreqOffset;
    public byte TimeSub;
    public byte FreqSub;
}

[StructLayout(LayoutKind.Sequential)]
public struct FtxDecodeStatus
{
    public float Freq;
    public float Time;
    public int LdpcErrors;
    public ushort CrcExtracted;
    public ushort CrcCalculated;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct FtxMessage
{
    public fixed byte Payload[Ft8LibNative.PayloadBytes];
    public ushort Hash;
}

[StructLayout(LayoutKind.Sequential)]
public struct FtxMessageOffsets
{
    public FtxField Type0;
    public FtxField Type1;
    public FtxField Type2;
    public short Offset0;
    public short Offset1;
    public short Offset2;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct FtxWaterfall
{
    public int MaxBlocks;
    public int NumBlocks;
    public int NumBins;
    public int TimeOsr;
    public int FreqOsr;
    /// <summary>
    /// The struct carries only an address, so the buffer it points to must stay valid, and pinned
    /// if managed, while native code reads it.
    /// </summary>
    public byte* Mag;
    public int BlockStride;
    public FtxProtocol Protocol;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct FtxCallsignHashInterface
{
    /// <summary>
    /// Native code calls these Cdecl pointers directly, so each target must be an
    /// unmanaged-callable static method with exactly this signature.
    /// </summary>
    public delegate* unmanaged[Cdecl]<int, uint, byte*, byte> LookupHash;
    public delegate* unmanaged[Cdecl]<byte*, uint, void> SaveHash;
}

#pragma warning restore CA1028
