using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Pelteno.Interop
{
    /// <summary>
    /// NativeStream implements an IStream interface over a System.IO.Stream object with variable support
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class NativeStream : IStream, IDisposable
    {
        #region Constants

        /// <summary>
        /// STG_E_INVALIDFUNCTION
        /// </summary>
        private const int STG_E_INVALIDFUNCTION = unchecked((int)0x80030001);

        /// <summary>
        /// STGTY_STREAM
        /// </summary>
        private const int STGTY_STREAM = 2;

        /// <summary>
        /// STGM_READWRITE
        /// </summary>
        private const int STGM_READWRITE = 2;

        /// <summary>
        /// STGM_READ
        /// </summary>
        private const int STGM_READ = 0;

        #endregion

        #region Members

        /// <summary>
        /// Wrapped Stream
        /// </summary>
        private Stream m_stream;

        #endregion

        #region Constructors

        /// <summary>
        /// NativeStream Constructor
        /// </summary>
        /// <param name="stream">Stream object to be wrapped</param>
        public NativeStream(Stream stream)
        {
            // A null stream is rejected here, so every later member can rely on m_stream being set
            // until Close.
            if (stream == null)
            {
                throw new ArgumentNullException("Stream");
            }

            m_stream = stream;
        }

        #endregion

        #region NativeStream Implementation

        /// <summary>
        /// NativeStream Destructor
        /// </summary>
        ~NativeStream()
        {
            // Clean up the stream
            Close();
        }

        /// <summary>
        /// Dispose the stream
        /// </summary>
        void IDisposable.Dispose()
        {
            // Dispose and the finalizer both go through Close, which does its work at most once.
            Close();
        }

        /// <summary>
        /// Closes the underlying stream
        /// </summary>
        public void Close()
        {
            if (m_stream != null)
            {
                // Closing the wrapped stream ends its use for every holder of it, not only for
                // this wrapper.
                m_stream.Close();
                // Clearing the field turns a second Close into a no-op and makes CheckDisposed
                // throw from then on.
                m_stream = null;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Checks if the stream is disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the stream is diposed.</exception>
        private void CheckDisposed()
        {
            if (m_stream == null)
            {
                throw new ObjectDisposedException("Stream");
            }
        }

        /// <summary>
        /// Wrapped Stream
        /// </summary>
        public Stream Stream
        {
            get
            {
                if (m_stream == null)
                {
                    throw new ObjectDisposedException("Stream");
                }
                return m_stream;
            }
        }

        /// <summary>
        /// Returns the IUnknown pointer for a specified Stream object
        /// </summary>
        /// <param name="stream">Stream object to be wrapped</param>
        /// <returns>IUnknown pointer of the wrapping NativeStream</returns>
        public static IntPtr GetIUnknown(Stream stream)
        {
            // Nothing else refers to the new wrapper. It stays alive through the COM reference
            // held by the returned pointer, which the caller must release with Marshal.Release.
            NativeStream objStream = new NativeStream(stream);
            return objStream.GetIUnknown();
        }

        /// <summary>
        /// Returns the IUnknown pointer for this underlying stream.
        /// </summary>
        /// <returns>IUnknown pointer of this object</returns>
        public IntPtr GetIUnknown()
        {
            CheckDisposed();
            IntPtr ppiUnknown = IntPtr.Zero;
            try
            {
                // GetIUnknownForObject adds a reference to the pointer it returns.
                ppiUnknown = Marshal.GetIUnknownForObject(this);
            }
            catch (Exception)
            {
                if (ppiUnknown != IntPtr.Zero)
                {
                    Marshal.Release(ppiUnknown);
                }
                throw;
            }
            return ppiUnknown;
        }

        /// <summary>
        /// Reads from the current offset in the stream for the given number of bytes
        /// </summary>
        /// <param name="pv">buffer to store data read</param>
        /// <param name="cb">number of bytes to read</param>
        /// <param name="pcbRead">IntPtr to buffer where actual amount of bytes read is to be stored, can be NULL</param>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            CheckDisposed();
            // IStream allows a null count pointer, and in that case the number of bytes read is
            // discarded. Stream.Read may return fewer than cb bytes, and returns 0 at the end of
            // the stream.
            if (pcbRead == IntPtr.Zero)
            {
                // Data always lands at the start of pv, because IStream has no buffer offset.
                m_stream.Read(pv, 0, cb);
            }
            else
            {
                Marshal.WriteInt32(pcbRead, m_stream.Read(pv, 0, cb));
            }
        }

        /// <summary>
        /// Writes bytes to the current offset in the stream
        /// </summary>
        /// <param name="pv">Buffer to write from</param>
        /// <param name="cb">Number of bytes to write</param>
        /// <param name="pcbWritten">Pointer to int containing actual number of bytes written to the stream, can be NULL</param>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            CheckDisposed();
            if (pcbWritten == IntPtr.Zero)
            {
                m_stream.Write(pv, 0, cb);
            }
            else
            {
                // The written count comes from the change in position, so this branch needs a
                // stream whose Position can be read. For example, position 100 before and 164
                // after gives 64.
                long position = m_stream.Position;
                m_stream.Write(pv, 0, cb);
                // The difference fits an int because a single write is bounded by cb.
                Marshal.WriteInt32(pcbWritten, (int)(m_stream.Position - position));
            }
        }

        /// <summary>
        /// Moves the current stream offset by dlibMove
        /// </summary>
        /// <param name="dlibMove">Distance to move the offset</param>
        /// <param name="dwOrigin">Origin from where to move the offset. The parameter contains a member from the STREAM_SEEK enumeration</param>
        /// <param name="plibNewPosition">Pointer to position which is now the new offset</param>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            CheckDisposed();
            // STREAM_SEEK_SET, CUR and END are 0, 1 and 2, the same values as SeekOrigin Begin,
            // Current and End, so the cast maps them directly.
            if (plibNewPosition == IntPtr.Zero)
            {
                m_stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            }
            else
            {
                // The new position is written as a 64-bit value, as IStream::Seek defines it.
                Marshal.WriteInt64(plibNewPosition, m_stream.Seek(dlibMove, (SeekOrigin)dwOrigin));
            }
        }

        /// <summary>
        /// Changes the size of the current stream
        /// </summary>
        /// <param name="libNewSize">New size of stream</param>
        public void SetSize(long libNewSize)
        {
            CheckDisposed();
            m_stream.SetLength(libNewSize);
        }

        /// <summary>
        /// Copies source stream to destination stream
        /// </summary>
        /// <param name="pstm">pointer to a destination IStream object</param>
        /// <param name="cb">number of bytes to copy from the source stream</param>
        /// <param name="pcbRead">pointer to the actual number of bytes read from source stream</param>
        /// <param name="pcbWritten">pointer to the actual number of bytes written to destination stream</param>
        public void CopyTo(IntPtr pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            // A pointer that does not expose IStream gives null here, and the ManagedStream
            // constructor then throws ArgumentNullException.
            IStream destinationIStream = Marshal.GetObjectForIUnknown(pstm) as IStream;
            this.CopyTo(destinationIStream, cb, pcbRead, pcbWritten);
        }

        /// <summary>
        /// Copies source stream to destination stream
        /// </summary>
        /// <param name="pstm">IStream interface pointer to the destination stream</param>
        /// <param name="cb">number of bytes to copy from the source stream</param>
        /// <param name="pcbRead">pointer to the actual number of bytes read from source stream</param>
        /// <param name="pcbWritten">pointer to the actual number of bytes written to destination stream</param>
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            CheckDisposed();
            // Disposing the ManagedStream flushes it, committing when the destination is
            // transacted and writable. It also releases the runtime callable wrapper of pstm when
            // pstm is a COM object.
            using (ManagedStream managedStream = new ManagedStream(pstm))
            {
                // Copies at most cb bytes from the current position of this stream.
                byte[] arBuffer = new byte[81920];
                long nCopied = 0;
                int nRead;
                while (nCopied < cb && (nRead = m_stream.Read(arBuffer, 0, (int)Math.Min(arBuffer.Length, cb - nCopied))) > 0)
                {
                    managedStream.Write(arBuffer, 0, nRead);
                    nCopied += nRead;
                }

                if (pcbRead != IntPtr.Zero)
                {
                    // Both counts report the bytes copied, as every byte read is written.
                    Marshal.WriteInt64(pcbRead, nCopied);
                }

                if (pcbWritten != IntPtr.Zero)
                {
                    Marshal.WriteInt64(pcbWritten, nCopied);
                }
            }
        }

        /// <summary>
        /// Flushes the data to the stream
        /// </summary>
        /// <param name="grfCommitFlags">Controls how the changes for the stream object are committed. The parameter is one of the values of the STGC enumeration; it is ignored here.
        /// </param>
        public void Commit(int grfCommitFlags)
        {
            CheckDisposed();
            // The commit flags are not consulted, and a flush is the only action taken.
            m_stream.Flush();
        }

        /// <summary>
        /// Reverts changes.
        /// </summary>
        public void Revert()
        {
            // NotImplementedException reaches COM callers as E_NOTIMPL.
            throw new NotImplementedException("Reverting is not supported");
        }

        /// <summary>
        /// Locks a region from being used.
        /// </summary>
        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            // The error code of the COMException becomes the HRESULT returned to the native
            // caller.
            throw new COMException("Locking is not supported", STG_E_INVALIDFUNCTION);
        }

        /// <summary>
        /// Unlocks a region.
        /// </summary>
        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new COMException("Unlocking is not supported", STG_E_INVALIDFUNCTION);
        }

        /// <summary>
        /// Returns STATSTG structure that contains information about current stream
        /// </summary>
        /// <param name="pstatstg">STATSTG information structure for this stream</param>
        /// <param name="grfStatFlag">parameter specifies that this method does not return some of the members in the STATSTG structure, thus saving a memory allocation operation.
        /// The value of this parameter is from the STATFLAG enumeration</param>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            CheckDisposed();
            // Only the type, size, mode and lock fields are filled. The name and times keep their
            // defaults whatever grfStatFlag asks for.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = STGTY_STREAM;
            // Length needs a seekable stream, so Stat fails on a stream that cannot seek.
            pstatstg.cbSize = m_stream.Length;
            pstatstg.grfMode = m_stream.CanWrite ? STGM_READWRITE : STGM_READ;
            // No lock type is supported, as LockRegion always fails.
            pstatstg.grfLocksSupported = 0;
        }

        /// <summary>
        /// Does not create a new stream object
        /// </summary>
        /// <param name="ppstm">Points to the location for the new stream object</param>
        public void Clone(out IStream ppstm)
        {
            throw new NotImplementedException("Stream cannot be cloned.");
        }

        #endregion
    }
}
