namespace SocketCommDll_4CSharp.LoadControl
{
    public enum enConnectEvent
    {
        /// <summary>
        /// OnError is fixed at -1, so the rest count up from 0: OnInvalid is 0,
        /// OnStart_CreateSocketMemory is 1, and so on.
        /// </summary>
        OnError = -1,
        OnInvalid,
        OnStart_CreateSocketMemory, //Connection creation ready state
        OnReady,        //Set connection event to use
        OnConnected,    //connected state when connecting
        OnConnectFail,  //connection try fail state when connecting
        OnDisConnected, //disconnected state after connection
        OnTerminated,   //connection terminated while connected
        OnCloseComm,    //The port close event when the connection time has elapsed if the connection event is not passed while waiting for a connection.
    };
    /// <summary>
    /// IsASCIITypeDll returns InvalidType when the export is not bound.
    /// </summary>
    public enum enASCIIBinaryType
    {
        InvalidType = -1,
        BinaryTypeDll = 0,
        ASCIITypeDll = 1
    };

}
