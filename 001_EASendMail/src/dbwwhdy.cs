// Huffman helpers of DeflateDecoder.Inflater (DeflateDecoder.cs), declared nowhere in the code and
// written from the Inflater's calls: the symbol meanings it decodes are those of RFC 1951
// (257+HLIT, 1+HDIST, 4+HCLEN, code-length symbols 16/17/18, 256 = end, 257..285 = lengths), so
// the tables below are that format's. They only build trees; no resource ships with the code.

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
    // Order in which the code-length code lengths are stored.
    public static readonly int[] zeecmbeo = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

    // Base distance and extra bits of the distance symbols 0..29.
    public static readonly int[] zeecmber = { 1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577 };
    public static readonly int[] zeecmbes = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };

    private static readonly int[] lengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
    private static readonly int[] lengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };

    // The fixed trees of block type 1.
    public static readonly dbwwhec zeecmben = FixedTrees();

    private static dbwwhec FixedTrees()
    {
        int[] lit = new int[288];
        for (int i = 0; i < 288; i++)
        {
            lit[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
        }
        int[] dist = new int[30];
        for (int i = 0; i < 30; i++)
        {
            dist[i] = 5;
        }
        return zwpxxbit(zwpxxbir(lit), zwpxxbir(dist));
    }

    /// <summary>Base length and extra bits of a length symbol (257..285).</summary>
    public static void zwpxxbiw(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = lengthBase[symbol - 257];
        extraBits = lengthExtra[symbol - 257];
    }

    /// <summary>Code lengths to entries with their canonical codes.</summary>
    public static dbwwhea[] zwpxxbir(int[] lengths)
    {
        dbwwhea[] heights = new dbwwhea[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
        {
            heights[i].zeecmbek = lengths[i];
        }
        zwpxxbis(heights);
        return heights;
    }

    /// <summary>Gives each entry its canonical code from the code lengths.</summary>
    public static void zwpxxbis(dbwwhea[] heights)
    {
        int maxLength = 0;
        foreach (dbwwhea h in heights)
        {
            if (h.zeecmbek > maxLength) maxLength = h.zeecmbek;
        }
        int[] count = new int[maxLength + 1];
        foreach (dbwwhea h in heights)
        {
            if (h.zeecmbek > 0) count[h.zeecmbek]++;
        }
        int[] next = new int[maxLength + 2];
        int code = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            code = (code + count[bits - 1]) << 1;
            next[bits] = code;
        }
        for (int i = 0; i < heights.Length; i++)
        {
            int len = heights[i].zeecmbek;
            if (len > 0)
            {
                heights[i].zeecmbej = next[len]++;
            }
        }
    }

    /// <summary>Builds the tree; codes are walked from their first (highest) bit.</summary>
    public static dbwwheb zwpxxbiu(dbwwhea[] heights)
    {
        dbwwheb root = new dbwwheb();
        for (int symbol = 0; symbol < heights.Length; symbol++)
        {
            int len = heights[symbol].zeecmbek;
            if (len == 0)
            {
                continue;
            }
            dbwwheb node = root;
            for (int bit = len - 1; bit >= 0; bit--)
            {
                if (((heights[symbol].zeecmbej >> bit) & 1) != 0)
                {
                    node = node.zeecmbeu ?? (node.zeecmbeu = new dbwwheb());
                }
                else
                {
                    node = node.zeecmbet ?? (node.zeecmbet = new dbwwheb());
                }
            }
            node.zeecmbej = true;
            node.zeecmbek = symbol;
        }
        return root;
    }

    public static dbwwhec zwpxxbit(dbwwhea[] lenTreeHeights, dbwwhea[] distTreeHeights)
    {
        return new dbwwhec { zeecmbej = zwpxxbiu(lenTreeHeights), zeecmbek = zwpxxbiu(distTreeHeights) };
    }
}
