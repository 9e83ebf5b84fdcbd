using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Pelteno.Interop
{
    /// <summary>
    /// ManagedStream implements a System.IO.Stream over a IStream interface
    /// </summary>
    public class ManagedStream : Stream
    {
        #region Constants

        /// <summary>
        /// STGM_READ
        /// </summary>
        private const int STGM_READ = 0;

        /// <summary>
        /// STGM_WRITE
        /// </summary>
        private const int STGM_WRITE = 1;

        /// <summary>
        /// STGM_READWRITE
        /// </summary>
        private const int STGM_READWRITE = 2;

        /// <summary>
        /// STGM_TRANSACTED
        /// </summary>
        private const int STGM_TRANSACTED = 0x10000;

        /// <summary>
        /// STGC_DEFAULT
        /// </summary>
        private const int STGC_DEFAULT = 0;

        #endregion

        #region Members

        /// <summary>
        /// Wrapped IStream
        /// </summary>
        private IStream m_piStream;

        /// <summary>
        /// Cached statistical information
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.STATSTG m_cachedStatisticalInfo;

        /// <summary>
        /// Indicates if statistical information is cached
        /// </summary>
        private bool m_hasCachedStatisticalInfo = false;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="piStream">IStream to wrap</param>
        public ManagedStream(IStream piStream)
        {
            // A null interface is rejected here, so every member can rely on m_piStream until
            // Close.
            if (piStream == null)
            {
                throw new ArgumentNullException("IStream");
            }

            m_piStream = piStream;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="piNativeIStream">native IStream pointer to wrap</param>
        public ManagedStream(IntPtr piNativeIStream)
            : this((IStream)Marshal.GetObjectForIUnknown(piNativeIStream))
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ManagedStream()
        {
            // Clean up the stream
            Close();
        }

        #endregion

        #region ManagedStream Implementation

        /// <summary>
        /// Disposes the underlying stream as well
        /// </summary>
        public override void Close()
        {
            if (m_piStream != null)
            {
                // Finalization is suppressed first, so a Flush that throws is not tried again on
                // the finalizer thread. Flush runs before the release because it needs
                // m_piStream, and it commits pending transacted writes. If Flush throws, the field
                // stays set and the stream still counts as open.
                GC.SuppressFinalize(this);
                Flush();

                // The IStream can be a managed object, such as a NativeStream passed in directly.
                // ReleaseComObject accepts only COM objects, so it is called only for those.
                if (Marshal.IsComObject(m_piStream))
                {
                    Marshal.ReleaseComObject(m_piStream);
                }

                // Clearing the field makes later Close calls do nothing, and makes other members
                // throw ObjectDisposedException.
                m_piStream = null;
            }
        }

        /// <summary>
        /// Checks if the stream is disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">If the stream is diposed.</exception>
        private void CheckDisposed()
        {
            if (m_piStream == null)
            {
                throw new ObjectDisposedException("ManagedStream");
            }
        }

        /// <summary>
        /// Wrapped IStream
        /// </summary>
        public IStream Stream
        {
            get
            {
                CheckDisposed();
                return m_piStream;
            }
        }

        /// <summary>
        /// Read data from the stream
        /// </summary>
        /// <param name="buffer">An array of bytes to store data in</param>
        /// <param name="offset">The offset into the stream from where to read data, we will always read from the current offset position</param>
        /// <param name="count">The number of bytes the caller wants to read from the stream</param>
        /// <returns>returns the actual number of bytes read from the stream</returns>
        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            CheckDisposed();
            if (offset < 0 || count < 0 || (offset + count > buffer.Length))
            {
                throw new ArgumentOutOfRangeException();
            }

            // pcbRead is a pointer to int, get the pointer
            // Though Commit, Reset & SetSize does not take pcbRead, this time we need to give a pointer to which the number of actually bytes read are written to by the native stream implementation
            int bytesRead = 0;
            // The native side writes the byte count into this local through the pointer. The
            // pointer is used only during the synchronous Read call below, and if nothing is
            // written there, 0 is returned.
            IntPtr pBytesRead = new IntPtr(&bytesRead);

            // since we do not have support for offset in the native layer, we simply pass in a new buffer which causes no effective difference in functionality
            if (offset > 0)
            {
                // IStream fills its buffer from index 0, so a nonzero offset reads into a
                // temporary array and copies over only the bytes actually read. With offset 10,
                // count 4 and 3 bytes read, buffer[10] to buffer[12] are filled.
                byte[] targetBuffer = new byte[count];
                m_piStream.Read(targetBuffer, count, pBytesRead);
                Array.Copy(targetBuffer, 0, buffer, offset, bytesRead);
            }
            else
            {
                m_piStream.Read(buffer, count, pBytesRead);
            }

            return bytesRead;
        }

        /// <summary>
        /// Write data to the stream
        /// </summary>
        /// <param name="buffer">An array of bytes that is to be written</param>
        /// <param name="offset">The offset into the stream from where to write data, we will always write from the current offset position</param>
        /// <param name="count">The number of bytes to write</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckDisposed();

            // do nothing in this case, do not want to trigger an exception
            if (count == 0)
            {
                // This return comes before the range check, so a zero count succeeds even when
                // buffer is null.
                return;
            }

            if (offset < 0 || count < 0 || (offset + count > buffer.Length))
            {
                throw new ArgumentOutOfRangeException();
            }

            // since we do not have support for offset in the native layer, we simply pass in a new buffer which causes no effective difference in functionality
            if (offset > 0)
            {
                // This is the same copy as in Read, in the other direction. The native count of
                // bytes written is not requested.
                byte[] targetBuffer = new byte[count];
                Array.Copy(buffer, offset, targetBuffer, 0, count);
                m_piStream.Write(targetBuffer, count, IntPtr.Zero);
            }
            else
            {
                m_piStream.Write(buffer, count, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Seek to a particular offset in the stream
        /// </summary>
        /// <param name="offset">The new offset to move the stream current position to</param>
        /// <param name="origin">The origin to start moving from. Can be one of the following, 1) Beginning 2) Current 3) End.</param>
        /// <returns>Returns the new position of the stream pointer after moving it.</returns>
        public override unsafe long Seek(long offset, SeekOrigin origin)
        {
            CheckDisposed();

            // plibNewPosition is a pointer to long, get the pointer
            long newPos = 0;
            // The native Seek writes a 64-bit position here. SeekOrigin Begin, Current and End are
            // 0, 1 and 2, which match STREAM_SEEK_SET, CUR and END.
            IntPtr pNewPos = new IntPtr(&newPos);

            m_piStream.Seek(offset, (int)origin, pNewPos);

            return newPos;
        }

        /// <summary>
        /// Length of the stream
        /// </summary>
        public override long Length
        {
            get
            {
                // The size is read fresh on every call, unlike the mode, because writes and
                // SetLength change it.
                return StatisticalInfo.cbSize;
            }
        }

        /// <summary>
        /// Current stream position
        /// </summary>
        public override long Position
        {
            get
            {
                // Seeking zero bytes from the current position reports the position without moving
                // it.
                return this.Seek(0, SeekOrigin.Current);
            }

            set
            {
                this.Seek(value, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Set the stream length to a new value
        /// </summary>
        /// <param name="value">new length value</param>
        public override void SetLength(long value)
        {
            CheckDisposed();
            m_piStream.SetSize(value);
        }

        /// <summary>
        /// Commit data to storage
        /// </summary>
        public override void Flush()
        {
            CheckDisposed();
            // Commit applies only to transacted streams. A direct stream has no pending changes,
            // and read-only streams are skipped.
            if (CanCommit)
            {
                m_piStream.Commit(STGC_DEFAULT);
            }
        }

        /// <summary>
        /// Whether the stream can read
        /// </summary>
        public override bool CanRead
        {
            get
            {
                // STGM_READ is zero, so it cannot be tested as a bit. It is matched when neither
                // access bit is set, whatever other flags the mode holds.
                return (Mode & (STGM_WRITE | STGM_READWRITE)) == STGM_READ
                    || (Mode & STGM_READWRITE) == STGM_READWRITE;
            }
        }

        /// <summary>
        /// Whether the stream can write
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                // Either the write bit or the read-write bit allows writing.
                return (Mode & STGM_WRITE) == STGM_WRITE
                    || (Mode & STGM_READWRITE) == STGM_READWRITE;
            }
        }

        /// <summary>
        /// Whether the stream can seek
        /// </summary>
        public override bool CanSeek
        {
            // Seeking is assumed to work without asking the native stream.
            get { return true; }
        }

        /// <summary>
        /// Current statistical information of the native stream
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.STATSTG StatisticalInfo
        {
            get
            {
                CheckDisposed();
                System.Runtime.InteropServices.ComTypes.STATSTG statstg;
                // Flag 1 is STATFLAG_NONAME, which tells the stream not to allocate a name that
                // the caller would then have to free.
                m_piStream.Stat(out statstg, 1);
                return statstg;
            }
        }

        /// <summary>
        /// Check if the native stream implementation is transacted and writable
        /// </summary>
        private bool CanCommit
        {
            get
            {
                return this.IsTransactedMode && this.CanWrite;
            }
        }

        /// <summary>
        /// Check if the stream is in transacted mode
        /// </summary>
        private bool IsTransactedMode
        {
            get
            {
                return (Mode & STGM_TRANSACTED) == STGM_TRANSACTED;
            }
        }

        /// <summary>
        /// Gets the native stream mode
        /// </summary>
        private int Mode
        {
            get
            {
                return this.CachedStatisticalInfo.grfMode;
            }
        }

        /// <summary>
        /// Cached statistical info
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.STATSTG CachedStatisticalInfo
        {
            get
            {
                CheckDisposed();
                // The mode is fetched once, on first use, and reused for the life of this object,
                // so later mode changes on the native side are not seen.
                if (!m_hasCachedStatisticalInfo)
                {
                    m_cachedStatisticalInfo = this.StatisticalInfo;
                    m_hasCachedStatisticalInfo = true;
                }

                return m_cachedStatisticalInfo;
            }
        }

        #endregion
    }
}
