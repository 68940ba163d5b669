/*
 * Sends XML commands through the shared harness and checks the replies, the log or a raised event.
 * One test calls the private Read(FileStream) by reflection over an anonymous pipe, so the server
 * has to rejoin a message split inside a character. Another seeds 103 log files and expects an
 * Application_VM to keep only the 100 newest.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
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
            // Joining every serialized reply means any extra reply would break the equality, so
            // exactly one Ack is expected.
            Assert.Equal("<Msg Id=\"Ack\" Rev=\"0\"></Msg>", string.Join("", Replies().ConvertAll(m => m.Serialize())));
        }

        [Fact]
        public void AMessageThatComesInPiecesIsHandledWhole()
        {
            var pipe = Field<NamedPipeServer>(Vm.Server, "bleCommControlPipe");
            var read = typeof(NamedPipeServer).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(FileStream) }, null);
            using (var client = new AnonymousPipeServerStream(PipeDirection.Out))
            {
                // The handle is wrapped with ownsHandle false, so the FileStream never closes the
                // pipe handle that client still owns.
                var stream = new FileStream(new SafeFileHandle(client.ClientSafePipeHandle.DangerousGetHandle(), false), FileAccess.Read, NamedPipeServer.BUFFER_SIZE, false);
                new Thread(() => read.Invoke(pipe, new object[] { stream })) { IsBackground = true }.Start();

                // UTF-16 uses two bytes per character, so the first 9 bytes hold "<Msg" and half
                // of the space after it.
                byte[] sync = Encoding.Unicode.GetBytes("<Msg Id=\"Sync\" Rev=\"1\"></Msg>");
                client.Write(sync, 0, 9);      // ends inside a character
                // The pause lets the reader take the first piece on its own before the rest
                // arrives.
                Thread.Sleep(100);
                client.Write(sync, 9, sync.Length - 9);
                WaitFor("Ack");
            }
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
            // Range(3, 100) gives 3 through 102, so log000 to log002, the three oldest, must be
            // gone; the zero padding makes name order match number order.
            Assert.Equal(Enumerable.Range(3, 100).Select(i => $"log{i:000}.txt"), kept);
        }
    }
}
