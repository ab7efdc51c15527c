using System;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core;

/// <summary>
/// Clock abstraction for the FT8 driver.
/// </summary>
public interface IFt8Clock
{
    /// <summary>Current UTC instant.</summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// Completes after <paramref name="delay"/>.
    /// </summary>
    Task Delay(TimeSpan delay, CancellationToken ct);
}

/// <summary>Transmit-key (PTT) port.</summary>
public interface IFt8Ptt
{
    /// <summary>
    /// True keys the transmitter; false returns it to receive.
    /// </summary>
    void Set(bool transmit);
}

/// <summary>
/// Verifies SuperFox signatures.
/// </summary>
public interface ISuperFoxVerifier
{
    /// <summary>
    /// Checks one signature frame; the outcome comes back in the returned result.
    /// </summary>
    SuperFoxVerifyResult Verify(SuperFoxSignature frame);
}

/// <summary>FT8 QSO trace sink.</summary>
public interface IFt8QsoTrace
{
    void Note(string kind, string detail);
}
