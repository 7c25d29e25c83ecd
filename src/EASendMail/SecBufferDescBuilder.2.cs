/*
 * Packs a list of SecBuffer entries into unmanaged memory as the contiguous array a SecBufferDesc
 * points to, and later frees or reads back such blocks. Callers fill the list with AddBuffer, then
 * call AllocDescPointer to get the descriptor itself in unmanaged memory, or BuildDesc to get it
 * as a managed value. Either way the buffer array lives in HGlobal memory that FreeDescPointer or
 * FreeDesc must release. ReadBuffers copies an array back out after native code has rewritten it.
 * The list keeps its entries until Clear, so the same set can be packed again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

#pragma warning disable 1591
#pragma warning disable 1584,1711,1572,1581,1580
namespace EASendMail {
	internal class SecBufferDescBuilder {
/// <summary>
/// Entries are copied into the list by value, and the order of adds becomes the array order in the
/// descriptor.
/// </summary>
public   void  AddBuffer ( Sspi.SecBuffer buffer )
{
buffers.Add ( buffer ) ;
   }
public   void  Clear ( )
{
buffers.Clear ( ) ;
   }
// SecBufferDesc
public   nint  AllocDescPointer ( uint version )
{
System.IntPtr bufferMemory = new System.IntPtr ( ) ;
Sspi.SecBufferDesc desc = new Sspi.SecBufferDesc ( ) ;
int index = 0 ;
// Marshal.SizeOf gives the unmanaged stride: 16 bytes on 64-bit (4 + 4 + 8), 12 on 32-bit. Entry i
// goes at base + stride * i, so the third entry on 64-bit starts at offset 32.
int bufferSize = Marshal.SizeOf ( typeof ( Sspi.SecBuffer ) ) ;
bufferMemory = Marshal.AllocHGlobal ( bufferSize * buffers.Count + 1 ) ;
desc.Version = Sspi.SecBufferVersion;
desc.BufferCount = ( uint ) buffers.Count;
desc.Buffers = bufferMemory;
for ( index = 0;
index < buffers.Count;
index ++ )
{
// False because the target is freshly allocated memory with nothing in it to release first.
Marshal.StructureToPtr ( buffers [ index ], new System.IntPtr ( ( System.Int64 ) bufferMemory + bufferSize * index ), false ) ;
   }
nint descPointer = Marshal.AllocHGlobal ( Marshal.SizeOf ( typeof ( Sspi.SecBufferDesc ) ) ) ;
// FreeDescPointer later reads the Buffers field back from this block to find the array, so both
// are released together.
Marshal.StructureToPtr ( desc, descPointer, false ) ;
return descPointer ;
   }
/// <summary>
/// Only the buffer array is unmanaged here. Copies of the returned value share one Buffers pointer,
/// so FreeDesc must run on just one of them.
/// </summary>
public   Sspi.SecBufferDesc  BuildDesc ( uint version )
{
System.IntPtr bufferMemory = new System.IntPtr ( ) ;
Sspi.SecBufferDesc desc = new Sspi.SecBufferDesc ( ) ;
int index = 0 ;
int bufferSize = Marshal.SizeOf ( typeof ( Sspi.SecBuffer ) ) ;
bufferMemory = Marshal.AllocHGlobal ( bufferSize * buffers.Count + 1 ) ;
desc.Version = version;
desc.BufferCount = ( uint ) buffers.Count;
desc.Buffers = bufferMemory;
for ( index = 0;
index < buffers.Count;
index ++ )
{
Marshal.StructureToPtr ( buffers [ index ], new System.IntPtr ( ( System.Int64 ) bufferMemory + bufferSize * index ), false ) ;
   }
return desc;
   }
public static   void  FreeDesc ( ref Sspi.SecBufferDesc desc )
{
// Zeroing through ref makes a second FreeDesc on the same variable skip the free.
if ( desc.Buffers != System.IntPtr.Zero )
 {
Marshal.FreeHGlobal ( desc.Buffers ) ;
desc.Buffers = System.IntPtr.Zero;
   }
desc.BufferCount = 0;
   }
public static   void  FreeDescPointer ( ref nint descPointer )
{
// Zero means nothing was allocated. The caller's variable is zeroed below, so repeat calls end
// here.
if ( descPointer == System.IntPtr.Zero )
{
return ;
   }
Sspi.SecBufferDesc desc = ( Sspi.SecBufferDesc ) Marshal.PtrToStructure ( descPointer, typeof ( Sspi.SecBufferDesc ) ) ;
if ( desc.Buffers != System.IntPtr.Zero )
 {
Marshal.FreeHGlobal ( desc.Buffers ) ;
desc.Buffers = System.IntPtr.Zero;
   }
Marshal.FreeHGlobal ( descPointer ) ;
descPointer = System.IntPtr.Zero;
   }
/// <summary>
/// Copies each entry into a managed array without freeing anything, and each Buffer field still
/// points at native memory. With BufferCount 2 on 64-bit it reads at offsets 0 and 16.
/// </summary>
public static   Sspi.SecBuffer [ ]  ReadBuffers ( nint descPointer )
{
int index = 0 ;
Sspi.SecBufferDesc desc = new Sspi.SecBufferDesc ( ) ;
int bufferSize = 0 ;
Sspi.SecBuffer buffer = new Sspi.SecBuffer ( ) ;
System.Collections.Generic.List < Sspi.SecBuffer > result = new List < Sspi.SecBuffer > ( ) ;
desc = ( Sspi.SecBufferDesc ) Marshal.PtrToStructure ( descPointer, typeof ( Sspi.SecBufferDesc ) ) ;
bufferSize = Marshal.SizeOf ( typeof ( Sspi.SecBuffer ) ) ;
for ( index = 0;
index < ( ( System.Int64 ) desc.BufferCount );
index ++ )
{
buffer = ( Sspi.SecBuffer ) Marshal.PtrToStructure ( new System.IntPtr ( ( System.Int64 ) desc.Buffers + bufferSize * index ), typeof ( Sspi.SecBuffer ) ) ;
result.Add ( buffer ) ;
   }
return result.ToArray ( ) ;
   }
/// <summary>
/// Pending entries for the next pack, kept until Clear.
/// </summary>
System.Collections.Generic.List < Sspi.SecBuffer > buffers = new System.Collections.Generic.List < Sspi.SecBuffer > ( ) ;

	}
}
#pragma warning restore 1591
#pragma warning restore 1584,1711,1572,1581,1580
