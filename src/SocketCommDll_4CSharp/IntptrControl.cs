/*
 * Manages one block of unmanaged memory allocated with Marshal.AllocHGlobal and copies UTF-16
 * strings into it so native code can read them through m_PtrMemory. The public methods take
 * m_LockIntptr and then call the private Sub* helpers, which assume the lock is already held. The
 * copy methods resize through SubAllCreateIntptr while holding that same lock, so resizing and
 * copying happen as one step. The block only grows and is reused when it is already large enough.
 * The finalizer frees it.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SocketCommDll_4CSharp
{
    public class IntptrControl
    {
        public IntptrControl(int nByteSize) { CreateIntptr(nByteSize); }
        ~IntptrControl() { CloseIntptr(); }
        /// <summary>
        /// Size in bytes of the block currently held, or 0 when no block is held.
        /// </summary>
        private int m_nByteSize;
        /// <summary>
        /// Public so callers can pass the address to native code; it changes whenever the block is
        /// reallocated or freed, so read it again after each copy.
        /// </summary>
        public IntPtr m_PtrMemory = IntPtr.Zero;
        private object m_LockIntptr = new object();
        public bool CloseIntptr()
        {
            lock (m_LockIntptr)
            {
                return SubCloseIntptr();
            }
        }
        /// <summary>
        /// The caller must hold m_LockIntptr. Returns true once no block is held, including when
        /// nothing was allocated to begin with.
        /// </summary>
        private bool SubCloseIntptr()
        {
            if(IntPtr.Zero!= m_PtrMemory)
            {
                Marshal.FreeHGlobal(m_PtrMemory);
                m_PtrMemory = IntPtr.Zero;
                m_nByteSize = 0;
            }
            return (IntPtr.Zero == m_PtrMemory);
        }
        /// <summary>
        /// The size is recorded only when the allocation returns a non-zero pointer. nByteSize is
        /// passed by ref but is not changed.
        /// </summary>
        private bool SubCreateIntptr(ref int nByteSize)
        {
            if(IntPtr.Zero != (m_PtrMemory = Marshal.AllocHGlobal(nByteSize)))
            {
                m_nByteSize = nByteSize;
            }
            return (IntPtr.Zero != m_PtrMemory);
        }
        public bool CreateIntptr(int nByteSize)
        {
            lock (m_LockIntptr)
            {
                return SubAllCreateIntptr(nByteSize);
            }
        }
        /// <summary>
        /// The caller must hold the lock. A positive size allocates a block when none is held,
        /// keeps an existing block that is big enough, and otherwise frees and reallocates. Zero or
        /// a negative size frees the block. For example, with 1024 bytes held, a request for 600
        /// keeps the block and a request for 2000 replaces it with a 2000-byte block.
        /// </summary>
        private bool SubAllCreateIntptr(int nByteSize)
        {
            if (nByteSize > 0)
            {
                if (IntPtr.Zero == m_PtrMemory)
                {
                    return SubCreateIntptr(ref nByteSize);
                }
                else if (m_nByteSize >= nByteSize) // 2020.03.21 메모리 해제 후 생성 대신 기존 메모리를 사용 
                {
                    return true;
                }
                else
                {
                    return (SubCloseIntptr() && SubCreateIntptr(ref nByteSize));
                }
            }   //if (nByteSize > 0)
            else
            {
                return SubCloseIntptr();
            }
        }
        /// <summary>
        /// Writes the string plus a terminating NUL as UTF-16, so "abc" becomes 8 bytes. An empty
        /// string returns false and leaves the memory untouched. A null string throws, and the
        /// exception is traced and rethrown.
        /// </summary>
        public bool CopytStringToIntptr(ref string FromString)
        {
            try
            {
                lock (m_LockIntptr)
                {
                    if (FromString.Length > 0)
                    {
                        byte[] ToData = Encoding.Unicode.GetBytes(FromString + "\0");
                        if ((null != ToData) && (ToData.Length != 0) && SubAllCreateIntptr(ToData.Length))
                        {
                            Marshal.Copy(ToData, 0, m_PtrMemory, ToData.Length);
                            return true;
                        }
                    }   //if (FromString.Length > 0)
                } //lock (m_LockIntptr)
            }
            catch (Exception msg)
            {
                Trace.WriteLine(msg.Message);
                throw;
            }
            return false;
        }
        /// <summary>
        /// Copies only the characters before the first NUL, without a terminator, and returns how
        /// many there were. For example, "ab\0c" gives nEnd 2, copies 4 bytes and returns 2. A
        /// string with no NUL, or with a NUL at index 0, returns -1.
        /// </summary>
        public int CopytStringToIntptrEnd(ref string FromString)
        {
            try
            {
                lock (m_LockIntptr)
                {
                    if (FromString.Length > 0)
                    {
                        int nEnd = FromString.IndexOf('\0');
                        byte[] ToData = Encoding.Unicode.GetBytes(FromString);
                        if ((nEnd > 0) && (null != ToData) && (ToData.Length != 0) && (nEnd < ToData.Length) && SubAllCreateIntptr(nEnd * 2))
                        {
                            Marshal.Copy(ToData, 0, m_PtrMemory, nEnd * 2);
                            return nEnd;
                        }
                    }   //if (FromString.Length > 0)
                } // lock (m_LockIntptr)
            }
            catch (Exception msg)
            {
                Trace.WriteLine(msg.Message);
                throw;
            }
            return -1;
        }
    }
}
