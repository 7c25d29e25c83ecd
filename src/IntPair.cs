/*
 * Two ints laid out sequentially, so First precedes Second in memory.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct IntPair
{
    public int First;
    public int Second;    
}
