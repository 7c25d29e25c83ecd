/// <summary>
/// Copies a list of SecBuffer values into unmanaged memory as a SecBufferDesc that native security
/// calls can read or fill, reads the updated buffers back, and releases that memory. A caller adds
/// buffers and builds either a descriptor value (CreateDescriptor) or a pointer to one
/// (CreateDescriptorPointer). It passes the result to a native call, may read it with ReadBuffers,
/// and then frees it with the matching Free method. Each build allocates fresh blocks, so each
/// build needs its own free.
/// </summary>
internal class SspiBufferList
{
    System.Collections.Generic.List<SspiNative.SecBuffer> buffers = new System.Collections.Generic.List<SspiNative.SecBuffer>();

    public void AddBuffer(SspiNative.SecBuffer buffer)
    {
        buffers.Add(buffer);
    }

    public void ClearBuffers()
    {
        buffers.Clear();
    }

    public System.IntPtr CreateDescriptorPointer(uint version)
    {
        System.IntPtr bufferArray = System.IntPtr.Zero;
        SspiNative.SecBufferDesc pstructSecurityBundle = new SspiNative.SecBufferDesc();
        int i;
        int structsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
        // The SecBuffer structs sit end to end: with three buffers and a 16-byte SecBuffer in a
        // 64-bit process, the entries start at offsets 0, 16 and 32. With an empty list the
        // allocation is one byte, so Buffers is still non-zero and must be freed.
        bufferArray = System.Runtime.InteropServices.Marshal.AllocHGlobal(structsize * buffers.Count + 1);
        for (i = 0; i < buffers.Count; i++)
        {
            // The flag is false because the new block holds no earlier structure to release. Only
            // the Buffer pointer is copied, so the data it points at stays owned by the caller.
            System.Runtime.InteropServices.Marshal.StructureToPtr(
                buffers[i],
                new System.IntPtr(bufferArray.ToInt64() + (structsize * i)),
                false);
        }

        pstructSecurityBundle.BufferCount = (uint)buffers.Count;
        pstructSecurityBundle.Buffers = bufferArray;
        pstructSecurityBundle.Version = SspiNative.SecBufferVersion;
        // A second block holds the descriptor itself, and FreeDescriptorPointer releases both
        // blocks.
        System.IntPtr pBundleData = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
        System.Runtime.InteropServices.Marshal.StructureToPtr(pstructSecurityBundle, pBundleData, false);
        return pBundleData;
    }

    public SspiNative.SecBufferDesc CreateDescriptor(uint version)
    {
        System.IntPtr bufferArray = System.IntPtr.Zero;
        SspiNative.SecBufferDesc pstructSecurityBundle = new SspiNative.SecBufferDesc();
        int i;
        int structsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
        bufferArray = System.Runtime.InteropServices.Marshal.AllocHGlobal(structsize * buffers.Count + 1);
        for (i = 0; i < buffers.Count; i++)
        {
            System.Runtime.InteropServices.Marshal.StructureToPtr(
                buffers[i],
                new System.IntPtr(bufferArray.ToInt64() + (structsize * i)),
                false);
        }

        pstructSecurityBundle.BufferCount = (uint)buffers.Count;
        pstructSecurityBundle.Buffers = bufferArray;
        pstructSecurityBundle.Version = version;
        // Only the buffer array is unmanaged here, so the returned value must go to
        // FreeDescriptor.
        return pstructSecurityBundle;
    }

    public static void FreeDescriptor(ref SspiNative.SecBufferDesc descriptor)
    {
        // The ref parameter lets this zero the caller's copy, so a repeated call does nothing.
        if (descriptor.Buffers != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(descriptor.Buffers);
            descriptor.Buffers = System.IntPtr.Zero;
        }

        descriptor.BufferCount = 0;
    }

    public static void FreeDescriptorPointer(ref System.IntPtr descriptorPointer)
    {
        // A zero pointer returns early, and the caller's pointer is zeroed at the end, so a second
        // call also does nothing.
        if (descriptorPointer == System.IntPtr.Zero)
        {
            return;
        }

        // The descriptor is read back to find the buffer array before the outer block is freed.
        // The data each SecBuffer points at is not released here.
        SspiNative.SecBufferDesc pstructSecurityBundle = (SspiNative.SecBufferDesc)System.Runtime.InteropServices.Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
        if (pstructSecurityBundle.Buffers != System.IntPtr.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pstructSecurityBundle.Buffers);
            pstructSecurityBundle.Buffers = System.IntPtr.Zero;
        }

        System.Runtime.InteropServices.Marshal.FreeHGlobal(descriptorPointer);
        descriptorPointer = System.IntPtr.Zero;
    }

    /// <summary>
    /// Copies each SecBuffer out at the same offsets the build methods used, typically after a
    /// native call has updated them. The descriptor memory is left for the caller to free.
    /// </summary>
    public static SspiNative.SecBuffer[] ReadBuffers(System.IntPtr descriptorPointer)
    {
        SspiNative.SecBufferDesc pstructSecurityBundle = (SspiNative.SecBufferDesc)System.Runtime.InteropServices.Marshal.PtrToStructure(descriptorPointer, typeof(SspiNative.SecBufferDesc));
        int structsize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SspiNative.SecBuffer));
        int i;
        System.Collections.Generic.List<SspiNative.SecBuffer> securityBuffers = new System.Collections.Generic.List<SspiNative.SecBuffer>();
        for (i = 0; i < pstructSecurityBundle.BufferCount; i++)
        {
            SspiNative.SecBuffer securityBuffer = (SspiNative.SecBuffer)System.Runtime.InteropServices.Marshal.PtrToStructure(
                    new System.IntPtr(((System.IntPtr)pstructSecurityBundle.Buffers).ToInt64() + (structsize * i)),
                    typeof(SspiNative.SecBuffer));
            securityBuffers.Add(securityBuffer);
        }

        return securityBuffers.ToArray();
    }
}
