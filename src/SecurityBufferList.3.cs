/// <summary>
/// Converts a list of managed SecBuffer entries into the unmanaged memory that SSPI calls take as a
/// buffer descriptor. Entries are collected with Add and copied into one block of consecutive
/// entries that a SecBufferDesc points at. After a native call has updated them, ReadBuffers copies
/// them back. ToNativeDescriptor pairs with FreeNativeDescriptor and ToDescriptor with
/// FreeDescriptor, and neither free releases the memory an entry's Buffer field points at.
/// </summary>
internal class SecurityBufferList
{
	/// <summary>
	/// Entries reach unmanaged memory only when a descriptor is built, so a later Add or Clear does
	/// not change a descriptor already returned.
	/// </summary>
	private System.Collections.Generic.List<SspiNative.SecBuffer> buffers = new System.Collections.Generic.List<SspiNative.SecBuffer>();

	public void Add(SspiNative.SecBuffer buffer)
	{
		buffers.Add(buffer);
	}

	public void Clear()
	{
		buffers.Clear();
	}

	public nint ToNativeDescriptor(uint version)
	{
		// Entry i sits at base + size * i. In a 64-bit process SecBuffer marshals to 16 bytes (two
		// uints and a pointer), so three entries land at offsets 0, 16 and 32.
		int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		descriptor.Version = SspiNative.SecBufferVersion;
		descriptor.Count = (uint)buffers.Count;
		System.IntPtr memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(size * buffers.Count + 1);
		descriptor.Buffers = memory;
		for (int i = 0; i < buffers.Count; i++)
		{
			System.Runtime.InteropServices.Marshal.StructureToPtr(buffers[i], new System.IntPtr(memory.ToInt64() + size * i), false);
		}
		// The descriptor is copied into a second unmanaged block so native code receives a single
		// pointer. FreeNativeDescriptor frees both blocks, reading the entry pointer back out of
		// this one.
		nint result = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
		System.Runtime.InteropServices.Marshal.StructureToPtr(descriptor, result, false);
		return result;
	}

	public SspiNative.SecBufferDesc ToDescriptor(uint version)
	{
		int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		descriptor.Version = version;
		descriptor.Count = (uint)buffers.Count;
		System.IntPtr memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(size * buffers.Count + 1);
		descriptor.Buffers = memory;
		for (int i = 0; i < buffers.Count; i++)
		{
			System.Runtime.InteropServices.Marshal.StructureToPtr(buffers[i], new System.IntPtr(memory.ToInt64() + size * i), false);
		}
		return descriptor;
	}

	/// <summary>
	/// Works on the caller's copy through ref, so once the pointer and count are zeroed a second
	/// call does nothing.
	/// </summary>
	public static void FreeDescriptor(ref SspiNative.SecBufferDesc descriptor)
	{
		if (descriptor.Buffers != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(descriptor.Buffers);
			descriptor.Buffers = System.IntPtr.Zero;
		}
		descriptor.Count = 0u;
	}

	public static void FreeNativeDescriptor(ref nint descriptorPointer)
	{
		if (descriptorPointer == System.IntPtr.Zero)
		{
			return;
		}
		SspiNative.SecBufferDesc descriptor = (SspiNative.SecBufferDesc)System.Runtime.InteropServices.Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
		if (descriptor.Buffers != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(descriptor.Buffers);
			descriptor.Buffers = System.IntPtr.Zero;
		}
		System.Runtime.InteropServices.Marshal.FreeHGlobal(descriptorPointer);
		descriptorPointer = System.IntPtr.Zero;
	}

	public static SspiNative.SecBuffer[] ReadBuffers(nint descriptorPointer)
	{
		System.Collections.Generic.List<SspiNative.SecBuffer> result = new System.Collections.Generic.List<SspiNative.SecBuffer>();
		SspiNative.SecBufferDesc descriptor = (SspiNative.SecBufferDesc)System.Runtime.InteropServices.Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
		int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		// Reads the descriptor as native code left it, so sizes and types rewritten by a call such
		// as DecryptMessage show up in the returned entries.
		for (int i = 0; i < (long)(ulong)descriptor.Count; i++)
		{
			SspiNative.SecBuffer buffer = (SspiNative.SecBuffer)System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(((System.IntPtr)descriptor.Buffers).ToInt64() + size * i), typeof(SspiNative.SecBuffer));
			result.Add(buffer);
		}
		return result.ToArray();
	}
}
