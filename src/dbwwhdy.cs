// Stand-in for the Huffman helpers of DeflateDecoder.Inflater (DeflateDecoder.cs), declared nowhere in
// the code. DeflateDecoder serves only ResourceDecryptor, which unpacks the hidden-string resource;
// that resource is not in the repo and no working decoder for it is written here, so every member
// below refuses. The types above only let DeflateDecoder compile.

/// <summary>One symbol's code length and its canonical code.</summary>
internal struct dbwwhea
{
    public int zeecmbej;
    public int zeecmbek;
}

/// <summary>A node of a Huffman tree: a leaf carries its symbol.</summary>
internal sealed class dbwwheb
{
    public bool zeecmbej;
    public int zeecmbek;
    public dbwwheb zeecmbet;
    public dbwwheb zeecmbeu;
}

/// <summary>The literal/length tree and the distance tree of one block.</summary>
internal sealed class dbwwhec
{
    public dbwwheb zeecmbej;
    public dbwwheb zeecmbek;
}

internal static class dbwwhdy
{
    public static int[] zeecmbeo => throw Refused();
    public static int[] zeecmber => throw Refused();
    public static int[] zeecmbes => throw Refused();
    public static dbwwhec zeecmben => throw Refused();

    public static void zwpxxbiw(int symbol, out int baseLength, out int extraBits) => throw Refused();
    public static dbwwhea[] zwpxxbir(int[] lengths) => throw Refused();
    public static void zwpxxbis(dbwwhea[] heights) => throw Refused();
    public static dbwwheb zwpxxbiu(dbwwhea[] heights) => throw Refused();
    public static dbwwhec zwpxxbit(dbwwhea[] lenTreeHeights, dbwwhea[] distTreeHeights) => throw Refused();

    private static System.NotSupportedException Refused()
    {
        return new System.NotSupportedException("The hidden-string resource is not in the repo; no decoder for it is provided.");
    }
}
