using System;
using System.IO;
using System.Linq;
using System.Threading;
using BLECommServer;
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

        [Fact]
        public void ShutdownRaisesTheShutdownEvent()
        {
            bool raised = false;
            Vm.Server.ShutdownEvent += () => raised = true;
            Send("<Msg Id=\"Shutdown\" Rev=\"1\"></Msg>");
            Assert.True(raised);
        }

        [Fact]
        public void AnUnknownCommandIsLogged()
        {
            Send("<Msg Id=\"Dance\" Rev=\"1\"></Msg>");
            Assert.Contains("Unknown Cmd received:Dance", Log());
            Assert.Empty(Replies());
        }

        [Fact]
        public void StartingTheServerKeepsTheHundredNewestLogs()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "BLEQcpr", "Logs");
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(folder))
                File.Delete(file);
            for (int i = 0; i < 103; i++)
            {
                File.WriteAllText(Path.Combine(folder, $"log{i:000}.txt"), "");
                Thread.Sleep(5);
            }

            new Application_VM().Dispose();
            var kept = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(Enumerable.Range(3, 100).Select(i => $"log{i:000}.txt"), kept);
        }
    }
}
