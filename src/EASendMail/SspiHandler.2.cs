/*
 * Builds SecBufferDesc blocks in unmanaged memory from queued SecBuffer entries, reads provider
 * output back into arrays, and frees the blocks. Callers queue entries, build with NativeMultiSz
 * or ManagedMultiSz, make the SSPI call, read back with MarshalMultiSz, then free with the
 * matching FreeUnmangedData overload.
 */
using System;
using System.Runtime.InteropServices;

namespace EASendMail
{
	internal class SspiHandler
	{
		public void AddMultiSz(NTLMApi.SecBuffer msg)
		{
			m_listBuffer.Add(msg);
		}

		public void ClearMultiSz()
		{
			m_listBuffer.Clear();
		}

		/// <summary>
		/// Also allocates the descriptor itself and returns its address; an empty list still
		/// allocates one byte and sets cBuffers to 0.
		/// </summary>
		public IntPtr NativeMultiSz(uint version)
		{
			IntPtr pNext = IntPtr.Zero;
			NTLMApi.SecBufferDesc ss = new NTLMApi.SecBufferDesc();

			int nLen = Marshal.SizeOf( typeof(NTLMApi.SecBuffer));
			// Allocate a buffer.
			pNext = Marshal.AllocHGlobal ( nLen * m_listBuffer.Count + 1 );
			// Entry i sits at base + i*size; with a 16-byte SecBuffer on 64-bit, three entries
			// land at offsets 0, 16 and 32.
			for( int i = 0; i<m_listBuffer.Count; i++)
			{
				Marshal.StructureToPtr ( m_listBuffer[i], new IntPtr(pNext.ToInt64() + nLen* i), false );
			}

			ss.cBuffers = (uint)m_listBuffer.Count;
			ss.ulVersion = NTLMApi.SECBUFFER_VERSION;
			ss.pBuffers = pNext;

			IntPtr ret = Marshal.AllocHGlobal ( Marshal.SizeOf( typeof(NTLMApi.SecBufferDesc)) );
			Marshal.StructureToPtr( ss ,ret, false);
			return ret;
		}

		/// <summary>
		/// Returns the descriptor by value, so only its array is unmanaged.
		/// </summary>
		public NTLMApi.SecBufferDesc ManagedMultiSz(uint version)
		{
			IntPtr pNext = IntPtr.Zero;
			NTLMApi.SecBufferDesc ss = new NTLMApi.SecBufferDesc();
			int nLen = Marshal.SizeOf( typeof(NTLMApi.SecBuffer));
			// Allocate a buffer.
			pNext = Marshal.AllocHGlobal ( nLen * m_listBuffer.Count + 1 );
			for( int i = 0; i<m_listBuffer.Count; i++)
			{
				Marshal.StructureToPtr ( m_listBuffer[i], new IntPtr(pNext.ToInt64() + nLen* i), false );
			}

			ss.cBuffers = (uint)m_listBuffer.Count;
			ss.ulVersion = NTLMApi.SECBUFFER_VERSION;
			ss.pBuffers = pNext;

			return ss;
		}

		/// <summary>
		/// Frees the SecBuffer array only, not the memory that the entries' pvBuffer fields point
		/// to.
		/// </summary>
		public static void FreeUnmangedData( ref NTLMApi.SecBufferDesc unmanaged)
		{
			if( unmanaged.pBuffers != IntPtr.Zero)
			{
				Marshal.FreeHGlobal ( unmanaged.pBuffers);
				unmanaged.pBuffers = IntPtr.Zero;
			}

			unmanaged.cBuffers = 0;
		}

		/// <summary>
		/// Zeroing the caller's pointer makes a repeat call return at once.
		/// </summary>
		public static void FreeUnmangedData( ref IntPtr unmanaged)
		{
			if( unmanaged == IntPtr.Zero)
				return;
			
			NTLMApi.SecBufferDesc ss = (NTLMApi.SecBufferDesc)Marshal.PtrToStructure(unmanaged, typeof(NTLMApi.SecBufferDesc));
			
			if( ss.pBuffers != IntPtr.Zero)
			{
				Marshal.FreeHGlobal ( ss.pBuffers);
				ss.pBuffers = IntPtr.Zero;
			}
						
			Marshal.FreeHGlobal ( unmanaged);
			unmanaged = IntPtr.Zero;
		}

		public static NTLMApi.SecBuffer[] MarshalMultiSz(IntPtr pbMultiSz)
		{
			System.Collections.Generic.List<NTLMApi.SecBuffer> buffer = 
				new System.Collections.Generic.List<NTLMApi.SecBuffer>();

			int nLen = Marshal.SizeOf( typeof(NTLMApi.SecBuffer));

			NTLMApi.SecBufferDesc ss = (NTLMApi.SecBufferDesc )Marshal.PtrToStructure(pbMultiSz, typeof(NTLMApi.SecBufferDesc));
			NTLMApi.SecBuffer msg = new NTLMApi.SecBuffer();
			for( int i = 0; i<ss.cBuffers; i++)
			{
				msg = (NTLMApi.SecBuffer)Marshal.PtrToStructure(new IntPtr( ss.pBuffers.ToInt64()  + nLen*i), typeof(NTLMApi.SecBuffer));
				buffer.Add( msg );
			}

			return buffer.ToArray();
		}

		/// <summary>
		/// Entries stay queued until ClearMultiSz, so they carry into later builds.
		/// </summary>
		System.Collections.Generic.List<NTLMApi.SecBuffer> m_listBuffer = new System.Collections.Generic.List<NTLMApi.SecBuffer>();

	}
}
