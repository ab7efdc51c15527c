using System;
using System.Collections.Generic;
using System.Globalization;

namespace Hcc.Module.Tropo;

/// <summary>The module's own status text in English and Spanish, keyed like the FT8 lines it stands in for.</summary>
public static class Q65Text
{
    /// <summary>The keys this module owns. Every one must exist in both languages.</summary>
    public static IReadOnlyCollection<string> Keys => En.Keys;

    /// <summary>
    /// Only English is checked, because English defines the module's key set.
    /// </summary>
    public static bool Has(string key) => En.ContainsKey(key);

    /// <summary>
    /// <paramref name="lang"/> "es" picks Spanish, anything else English. A key missing from the
    /// chosen language falls back to English, then to the key itself; a format that does not fit
    /// <paramref name="args"/> returns the unformatted text.
    /// </summary>
    public static string T(string lang, string key, params object[] args)
    {
        // "es" is matched ignoring case, and a null lang picks English. A key missing from Spanish
        // falls back to English, then to the key text itself.
        var raw = (string.Equals(lang, "es", StringComparison.OrdinalIgnoreCase) ? Es : En).TryGetValue(key, out var v)
            ? v : En.TryGetValue(key, out var e) ? e : key;
        // With no arguments the text comes back as stored, placeholders such as {0} included.
        if (args.Length == 0) return raw;
        // Invariant culture keeps numbers formatted the same in both languages. A placeholder
        // beyond the arguments given, like {1} with one argument, throws here and yields the raw
        // text.
        try { return string.Format(CultureInfo.InvariantCulture, raw, args); }
        catch (FormatException) { return raw; }
    }

    /// <summary>
    /// Keys are ordinal and case-sensitive. This table is the one Keys and Has read, so a key added
    /// only in Spanish is never listed.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["ft8.statusWait"]  = "Q65 · double-click a station · Enable Tx · listening does not transmit",
        ["ft8.ready"]       = "Ready",
        ["ft8.autoFor"]     = "Answering {0}",
        ["ft8.callingFor"]  = "Calling {0}",
        ["ft8.reportFrom"]  = "Report from {0}: {1}",
        ["ft8.rReportFrom"] = "R-report from {0}",
        ["ft8.gridFrom"]    = "Locator {0} from {1}",
        ["ft8.qsoLoggedFor"] = "QSO logged · {0}",
        ["ft8.enableTx"]    = "Enable Tx",
        ["ft8.enableTxFor"] = "Enable Tx · {0}",

        ["ft8.ft4NeedsDll"]  = "Q65 needs hcc_q65.dll in the module's folder",
        ["core.decodeNoCall"] = "No call in that line",
        ["q65.needsDll"]      = "Q65 needs hcc_q65.dll in the module's folder",
        ["q65.txOff"]       = "Tx off",
        ["q65.halted"]      = "Tx halted",
        ["q65.logNeedDx"]   = "No DX to log: answer or pick a station first",
        ["q65.noRotor"]     = "No rotor",
        ["q65.notCall"]     = "Not a call",
        ["q65.engineDown"]  = "The Q65 engine is not running",
    };

    /// <summary>
    /// Each English key needs an entry here, or Spanish users see the English text.
    /// </summary>
    private static readonly Dictionary<string, string> Es = new(StringComparer.Ordinal)
    {
        ["ft8.statusWait"]  = "Q65 · doble clic en una estación · Activar Tx · escuchar no transmite",
        ["ft8.ready"]       = "Listo",
        ["ft8.autoFor"]     = "Respondiendo a {0}",
        ["ft8.callingFor"]  = "Llamando a {0}",
        ["ft8.reportFrom"]  = "Reporte de {0}: {1}",
        ["ft8.rReportFrom"] = "R-reporte de {0}",
        ["ft8.gridFrom"]    = "Localizador {0} de {1}",
        ["ft8.qsoLoggedFor"] = "QSO registrado · {0}",
        ["ft8.enableTx"]    = "Activar Tx",
        ["ft8.enableTxFor"] = "Activar Tx · {0}",

        ["ft8.ft4NeedsDll"]  = "Q65 necesita hcc_q65.dll en la carpeta del módulo",
        ["core.decodeNoCall"] = "No hay indicativo en esa línea",
        ["q65.needsDll"]      = "Q65 necesita hcc_q65.dll en la carpeta del módulo",
        ["q65.txOff"]       = "Tx desactivado",
        ["q65.halted"]      = "Tx parado",
        ["q65.logNeedDx"]   = "No hay DX para registrar: responde o elige una estación primero",
        ["q65.noRotor"]     = "Sin rotor",
        ["q65.notCall"]     = "No es un indicativo",
        ["q65.engineDown"]  = "El motor Q65 no está en marcha",
    };
}
