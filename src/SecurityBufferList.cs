/*
 * Builds SSPI buffer descriptors in unmanaged memory from a managed list of SecurityBuffer
 * entries, and reads them back. Callers Add entries, then call AllocateDescriptorPointer or
 * AllocateDescriptor, and each copies the entries into one HGlobal array that the descriptor's
 * Buffers field points at. Memory from AllocateDescriptorPointer goes to FreeDescriptorPointer,
 * and a descriptor from AllocateDescriptor goes to FreeDescriptor. Neither free routine releases
 * the data blocks that individual entries point to. ReadBuffers copies the entries behind a
 * descriptor pointer back into managed structs, such as after a native call has updated them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal class SecurityBufferList
{
    public void Add( SspiNative.SecurityBuffer buffer )
    {
        this.buffers.Add( buffer );
    }

    public void Clear()
    {
        this.buffers.Clear();
    }

    public IntPtr AllocateDescriptorPointer( uint version )
    {
        int bufferSize = Marshal.SizeOf( typeof( SspiNative.SecurityBuffer ) );

        IntPtr bufferArray = IntPtr.Zero;
        SspiNative.SecurityBufferDescriptor descriptor = new SspiNative.SecurityBufferDescriptor();

        // On a 64-bit process each entry is 16 bytes (two 32-bit fields plus an 8-byte pointer),
        // so three entries take 16*3+1 = 49 bytes; with no entries one byte is still allocated and
        // BufferCount is 0.
        bufferArray = Marshal.AllocHGlobal( bufferSize * this.buffers.Count + 1 );
        descriptor.Buffers = bufferArray;
        descriptor.Version = SspiNative.SecurityBufferVersion;
        descriptor.BufferCount = (uint)this.buffers.Count;

        for( int i = 0; i < this.buffers.Count; i++ )
        {
            // Entries are copied in list order at consecutive bufferSize offsets, the array layout
            // the native side walks for BufferCount items; false skips releasing old contents
            // because the block is freshly allocated.
            Marshal.StructureToPtr( this.buffers[ i ], new IntPtr( bufferArray.ToInt64() + bufferSize * i ), false );
        }

        IntPtr securBuff;

        // The descriptor itself lives in a second HGlobal block, so the caller owns two
        // allocations, and FreeDescriptorPointer releases both.
        securBuff = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( SspiNative.SecurityBufferDescriptor ) ) );
        Marshal.StructureToPtr( descriptor, securBuff, false );

        return securBuff;
    }

    /// <summary>
    /// Builds the same entry array as AllocateDescriptorPointer but returns the descriptor by value
    /// with the caller's version; only its array is unmanaged, and FreeDescriptor releases it.
    /// </summary>
    public SspiNative.SecurityBufferDescriptor AllocateDescriptor( uint version )
    {
        int bufferSize = Marshal.SizeOf( typeof( SspiNative.SecurityBuffer ) );
        IntPtr bufferArray = IntPtr.Zero;
        SspiNative.SecurityBufferDescriptor descriptor = new SspiNative.SecurityBufferDescriptor();

        bufferArray = Marshal.AllocHGlobal( bufferSize * this.buffers.Count + 1 );
        descriptor.Buffers = bufferArray;
        descriptor.Version = version;
        descriptor.BufferCount = (uint) this.buffers.Count;

        for( int i = 0; i < this.buffers.Count; i++ )
        {
            Marshal.StructureToPtr( this.buffers[ i ], new IntPtr( bufferArray.ToInt64() + bufferSize * i ), false );
        }

        return descriptor;
    }

    /// <summary>
    /// Works through ref, so zeroing the pointer and count makes a second call on the same
    /// descriptor do nothing.
    /// </summary>
    public static void FreeDescriptor( ref SspiNative.SecurityBufferDescriptor descriptor )
    {
        if( descriptor.Buffers != IntPtr.Zero )
        {
            Marshal.FreeHGlobal( descriptor.Buffers );
            descriptor.Buffers = IntPtr.Zero;
        }

        descriptor.BufferCount = 0;
    }

    public static void FreeDescriptorPointer( ref IntPtr descriptorPointer )
    {
        if( descriptorPointer == IntPtr.Zero )
            return;

        // The descriptor is read back from unmanaged memory to learn where its entry array lives
        // before both blocks are freed.
        SspiNative.SecurityBufferDescriptor descriptor = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure( descriptorPointer, typeof( SspiNative.SecurityBufferDescriptor ) );

        if (descriptor.Buffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = IntPtr.Zero;
        }

        Marshal.FreeHGlobal(descriptorPointer);
        // Zeroing the caller's variable makes a repeated call return early instead of freeing
        // again.
        descriptorPointer = IntPtr.Zero;
    }

    /// <summary>
    /// Copies every entry, including Size, BufferType and Buffer as the native side left them, into
    /// a new array; nothing is freed, and the pointer is dereferenced without a zero check.
    /// </summary>
    public static SspiNative.SecurityBuffer [] ReadBuffers( IntPtr descriptorPointer )
    {
        List<SspiNative.SecurityBuffer> list = new List<SspiNative.SecurityBuffer>();
        int bufferSize = Marshal.SizeOf(typeof(SspiNative.SecurityBuffer));
        SspiNative.SecurityBufferDescriptor securBuff = (SspiNative.SecurityBufferDescriptor)Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecurityBufferDescriptor));

        for (int ix = 0; ix < (int)securBuff.BufferCount; ix ++)
        {
            SspiNative.SecurityBuffer token = (SspiNative.SecurityBuffer)Marshal.PtrToStructure(new IntPtr(((IntPtr)securBuff.Buffers).ToInt64() + bufferSize*ix), typeof(SspiNative.SecurityBuffer));
            list.Add(token);
        }

        return list.ToArray();
    }

    private List<SspiNative.SecurityBuffer> buffers = new List<SspiNative.SecurityBuffer>();
}
