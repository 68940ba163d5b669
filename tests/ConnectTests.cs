/*
 * Runs a new server through scanning and connecting, with the Harness's one manikin in range and
 * the server's replies read back from the pipe client's file. Scans are filtered by company and
 * type, and a Rev of 0 stops them. A connect either authenticates and reports battery and revision
 * values, or fails with a numbered Reason: 2 for an unknown address, 1 for a missing
 * characteristic, 3 for a lost link.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BleCommServer.Tests
{
    /// <summary>Finding and connecting a manikin.</summary>
    public class ConnectTests : Harness
    {
        [Fact]
        public void ScanReportsTheManikinsOfTheAskedCompanyAndType()
        {
            Manikin.GoOutOfRange();
            // Heard first: another company's manikin of the asked type; then the asked one.
            NewManikin(0x00C0FFEE0002, "Other", 0x0060, 7, Table);
            Manikin.ComeBackInRange();

            // ManufacturerId 89 is 0x0059, Manikin's company. Other's 0x0060 is 96, so only
            // Manikin matches, although both are type 7.
            Send("<Msg Id=\"Scan\" Rev=\"1\"><ManufacturerId>89</ManufacturerId><ManikinId>3</ManikinId><ManikinId>7</ManikinId></Msg>");
            var found = WaitFor("ManikinFound");
            Assert.Equal("Manikin", Value(found, "Name"));
            Assert.Equal(Address.ToString(), Value(found, "ManikinBtHwId"));
            Assert.Equal("7", Value(found, "ManikinTypeId"));
            // -60 is the signal strength that NewManikin gives every simulated manikin.
            Assert.Equal("-60", Value(found, "SignalStrength"));

            Send("<Msg Id=\"Scan\" Rev=\"0\"></Msg>");
            WaitFor("Ack");
            Assert.Single(Replies("ManikinFound"));
        }

        [Fact]
        public void ASecondScanStartStopsTheFirstWatcher()
        {
            const string start = "<Msg Id=\"Scan\" Rev=\"1\"><ManufacturerId>89</ManufacturerId><ManikinId>7</ManikinId></Msg>";
            Send(start);
            WaitFor("ManikinFound");
            Send(start);
            WaitFor("ManikinFound", 2);
            Send("<Msg Id=\"Scan\" Rev=\"0\"></Msg>");

            // The stub raises a returning manikin's advert synchronously inside ComeBackInRange,
            // so a watcher still listening would already have added a third report by the assert
            // below.
            Manikin.GoOutOfRange();
            Manikin.ComeBackInRange();
            Assert.Equal(2, Replies("ManikinFound").Count);
        }

        [Fact]
        public void ScanStopBeforeAnyStartGetsNoReply()
        {
            Send("<Msg Id=\"Scan\" Rev=\"0\"></Msg>");
            Assert.Empty(Replies());
        }

        [Fact]
        public void ConnectAuthenticatesAndReportsTheManikin()
        {
            Connect();
            var names = Replies().Select(m => m.Id).Where(id => id != "Report").ToArray();
            Assert.Equal(new[] { "Connected", "BatteryLevel", "FirmwareRev", "SoftwareRev" }, names);
            Assert.Equal("75", Value(WaitFor("BatteryLevel"), "0"));
            Assert.Equal("1.2.3", Value(WaitFor("FirmwareRev"), "0"));
            Assert.Equal("4.5.6", Value(WaitFor("SoftwareRev"), "0"));
            // The server's write to 000001b1 must be 20 bytes and not all zeros. The stub answers
            // a write there with an indication on 000001b2.
            Assert.Equal(20, Manikin["000001b1" + Zalrevel].Length);
            Assert.NotEqual(new byte[20], Manikin["000001b1" + Zalrevel]);
            // This is polled because the write can complete on the manikin's radio thread after
            // Connect has returned.
            WaitUntil(() => Manikin["00000253" + Zalrevel].SequenceEqual(new byte[] { 1 }));
        }

        [Fact]
        public void ConnectWithoutHardwareIdGetsNoReply()
        {
            Send("<Msg Id=\"Connect\" Rev=\"1\"></Msg>");
            Thread.Sleep(200);
            Assert.Empty(Replies());
        }

        [Fact]
        public void ConnectFailsWhereNoManikinHasTheAddress()
        {
            // The stub's FromBluetoothAddressAsync gives null here, because no manikin in range
            // has address 12345.
            Send("<Msg Id=\"Connect\" Rev=\"1\"><HardwareId>12345</HardwareId></Msg>");
            Assert.Equal("2", Value(WaitFor("ConnectFailed"), "Reason"));
        }

        [Fact]
        public void ConnectFailsWhereACharacteristicIsMissing()
        {
            // Manikin leaves range first because the stub opens the first manikin in range with a
            // given address, and the copy built next has the same address.
            Manikin.GoOutOfRange();
            string table = Path.GetTempFileName();
            File.WriteAllLines(table, File.ReadAllLines(Table).Where(line => !line.Contains(" 00000152")));
            NewManikin(Address, "Manikin", 0x0059, 7, table);

            Connect(reply: "ConnectFailed");
            Assert.Equal("1", Value(WaitFor("ConnectFailed"), "Reason"));
            Assert.Empty(Replies("Connected"));
        }

        [Fact]
        public void TheServerReconnectsAfterTheLinkIsLost()
        {
            Connect();
            Manikin.GoOutOfRange();
            Assert.Equal("3", Value(WaitFor("ConnectFailed"), "Reason"));

            Manikin.ComeBackInRange();
            WaitFor("Connected", 2);
        }
    }
}
