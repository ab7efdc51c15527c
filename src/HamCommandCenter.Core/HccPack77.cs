using System.Text;

namespace HamCommandCenter.Core;

public static partial class HccFt8Native
{
    /// <summary>Packs a message text into the 77-bit payload; non-zero when the text cannot be carried.</summary>
    public static unsafe int Pack77(string message, byte* payload10)
    {
        fixed (byte* text = Encoding.UTF8.GetBytes((message ?? "") + "\0"))
            return Pack77Ref(text, payload10);
    }
}

public static partial class HccQ65Native
{
    /// <summary>Packs a message text into the 77-bit payload; non-zero when the text cannot be carried.</summary>
    public static unsafe int Pack77(string message, byte* payload10)
    {
        fixed (byte* text = Encoding.UTF8.GetBytes((message ?? "") + "\0"))
            return Pack77Ref(text, payload10);
    }
}
