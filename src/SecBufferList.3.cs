/*
 * Copies a list of SecBuffer entries into unmanaged SecBufferDesc layouts for the SSPI calls in
 * SspiNative, reads results back and releases the memory. A caller Adds buffers and builds a
 * descriptor with CreateDescPointer or CreateDesc. The descriptor is passed to a native call,
 * ReadBuffers reads the results, and the matching FreeDescPointer or FreeDesc releases it. Entries
 * are copied when the descriptor is built, so a later Add or Clear does not touch it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using static SspiNative;
internal class SecBufferList
{
    /// <summary>
    /// Entries are value copies, and the memory their pvBuffer fields point to is never freed here.
    /// </summary>
    private List<SecBuffer> buffers = new List<SecBuffer>();

    public void Add(SecBuffer buf)
    {
        buffers.Add(buf);
    }

    public void Clear()
    {
        buffers.Clear();
    }

    /// <summary>
    /// Makes two unmanaged blocks: the SecBuffer array and a descriptor pointing to it. Pass the
    /// returned pointer to FreeDescPointer, which releases both.
    /// </summary>
    public IntPtr CreateDescPointer(uint type)
    {
        IntPtr ptr = IntPtr.Zero;
        SecBufferDesc secBuffer = new SecBufferDesc();
        int size = Marshal.SizeOf(typeof(SecBuffer));

        ptr = Marshal.AllocHGlobal(size * buffers.Count + 1);

        for (int i = 0; i < buffers.Count; ++i)
        {
            // Entry i goes to ptr + size*i, so with 16-byte entries on 64-bit the third buffer
            // starts at offset 32.
            Marshal.StructureToPtr(buffers[i], new IntPtr(ptr.ToInt64() + size * i), false);
        }

        secBuffer.cBuffers = (uint)buffers.Count;
        secBuffer.ulVersion = SECBUFFER_VERSION;
        secBuffer.pBuffers = ptr;

        IntPtr pSecBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecBufferDesc)));

        Marshal.StructureToPtr(secBuffer, pSecBuffer, false);
        return pSecBuffer;
    }



    /// <summary>
    /// Allocates only the array; the descriptor comes back by value, and FreeDesc must release its
    /// pBuffers.
    /// </summary>
    public SecBufferDesc CreateDesc(uint buftype)
    {
        IntPtr ptr = IntPtr.Zero;
        SecBufferDesc secBuffer = new SecBufferDesc();
        int size = Marshal.SizeOf(typeof(SecBuffer));

        ptr = Marshal.AllocHGlobal(size * buffers.Count + 1);

        for (int i = 0; i < buffers.Count; ++i)
        {
            Marshal.StructureToPtr(buffers[i], new IntPtr(ptr.ToInt64() + size * i), false);
        }

        secBuffer.cBuffers = (uint)buffers.Count;
        secBuffer.ulVersion = buftype;
        secBuffer.pBuffers = ptr;

        return secBuffer;
    }

    public static void FreeDesc(ref SecBufferDesc SecBuffers)
    {
        if (SecBuffers.pBuffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(SecBuffers.pBuffers);
            SecBuffers.pBuffers = IntPtr.Zero;
        }
        SecBuffers.cBuffers = 0;
    }

    public static void FreeDescPointer(ref IntPtr pSecBuffer)
    {
        if (pSecBuffer == IntPtr.Zero)
        {
            return;
        }

        SecBufferDesc SecBuffers = (SecBufferDesc)Marshal.PtrToStructure(pSecBuffer, typeof(SecBufferDesc));

        if (SecBuffers.pBuffers != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(SecBuffers.pBuffers);
            SecBuffers.pBuffers = IntPtr.Zero;
        }

        Marshal.FreeHGlobal(pSecBuffer);
        pSecBuffer = IntPtr.Zero;
    }

    public static SecBuffer[] ReadBuffers(IntPtr pSecBuffer)
    {
        List<SecBuffer> l = new List<SecBuffer>();

        int size = Marshal.SizeOf(typeof(SecBuffer));

        SecBufferDesc sec = (SecBufferDesc)Marshal.PtrToStructure(pSecBuffer, typeof(SecBufferDesc));


        // With cBuffers of zero this returns an empty array; changes to the returned copies do not
        // reach native memory.
        for (int i = 0; i < sec.cBuffers; ++i)
        {
            SecBuffer buffer = (SecBuffer)Marshal.PtrToStructure(new IntPtr(((IntPtr)sec.pBuffers).ToInt64() + size * i), typeof(SecBuffer));

            l.Add(buffer);
        }
        return l.ToArray();
    }

}
