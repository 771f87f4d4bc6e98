/*
 * Relays each console line to the host through the loaded comm DLL and prints whatever the host
 * sends back, until standard input ends.
 */
using System;
using System.Text;
using SocketCommDll_4CSharp.LoadControl;

namespace Example
{
    // Talks to the host named in SPCTransUtil.ini, which the build puts beside this program with the stand-ins.
    class Program
    {
        static void Main()
        {
            LoadDllTool tool = new LoadDllTool();
            bool bInitialized = tool.Initialize(AppContext.BaseDirectory,
                (strEvent, nStatus, nError) => Console.WriteLine($"[{(enConnectEvent)nStatus}] {strEvent}"),
                buffer => Console.Write(Encoding.Default.GetString(buffer)), false);
            Console.WriteLine($"Initialize: {bInitialized}, {tool.IsASCIITypeDll()}");

            string strLine;
            while (null != (strLine = Console.ReadLine()))
            {
                // ReadLine strips the line end, so it is added back; a false Send only prints a
                // notice and the loop keeps reading.
                if (false == tool.Send(strLine + "\n"))
                {
                    Console.WriteLine("[not sent: the link is down]");
                }
            }
            tool.UnloadingDll(true);
        }
    }
}
