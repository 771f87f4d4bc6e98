/*
 * Loads a native library whose file name depends on bitness, binds its exports to Cdecl delegates
 * through GetProcAddress, and wraps them as send, line-adding, queue-reading, status and dialog
 * calls. Initialize runs these steps in order: resolve the folder, load or reuse the module, bind
 * the exports, store the caller's handlers, call the native init with the folder path, then
 * register the managed callbacks. The native library calls back into CallBack_ReceiveMessage and
 * CallBack_ConnectStatus, which forward to the stored handlers unless m_bExitProcess is set.
 * m_Locking serializes native calls and changes to the handle and delegates, while separate locks
 * guard each callback path.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace SocketCommDll_4CSharp.LoadControl
{
    /// <summary>
    /// Receives the event text, status and error code as the native library reports them.
    /// </summary>
    public delegate void DllConnectStatus(string strEventContents, int nStatus, int nErrorCode);
    /// <summary>
    /// The array passed in is reused for the next callback of the same length, so a handler that
    /// keeps the data must copy it.
    /// </summary>
    public delegate void DllReceiveMessage(byte[] ReceiveBuffer);

    public class LoadDllTool
    {
        //------------------------------------------------------
        //for Dll call back method
        private delegate uint ReceiveDataCallBack(IntPtr ReceiveBuffer, int nReceiveLength);
        /// <summary>
        /// Managed signatures that the native library calls back through; instances are created
        /// once in SubInit.
        /// </summary>
        private delegate uint ConnectStatusCallBack(string strCommEvent, int nStatus, int nErrorCode);

        //------------------------------------------------------
        //윈도우 API 함수 호출방법
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string librayName);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hwnd, string procedureName);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr hModule);

        //------------------------------------------------------
        //Dll 사용시 호출방식 : 일반함수포인터를 이용
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fSendData(Byte[] SendDataBuffer, int nSendDataByteLength);
        /// <summary>
        /// Each delegate property holds one bound export; null means the export was not found,
        /// binding failed, or the module was unloaded.
        /// </summary>
        private _fSendData m_fSendDataComm { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fAddLine(IntPtr strCellID, IntPtr strFilePathName, IntPtr strLine);
        private _fAddLine m_fAddLine { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr _fGetReceiveMessageInQueueBuffer(bool bLastReceiveMsg, Boolean bDeleteRemainReceiveQueueBuffer);
        private _fGetReceiveMessageInQueueBuffer m_fGetReceiveMsgInQueue { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fInitializeDll(IntPtr DllPathAndFileName, bool bUseReceiveQueueBuffer);
        private _fInitializeDll m_fInitializeDll { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fIsConnected();
        private _fIsConnected m_fIsConnectedDll { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fIsASCIIType();
        private _fIsASCIIType m_fIsASCIITypeDll { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fExitdll();
        private _fExitdll m_fExitdll { get; set; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool _fToggleViewHideIPConfigDialog(bool bShow, bool bToggleModeOn);
        private _fToggleViewHideIPConfigDialog m_fToggleViewHideIPConfigDlg { get; set; }


        //2020.12.13
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void _fRegCallBack_ConnectStatus(ConnectStatusCallBack socketFuntion);
        /// <summary>
        /// Native registration function that takes a callback function pointer; passing null
        /// registers no connect callback.
        /// </summary>
        private _fRegCallBack_ConnectStatus m_fRegisterCallBackConnectStatus { get; set; }
        //2020.12.13
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void _fRegCallBack_ReceiveData(ReceiveDataCallBack socketFuntion);
        /// <summary>
        /// Native registration function for the receive callback; null likewise registers none.
        /// </summary>
        private _fRegCallBack_ReceiveData m_fRegisterReceiveDataCallBack { get; set; }

        /// <summary>
        /// Module handle; zero when no module is held, or after a non-final unload dropped the
        /// handle.
        /// </summary>
        private IntPtr m_hdll;
        /// <summary>
        /// Guards the module handle, the bound delegates and every call into them.
        /// </summary>
        private object m_Locking;
        /// <summary>
        /// Held while a connect-status callback forwards, and taken by the final unload before it
        /// sets m_bExitProcess.
        /// </summary>
        private object m_LockingConnect;    //2020.12.13
        /// <summary>
        /// Held while a receive callback forwards; the final unload takes it after
        /// m_LockingConnect.
        /// </summary>
        private object m_LockingReceive;    //2020.12.13
        /// <summary>
        /// Kept in a field for the object's lifetime so the function pointer handed to native code
        /// stays valid; a delegate created only at the call could be garbage-collected.
        /// </summary>
        private ConnectStatusCallBack m_ConnectStatusCallBack;  //2020.12.13
        private ReceiveDataCallBack m_ReceiveDataCallBack;  //2020.12.13
        private string m_strDllPath;
        private string m_strDllFullPathAndFileName;
        private readonly string m_strDllFileName;
        /// <summary>
        /// Receive buffer reused across callbacks and reallocated only when the length changes.
        /// </summary>
        private byte[] m_ReceiveByte;
        /// <summary>
        /// When true, callbacks only trace instead of forwarding. It is set on init failure, on an
        /// exception in Initialize and on the final unload.
        /// </summary>
        private bool m_bExitProcess;
        /// <summary>
        /// Each handler field holds at most the first handler supplied; Initialize adds one only
        /// while the field is null.
        /// </summary>
        private DllReceiveMessage G_DllReceive_Delegate;
        private DllConnectStatus G_DllConnectStatus_Delegate; 
        /// <summary>
        /// Unmanaged string buffers passed to native calls; SubInit gives their starting sizes, and
        /// each copy grows them as needed.
        /// </summary>
        private IntptrControl m_Intptr_DllPath;
        private IntptrControl m_Intptr_CellID;
        private IntptrControl m_Intptr_Path;
        private IntptrControl m_Intptr_Data;

        /// <summary>
        /// Used to cut a path at its first NUL and to trim trailing NULs before a send.
        /// </summary>
        private readonly char[] m_EndOfText = new char[] { '\0' };

        /// <summary>
        /// An 8-byte IntPtr means a 64-bit process, so the file name follows the running process's
        /// bitness.
        /// </summary>
        public LoadDllTool()
        {
            SubInit();
            if(8==IntPtr.Size)
            {
                m_strDllFileName = "SPCTransUtilx64.Dll";
            }
            else
            {
                m_strDllFileName = "SPCTransUtilx86.Dll";
            }
        }
        /// <summary>
        /// Picks the file name from the argument regardless of the process's bitness.
        /// </summary>
        public LoadDllTool(bool bUser64bitdll)
        {
            SubInit();
            if (bUser64bitdll)
            {
                m_strDllFileName = "SPCTransUtilx64.Dll";
            }
            else
            {
                m_strDllFileName = "SPCTransUtilx86.Dll";
            }
        }
        /// <summary>
        /// Starting buffer sizes are 1024 bytes for the path, 12 for the cell ID, 4096 for the file
        /// path and 1 MiB for data. For example, 12 bytes hold five UTF-16 characters plus the NUL,
        /// and a 10-character ID reallocates to 22 bytes.
        /// </summary>
        private void SubInit()
        {
            m_bExitProcess = false;
            G_DllConnectStatus_Delegate = null;
            G_DllReceive_Delegate = null;

            m_ConnectStatusCallBack = new ConnectStatusCallBack(CallBack_ConnectStatus);
            m_ReceiveDataCallBack = new ReceiveDataCallBack(CallBack_ReceiveMessage);

            m_hdll = IntPtr.Zero;
            m_Locking = new object();
            m_LockingConnect = new object();   //2020.12.13
            m_LockingReceive = new object();    //2020.12.13
            m_Intptr_DllPath = new IntptrControl(1024);
            m_Intptr_CellID = new IntptrControl(12);
            m_Intptr_Path = new IntptrControl(4095 + 1);
            m_Intptr_Data = new IntptrControl(1024 * 1024);
            LinkFuntionToAllNULL();
            m_strDllPath = "";
            m_strDllFullPathAndFileName = "";
        }
        /// <summary>
        /// Performs a final unload, which sets the exit flag, calls the native exit and frees the
        /// module, and then releases the string buffers.
        /// </summary>
        ~LoadDllTool()
        {
            UnloadingDll(true);

            m_Intptr_DllPath?.CloseIntptr();
            m_Intptr_CellID?.CloseIntptr();
            m_Intptr_Path?.CloseIntptr();
            m_Intptr_Data?.CloseIntptr();
        }
        private bool SubCloseIntPtr(ref IntPtr toclose)
        {
            if(IntPtr.Zero!=toclose)
            {
                Marshal.FreeHGlobal(toclose);
                toclose = IntPtr.Zero;
            }
            return (IntPtr.Zero == toclose);
        }
        /// <summary>
        /// Dll 초기화
        /// </summary>
        /// <param name="strDllPath">Dll이 있는 경로</param>
        /// <returns>true:성공, false:실패</returns>
        public bool Initialize(string strDllPath, DllConnectStatus dllConnectStatus, DllReceiveMessage dllReceive, bool bUseReceiveQueueBuffer)
        {
            try
            {
                // Cleared first so callbacks that arrive during initialization can forward.
                m_bExitProcess = false;
                SetDllPathName(strDllPath);
                // The results are ANDed, and the later steps still run after a failure; with no
                // bound init export, Initialize_Dll simply returns false.
                bool bdllstatus = LoadingDll(m_strDllFullPathAndFileName);
                bdllstatus &= LinkFuntion();

                // A handler is stored only when none is held, so a later Initialize with a
                // different handler keeps the first one.
                if (null != dllConnectStatus)
                {
                    if (null == G_DllConnectStatus_Delegate)
                    {
                        G_DllConnectStatus_Delegate += dllConnectStatus;
                    }
                }
                if (null != dllReceive)
                {
                    if (null == G_DllReceive_Delegate)
                    {
                        G_DllReceive_Delegate += dllReceive;
                    }
                }
                // Callbacks are registered according to whether handlers were passed in this call,
                // not whether handlers are stored.
                bdllstatus &= Initialize_Dll(m_strDllPath + "\0", (dllConnectStatus != null), (dllReceive != null), bUseReceiveQueueBuffer);
                // On failure the exit flag stays set, so any callbacks the native side still makes
                // are dropped.
                m_bExitProcess = !bdllstatus;
                return bdllstatus;
            }
            catch (Exception msg)
            {
                m_bExitProcess = true;
                Trace.WriteLine("Error[{0}] in SubInitialize dll", msg.Message);
                throw;
            }
        }
        /// <summary>
        /// Falls back to the process's current directory, with a trailing backslash, as the folder
        /// for the library.
        /// </summary>
        private void SubSetCurrentPath()
        {
            string strcurPath = Directory.GetCurrentDirectory().Trim();
            m_strDllPath = string.Format(@"{0}\", strcurPath.Trim());
            m_strDllFullPathAndFileName = string.Format(@"{0}{1}", m_strDllPath, m_strDllFileName).Trim();

        }
        /// <summary>
        /// Uses the text before the first NUL (leading NULs are skipped by RemoveEmptyEntries) and
        /// adds a trailing backslash when one is missing. For example, "C:\Lib\0x" becomes
        /// "C:\Lib\" followed by the file name. An empty or all-NUL string falls back to the
        /// current directory, and a null string throws.
        /// </summary>
        private void SetDllPathName(string strDllPath)
        {
            if (strDllPath.Length > 0)
            {
                string[] strArrayDllPath = strDllPath.Split(m_EndOfText, StringSplitOptions.RemoveEmptyEntries);
                if ((null != strArrayDllPath) && (strArrayDllPath.Length != 0) && (strArrayDllPath[0].Length > 0))
                {
                    char[] charPath = strArrayDllPath[0].Trim().ToCharArray();
                    if ('\\' == charPath[strArrayDllPath[0].Length - 1])
                    {
                        m_strDllPath = string.Format(@"{0}", strArrayDllPath[0]).Trim();
                    }
                    else
                    {
                        m_strDllPath = string.Format(@"{0}\", strArrayDllPath[0]).Trim();
                    }

                    m_strDllFullPathAndFileName = string.Format(@"{0}{1}", m_strDllPath, m_strDllFileName).Trim();
                    return;
                }
            }

            SubSetCurrentPath();
        }

        /// <summary>
        /// Acts only when no handle is held. GetModuleHandle reuses a module already in the
        /// process, and LoadLibrary is tried only when that returns zero. Returns whether a handle
        /// is now held.
        /// </summary>
        private bool LoadingDll(string strDllName)
        {
            lock (m_Locking)
            {
                try
                {
                    if ((IntPtr.Zero == m_hdll) && (false == string.IsNullOrEmpty(strDllName)))
                    {
                        //이미 로딩된 dll인지 확인 후 이미 되어 있다면 그것을 리턴
                        m_hdll = GetModuleHandle(strDllName);
                        if(IntPtr.Zero == m_hdll)
                        {
                            //안되어 있다면 새로로딩 후 리턴
                            m_hdll = LoadLibrary(strDllName);
                        }
                    }   //if ((IntPtr.Zero == m_hdll) && (false==string.IsNullOrEmpty(strDllName)))
                    return (IntPtr.Zero != m_hdll);
                }
                catch (Exception msg)
                {
                    Trace.WriteLine("Error[{0}] in LoadingDll", msg.Message);
                }
                return false;
            }   //lock (m_Locking)
        }
        /// <summary>
        /// With bExitLast true, the module is located by its full path if no handle is held, the
        /// exit flag is set, the native exit runs and the module is freed; the handle is cleared
        /// only when FreeLibrary succeeds. With false, the native exit runs and the handle is
        /// dropped without freeing the module. Returns true only when the exit call succeeded or
        /// was absent and no handle remains.
        /// </summary>
        public bool UnloadingDll(bool bExitLast = false)
        {
            lock (m_Locking)
            {
                bool ret = true;
                try
                {
                    if ((true==bExitLast)&&(IntPtr.Zero == m_hdll) && (false == string.IsNullOrEmpty(m_strDllFullPathAndFileName)))
                    {
                        //초기화 하기 직전에는 로딩이 되어 있지 않을 수 있으므로 경로까지 지정된 DLL 명을 보고 이미 로딩 되어 있는지 확인하고 자원 얻어 오기
                        m_hdll = GetModuleHandle(m_strDllFullPathAndFileName);
                    }
                    if ((IntPtr.Zero != m_hdll))
                    {
                        if (true == bExitLast)
                        {
                            // Taking both callback locks means neither callback is in the middle
                            // of forwarding when the flag flips. The order is connect first, then
                            // receive.
                            lock (m_LockingConnect)
                            {
                                lock (m_LockingReceive)
                                {
                                    m_bExitProcess = true;
                                }       //lock (m_LockingReceive)
                            }
                        }   //if(true==bExitLast)
                        if (null != m_fExitdll)
                        {
                            ret = m_fExitdll();
                        }
                        if (true == bExitLast)
                        {   //앱 종료시에는 dll 연결을 끊기 때문에 와체 Hanble도 해주어야 함
                            if (FreeLibrary(m_hdll))
                            {
                                m_hdll = IntPtr.Zero;
                            }
                        }
                        else
                        {   //handle 만 끊고 자원은 해제해주지 않음
                            m_hdll = IntPtr.Zero;
                        }
                        // Clears all bound delegates so later wrapper calls return their defaults
                        // instead of calling into the module.
                        LinkFuntionToAllNULL();
                    }   //if ((IntPtr.Zero != m_hdll))
                }
                catch (Exception msg)
                {
                    Trace.WriteLine("Error[{0}] in UnloadingDll", msg.Message);
                    ret = false;
                    // Any exception drops the handle and is rethrown after tracing.
                    m_hdll = IntPtr.Zero;
                    throw;
                }
                ret &= (IntPtr.Zero == m_hdll);
                return ret;
            }   //lock (m_Locking)
        }
        /// <summary>
        /// Returns false when the export is not bound.
        /// </summary>
        public bool ToggleViewHideIPConfigDll(bool bShow, bool bToggleModeOn)
        {
            lock (m_Locking)
            {
                if (null != m_fToggleViewHideIPConfigDlg)
                {
                    return m_fToggleViewHideIPConfigDlg(bShow, bToggleModeOn);
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false both when the native side reports no connection and when the export is not
        /// bound.
        /// </summary>
        public bool IsConnectedDll()
        {
            lock (m_Locking)
            {
                if (null != m_fIsConnectedDll)
                {
                    return m_fIsConnectedDll();
                }
            }
            return false;
        }
        /// <summary>
        /// InvalidType means the export is not bound; otherwise the native boolean maps to the
        /// ASCII or binary type.
        /// </summary>
        public enASCIIBinaryType IsASCIITypeDll()
        {
            lock (m_Locking)
            {
                if (null != m_fIsASCIITypeDll)
                {
                    if (true == m_fIsASCIITypeDll())
                    {
                        return enASCIIBinaryType.ASCIITypeDll;
                    }
                    else
                    {
                        return enASCIIBinaryType.BinaryTypeDll;
                    }
                }
            }
            return enASCIIBinaryType.InvalidType;
        }

        /// <summary>
        /// Binds only the exports that are still null, so calling it again retries the missing
        /// ones. An export that is not found stays null, and an exception clears every binding.
        /// Returns true only when all ten are bound.
        /// </summary>
        private bool LinkFuntion()
        {
            lock (m_Locking)
            {
                try
                {
                    if (m_hdll != IntPtr.Zero)
                    {
                        IntPtr ptrFuntion = IntPtr.Zero;

                        if (null == m_fAddLine)     //UnicodeType
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "AddLine_Unicode");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fAddLine = (_fAddLine)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fAddLine));
                            }
                        }
                        if (null == m_fGetReceiveMsgInQueue)     //UnicodeType
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "GetReceiveMessageInQueueBuffer");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fGetReceiveMsgInQueue = (_fGetReceiveMessageInQueueBuffer)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fGetReceiveMessageInQueueBuffer));
                            }
                        }
                        if (null == m_fSendDataComm)     //UnicodeType
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "SendData");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fSendDataComm = (_fSendData)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fSendData));
                            }
                        }
                        if (null == m_fInitializeDll)     //UnicodeType
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "InitializeDll_Unicode");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fInitializeDll = (_fInitializeDll)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fInitializeDll));
                            }
                        }
                        if (null == m_fIsConnectedDll)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "IsConnected");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fIsConnectedDll = (_fIsConnected)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fIsConnected));
                            }
                        }
                        if (null == m_fIsASCIITypeDll)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "IsASCIIType");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fIsASCIITypeDll = (_fIsASCIIType)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fIsASCIIType));
                            }
                        }
                        if (null == m_fExitdll)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "Exitdll");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fExitdll = (_fExitdll)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fExitdll));
                            }
                        }
                        if (null == m_fToggleViewHideIPConfigDlg)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "ToggleViewHideIPConfigDialog");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fToggleViewHideIPConfigDlg = (_fToggleViewHideIPConfigDialog)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fToggleViewHideIPConfigDialog));
                            }
                        }
                        //2020.12.13
                        if (null == m_fRegisterCallBackConnectStatus)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "RegCallBackFun_ConnectStatus");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fRegisterCallBackConnectStatus = (_fRegCallBack_ConnectStatus)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fRegCallBack_ConnectStatus));
                            }
                        }
                        //2020.12.13
                        if (null == m_fRegisterReceiveDataCallBack)
                        {
                            ptrFuntion = GetProcAddress(m_hdll, "RegCallBackFun_ReceiveBuffer");
                            if (ptrFuntion != IntPtr.Zero)
                            {
                                m_fRegisterReceiveDataCallBack = (_fRegCallBack_ReceiveData)Marshal.GetDelegateForFunctionPointer(ptrFuntion, typeof(_fRegCallBack_ReceiveData));
                            }
                        }
                    }   //if (m_hdll != IntPtr.Zero)
                }
                catch (Exception msg)
                {
                    Trace.WriteLine("Error[{0}] in LinkFuntion", msg.Message);
                    LinkFuntionToAllNULL();
                }
                return SubGetDllStatus();
            }
        }
        /// <summary>
        /// Copies the NUL-terminated path into unmanaged memory and passes its address together
        /// with the queue flag. Only after the native init returns true are callbacks registered,
        /// and passing null registers none. Missing registration exports do not cause failure; an
        /// empty path, a failed copy, a false init or an exception returns false.
        /// </summary>
        private bool Initialize_Dll(string strDllPath, bool bUseCallbackConnect, bool bUseCallbackReceive, bool bUseReceiveQueueBuffer)
        {
            lock (m_Locking)
            {
                try
                {
                    if (null != m_fInitializeDll)     //UnicodeType
                    {
                        if (strDllPath.Length > 0)
                        {
                            if (m_Intptr_DllPath.CopytStringToIntptr(ref strDllPath))
                            {
                                if (true == m_fInitializeDll(m_Intptr_DllPath.m_PtrMemory, bUseReceiveQueueBuffer))
                                {
                                    //2020.12.13
                                    if (null != m_fRegisterCallBackConnectStatus)
                                    {
                                        if (true == bUseCallbackConnect)
                                        {
                                            m_fRegisterCallBackConnectStatus(m_ConnectStatusCallBack);
                                        }
                                        else
                                        {
                                            m_fRegisterCallBackConnectStatus(null);
                                        }
                                    }
                                    //2020.12.13
                                    if (null != m_fRegisterReceiveDataCallBack)
                                    {
                                        if (true == bUseCallbackReceive)
                                        {
                                            m_fRegisterReceiveDataCallBack(m_ReceiveDataCallBack);
                                        }
                                        else
                                        {
                                            m_fRegisterReceiveDataCallBack(null);
                                        }
                                    }
                                    //2020.12.13
                                    return true;
                                }
                            }   //if (m_Intptr_DllPath.CopytStringToIntptr(ref strDllPath))
                        }   //if (strDllPath.Length > 0)
                        else Trace.WriteLine("Error[Dll Path String is null] in Initialize_Dll");
                    }  //if (null != m_fInitializeDll)     //UnicodeType
                }
                catch (Exception msg)
                {
                    Trace.WriteLine("Error[{0}] in Initialize_Dll", msg.Message);
                }
                return false;
            }   //lock (m_Locking)
        }
        /// <summary>
        /// Also called from SubInit so that every delegate starts out unbound.
        /// </summary>
        private void LinkFuntionToAllNULL()
        {
            m_fAddLine = null;
            m_fGetReceiveMsgInQueue = null;
            m_fSendDataComm = null;
            m_fInitializeDll = null;
            m_fIsConnectedDll = null;
            m_fIsASCIITypeDll = null;
            m_fExitdll = null;
            m_fToggleViewHideIPConfigDlg = null;
            m_fRegisterCallBackConnectStatus = null;    //2020.12.13
            m_fRegisterReceiveDataCallBack = null;  //2020.12.13
        }
        /// <summary>
        /// All ten exports must be bound; a single missing one makes the status false.
        /// </summary>
        private bool SubGetDllStatus()
        {
            return (null != m_fAddLine)
                && (null != m_fSendDataComm)
                && (null != m_fInitializeDll)
                && (null != m_fIsConnectedDll)
                && (null != m_fIsASCIITypeDll)
                && (null != m_fExitdll)
                && (null != m_fToggleViewHideIPConfigDlg)
                && (null != m_fRegisterCallBackConnectStatus)   //2020.12.13
                && (null != m_fGetReceiveMsgInQueue)
                && (null != m_fRegisterReceiveDataCallBack);   //2020.12.13
        }
        /// <summary>
        /// Reports whether every export is bound, read under the module lock.
        /// </summary>
        public bool GetDllStatus()
        {
            lock (m_Locking)
            {
                return SubGetDllStatus();
            }
        }
        /// <summary>
        /// Byte를 전송
        /// </summary>
        /// <param name="SendDataBuffer">보낼 데이터 버퍼</param>
        /// <returns>true:성공, false:실패</returns>
        public bool Send(Byte[] SendDataBuffer)
        {
            // Returns false when the buffer is null or empty, or when SendData is not bound;
            // exceptions are traced and rethrown.
            try
            {
                lock (m_Locking)
                {
                    if ((null != SendDataBuffer) && (SendDataBuffer.Length != 0) && (null != m_fSendDataComm))
                    {
                        return m_fSendDataComm(SendDataBuffer, SendDataBuffer.Length);
                    }
                }
            }
            catch (Exception msg)
            {
                Trace.WriteLine("Error[{0}] in Send dll", msg.Message);
                throw;
            }
            return false;
        }
        public bool Send(string strToSend)
        {
            try
            {
                lock (m_Locking)
                {
                    if ((strToSend.Length > 0) && (null != m_fSendDataComm))
                    {
                        // Trailing NULs are trimmed before encoding with Encoding.Default, so
                        // "OK\0\0" sends 2 bytes. A null string throws at the length check.
                        Byte[] bTosend = Encoding.Default.GetBytes(strToSend.TrimEnd(m_EndOfText));
                        if ((null != bTosend) && (bTosend.Length != 0))
                        {
                            return m_fSendDataComm(bTosend, bTosend.Length);
                        }   //buf array is not null
                    }   //(strToSend.Length > 0)
                }
            }
            catch (Exception msg)
            {
                Trace.WriteLine("Error[{0}] in Send dll", msg.Message);
                throw;
            }
            return false;
        }
        //2020.12.13
        private uint CallBack_ReceiveMessage(IntPtr ReceiveBuffer, int nReceiveLength)
        {
            // Returns 0 in every case. When it forwards, it copies nReceiveLength bytes from the
            // native buffer into the reused array; otherwise only the length is traced.
            lock (m_LockingReceive)
            {
                if (!m_bExitProcess && (null != G_DllReceive_Delegate) && (nReceiveLength > 0))
                {
                    if ((null == m_ReceiveByte) || ((null != m_ReceiveByte) && (m_ReceiveByte.Length != nReceiveLength)))
                    {
                        m_ReceiveByte = new byte[nReceiveLength];
                    }

                    Marshal.Copy(ReceiveBuffer, m_ReceiveByte, 0, nReceiveLength);
                    G_DllReceive_Delegate(m_ReceiveByte);
                }
                else
                {
                    Trace.WriteLine("Receive {0}", nReceiveLength.ToString());
                }
                return 0;
            }   //lock (m_LockingReceive)
        }
        //2020.12.13
        private uint CallBack_ConnectStatus(string strCommEvent, int nStatus, int nError)
        {
             // Every event is traced, and it is forwarded only while not exiting and a handler is
             // stored. Always returns 0.
             lock (m_LockingConnect)
            {
                if (!m_bExitProcess && (null != G_DllConnectStatus_Delegate))
                {
                    Trace.WriteLine($"{m_strDllPath}, {strCommEvent}, {nStatus}, {nError}");
                    G_DllConnectStatus_Delegate(strCommEvent, nStatus, nError);
                }
                else
                {
                    Trace.WriteLine($"{m_strDllPath}, {strCommEvent}, {nStatus}, {nError}");
                }
                return 0;
            }   //lock (m_LockingConnect)
        }
        /// <summary>
        /// Copies all three strings into their buffers as NUL-terminated UTF-16 and passes the
        /// addresses. Any empty string makes its copy fail, so false is returned without calling
        /// native code. A buffer grows when its string is longer than its current size.
        /// </summary>
        public bool AddToECS(string strCellID, string strFilePathAndName, string strTitleAndData)
        {
            try
            {
                lock (m_Locking)
                {
                    if (null != m_fAddLine)     //UnicodeType
                    {
                        if (m_Intptr_CellID.CopytStringToIntptr(ref strCellID))
                        {
                            if (m_Intptr_Path.CopytStringToIntptr(ref strFilePathAndName))
                            {
                                if (m_Intptr_Data.CopytStringToIntptr(ref strTitleAndData))
                                {
                                    return m_fAddLine(m_Intptr_CellID.m_PtrMemory, m_Intptr_Path.m_PtrMemory, m_Intptr_Data.m_PtrMemory);
                                }
                            }
                        }
                    }  //if (null != m_fAddLine)     //UnicodeType
                }
            }
            catch (Exception msg)
            {
                throw msg;
            }
            return false;
        }
        /// <summary>
        /// Reads the returned pointer as a NUL-terminated ANSI string; the memory behind it is only
        /// read here, not freed. An unbound export or a zero pointer returns an empty string.
        /// </summary>
        public string GetReceiveMessageInQueueBuffer(bool bLastReceiveMsgReturn, bool bDeleteRemainQueueBufferReceive)
        {
            try
            {
                lock (m_Locking)
                {
                    if (null != m_fGetReceiveMsgInQueue)     //UnicodeType
                    {
                        IntPtr ptrreceive = m_fGetReceiveMsgInQueue(bLastReceiveMsgReturn, bDeleteRemainQueueBufferReceive);
                        if (IntPtr.Zero != ptrreceive)
                        {
                            return Marshal.PtrToStringAnsi(ptrreceive);
                        }
                    }  //if (null != m_fGetReceiveMsgInQueue)     //UnicodeType
                }
            }
            catch (Exception msg)
            {
                throw msg;
            }
            return "";
        }
    }
}
