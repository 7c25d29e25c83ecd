/*
 * Collects SecBuffer values in order and copies them into unmanaged memory as a SecBufferDesc
 * descriptor, handed to SSPI calls either by value or behind a pointer. Each Get call allocates
 * fresh blocks that the caller owns. FreeBufferDesc pairs with GetBufferDesc, and
 * FreeBufferDescPtr pairs with GetBufferDescPtr. GetBuffers reads a descriptor back after a native
 * call has written into it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EASendMail
{
        internal class SecBufferDescBuilder
        {
                public void AddBuffer(SspiNative.SecBuffer buffer)
                {
                        buffers.Add(buffer);
                }

                public void ClearBuffers()
                {
                        buffers.Clear();
                }

                /// <summary>
                /// Allocates the SecBuffer array and then the descriptor itself, so two blocks stay
                /// live until FreeBufferDescPtr releases both. Each call makes new blocks, so every
                /// result needs its own free.
                /// </summary>
                public nint GetBufferDescPtr(uint version)
                {
                        int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
                        // A SecBuffer is 16 bytes in a 64-bit process (two uints and a pointer),
                        // so three buffers take 49 bytes. With none added, one byte is still
                        // allocated and Buffers is non-null.
                        nint data = Marshal.AllocHGlobal(size * buffers.Count + 1);
                        SspiNative.SecBufferDesc desc = default(SspiNative.SecBufferDesc);
                        desc.Count = (uint)buffers.Count;
                        desc.Buffers = data;
                        desc.Version = SspiNative.SecBufferVersion;
                        for (int i = 0; i < buffers.Count; i++)
                        {
                                // Entries go out in the order they were added. Each Data pointer
                                // is copied as an address, so the builder neither owns nor frees
                                // the bytes it points to.
                                Marshal.StructureToPtr(buffers[i], new nint(data.ToInt64() + size * i), false);
                        }
                        nint descPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecBufferDesc)));
                        Marshal.StructureToPtr(desc, descPtr, false);
                        return descPtr;
                }

                /// <summary>
                /// Only the array block is allocated here; the returned struct carries it and must
                /// be released through FreeBufferDesc.
                /// </summary>
                public SspiNative.SecBufferDesc GetBufferDesc(uint version)
                {
                        int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
                        nint data = Marshal.AllocHGlobal(size * buffers.Count + 1);
                        SspiNative.SecBufferDesc desc = default(SspiNative.SecBufferDesc);
                        desc.Count = (uint)buffers.Count;
                        desc.Buffers = data;
                        desc.Version = version;
                        for (int i = 0; i < buffers.Count; i++)
                        {
                                Marshal.StructureToPtr(buffers[i], new nint(data.ToInt64() + size * i), false);
                        }
                        return desc;
                }

                /// <summary>
                /// Takes the struct by ref so the caller's copy is zeroed and a second call skips
                /// the free. The memory behind each buffer's Data is left untouched.
                /// </summary>
                public static void FreeBufferDesc(ref SspiNative.SecBufferDesc desc)
                {
                        if (desc.Buffers != IntPtr.Zero)
                        {
                                Marshal.FreeHGlobal(desc.Buffers);
                                desc.Buffers = IntPtr.Zero;
                        }
                        desc.Count = 0u;
                }

                public static void FreeBufferDescPtr(ref nint descPtr)
                {
                        if (descPtr == IntPtr.Zero)
                        {
                                return;
                        }
                        // The descriptor is read back only to find its array pointer, which is
                        // freed before the descriptor block.
                        SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descPtr, typeof(SspiNative.SecBufferDesc));
                        if (desc.Buffers != IntPtr.Zero)
                        {
                                Marshal.FreeHGlobal(desc.Buffers);
                                desc.Buffers = IntPtr.Zero;
                        }
                        Marshal.FreeHGlobal(descPtr);
                        // Zeroing the caller's pointer makes a repeated call return at the null
                        // check.
                        descPtr = IntPtr.Zero;
                }

                /// <summary>
                /// Returns copies of the entries, including any Size, BufferType or Data a native
                /// call wrote. Editing the copies does not change unmanaged memory.
                /// </summary>
                public static SspiNative.SecBuffer[] GetBuffers(nint descPtr)
                {
                        List<SspiNative.SecBuffer> result = new List<SspiNative.SecBuffer>();
                        int size = Marshal.SizeOf(typeof(SspiNative.SecBuffer));
                        SspiNative.SecBufferDesc desc = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(descPtr, typeof(SspiNative.SecBufferDesc));
                        for (int i = 0; i < desc.Count; i++)
                        {
                                SspiNative.SecBuffer item = (SspiNative.SecBuffer)Marshal.PtrToStructure(new nint(desc.Buffers.ToInt64() + size * i), typeof(SspiNative.SecBuffer));
                                result.Add(item);
                        }
                        return result.ToArray();
                }

                /// <summary>
                /// List order becomes array order in the unmanaged descriptor.
                /// </summary>
                private List<SspiNative.SecBuffer> buffers = new List<SspiNative.SecBuffer>();
        }
}
