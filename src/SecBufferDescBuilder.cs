/*
 * Collects SecBuffer structs in a managed list and copies them into unmanaged memory as a
 * SecBufferDesc whose Buffers field points at the entries, placed one after another.
 * ToNativePointer allocates both the entry array and the descriptor and returns a pointer to the
 * descriptor. ToDesc returns the descriptor by value, so only the array is allocated. FreePointer
 * and FreeDesc release what those two produce. ReadBuffers copies the entries back out of a
 * descriptor pointer, so Size and Type values that native code changed become visible.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class SecBufferDescBuilder {
	/// <summary>
	/// Entries are kept in insertion order, and that order becomes their order in native memory.
	/// </summary>
	private List<SspiNative.SecBuffer> _buffers = new List<SspiNative.SecBuffer>();

	public void Add(SspiNative.SecBuffer buffer) {
		_buffers.Add(buffer);
	}

	public void Clear() {
		_buffers.Clear();
	}

	public IntPtr ToNativePointer(uint version) {
		SspiNative.SecBufferDesc desc = default(SspiNative.SecBufferDesc);
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		desc.Version = SspiNative.SecBufferVersion;
		// The size is count times entry size plus one byte, so an empty list still gets a one-byte
		// allocation rather than zero; with two entries of 16 bytes that is 33.
		IntPtr buffers = Marshal.AllocHGlobal(bufferSize * _buffers.Count + 1);
		desc.Buffers = buffers;
		desc.Count = (uint)_buffers.Count;
		for (int i = 0; i < _buffers.Count; i++) {
			// Entry i goes at byte offset bufferSize * i, and fDeleteOld is false because the
			// target memory is freshly allocated and holds no earlier structure.
			Marshal.StructureToPtr(_buffers[i], new IntPtr(buffers.ToInt64() + bufferSize * i), fDeleteOld: false);
		}
		// The descriptor itself also lives in unmanaged memory, so the caller owns two allocations
		// and must release both through FreePointer.
		IntPtr descPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
		Marshal.StructureToPtr(desc, descPointer, fDeleteOld: false);
		return descPointer;
	}

	public SspiNative.SecBufferDesc ToDesc(uint version) {
		SspiNative.SecBufferDesc result = default(SspiNative.SecBufferDesc);
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		// Only the entry array is unmanaged here; the returned struct must later go to FreeDesc,
		// or the array leaks.
		IntPtr buffers = Marshal.AllocHGlobal(bufferSize * _buffers.Count + 1);
		result.Count = (uint)_buffers.Count;
		result.Version = version;
		result.Buffers = buffers;
		for (int i = 0; i < _buffers.Count; i++) {
			Marshal.StructureToPtr(_buffers[i], new IntPtr(buffers.ToInt64() + bufferSize * i), fDeleteOld: false);
		}
		return result;
	}

	/// <summary>
	/// Frees only the entry array, not any memory the entries' own Buffer pointers refer to;
	/// clearing Buffers through ref makes a second call do nothing.
	/// </summary>
	public static void FreeDesc(ref SspiNative.SecBufferDesc desc) {
		if (desc.Buffers != IntPtr.Zero) {
			Marshal.FreeHGlobal(desc.Buffers);
			desc.Buffers = IntPtr.Zero;
		}
		desc.Count = 0u;
	}

	public static void FreePointer(ref IntPtr descPointer) {
		if (descPointer == IntPtr.Zero) {
			return;
		}
		// The descriptor is read back from unmanaged memory to find the array pointer it holds,
		// and only then is the descriptor block freed.
		SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descPointer, typeof(SspiNative.SecBufferDesc));
		if (desc.Buffers != IntPtr.Zero) {
			Marshal.FreeHGlobal(desc.Buffers);
			desc.Buffers = IntPtr.Zero;
		}
		Marshal.FreeHGlobal(descPointer);
		descPointer = IntPtr.Zero;
	}

	/// <summary>
	/// descPointer must point at a valid descriptor; a Count of 0 yields an empty array.
	/// </summary>
	public static SspiNative.SecBuffer[] ReadBuffers(IntPtr descPointer) {
		List<SspiNative.SecBuffer> list = new List<SspiNative.SecBuffer>();
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descPointer, typeof(SspiNative.SecBufferDesc));
		for (int i = 0; i < (long)(ulong)desc.Count; i++) {
			SspiNative.SecBuffer buffer = (SspiNative.SecBuffer)Marshal.PtrToStructure(new IntPtr(desc.Buffers.ToInt64() + bufferSize * i), typeof(SspiNative.SecBuffer));
			list.Add(buffer);
		}
		return list.ToArray();
	}
}
