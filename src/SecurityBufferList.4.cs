/*
 * Gathers SSPI SecBuffer structs and copies them into unmanaged memory in the SecBufferDesc layout
 * that Secur32 calls take. ToNativeDescriptor returns a pointer to an unmanaged descriptor plus
 * its array, released by FreeDescriptor(ref IntPtr). ToDescriptor returns the descriptor by value
 * over an unmanaged array, released by FreeDescriptor(ref SecBufferDesc). ReadBuffers copies a
 * descriptor's array back into managed structs. No method here frees the data that each
 * SecBuffer.Buffer points to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class SecurityBufferList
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

	public IntPtr ToNativeDescriptor(uint version)
	{
		// Structs are laid back to back at bufferSize strides: with 64-bit pointers a SecBuffer is
		// 16 bytes, so buffer i=1 is written at offset 16.
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		IntPtr bufferArray = Marshal.AllocHGlobal(bufferSize * buffers.Count + 1);
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		descriptor.BufferCount = (uint)buffers.Count;
		descriptor.Buffers = bufferArray;
		descriptor.Version = SspiNative.SecbufferVersion;
		for (int i = 0; i < buffers.Count; i++)
		{
			// fDeleteOld is false because freshly allocated memory holds no earlier structure to
			// release.
			Marshal.StructureToPtr(buffers[i], new IntPtr(bufferArray.ToInt64() + bufferSize * i), fDeleteOld: false);
		}
		IntPtr result = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
		Marshal.StructureToPtr(descriptor, result, fDeleteOld: false);
		return result;
	}

	/// <summary>
	/// The result is a snapshot of the list, so later Add or Clear calls do not change a descriptor
	/// already built.
	/// </summary>
	public SspiNative.SecBufferDesc ToDescriptor(uint version)
	{
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		IntPtr bufferArray = Marshal.AllocHGlobal(bufferSize * buffers.Count + 1);
		SspiNative.SecBufferDesc descriptor = default(SspiNative.SecBufferDesc);
		descriptor.BufferCount = (uint)buffers.Count;
		descriptor.Buffers = bufferArray;
		descriptor.Version = version;
		for (int i = 0; i < buffers.Count; i++)
		{
			Marshal.StructureToPtr(buffers[i], new IntPtr(bufferArray.ToInt64() + bufferSize * i), fDeleteOld: false);
		}
		return descriptor;
	}

	public static void FreeDescriptor(ref SspiNative.SecBufferDesc descriptor)
	{
		if (IntPtr.Zero != descriptor.Buffers)
		{
			Marshal.FreeHGlobal(descriptor.Buffers);
			descriptor.Buffers = IntPtr.Zero;
		}
		descriptor.BufferCount = 0u;
	}

	public static void FreeDescriptor(ref IntPtr descriptorPointer)
	{
		if (!(descriptorPointer == IntPtr.Zero))
		{
			// The descriptor is read back to find the array pointer, so both unmanaged blocks are
			// released.
			SspiNative.SecBufferDesc descriptor = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
			if (IntPtr.Zero != descriptor.Buffers)
			{
				Marshal.FreeHGlobal(descriptor.Buffers);
				descriptor.Buffers = IntPtr.Zero;
			}
			Marshal.FreeHGlobal(descriptorPointer);
			descriptorPointer = IntPtr.Zero;
		}
	}

	public static SspiNative.SecBuffer[] ReadBuffers(IntPtr descriptorPointer)
	{
		List<SspiNative.SecBuffer> list = new List<SspiNative.SecBuffer>();
		int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
		SspiNative.SecBufferDesc descriptor = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
		// BufferCount and the array are read as they stand now, so the result reflects whatever a
		// native call last wrote there.
		for (int i = 0; i < descriptor.BufferCount; i++)
		{
			SspiNative.SecBuffer item = (SspiNative.SecBuffer)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + bufferSize * i), typeof(SspiNative.SecBuffer));
			list.Add(item);
		}
		return list.ToArray();
	}
}
