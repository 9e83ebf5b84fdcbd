/*
 * Tests the two stream adapters: NativeStream serves a .NET Stream as a COM IStream, and
 * ManagedStream turns an IStream, or an IUnknown pointer, back into a .NET Stream. The round trip
 * runs as ManagedStream over NativeStream over MemoryStream, so each Stream call passes through
 * IStream to the memory. The IStream methods report counts and positions through pointers to
 * locals, which is why one test is unsafe. Other tests cover commit on close for transacted
 * streams and reading through an IUnknown pointer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Pelteno.Interop;
using Xunit;

namespace Pelteno.Tests
{
    public class StreamTests
    {
        [Fact]
        public void ManagedStream_ReadsWritesSeeksAndSizesThroughTheIStream()
        {
            MemoryStream memory = new MemoryStream();
            ManagedStream stream = new ManagedStream(new NativeStream(memory));

            // Offset 1 and count 4 skip the leading 9.
            stream.Write(new byte[] { 9, 1, 2, 3, 4 }, 1, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, memory.ToArray());
            Assert.Equal(4, stream.Position);
            Assert.Equal(4, stream.Length);

            stream.Position = 1;
            byte[] arBuffer = new byte[6];
            // From position 1 of 4 bytes only 3 are left, so Read returns 3 and fills indexes 2 to
            // 4.
            Assert.Equal(3, stream.Read(arBuffer, 2, 4));
            Assert.Equal(new byte[] { 0, 0, 2, 3, 4, 0 }, arBuffer);
            // Three back from the end of a 4-byte stream is position 1.
            Assert.Equal(1, stream.Seek(-3, SeekOrigin.End));

            stream.SetLength(2);
            Assert.Equal(2, stream.Length);
            Assert.True(stream.CanRead && stream.CanWrite && stream.CanSeek);

            stream.Flush();
            stream.Close();
            // The managed IStream is not released, so its stream stays open.
            Assert.True(memory.CanRead);
            // After Close the ManagedStream itself refuses use, even though the memory below is
            // still open.
            Assert.Throws<ObjectDisposedException>(() => stream.Position);
            Assert.Throws<ObjectDisposedException>(() => stream.Read(arBuffer, 0, 1));
        }

        [Fact]
        public unsafe void NativeStream_ServesTheStreamAsAnIStream()
        {
            NativeStream stream = new NativeStream(new MemoryStream());
            int nCount = 0;
            long nPosition = 0;

            // The number of bytes written is stored through the pointer to nCount.
            stream.Write(new byte[] { 1, 2, 3, 4, 5 }, 5, new IntPtr(&nCount));
            Assert.Equal(5, nCount);
            // Origin 0 seeks from the start, and the new position is stored in nPosition.
            stream.Seek(1, 0, new IntPtr(&nPosition));
            Assert.Equal(1, nPosition);
            byte[] arBuffer = new byte[8];
            // From position 1 only 4 of the 5 bytes are left, so 4 are read although 8 were asked
            // for.
            stream.Read(arBuffer, 8, new IntPtr(&nCount));
            Assert.Equal(4, nCount);
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, arBuffer.Take(4));

            // Truncates the stream to 1, 2, 3.
            stream.SetSize(3);
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            // Flag 1 asks Stat to leave out the name; the size reflects the truncation.
            stream.Stat(out stat, 1);
            Assert.Equal(3, stat.cbSize);

            MemoryStream copy = new MemoryStream();
            NativeStream destination = new NativeStream(copy);
            long nRead = 0;
            long nWritten = 0;
            // A zero pointer means the new position is not reported.
            stream.Seek(0, 0, IntPtr.Zero);
            stream.CopyTo(destination, 3, new IntPtr(&nRead), new IntPtr(&nWritten));
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
            Assert.Equal(3, nRead);
            Assert.Equal(3, nWritten);
            // Only cb bytes are copied, and the counts tell those, not the destination's length.
            stream.Seek(0, 0, IntPtr.Zero);
            stream.CopyTo(destination, 2, new IntPtr(&nRead), new IntPtr(&nWritten));
            Assert.Equal(new byte[] { 1, 2, 3, 1, 2 }, copy.ToArray());
            Assert.Equal(2, nRead);
            Assert.Equal(2, nWritten);
            stream.Commit(0);

            Assert.Throws<NotImplementedException>(() => stream.Revert());
            // Region locking is not supported, and LockRegion fails with this exact HRESULT.
            Assert.Equal(unchecked((int)0x80030001), Assert.Throws<COMException>(() => stream.LockRegion(0, 1, 2)).ErrorCode);
            Assert.Throws<COMException>(() => stream.UnlockRegion(0, 1, 2));
            IStream clone;
            Assert.Throws<NotImplementedException>(() => stream.Clone(out clone));

            stream.Close();
            // Close disposes the wrapped stream, so a later Read throws ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => stream.Read(arBuffer, 1, IntPtr.Zero));
        }

        /// <summary>
        /// A NativeStream that reports the transacted flag, and whose first Commit fails
        /// </summary>
        private class TransactedStream : NativeStream, IStream
        {
            /// <summary>
            /// Counts only Commit calls made through the IStream interface.
            /// </summary>
            public int m_nCommits;

            public TransactedStream(Stream stream)
                : base(stream)
            {
            }

            /// <summary>
            /// Reimplemented explicitly so that ManagedStream, which calls through IStream, gets
            /// the changed Stat while the base Stat is still reached directly.
            /// </summary>
            void IStream.Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                Stat(out pstatstg, grfStatFlag);
                // Sets the transacted bit in the reported mode, so ManagedStream treats the stream
                // as transacted.
                pstatstg.grfMode |= 0x10000;
            }

            void IStream.Commit(int grfCommitFlags)
            {
                // Only the first Commit throws; any later one succeeds and is still counted.
                if (++m_nCommits == 1)
                {
                    throw new IOException("Commit failed");
                }
            }
        }

        /// <summary>
        /// Kept out of line so that no reference to the ManagedStream stays in the test's frame and
        /// the GC can finalise it after the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Close(IStream piStream)
        {
            new ManagedStream(piStream).Close();
        }

        [Fact]
        public void ManagedStream_OverATransactedStream_ReadsAndCommitsOnClose()
        {
            // A read-only MemoryStream behind the transacted wrapper still gives a readable
            // ManagedStream.
            Assert.True(new ManagedStream(new TransactedStream(new MemoryStream(new byte[3], false))).CanRead);

            // A Close whose commit fails is not tried again by the finalizer.
            TransactedStream stream = new TransactedStream(new MemoryStream());
            // Close commits the transacted stream, and the failed first commit comes back to the
            // caller as IOException.
            Assert.Throws<IOException>(() => Close(stream));
            // Forces the abandoned ManagedStream to be finalised; a count still at 1 shows the
            // finalizer did not commit again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(1, stream.m_nCommits);
        }

        [Fact]
        public void GetIUnknown_PointerReadsThroughManagedStream()
        {
            // The finally releases this pointer's reference once the ManagedStream has been
            // disposed.
            IntPtr piUnknown = NativeStream.GetIUnknown(new MemoryStream(new byte[] { 7, 8, 9 }));
            try
            {
                using (ManagedStream stream = new ManagedStream(piUnknown))
                {
                    byte[] arBuffer = new byte[4];
                    // Only 3 bytes exist, so a request for 4 returns 3 and leaves the last buffer
                    // byte 0.
                    Assert.Equal(3, stream.Read(arBuffer, 0, 4));
                    Assert.Equal(new byte[] { 7, 8, 9, 0 }, arBuffer);
                }
            }
            finally
            {
                Marshal.Release(piUnknown);
            }
        }
    }
}
