/*
 * Checks how CopytStringToIntptrEnd copies a string holding a null character.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace SocketCommDll_4CSharp.Tests
{
    public class IntptrControlTests
    {
        [Fact]
        public void CopytStringToIntptrEnd_CopiesTheWholeTextBeforeTheEnd()
        {
            IntptrControl memory = new IntptrControl(64);
            string strText = "abcd\0ef";

            // Only the four characters before the null are counted and written.
            Assert.Equal(4, memory.CopytStringToIntptrEnd(ref strText));
            Assert.Equal("abcd", Marshal.PtrToStringUni(memory.m_PtrMemory, 4));
        }
    }
}
