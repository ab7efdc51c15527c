namespace HamCommandCenter.Core;

public sealed partial class Ft8AudioEngine
{
    /// <summary>A level change inside the last 100 ms that is still to be raised.</summary>
    private bool _vuHeld;

    /// <summary>Peak level (0–100) of the newest receive or transmit block; an empty transmit block means silence.</summary>
    private void NoteVu(bool receive, ReadOnlySpan<short> pcm)
    {
        var peak = 0;
        foreach (var v in pcm) peak = Math.Max(peak, Math.Abs((int)v));
        var vu = Math.Clamp((int)Math.Round(peak * (100d / 32768)), 0, 100);
        var now = Environment.TickCount64;
        bool raise;
        lock (_gate)
        {
            // Raises at most once per 100 ms. A change seen inside that window is remembered in
            // _vuHeld and raised by a later block once the window has passed.
            var due = _vuHeld || (receive ? _rxVu : _txVu) != vu;
            raise = due && now - _vuTick >= 100;
            if (receive) _rxVu = vu; else _txVu = vu;
            _vuHeld = due && !raise;
            if (raise) _vuTick = now;
        }
        if (raise) LevelsChanged?.Invoke();
    }
}
