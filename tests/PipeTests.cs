using System.Text;
using Xunit;

namespace BleCommServer.Tests
{
    public class PipeTests : Harness
    {
        [Fact]
        public void SyncIsAcknowledged()
        {
            Send("<Msg Id=\"Sync\" Rev=\"1\"></Msg>");
            Assert.Equal("<Msg Id=\"Ack\" Rev=\"0\"></Msg>", string.Join("", Replies().ConvertAll(m => m.Serialize())));
        }
    }
}
