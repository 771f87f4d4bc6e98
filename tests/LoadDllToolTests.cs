/*
 * Tests LoadDllTool end to end against a real loopback TCP host. Each test builds a Link, which
 * writes the settings, can open the host, and queues the status of each delegate event and each
 * received buffer. A test then acts on the host (accept, write, close) or on the tool (send,
 * unload, initialize again). It then waits up to five seconds for the matching event or data, so a
 * missing reply fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SocketCommDll_4CSharp.LoadControl;
using Xunit;

// A loaded DLL is shared by path and freed by LoadDllTool's finalizer: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SocketCommDll_4CSharp.Tests
{
    // A folder with a copy of the built comm DLL stand-in and its own settings, the LoadDllTool on it,
    // and the host: a TcpListener on 127.0.0.1 at the settings' port.
    sealed class Link : IDisposable
    {
        /// <summary>
        /// Shared by every wait below; each wait fails after this long.
        /// </summary>
        public static readonly TimeSpan m_Timeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A fresh temp folder per Link keeps each test's DLL copy and settings apart.
        /// </summary>
        public readonly string m_strFolder = Directory.CreateTempSubdirectory().FullName;
        public readonly LoadDllTool m_Tool = new LoadDllTool();
        /// <summary>
        /// Only the status number of each connect event, in arrival order; WaitFor consumes them.
        /// </summary>
        public readonly BlockingCollection<int> m_Events = new BlockingCollection<int>();
        public readonly BlockingCollection<byte[]> m_Received = new BlockingCollection<byte[]>();
        public TcpListener m_Host;
        /// <summary>
        /// Fixed for the Link's life, so a Listen after construction binds the port the settings
        /// already name.
        /// </summary>
        private readonly int m_nPort;

        public Link(bool bListen, string strType = "ASCII")
        {
            // Binding port 0 lets the system pick a free port, which is read and released for the
            // host to reuse.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_nPort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The tool is pointed at this folder, so the DLL must sit there under this name; the
            // first test shows initialization fails without it.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SPCTransUtilx64.Dll"), Path.Combine(m_strFolder, "SPCTransUtilx64.Dll"));
            WriteSettings(strType);
            if (bListen)
            {
                Listen();
            }
        }
        public void WriteSettings(string strType)
        {
            // Type is "ASCII" or "Binary" here; IsASCIITypeDll is expected to follow it after the
            // next Initialize.
            File.WriteAllText(Path.Combine(m_strFolder, "SPCTransUtil.ini"), $"IP=127.0.0.1\nPort={m_nPort}\nType={strType}\n");
        }
        public void Listen()
        {
            m_Host = new TcpListener(IPAddress.Loopback, m_nPort);
            m_Host.Start();
        }
        public bool Initialize(bool bUseReceiveQueue = false)
        {
            // The buffer is cloned so the queued array is separate from the one the delegate was
            // handed.
            return m_Tool.Initialize(m_strFolder, (strText, nStatus, nError) => m_Events.Add(nStatus),
                buffer => m_Received.Add((byte[])buffer.Clone()), bUseReceiveQueue);
        }
        public NetworkStream Accept()
        {
            // Accepting with a timed wait turns a DLL that never connects into a test failure
            // rather than a blocked test.
            Task<TcpClient> accepting = m_Host.AcceptTcpClientAsync();
            Assert.True(accepting.Wait(m_Timeout), "the DLL did not connect to the host");
            // Reads on this stream give up after the shared timeout instead of blocking forever.
            accepting.Result.ReceiveTimeout = (int)m_Timeout.TotalMilliseconds;
            return accepting.Result.GetStream();
        }
        public void WaitFor(enConnectEvent connectEvent)
        {
            DateTime deadline = DateTime.UtcNow + m_Timeout;
            TimeSpan left;
            // One deadline covers all takes, so the whole wait stays within five seconds; events
            // that don't match, such as an earlier OnConnectFail, are dropped.
            while (((left = deadline - DateTime.UtcNow) > TimeSpan.Zero) && m_Events.TryTake(out int nStatus, left))
            {
                if ((int)connectEvent == nStatus)
                {
                    return;
                }
            }
            Assert.Fail($"no {connectEvent}");
        }
        public byte[] TakeReceived()
        {
            Assert.True(m_Received.TryTake(out byte[] buffer, m_Timeout), "nothing received");
            return buffer;
        }
        public void Dispose()
        {
            // Unloading with freeing comes first, so the link is closed and the DLL copy is
            // released before the folder is deleted.
            m_Tool.UnloadingDll(true);
            // Null when the Link was built without listening and Listen was never called.
            m_Host?.Stop();
            Directory.Delete(m_strFolder, true);
        }
    }

    public class LoadDllToolTests
    {
        [Fact]
        public void Initialize_FolderWithoutCommDll_Fails()
        {
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            LoadDllTool tool = new LoadDllTool();

            // With no DLL in the folder, even null delegates are accepted, and every later query
            // is expected to report the failed state.
            Assert.False(tool.Initialize(strFolder, null, null, false));
            Assert.False(tool.GetDllStatus());
            Assert.Equal(enASCIIBinaryType.InvalidType, tool.IsASCIITypeDll());
            Assert.False(tool.Send("x"));
            Directory.Delete(strFolder);
        }

        [Fact]
        public void Initialize_LinksTheDll_AndFailsWithoutSettings()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                Assert.True(link.m_Tool.GetDllStatus());
                // After unloading without freeing, Initialize can run again; deleting the settings
                // alone is expected to make it fail.
                link.m_Tool.UnloadingDll(false);
                File.Delete(Path.Combine(link.m_strFolder, "SPCTransUtil.ini"));
                Assert.False(link.Initialize());
            }
        }

        [Fact]
        public void Initialize_TellsTheDelegateConnected_WhenTheHostAlreadyListens()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                // No Accept is needed: the connection completes into the listener's backlog.
                link.WaitFor(enConnectEvent.OnConnected);
            }
        }

        [Fact]
        public void ConnectionEvents_FollowTheHost()
        {
            using (Link link = new Link(false))
            {
                Assert.True(link.Initialize());
                // With no listener the attempt fails; the test then expects the DLL to connect
                // once the host starts listening on the same port.
                link.WaitFor(enConnectEvent.OnConnectFail);
                Assert.False(link.m_Tool.IsConnectedDll());

                link.Listen();
                link.WaitFor(enConnectEvent.OnConnected);
                Assert.True(link.m_Tool.IsConnectedDll());

                link.Accept().Close();
                // Closing the accepted socket on the host side is expected to raise
                // OnDisConnected.
                link.WaitFor(enConnectEvent.OnDisConnected);
                Assert.False(link.m_Tool.IsConnectedDll());
            }
        }

        [Fact]
        public void Send_ReachesTheHost_AndFailsWhileTheLinkIsDown()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                NetworkStream host = link.Accept();

                Assert.True(link.m_Tool.Send(new byte[] { 1, 2, 3 }));
                Assert.True(link.m_Tool.Send("ab\0"));
                Assert.True(link.m_Tool.Send(new byte[] { 9 }));
                // Six bytes are read: 3 from the first array, 2 from "ab\0" because its null is
                // not sent, and 1 from the last array, in send order.
                byte[] received = new byte[6];
                host.ReadExactly(received);
                Assert.Equal(new byte[] { 1, 2, 3, (byte)'a', (byte)'b', 9 }, received);

                host.Close();
                link.WaitFor(enConnectEvent.OnDisConnected);
                // Once the link is down, Send is expected to return false.
                Assert.False(link.m_Tool.Send("x"));
            }
        }

        [Fact]
        public void Receive_HostBytesReachTheDelegate()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                link.Accept().Write(Encoding.ASCII.GetBytes("hello"));

                Assert.Equal("hello", Encoding.ASCII.GetString(link.TakeReceived()));
            }
        }

        [Fact]
        public void ReceiveQueue_GivesFirstOrLast_AndDeletesTheRestAsAsked()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize(true));
                NetworkStream host = link.Accept();
                foreach (string strMessage in new[] { "one", "two", "three" })
                {
                    host.Write(Encoding.ASCII.GetBytes(strMessage));
                    // Each message is taken before the next is written, so the queue holds three
                    // separate entries rather than merged ones.
                    link.TakeReceived();
                }

                // Queue is one, two, three: (false, false) gives the first and keeps all; (true,
                // true) gives the last and empties the queue; so the third call returns "".
                Assert.Equal("one", link.m_Tool.GetReceiveMessageInQueueBuffer(false, false));
                Assert.Equal("three", link.m_Tool.GetReceiveMessageInQueueBuffer(true, true));
                Assert.Equal("", link.m_Tool.GetReceiveMessageInQueueBuffer(false, false));
            }
        }

        [Fact]
        public void AddToECS_AppendsWholeLines_AndRefusesAnEmptyCellID()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                string strFile = Path.Combine(link.m_strFolder, "ecs.csv");

                // Each call appends one line, the cell ID, a comma, then the data.
                Assert.True(link.m_Tool.AddToECS("CELL01", strFile, "TITLE,1.2345"));
                Assert.True(link.m_Tool.AddToECS("CELL02", strFile, "T,2"));
                // An empty cell ID returns false and adds no line, as the two-line file check
                // confirms.
                Assert.False(link.m_Tool.AddToECS("", strFile, "T,3"));
                Assert.Equal(new[] { "CELL01,TITLE,1.2345", "CELL02,T,2" }, File.ReadAllLines(strFile));
            }
        }

        [Fact]
        public void ASCIITypeFollowsTheSettings_AndTheDialogIsReached()
        {
            using (Link link = new Link(true, "Binary"))
            {
                Assert.True(link.Initialize());
                Assert.Equal(enASCIIBinaryType.BinaryTypeDll, link.m_Tool.IsASCIITypeDll());
                Assert.True(link.m_Tool.ToggleViewHideIPConfigDll(true, false));
                // The test expects false once the second flag is set.
                Assert.False(link.m_Tool.ToggleViewHideIPConfigDll(true, true));

                // The type is read when Initialize runs, so the settings are rewritten between
                // unloading and initializing again.
                link.m_Tool.UnloadingDll(false);
                link.WriteSettings("ASCII");
                Assert.True(link.Initialize());
                Assert.Equal(enASCIIBinaryType.ASCIITypeDll, link.m_Tool.IsASCIITypeDll());
            }
        }

        [Fact]
        public void Unloading_ThenInitializeAgain_AndFreeingClosesTheLink()
        {
            using (Link link = new Link(true))
            {
                Assert.True(link.Initialize());
                NetworkStream first = link.Accept();
                Assert.True(link.m_Tool.UnloadingDll(false));
                // A zero-byte read means the DLL side closed the connection, even though the DLL
                // was unloaded without freeing.
                Assert.Equal(0, first.Read(new byte[1]));

                Assert.True(link.Initialize());
                NetworkStream second = link.Accept();
                Assert.True(link.m_Tool.UnloadingDll(true));
                // After unloading with freeing, the tool reports the DLL as not loaded.
                Assert.False(link.m_Tool.GetDllStatus());
                Assert.Equal(0, second.Read(new byte[1]));
            }
        }
    }
}
