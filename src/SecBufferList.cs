/*
 * Collects SecBuffer entries in managed memory and copies them into unmanaged memory as a
 * contiguous SecBuffer array described by a SecBufferDesc, the shape the Secur32 message and
 * context calls take. Callers Add buffers, marshal them with ToNativePointer or ToDescriptor, and
 * may Clear and refill the list; ReadBuffers walks the same layout back into managed structs.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class SecBufferList
{
	private List<SspiNative.SecBuffer> buffers = new List<SspiNative.SecBuffer>();

	public void Add(SspiNative.SecBuffer buffer)
	{
		buffers.Add(buffer);
	}

	public void Clear()
	{
		buffers.Clear();
	}

	/// <summary>
	/// Each buffer is written at offset size*i in one allocation. Then a descriptor pointing at
	/// that array is written into a second allocation, and its address is returned. For example,
	/// three 16-byte entries land at offsets 0, 16 and 32. Neither block is released here.
	/// </summary>
	public nint ToNativePointer(uint version)
	{
		int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		nint array = Marshal.AllocHGlobal(size * buffers.Count + 1);
		descriptor.Version = SspiNative.SecBufferVersion;
		descriptor.BufferCount = (uint)buffers.Count;
		descriptor.Buffers = array;
		for (int i = 0; i < buffers.Count; i++)
		{
			Marshal.StructureToPtr(buffers[i], new nint(array.ToInt64() + size * i), fDeleteOld: false);
		}
		nint pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
		Marshal.StructureToPtr(descriptor, pointer, fDeleteOld: false);
		return pointer;
	}

	/// <summary>
	/// Uses the same array layout as ToNativePointer, but returns the descriptor by value with the
	/// given version, so only the buffer array lives in unmanaged memory.
	/// </summary>
	public SspiNative.SecBufferDesc ToDescriptor(uint version)
	{
		int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		nint array = Marshal.AllocHGlobal(size * buffers.Count + 1);
		descriptor.Version = version;
		descriptor.BufferCount = (uint)buffers.Count;
		descriptor.Buffers = array;
		for (int i = 0; i < buffers.Count; i++)
		{
			Marshal.StructureToPtr(buffers[i], new nint(array.ToInt64() + size * i), fDeleteOld: false);
		}
		return descriptor;
	}

	/// <summary>
	/// Reads BufferCount entries from the descriptor's Buffers address, stepping by the marshaled
	/// SecBuffer size. The data each entry points to is left where it is.
	/// </summary>
	public static SspiNative.SecBuffer[] ReadBuffers(nint descriptorPointer)
	{
		List<SspiNative.SecBuffer> list = new List<SspiNative.SecBuffer>();
		SspiNative.SecBufferDesc descriptor = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
		int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		for (int i = 0; i < (long)descriptor.BufferCount; i++)
		{
			SspiNative.SecBuffer buffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(new nint(descriptor.Buffers.ToInt64() + size * i), typeof(SspiNative.SecBuffer));
			list.Add(buffer);
		}
		return list.ToArray();
	}
}
