using System;
using System.IO;
using SocketCommDll_4CSharp.LoadControl;
using Xunit;

// A loaded DLL is shared by path and freed by LoadDllTool's finalizer: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SocketCommDll_4CSharp.Tests
{
    public class LoadDllToolTests
    {
        [Fact]
        public void Initialize_FolderWithoutCommDll_Fails()
        {
            string strFolder = Directory.CreateTempSubdirectory().FullName;
            LoadDllTool tool = new LoadDllTool();

            Assert.False(tool.Initialize(strFolder, null, null, false));
            Assert.False(tool.GetDllStatus());
            Assert.Equal(enASCIIBinaryType.InvalidType, tool.IsASCIITypeDll());
            Assert.False(tool.Send("x"));
            Directory.Delete(strFolder);
        }
    }
}
