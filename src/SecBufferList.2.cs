/*
 * Builds the descriptor-plus-array memory layout that SSPI calls take for their input and output
 * buffers. Callers Add SecBuffer values, then call AllocateDescriptor for an unmanaged descriptor
 * pointer or CreateDescriptor for a descriptor value; both copy the current buffers into a new
 * unmanaged array. Each form is released with its matching FreeDescriptor overload. That overload
 * frees the array and, for the pointer form, the descriptor block too, but never the data each
 * SecBuffer points at. ReadBuffers copies the array back out after a native call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static SspiNative;


/////////////////////////////////////
// ******* PRIVATE CLASS *********
//
// You should not use these class 
// directly
/////////////////////////////////////
internal class SecBufferList
{       
    /// <summary>
    /// SecBuffer is a struct, so the list keeps copies: changing a buffer after Add does not change
    /// the stored entry, and the list fixes only the order the entries take in the array.
    /// </summary>
    private List<SecBuffer> _buffers = new List<SecBuffer>();
    
    public void Add(SecBuffer buffer) 
    {
        _buffers.Add(buffer);
    }
    
    public void Clear()
    {
        _buffers.Clear();
    }

    /// <summary>
    /// Returns unmanaged memory owned by the caller, released with FreeDescriptor(ref IntPtr).
    /// Entries are written in list order at a stride of Marshal.SizeOf(SecBuffer); with 16-byte
    /// entries in a 64-bit process, three buffers sit at offsets 0, 16 and 32.
    /// </summary>
    public IntPtr AllocateDescriptor(uint version)
    {

        int bufferSize = Marshal.SizeOf(typeof(SecBuffer));
        IntPtr buffersPointer = IntPtr.Zero;
        SecBufferDesc descriptor = new SecBufferDesc();

        buffersPointer = Marshal.AllocHGlobal(bufferSize * _buffers.Count + 1);
        for (int index = 0; index < _buffers.Count; index++)
        {      
            // fDeleteOld is false because the freshly allocated memory holds no earlier structure
            // to release.
            Marshal.StructureToPtr(_buffers[index], new IntPtr(buffersPointer.ToInt64() + bufferSize * index), false);
        }

        descriptor.Buffers = buffersPointer;
        descriptor.Count = (uint)_buffers.Count;
        descriptor.Version = SecBufferVersion;

        // The descriptor is also copied into unmanaged memory so it can be passed as an IntPtr to
        // the SspiNative imports that take buffer descriptors.
        IntPtr result = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBufferDesc)));
        Marshal.StructureToPtr(descriptor, result, false);

        return result;
    }

    /// <summary>
    /// Only the buffer array is unmanaged here; the descriptor comes back by value, so every copy
    /// of it shares one array, freed once through FreeDescriptor(ref SecBufferDesc).
    /// </summary>
    public SecBufferDesc CreateDescriptor(uint version)
    {

        int bufferSize = Marshal.SizeOf(typeof(SecBuffer));
        IntPtr buffersPointer = IntPtr.Zero;
        SecBufferDesc descriptor = new SecBufferDesc();
    
        buffersPointer = Marshal.AllocHGlobal(bufferSize * _buffers.Count + 1);
        for (int index = 0; index < _buffers.Count; index++)
        {         
            Marshal.StructureToPtr(_buffers[index], new IntPtr(buffersPointer.ToInt64() + bufferSize * index), false);
        }

        descriptor.Buffers = buffersPointer;
        descriptor.Count = (uint)_buffers.Count;
        descriptor.Version = version;


        return descriptor;
    }

    /// <summary>
    /// Frees only the array; Buffers is reset to zero, so a second call on the same variable frees
    /// nothing.
    /// </summary>
    public static void FreeDescriptor(ref SecBufferDesc descriptor)
    {
        if (descriptor.Buffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }

        descriptor.Count = 0;
    }

    /// <summary>
    /// Reads the descriptor back to find its array, frees the array and then the descriptor block,
    /// and zeroes the caller's pointer so repeat calls return early.
    /// </summary>
    public static void FreeDescriptor(ref IntPtr descriptorPointer)
    {
        if (descriptorPointer == IntPtr.Zero)
        {
            return;
        }
        SecBufferDesc descriptor = (SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(SecBufferDesc));
        if (descriptor.Buffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }

        Marshal.FreeHGlobal(descriptorPointer);
        descriptorPointer = IntPtr.Zero;
    }

    /// <summary>
    /// Expects a live pointer from AllocateDescriptor and uses the Count stored there, so sizes or
    /// types that native code changed show up in the result; the data behind each Buffer is not
    /// copied.
    /// </summary>
    public static SecBuffer[] ReadBuffers(IntPtr descriptorPointer)
    {
        int bufferSize = Marshal.SizeOf(typeof(SecBuffer));
        SecBufferDesc descriptor = (SecBufferDesc)Marshal.PtrToStructure(descriptorPointer, typeof(SecBufferDesc));
        SecBuffer buffer = new SecBuffer();
        List<SecBuffer> buffers = new List<SecBuffer>();

        for (int index = 0; index < descriptor.Count; index++)
        {
            buffer = (SecBuffer)Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + bufferSize * index), typeof(SecBuffer));
            buffers.Add(buffer);
        }
        return buffers.ToArray();
    }
}
