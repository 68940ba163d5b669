using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BLECommServer;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BleCommServer.Tests
{
    /// <summary>
    /// The server as MainWindow creates it, a simulated manikin in range, and a pipe client whose
    /// stream is a temporary file. The stand-in radio is one per process.
    /// </summary>
    public abstract class Harness : IDisposable
    {
        protected const ulong Address = 0x00C0FFEE0001;
        protected const string Zalrevel = "-d746-4092-84e7-dad34863fe4a";
        protected const string SessionControl = "00000127" + Zalrevel;
        protected static readonly string Table = Path.Combine(AppContext.BaseDirectory, "manikin.txt");

        internal readonly Application_VM Vm = new Application_VM();
        private readonly List<NamedPipeServer.Client> clients;
        private readonly string replies = Path.GetTempFileName();
        private readonly List<SimulatedManikin> manikins = new List<SimulatedManikin>();
        protected readonly SimulatedManikin Manikin;

        protected Harness()
        {
            Vm.Server.manikinQcprLogFileName = Path.GetTempFileName();
            var pipe = Field<NamedPipeServer>(Vm.Server, "bleCommControlPipe");
            clients = Field<List<NamedPipeServer.Client>>(pipe, "clients");
            lock (clients)
                clients.Add(new NamedPipeServer.Client { stream = new FileStream(replies, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite) });
            Manikin = NewManikin(Address, "Manikin", 0x0059, 7, Table);
        }

        protected static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        protected SimulatedManikin NewManikin(ulong address, string name, ushort companyId, byte type, string table)
        {
            var manikin = new SimulatedManikin(address, name, companyId, type, -60, table);
            manikins.Add(manikin);
            return manikin;
        }

        public void Dispose()
        {
            Vm.Dispose();
            manikins.ForEach(m => m.GoOutOfRange());
        }

        /// <summary>Hands a command to the server as the pipe's read loop does.</summary>
        protected void Send(string message)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            Vm.Server.MessageReceived(null, message);
        }

        /// <summary>The replies so far. Parameter names such as "0" are no XML names, so the
        /// records are read as text.</summary>
        internal List<PipeMessage> Replies()
        {
            string text;
            lock (clients)
                text = Encoding.Unicode.GetString(File.ReadAllBytes(replies));
            return Regex.Matches(text, "<Msg Id=\"([^\"]*)\" Rev=\"([^\"]*)\">(.*?)</Msg>").Select(msg =>
            {
                var message = new PipeMessage(msg.Groups[1].Value, msg.Groups[2].Value);
                foreach (Match p in Regex.Matches(msg.Groups[3].Value, "<([^>]+)>(.*?)</\\1>"))
                    message.AddParameter(p.Groups[1].Value, p.Groups[2].Value);
                return message;
            }).ToList();
        }

        internal List<PipeMessage> Replies(string id) => Replies().Where(m => m.Id == id).ToList();

        internal PipeMessage WaitFor(string id, int count = 1)
        {
            WaitUntil(() => Replies(id).Count >= count);
            return Replies(id)[count - 1];
        }

        internal static string Value(PipeMessage message, string name) =>
            message.Parameters.Single(p => p.Item1 == name).Item2;

        protected static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        protected string Log() => File.ReadAllText(Vm.Server.manikinQcprLogFileName);

        protected int LogCount(string text) => Log().Split('\n').Count(line => line.Contains(text));

        /// <summary>The session-control values that the server wrote, in order.</summary>
        protected int[] Written() => Log().Split('\n').Where(l => l.Contains("SessionControl written: "))
            .Select(l => int.Parse(l.Substring(l.IndexOf("written: ") + 9).Trim())).ToArray();

        /// <summary>Runs the action and waits until the server has taken in the session-control
        /// indications that it causes.</summary>
        protected void Indications(int count, Action action)
        {
            int seen = LogCount("Sess control:");
            action();
            WaitUntil(() => LogCount("Sess control:") >= seen + count);
        }

        /// <summary>The manikin indicates a session state, which becomes the server's.</summary>
        protected void State(byte value) => Indications(1, () => Manikin.Notify(SessionControl, value));

        protected void Connect(string reply = "SoftwareRev")
        {
            Send($"<Msg Id=\"Connect\" Rev=\"1\"><HardwareId>{Address}</HardwareId></Msg>");
            WaitFor(reply);
        }
    }
}
