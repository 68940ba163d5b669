/*
 * Checks what a connected server writes to and reads from the manikin: guideline sets, CPR
 * settings and the AED link, and how manikin notifications are decoded into pipe messages. The
 * constructor connects, so each test starts after the full connect sequence. Most asserts read the
 * simulated manikin's stored bytes.
 */
using System;
using BLECommServer;
using System.Linq;
using Xunit;

namespace BleCommServer.Tests
{
    /// <summary>Guidelines, CPR settings, the AED link and live CPR data of a connected manikin.</summary>
    public class ManikinLinkTests : Harness
    {
        private const string DepthGuideline = "00000233" + Zalrevel;

        public ManikinLinkTests() => Connect();

        [Fact]
        public void GuidelineModifyWritesAUserDefinedSet()
        {
            Send("<Msg Id=\"Guideline\" Rev=\"1\"><Cmd>Modify</Cmd><m_lower_comp_depth>45</m_lower_comp_depth>" +
                 "<m_upper_comp_depth>55</m_upper_comp_depth><m_guidelineID>Mine</m_guidelineID></Msg>");
            var response = WaitFor("GuidelineRsp");
            Assert.Equal("45", Value(response, "m_lower_comp_depth"));
            Assert.Equal("55", Value(response, "m_upper_comp_depth"));
            // The guideline ID that was sent, Mine, is not echoed; the reply names the set
            // Custom.A.
            Assert.Equal("Custom.A", Value(response, "m_guidelineID"));
            Assert.Equal(new byte[] { 45, 55, 0, 0 }, Manikin[DepthGuideline]);
            Assert.Equal(new byte[] { 3, 1 }, Manikin["00000250" + Zalrevel].Take(2));
            // This is polled because the value may land after the reply has been read.
            WaitUntil(() => Manikin["00000254" + Zalrevel].SequenceEqual(new byte[] { 3 }));
        }

        [Fact]
        public void AGuidelineThatFailedToWriteIsWrittenOnTheNextModify()
        {
            const string modify = "<Msg Id=\"Guideline\" Rev=\"1\"><Cmd>Modify</Cmd>" +
                "<m_lower_comp_depth>45</m_lower_comp_depth><m_guidelineID>Mine</m_guidelineID></Msg>";
            // A refused write fails with ProtocolError in the stub, so the depth stays at the
            // table's 50 and 60.
            Manikin.RefusedWrites.Add(DepthGuideline);
            Send(modify);
            WaitUntil(() => Manikin["00000254" + Zalrevel].SequenceEqual(new byte[] { 3 }));
            Assert.Equal(new byte[] { 50, 60, 0, 0 }, Manikin[DepthGuideline]);

            Manikin.RefusedWrites.Clear();
            Send(modify);
            // Only the lower depth is sent, so the upper depth keeps the manikin's 60, giving {45,
            // 60, 0, 0}.
            Assert.Equal(new byte[] { 45, 60, 0, 0 }, Manikin[DepthGuideline]);
        }

        [Fact]
        public void GuidelineModifyWithoutValuesWritesNothing()
        {
            Send("<Msg Id=\"Guideline\" Rev=\"1\"><Cmd>Modify</Cmd></Msg>");
            Assert.Empty(Replies("GuidelineRsp"));
            Assert.Equal(new byte[] { 50, 60, 0, 0 }, Manikin[DepthGuideline]);
        }

        [Fact]
        public void GuidelineOfAnOfficialSetIsNamedFromItsDescription()
        {
            Send("<Msg Id=\"Guideline\" Rev=\"1\"><Cmd>Modify</Cmd><m_lower_comp_depth>45</m_lower_comp_depth></Msg>");
            var response = WaitFor("GuidelineRsp");
            Assert.Equal("2020.US.AHA.A.MT.20210305", Value(response, "m_guidelineID"));
            // No upper depth was sent, so the reply carries the 60 already stored on the manikin.
            Assert.Equal("60", Value(response, "m_upper_comp_depth"));
        }

