/*
 * Copies SecurityBuffer entries, kept in the order added, into unmanaged memory as a descriptor
 * and a contiguous entry array for the native message and handshake calls. ToNativePointer and
 * ToDescriptor allocate with AllocHGlobal and leave freeing to the caller, through ReleasePointer
 * or Release. FromNativePointer reads the entries back. The Data pointers inside entries are never
 * allocated or freed here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal class SecurityBufferList
{
  private List<SspiNative.SecurityBuffer> buffers = new List<SspiNative.SecurityBuffer>();

  public void Add(SspiNative.SecurityBuffer buffer) => this.buffers.Add(buffer);

  public void Clear() => this.buffers.Clear();

  /// <summary>
  /// The descriptor is allocated separately and its Buffers field points to the entry array, so two
  /// blocks must be freed; ReleasePointer frees both.
  /// </summary>
  public IntPtr ToNativePointer(uint version)
  {
    int size = Marshal.SizeOf(typeof (SspiNative.SecurityBuffer));
    SspiNative.SecurityBufferDescriptor descriptor = new SspiNative.SecurityBufferDescriptor();
    descriptor.Version = SspiNative.BufferVersion;
    descriptor.Count = (uint) this.buffers.Count;
    IntPtr data = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
    descriptor.Buffers = data;
    for (int index = 0; index < this.buffers.Count; ++index)
      Marshal.StructureToPtr<SspiNative.SecurityBuffer>(this.buffers[index], new IntPtr(data.ToInt64() + (long) (size * index)), false);
    IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (SspiNative.SecurityBufferDescriptor)));
    Marshal.StructureToPtr<SspiNative.SecurityBufferDescriptor>(descriptor, pointer, false);
    return pointer;
  }

  /// <summary>
  /// The descriptor is returned by value, so only the entry array is unmanaged; pass the result to
  /// Release.
  /// </summary>
  public SspiNative.SecurityBufferDescriptor ToDescriptor(uint version)
  {
    int size = Marshal.SizeOf(typeof (SspiNative.SecurityBuffer));
    SspiNative.SecurityBufferDescriptor descriptor = new SspiNative.SecurityBufferDescriptor();
    descriptor.Version = version;
    descriptor.Count = (uint) this.buffers.Count;
    IntPtr data = Marshal.AllocHGlobal(size * this.buffers.Count + 1);
    descriptor.Buffers = data;
    for (int index = 0; index < this.buffers.Count; ++index)
      Marshal.StructureToPtr<SspiNative.SecurityBuffer>(this.buffers[index], new IntPtr(data.ToInt64() + (long) (size * index)), false);
    return descriptor;
  }

  public static void Release(ref SspiNative.SecurityBufferDescriptor descriptor)
  {
    // Zeroing Buffers and Count makes a repeated call skip the free instead of freeing the same
    // block twice.
    if (descriptor.Buffers != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(descriptor.Buffers);
      descriptor.Buffers = IntPtr.Zero;
    }
    descriptor.Count = 0U;
  }

  public static void ReleasePointer(ref IntPtr descriptorPointer)
  {
    // The caller's pointer is zeroed at the end, so a second call on it returns here.
    if (descriptorPointer == IntPtr.Zero)
      return;
    SspiNative.SecurityBufferDescriptor structure = (SspiNative.SecurityBufferDescriptor) Marshal.PtrToStructure(descriptorPointer, typeof (SspiNative.SecurityBufferDescriptor));
    if (structure.Buffers != IntPtr.Zero)
    {
      Marshal.FreeHGlobal(structure.Buffers);
      structure.Buffers = IntPtr.Zero;
    }
    Marshal.FreeHGlobal(descriptorPointer);
    descriptorPointer = IntPtr.Zero;
  }

  /// <summary>
  /// Returns managed copies of Count entries and frees nothing, so later changes to the native
  /// memory are not seen.
  /// </summary>
  public static SspiNative.SecurityBuffer[] FromNativePointer(IntPtr descriptorPointer)
  {
    List<SspiNative.SecurityBuffer> bufferList = new List<SspiNative.SecurityBuffer>();
    int size = Marshal.SizeOf(typeof (SspiNative.SecurityBuffer));
    SspiNative.SecurityBufferDescriptor descriptor = (SspiNative.SecurityBufferDescriptor) Marshal.PtrToStructure(descriptorPointer, typeof (SspiNative.SecurityBufferDescriptor));
    for (int index = 0; (long) index < (long) descriptor.Count; ++index)
    {
      SspiNative.SecurityBuffer structure = (SspiNative.SecurityBuffer) Marshal.PtrToStructure(new IntPtr(descriptor.Buffers.ToInt64() + (long) (size * index)), typeof (SspiNative.SecurityBuffer));
      bufferList.Add(structure);
    }
    return bufferList.ToArray();
  }
}
