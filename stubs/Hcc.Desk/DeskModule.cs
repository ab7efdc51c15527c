// STAND-IN for the Ham Command Center desk SDK (not in this repository): the module base
// class and its reply types, with the lifecycle and op dispatch the desk gives every module.
using System.Globalization;
using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>Why a page came on screen: the operator picked it, or the desk restored it.</summary>
public enum ActivationReason
{
    Explicit,
    Restore,
}

/// <summary>A module's manifest (module.json): id, title and version.</summary>
public sealed record ModuleManifest(string Id, string Title, string Version)
{
    public static ModuleManifest Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Get(string name) => root.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        var id = Get("id");
        if (id.Length == 0) throw new FormatException("module.json has no id");
        return new ModuleManifest(id, Get("title"), Get("version"));
    }
}

/// <summary>A module's answer to one op: success or failure, with a short text for the desk.</summary>
public sealed record ModuleReply(bool Success, string Text)
{
    public static ModuleReply Ok { get; } = new(true, "");

    public static ModuleReply Done(string text) => new(true, text);

    public static ModuleReply Fail(string text) => new(false, text);
}

public static class ModuleOps
{
    /// <summary>The desk's wording for an op a module does not know.</summary>
    public static string Unknown(string moduleId, string op) => moduleId + ": unknown op '" + op + "'";
}

/// <summary>
/// The desk's module base: the desk starts a module with its station, activates and
/// deactivates it as its page comes and goes, sends it ops (<c>band</c> to
/// <see cref="OnBandAsync"/>, every other to <see cref="OnOpAsync"/>), polls
/// <see cref="Snapshot"/>, tells it when its PTT key was dropped, and disposes it.
/// </summary>
public abstract class DeskModuleBase : IAsyncDisposable
{
    private IStation? _station;

    protected DeskModuleBase(ModuleManifest manifest) => Manifest = manifest;

    public ModuleManifest Manifest { get; }

    public string Id => Manifest.Id;

    /// <summary>True once <see cref="StartAsync"/> handed the module its station.</summary>
    public bool Started { get; private set; }

    protected IStation St => _station ?? throw new InvalidOperationException(Id + " is not started");

    /// <summary>The page store's values, as the desk shows them with the page.</summary>
    protected IReadOnlyDictionary<string, string> PageStore => St.Store.Values;

    public async Task StartAsync(IStation station, CancellationToken ct = default)
    {
        _station = station;
        Started = true;
        station.Radio.Ptt.Dropped += OnDropped;
        await OnStartAsync(ct).ConfigureAwait(false);
    }

    public virtual Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct = default) => OnDeactivateAsync(ct);

    /// <summary>One op from the page: <c>{"op":"…", …}</c>.</summary>
    public Task<ModuleReply> HandleAsync(JsonElement msg, CancellationToken ct = default)
    {
        var op = Text(msg, "op");
        return op == "band" ? OnBandAsync(msg, ct) : OnOpAsync(op, msg, ct);
    }

    /// <summary>What the page shows now; null while the page is not active.</summary>
    public virtual object? Snapshot() => null;

    public virtual ValueTask DisposeAsync()
    {
        if (_station is not null) _station.Radio.Ptt.Dropped -= OnDropped;
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }

    protected virtual Task OnStartAsync(CancellationToken ct) => Task.CompletedTask;

    protected virtual Task OnDeactivateAsync(CancellationToken ct) => Task.CompletedTask;

    protected virtual Task OnPttDroppedAsync(string reason) => Task.CompletedTask;

    protected virtual Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, "band")));

    protected virtual Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct) =>
        Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, op)));

    private void OnDropped(string owner, string reason)
    {
        if (owner == Id) _ = OnPttDroppedAsync(reason);
    }

    /// <summary>A string field of an op (a number as its text); empty when absent.</summary>
    protected static string Text(JsonElement msg, string name)
    {
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    /// <summary>A whole-number field of an op into <paramref name="value"/>; left as it is when absent.</summary>
    protected static bool Long(JsonElement msg, string name, ref long value)
    {
        if (!long.TryParse(Text(msg, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return false;
        value = v;
        return true;
    }
}
