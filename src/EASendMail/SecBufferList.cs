using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace EASendMail
{
    /// <summary>
    /// Interface for SSL Channel buffer list, an internal class, not for external use.
    /// </summary>
    internal class SecBufferList
    {
        /// <summary>
        /// Add a Interop.SecurityBuffer struct to the list.
        /// </summary>
        public void Add(Interop.SecurityBuffer sbuf)
        {
            // The order of Add calls sets the buffer order in the descriptor, which SSPI reads by
            // index.
            m_buffers.Add(sbuf);
        }

        /// <summary>
        /// Remove all buffers from the list.
        /// </summary>
        public void Clear()
        {
            m_buffers.Clear();
        }
        /// <summary>
        /// Create the pointer of Interop.SecurityBuffer struct list
        /// </summary>
        /// <param name="type">The type of buffer to be allocate it's length</param>
        /// <returns>Returns the point of Interop.SecurityBuffer struct list </returns>
        public IntPtr ToPtr(UInt32 type)
        {

            // The type argument is not used; the version is always SECBUFFER_VERSION.
            int strLength = Marshal.SizeOf(typeof(Interop.SecurityBuffer));

            // The structs go into one contiguous array, because SSPI reads pBuffers as an array of
            // cBuffers entries.
            IntPtr pSBufferSec = Marshal.AllocHGlobal((int)(strLength * m_buffers.Count + 1));

            Interop.SecurityBufferDescriptor SBufferDesc = new Interop.SecurityBufferDescriptor();

            SBufferDesc.cBuffers = (UInt32)m_buffers.Count;
            SBufferDesc.pBuffers = pSBufferSec;
            SBufferDesc.ulVersion = Interop.SecurityBufferDescriptor.SECBUFFER_VERSION;

            for (int i = 0; i < m_buffers.Count; i++)
            {
                Marshal.StructureToPtr(m_buffers[i], (new IntPtr(pSBufferSec.ToInt64() + strLength * i)), false);
            }

            // Create secBufferDesc pointer
            {
                // There are two allocations, the descriptor and its array; free both with
                // FreeSecBufferDescPtr, not FreeHGlobal.
                IntPtr pSBufferDesc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Interop.SecurityBufferDescriptor)));
                Marshal.StructureToPtr(SBufferDesc, pSBufferDesc, false);

                return pSBufferDesc;
            }
        }

        /// <summary>
        /// Create the Interop.SecurityBufferDescriptor of the Interop.SecurityBuffer struct list
        /// </summary>
        /// <param name="type">The version of the buffer descriptor</param>
        /// <returns>Returns the Interop.SecurityBufferDescriptor struct</returns>
        public Interop.SecurityBufferDescriptor ToDesc(UInt32 type)
        {
            int strLength = Marshal.SizeOf(typeof(Interop.SecurityBuffer));
            // The caller owns pBuffers and must release it with FreeSecBufferDesc.
            IntPtr pSBufferSec = Marshal.AllocHGlobal((int)(strLength * m_buffers.Count + 1));

            Interop.SecurityBufferDescriptor SBufferDesc = new Interop.SecurityBufferDescriptor();

            SBufferDesc.cBuffers = (UInt32)m_buffers.Count;
            SBufferDesc.pBuffers = pSBufferSec;
            SBufferDesc.ulVersion = type;

            for (int i = 0; i < m_buffers.Count; i++)
            {
                Marshal.StructureToPtr(m_buffers[i], (new IntPtr(pSBufferSec.ToInt64() + strLength * i)), false);
            }

            return SBufferDesc;
        }

        /// <summary>
        /// Free the pointer of Interop.SecurityBuffer struct list
        /// </summary>
        public static void FreeSecBufferDesc(ref Interop.SecurityBufferDescriptor desc)
        {
            if (desc.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(desc.pBuffers);

                desc.pBuffers = IntPtr.Zero;
            }

            desc.cBuffers = 0;
        }

        /// <summary>
        /// Free the pointer of Interop.SecurityBufferDescriptor struct list
        /// </summary>
        public static void FreeSecBufferDescPtr(ref IntPtr pSecDesc)
        {
            // A null pointer is ignored, so repeated cleanup calls are harmless.
            if (pSecDesc == IntPtr.Zero)
            {
                return;
            }

            Interop.SecurityBufferDescriptor secDesc = (Interop.SecurityBufferDescriptor)Marshal.PtrToStructure(pSecDesc, typeof(Interop.SecurityBufferDescriptor));

            // This frees only the struct array; memory the entries point to (input data, SSPI
            // tokens) is released by the caller.
            if (secDesc.pBuffers != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(secDesc.pBuffers);

                secDesc.pBuffers = IntPtr.Zero;
            }

            Marshal.FreeHGlobal(pSecDesc);

            pSecDesc = IntPtr.Zero;
        }

        /// <summary>
        /// Cast the Interop.SecurityBuffer struct to the object.
        /// </summary>
        /// <param name="pSecDesc">pointer of security buffer desc including all the ssl handshake data</param>
        /// <returns>Interop.SecurityBuffer struct list</returns>
        public static Interop.SecurityBuffer[] Decode(IntPtr pSecDesc)
        {
            // These are copies of the buffer structs read after the call, so they show the types
            // and sizes SSPI wrote back.
            List<Interop.SecurityBuffer> list = new List<Interop.SecurityBuffer>();
            int strLength = Marshal.SizeOf(typeof(Interop.SecurityBuffer));

            Interop.SecurityBufferDescriptor secDesc = (Interop.SecurityBufferDescriptor)Marshal.PtrToStructure(pSecDesc, typeof(Interop.SecurityBufferDescriptor));

            for (int i = 0; i < secDesc.cBuffers; i++)
            {

                Interop.SecurityBuffer sbuf = (Interop.SecurityBuffer)Marshal.PtrToStructure
                    ((new IntPtr(((IntPtr)secDesc.pBuffers).ToInt64() + strLength * i)), typeof(Interop.SecurityBuffer));

                list.Add(sbuf);
            }

            return list.ToArray();
        }

        /// <summary>
        /// The security buffers in the list
        /// </summary>
        private List<Interop.SecurityBuffer> m_buffers = new List<Interop.SecurityBuffer>();
    }
}
