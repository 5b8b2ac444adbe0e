using System;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace RecoverySD.IO
{
    /// <summary>
    /// Thin wrappers over the Win32 file and DeviceIoControl calls, used on raw device handles.
    /// </summary>
    static public class DeviceIO
    {
        // The CharSet must match the CharSet of the corresponding PInvoke signature
        [DllImport("Kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true,
            SetLastError = true)]
        private extern static SafeFileHandle CreateFile(
            string pFileName, FileAccess dwDesiredAccess, FileShare dwShareMode,
            IntPtr pSecurityAttributes, FileMode dwCreationDisposition,
            FileOptions dwFlagsAndAttributes, IntPtr hTemplateFile);

        // The CharSet must match the CharSet of the corresponding PInvoke signature
        [DllImport("Kernel32", CharSet = CharSet.Unicode, ExactSpelling = true,
            SetLastError = true)]
        private extern static unsafe bool ReadFile(SafeFileHandle hFile,
            IntPtr Buffer, uint nNumberOfBytesToRead,
            out uint nNumberOfBytesRead, NativeOverlapped* overlapped);

        // The CharSet must match the CharSet of the corresponding PInvoke signature
        [DllImport("Kernel32", CharSet = CharSet.Unicode, ExactSpelling = true,
            SetLastError = true)]
        private extern static unsafe bool WriteFile(SafeFileHandle hFile,
            IntPtr Buffer, uint nNumberOfBytesToRead,
            out uint nNumberOfBytesRead, NativeOverlapped* overlapped);

        // The CharSet must match the CharSet of the corresponding PInvoke signature
        [DllImport("Kernel32", CharSet = CharSet.Unicode, ExactSpelling = true,
            SetLastError = true)]
        private extern static bool SetFilePointerEx(SafeFileHandle hFile,
            Int64 liDistanceToMove, IntPtr lpNewFilePointer, UInt32 dwMoveMethod);

        // The CharSet must match the CharSet of the corresponding PInvoke signature
        [DllImport("Kernel32", CharSet = CharSet.Unicode, ExactSpelling = true,
            SetLastError = true)]
        unsafe private extern static bool DeviceIoControl(SafeFileHandle device,
            int controlCode, IntPtr inBuffer, int inBufferSize,
            IntPtr outBuffer, int outBufferSize, out int bytesReturned,
            NativeOverlapped* overlapped);

        // Create a SafeFileHandle to a device at the specified directory
        static public SafeFileHandle OpenDevice(string deviceName,
            FileAccess access, FileShare share = FileShare.ReadWrite, bool useAsync = false)
        {
            // FileMode.Open has the same value as OPEN_EXISTING, so the device must already exist.
            // SetLastError on the import is what makes GetLastWin32Error meaningful below.
            SafeFileHandle device = CreateFile(deviceName, access, share,
                IntPtr.Zero, FileMode.Open,
                useAsync ? FileOptions.Asynchronous : 0, IntPtr.Zero);
            if (device.IsInvalid) throw new Win32Exception(
                Marshal.GetLastWin32Error());
            // The handle must be bound to the thread pool before overlapped completions can be
            // dispatched for it.
            if (useAsync) ThreadPool.BindHandle(device);
            return device;
        }

        //
        // Read
        //

        static public unsafe byte[] Read(SafeFileHandle hFile, uint nBytesToRead)
        {
            // Create buffer and get its address
            byte[] buf = new byte[nBytesToRead];
            // The buffer is pinned so the native call writes into memory the GC cannot move. The
            // handle is freed right after the call.
            GCHandle gchBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
            IntPtr addr = gchBuf.AddrOfPinnedObject();

            // Perform the read
            uint nBytesRead;
            bool ok = ReadFile(hFile, addr, nBytesToRead, out nBytesRead, null);

            // Clean up
            buf = (byte[])gchBuf.Target;
            gchBuf.Free();

            // If fewer bytes were read then copy the data to the head of a correctly-sized
            // array and return that instead
            if ((nBytesRead != nBytesToRead) && ok)
            {
                // A short successful read is trimmed: requesting 512 bytes and reading 200 returns
                // a 200-byte array. A failed read returns null, never a partial buffer.
                byte[] smallerBuf = new byte[nBytesRead];
                Array.Copy(buf, smallerBuf, nBytesRead);

                buf = smallerBuf;
            }

            // Return 'null' on failure
            return ok ? buf : null;
        }

        //
        // Write
        //

        static public unsafe bool Write(SafeFileHandle hFile, byte[] buf)
        {
            GCHandle gchBuf = GCHandle.Alloc(buf, GCHandleType.Pinned);
            IntPtr addr = gchBuf.AddrOfPinnedObject();
            uint nBytesWritten;
            // Only WriteFile's result is returned; the number of bytes written is not passed back
            // to the caller.
            bool ok = WriteFile(hFile, addr, (uint)buf.Length, out nBytesWritten, null);
            gchBuf.Free();
            return ok;
        }

        //
        // Seek
        //

        static public bool Seek(SafeFileHandle hFile, Int64 distance, MoveMethod method)
        {
            // MoveMethod values are passed as dwMoveMethod, so they must equal the Win32
            // begin/current/end constants. The null lpNewFilePointer means the resulting position
            // is not reported.
            return SetFilePointerEx(hFile, distance, IntPtr.Zero, (uint)method);
        }

        //
        // Set
        //

        static public void Set(SafeFileHandle device, DeviceControlCode deviceControlCode)
        {
            // No inBuffer or outBuffer
            Set(device, deviceControlCode, null);
        }


        //
        // Set (overload)
        //
        // This call transfers an object into the inBuffer
        // No data is read from the device, therefore no outBuffer.

        static public void Set(SafeFileHandle device, DeviceControlCode deviceControlCode, object inBuffer)
        {
            int bytesReturned;
            using (DeviceBuffers pinnedBuffers = new DeviceBuffers(inBuffer, null))
            {
                // The output size is 0, so the control code must not return data.
                Control(device, deviceControlCode,
                    pinnedBuffers.InBufferAddr, pinnedBuffers.InBufferSize,
                    pinnedBuffers.OutBufferAddr, 0, out bytesReturned);
            }
        }

        static public void GetVoid(SafeFileHandle device, DeviceControlCode deviceControlCode)
        {
            // No inBuffer or outBuffer
            GetVoid(device, deviceControlCode, null);
        }

        //
        // GetVoid (overload)
        //
        // This call transfers an object into the inBuffer
        // The call itself will return the data, no specific buffer needs to be allocated

        static public void GetVoid(SafeFileHandle device, DeviceControlCode deviceControlCode, object inBuffer)
        {
            // A maxElements of 0 pins a zero-length array, so the output size is 0 and the result
            // is discarded.
            GetArray<byte>(device, deviceControlCode, inBuffer, 0);
        }

        //
        // GetObject
        //
        // This call transfers no data to the device, therefore no second argument.
        //
        // The call itself will return the data, no specific buffer needs to be allocated
        // The marshaled output structure returned by the call will be returned to the caller

        static public T GetObject<T>(SafeFileHandle device, DeviceControlCode deviceControlCode) where T : struct
        {
            return GetObject<T>(device, deviceControlCode, null);
        }

        //
        // GetObject (overload)
        //
        // This call transfers an object into the inBuffer
        // The call itself will still return the output data
        // The marshaled output structure T returned by the call will be returned to the caller

        static public T GetObject<T>(SafeFileHandle device, DeviceControlCode deviceControlCode, object inBuffer) where T : struct
        {
            // outBuffer is boxed when it is handed to DeviceBuffers. The driver fills the pinned
            // box, so the result must be read back from OutBufferTarget rather than from this
            // local copy.
            int bytesReturned;
            T outBuffer = new T();

            // Perform the control operation using the specified buffers
            using (DeviceBuffers pinnedBuffers = new DeviceBuffers(inBuffer, outBuffer))
            {
                Control(device, deviceControlCode,
                    pinnedBuffers.InBufferAddr, pinnedBuffers.InBufferSize,
                    pinnedBuffers.OutBufferAddr, pinnedBuffers.OutBufferSize,
                    out bytesReturned);
                outBuffer = (T)pinnedBuffers.OutBufferTarget;
            }

            return outBuffer;
        }

        //
        // GetArray
        //
        // This call transfers an object into the inBuffer
        // The number of bytes transferred from the device is returned as the outcome of this call,
        // but the call internally returns an array of len 'maxElements' and of type 'T'. This array
        // is returned to the caller

        static public T[] GetArray<T>(SafeFileHandle device,
            DeviceControlCode deviceControlCode, object inBuffer, int maxElements) where T : struct
        {
            int bytesReturned;
            // Capacity is maxElements. After the call the array is shortened by bytesReturned
            // divided by the element size: 24 bytes of 8-byte elements give 3, and a partial
            // trailing element is dropped.
            T[] outBuffer = new T[maxElements];
            using (DeviceBuffers pinnedBuffers = new DeviceBuffers(inBuffer, outBuffer))
            {
                Control(device, deviceControlCode,
                    pinnedBuffers.InBufferAddr, pinnedBuffers.InBufferSize,
                    pinnedBuffers.OutBufferAddr, pinnedBuffers.OutBufferSize,
                    out bytesReturned);
            }

            // Trim the returned array to the number of bytes that the operation actually
            // transferred
            Array.Resize(ref outBuffer, bytesReturned / Marshal.SizeOf(typeof(T)));
            return outBuffer;
        }

        //
        // Control
        //

        static void Control(SafeFileHandle device, DeviceControlCode deviceControlCode,
            IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize)
        {
            int bytesReturned;
            Control(device, deviceControlCode, inBuffer, inBufferSize,
                outBuffer, outBufferSize, out bytesReturned);
        }

        //
        // Control (overload)
        //

        unsafe static void Control(SafeFileHandle device, DeviceControlCode deviceControlCode,
            IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize,
            out int bytesReturned)
        {
            Control(device, deviceControlCode, inBuffer, inBufferSize, outBuffer,
                outBufferSize, out bytesReturned, null);
        }

        //
        // Control (overload)
        //

        unsafe static void Control(SafeFileHandle device, DeviceControlCode deviceControlCode,
            IntPtr inBuffer, int inBufferSize, IntPtr outBuffer, int outBufferSize,
            out int bytesReturned, NativeOverlapped* no)
        {
            // Perform the transfer
            bool ok = DeviceIoControl(device, deviceControlCode.Code, inBuffer,
                inBufferSize, outBuffer, outBufferSize, out bytesReturned, no);

            // Succeeded?
            if (ok)
                return;

            // Pending error?
            int err = Marshal.GetLastWin32Error();
            // 997 is ERROR_IO_PENDING. With an OVERLAPPED the request is still running, so it is
            // not treated as failure and bytesReturned is not final yet. Any other error throws
            // with its code.
            if (err == 997)
                return;

            // Otherwise error out
            throw new InvalidOperationException(
                String.Format("Control failed (code={0})", err));
        }
    }

    #region DeviceBuffers

    //
    // DeviceBuffers 
    //
    // This class contains the logic to pin and release the inbuffer and outbuffer
    // It uses the IDisposable pattern to ensure that the GCHandles are released.
    // It is also used to compute the addresses and sizes of the buffers.

    sealed class DeviceBuffers : SafeHandle
    {
        /// <summary>
        /// Either handle stays unallocated when its buffer is null; Addr, Target and Size then give
        /// zero or null.
        /// </summary>
        GCHandle m_gchInBuffer;
        GCHandle m_gchOutBuffer;

        //
        // Constructor
        //
        // Uses the SafeHandle pattern to Free both GCHandles

        public DeviceBuffers(object inBuffer, object outBuffer)
            : base(IntPtr.Zero, true)
        {
            // Auto-layout types have no fixed field order for native code, so they are rejected.
            // Arrays are checked only by pinning, which throws for non-blittable elements.
            if ((inBuffer != null) && !inBuffer.GetType().IsArray &&
                inBuffer.GetType().IsAutoLayout) throw new ArgumentException(
                    "inBuffer must not be auto layout");

            if ((outBuffer != null) && !outBuffer.GetType().IsArray &&
                outBuffer.GetType().IsAutoLayout) throw new ArgumentException(
                    "outBuffer must not be auto layout");

            if (inBuffer != null)
                m_gchInBuffer =
                    GCHandle.Alloc(inBuffer, GCHandleType.Pinned);

            if (outBuffer != null)
                m_gchOutBuffer =
                    GCHandle.Alloc(outBuffer, GCHandleType.Pinned);
        }

        //
        // IDispose - ReleaseHandle
        //

        protected override bool ReleaseHandle()
        {
            // Runs on Dispose or on finalization. The two buffers are unpinned independently.
            if (m_gchInBuffer.IsAllocated) m_gchInBuffer.Free();
            if (m_gchOutBuffer.IsAllocated) m_gchOutBuffer.Free();
            return true;
        }

        /// <summary>
        /// Always valid, so ReleaseHandle always runs. The IntPtr.Zero passed to the base
        /// constructor holds no real handle.
        /// </summary>
        public override bool IsInvalid
        {
            get { return false; }
        }

        //
        // Marshaling helper methods
        //

        private static IntPtr Addr(GCHandle h)
        {
            return h.IsAllocated ? h.AddrOfPinnedObject() : IntPtr.Zero;
        }

        private static object Target(GCHandle h)
        {
            return h.IsAllocated ? h.Target : null;
        }

        private static int Size(GCHandle h)
        {
            if (!h.IsAllocated) return 0;

            // If the size was requested of an array, need to compute:
            //  num entries in the array X size of the element type
            // Otherwise, simply return the size of the structure

            if (h.Target.GetType().IsArray)
            {
                Array target = (Array)(h.Target);
                // Element count times the marshaled element size, so int[4] gives 16 bytes.
                return target.Length * Marshal.SizeOf(target.GetType().GetElementType());
            }

            // The marshaled size of the structure, which can differ from its managed size.
            return Marshal.SizeOf(h.Target);
        }

        public IntPtr InBufferAddr { get { return Addr(m_gchInBuffer); } }
        public object InBufferTarget { get { return Target(m_gchInBuffer); } }
        public int InBufferSize { get { return Size(m_gchInBuffer); } }

        public IntPtr OutBufferAddr { get { return Addr(m_gchOutBuffer); } }
        public object OutBufferTarget { get { return Target(m_gchOutBuffer); } }
        public int OutBufferSize { get { return Size(m_gchOutBuffer); } }
    }

    #endregion
}
