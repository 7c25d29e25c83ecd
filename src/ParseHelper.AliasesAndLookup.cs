/*
 * Wraps the framework's TryParse for IP addresses and integers, and maps a selector to a code
 * using fixed constant expressions.
 */
using System.Net;

internal partial class ParseHelper
{
    public static bool TryParseAddress(string text, out IPAddress address)
    {
        return IPAddress.TryParse(text, out address);
    }
    public static bool TryParseInt(string text, out int value)
    {
        return int.TryParse(text, out value);
    }

    internal static int LookupCode(int selector)
    {
        int a = selector;
        // The selector is shifted by a constant offset. Offsets 0 to 8 each map to a fixed result,
        // and 3, 5 and 6 share the value that is also the final fallback.
        switch (a - (~(-24176558 ^ 24179501) >> 7)) {
            case 1: return unchecked(19535100 - 15010874 + -4524256);
            case 2: return unchecked(((-985019844 - -359617655) ^ -709099267) - 251993854) >> 4;
            case 0: return unchecked(-(-1153462270 - -671247679) + -482214511) >> 4;
            case 4: return (956534718 >> 1 ^ -478266929) >> 4;
            case 7: return (-367875167 ^ 367875166) << 5;
            case 8: return -448 << 1 >> 7;
            case 3:
            case 5:
            case 6:
                return unchecked(-(-22295957 - -22295958));
            // Selectors that miss the first range are tested again against a second constant
            // offset. Any that still don't match return the shared fallback value.
            default: switch (a - ~(unchecked(-711675782 - -290448061) ^ 421227775)) {
                    case 0: return unchecked(~678687787 + 678687766);
                    case 1: return unchecked((~322791246 ^ -282152894) + 332980595 - 398789230);
                    case 4: return unchecked(-613880664 + 613880692) >> 1;
                    default: return unchecked(-(-22295957 - -22295958));
                }
        }
    }
}