        [Fact]
        public void CprSettingsAreWritten()
        {
            Send("<Msg Id=\"QcprProtocol\" Rev=\"1\"><Value>3</Value></Msg>");
            Send("<Msg Id=\"InactivityConfiguration\" Rev=\"1\"><Value>True</Value></Msg>");
            Send("<Msg Id=\"InactivityControl\" Rev=\"1\"><Value>True</Value></Msg>");
            // The Value 3 and the two True values arrive as the single bytes 3, 1 and 1, read
            // right after the three Sends.
            Assert.Equal(new byte[] { 3 }, Manikin["0000012b" + Zalrevel]);
            Assert.Equal(new byte[] { 1 }, Manikin["0000012c" + Zalrevel]);
            Assert.Equal(new byte[] { 1 }, Manikin["0000012d" + Zalrevel]);
        }

        [Fact]
        public void TheAedLinkIsSetAndRead()
        {
            Send("<Msg Id=\"AedSetEcgType\" Rev=\"1\"><EcgType>260</EcgType></Msg>");
            Assert.Equal(new byte[] { 4, 4 }, Manikin["000001f2" + Zalrevel]);

            Send("<Msg Id=\"ReadAedDeviceType\" Rev=\"1\"></Msg>");
            Assert.Equal("2", Value(WaitFor("AedDeviceType"), "0"));
        }

        [Fact]
        public void NotificationsReachThePipe()
        {
            Manikin.Notify("00000027" + Zalrevel, 0xe8, 0x03, 0, 0);                  // too short
            // The first four bytes are a little-endian number: e8 03 00 00 is 0x03e8, or 1000, and
            // then comes 50, giving CompWv 1000, 50. The four-byte notification before this one
            // must give no CompWv at all, as Single shows.
            Manikin.Notify("00000027" + Zalrevel, 0xe8, 0x03, 0, 0, 50);
            Manikin.Notify("00500051" + Zalrevel, 0xd0, 0x07, 0, 0, 20);
            // Traced as CompEv: b8 0b 00 00 is 3000, 78 is 120, 37 is 55, 2c 01 is 300
            // little-endian, 02 is 2, 32 is 50 and 5a is 90.
            Manikin.Notify("00000028" + Zalrevel, Convert.FromHexString("b80b00007800372c0102325a"));
            // a0 0f 00 00 is 4000, e8 03 is 1000, 19 is 25 and 01 is 1, the four VentEv values.
            Manikin.Notify("00500054" + Zalrevel, Convert.FromHexString("a00f0000e8031901"));
            Manikin.Notify("000001f1" + Zalrevel, Convert.FromHexString("03322e302d62"));   // 3, "2.0-b"
            Manikin.Notify("000001f1" + Zalrevel, Convert.FromHexString("04782079"));       // 4, "x y"
            Manikin.Notify("000001f4" + Zalrevel, 5);
            Manikin.Notify("00002a19-0000-1000-8000-00805f9b34fb", 50);
            // The battery notification is queued last, and the manikin's one radio thread hands
            // notifications on in order. Waiting for the second BatteryLevel is therefore the sign
            // that the earlier notifications were handled; the first BatteryLevel came from
            // Connect.
            WaitFor("BatteryLevel", 2);

            string[] Values(PipeMessage m) => m.Parameters.Select(p => p.Item2).ToArray();
            Assert.Equal(new[] { "1000", "50" }, Values(Replies("CompWv").Single()));
            Assert.Equal(new[] { "2000", "20" }, Values(Replies("VentWv").Single()));
            Assert.Equal(new[] { "3000", "120", "55", "300", "2", "50", "90" }, Values(Replies("CompEv").Single()));
            Assert.Equal(new[] { "4000", "1000", "25", "1" }, Values(Replies("VentEv").Single()));
            var aed = Replies("AedDeviceType");
            Assert.Equal(new[] { "3", "2.0-b" }, Values(aed[0]));
            Assert.Equal(new[] { "4" }, Values(aed[1]));
            Assert.Equal(new[] { "5" }, Values(Replies("AedEvent").Single()));
            Assert.Equal(new[] { "50" }, Values(Replies("BatteryLevel")[1]));
        }
    }
}
