/*
 * Checks how session commands change the manikin's session control value and what the score
 * reports contain, with each test starting from a connection made in the constructor. Control and
 * Command send one message inside Indications, passing the number of indications the command is
 * expected to cause. The assertions read Written as the ordered list of every value written so
 * far. State sets the starting state, and Stats requests one report type and returns the newest
 * reply.
 */
using System;
using BLECommServer;
using Xunit;

namespace BleCommServer.Tests
{
    /// <summary>Session control and the score reports.</summary>
    public class SessionTests : Harness
    {
        public SessionTests() => Connect();

        private void Control(int value, int indications) =>
            Indications(indications, () => Send($"<Msg Id=\"SessionControl\" Rev=\"1\"><Value>{value}</Value></Msg>"));

        private void Command(string id, int indications, string parameters = "") =>
            Indications(indications, () => Send($"<Msg Id=\"{id}\" Rev=\"1\">{parameters}</Msg>"));

        private PipeMessage Stats(int type)
        {
            Send($"<Msg Id=\"ReqCprStats\" Rev=\"1\"><Type>{type}</Type></Msg>");
            // [^1] takes the newest reply; on an empty list it throws instead of returning null.
            return Replies()[^1];
        }

        [Fact]
        public void SessionControlFollowsTheTableOfTheStateInForce()
        {
            Control(3, 1);                               // from ready (255)
            Assert.Equal(new[] { 3 }, Written());
            Assert.Equal(new byte[] { 3 }, Manikin[SessionControl]);

            State(2);
            // In state 2 the value 4 writes nothing, which the next assertion shows by finding
            // only one more 3.
            Send("<Msg Id=\"SessionControl\" Rev=\"1\"><Value>4</Value></Msg>");
            Control(3, 1);
            Assert.Equal(new[] { 3, 3 }, Written());

            State(0);                                           // made ready first
            // From state 0, value 3 needs two writes, 255 and then 3, hence two indications; value
            // 1 after that stops at 255.
            Control(3, 2);
            Assert.Equal(new[] { 3, 3, 255, 3 }, Written());
            State(0);
            Control(1, 1);
            Assert.Equal(new[] { 3, 3, 255, 3, 255 }, Written());
            Assert.Equal(new byte[] { 255 }, Manikin[SessionControl]);
        }

        [Fact]
        public void SessionControlWithoutAValueWritesNothing()
        {
            Send("<Msg Id=\"SessionControl\" Rev=\"1\"><Other>3</Other></Msg>");
            Assert.Empty(Written());
        }

        [Fact]
        public void StartNewSessionZeroesAndReadiesARunningSession()
        {
            Command("StartNewSession", 0);                      // already ready
            Assert.Empty(Written());
            State(2);
            // From state 2 the command writes 1 and then 255, one indication each.
            Command("StartNewSession", 2);
            Assert.Equal(new[] { 1, 255 }, Written());
        }

        [Fact]
        public void PauseSessionPausesAndResumes()
        {
            State(3);
            Command("PauseSession", 1, "<Value>True</Value>");
            Assert.Equal(new[] { 2 }, Written());
            Command("PauseSession", 1, "<Value>False</Value>");
            Assert.Equal(new[] { 2, 3 }, Written());

            State(4);                                           // paused from the countdown ...
            // From state 4, pausing writes 1 then 255 rather than 2, and resuming writes 4, so
            // resuming returns to the state held before the pause, not always to 3.
            Command("PauseSession", 2, "<Value>True</Value>");
            Command("PauseSession", 1, "<Value>False</Value>");  // ... resumes into it
            Assert.Equal(new[] { 2, 3, 1, 255, 4 }, Written());
        }

        [Fact]
        public void DebriefFromARunningSessionStopsThenReadsTheScores()
        {
            State(2);
            Command("EndSessionGoToDebrief", 2);
            Assert.Equal(new[] { 0 }, Written());
            // Only 0 is written, yet the value reads 255 afterwards.
            Assert.Equal(new byte[] { 255 }, Manikin[SessionControl]);

            var scores = Stats(5);
            Assert.Equal("GLDependentScores", scores.Id);
            Assert.Equal("85", Value(scores, "cprScore"));
            Assert.Equal("90", Value(scores, "compScore"));
            Assert.Equal("80", Value(scores, "ventScore"));
            Assert.Equal("1000", Value(scores, "m_sessionStartTime"));
            // Stop minus start is 125400, which lines up with the 125 duration in the basic
            // report, as 25400 here does with its 25 seconds of inactivity.
            Assert.Equal("126400", Value(scores, "m_sessionStopTime"));
            Assert.Equal("150", Value(scores, "m_numCompsTotal"));
            Assert.Equal("25400", Value(scores, "m_sessionCompInactivityTime"));
            string[] reductions = { "flowfractionScoreReduction", "compReleaseScoreReduction", "compShallowDepthScoreReduction",
                "compDeepDepthScoreReduction", "compRateLowScoreReduction", "compRateHighScoreReduction",
                "compHandposScoreReduction", "compsPerSetScoreReduction", "ventShallowScoreReduction",
                "ventExcessiveScoreReduction", "ventRateLowScoreReduction", "ventRateHighScoreReduction",
                "ventsPerSetScoreReduction", "inflationTimeSlowScoreReduction", "inflationTimeFastScoreReduction",
                "ventsPerMinuteLowScoreReduction", "ventsPerMinuteHighScoreReduction" };
            // Values pair with the names by position; 5 and 10 are absent and the last four
            // restart at 1, so a name read from a neighbouring field shows up as a mismatch.
            Assert.Equal(new[] { "1", "2", "3", "4", "6", "7", "8", "9", "11", "12", "13", "14", "15", "1", "2", "3", "4" },
                Array.ConvertAll(reductions, name => Value(scores, name)));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(4)]
        public void DebriefFromAStartedSessionReadsTheScoresAtOnce(byte state)
        {
            // From states 1 and 4 the command writes only 255, with one indication, and the scores
            // can be requested at once.
            State(state);
            Command("EndSessionGoToDebrief", 1);
            Assert.Equal(new[] { 255 }, Written());
            Assert.Equal("85", Value(Stats(5), "cprScore"));
        }

        [Fact]
        public void StatisticsReportsCarryTheManikinsStatistics()
        {
            State(1);
            Command("EndSessionGoToDebrief", 1);

            var basic = Stats(0);
            Assert.Equal("GLIndependetBasic", basic.Id);
            Assert.Equal("125", Value(basic, "m_SessionDuration"));
            Assert.Equal("150", Value(basic, "m_numCompsTotal"));
            Assert.Equal("5", Value(basic, "m_numCompCycles"));
            Assert.Equal("20", Value(basic, "m_numVentsTotal"));
            Assert.Equal("2", Value(basic, "m_sessionCompInactivityNumPeriods"));
            Assert.Equal("5500", Value(basic, "m_depthStatsMean"));
            Assert.Equal("1.5", Value(basic, "m_depthStatsDeviation"));
            Assert.Equal("110", Value(basic, "m_compRateStatsMean"));
            Assert.Equal("500", Value(basic, "m_volStatsMean"));
            Assert.Equal("12", Value(basic, "m_ventsPrMinute"));
            Assert.Equal("0.5", Value(basic, "m_ventStdDevRate"));
            Assert.Equal("87", Value(basic, "m_handposOkPerformance"));
            Assert.Equal("13", Value(basic, "m_handposXiphoidPerformance"));
            Assert.Equal("25", Value(basic, "m_inactivityTimeSec"));
            Assert.Equal("80", Value(basic, "m_percentHandsOnTime"));

            var percentages = Stats(3);
            Assert.Equal("GLDependentBasic", percentages.Id);
            Assert.Equal(new[] { "70", "90", "75", "10", "60", "20", "80", "5" }, Array.ConvertAll(new[] {
                "m_PercentCompsAdequateDepth", "m_PercentCompsCorrectRelease", "m_PercentCompsAdequateRate",
                "m_PercentCompsLowRate", "m_PercentVentsAdequateVolume", "m_PercentVentsInsufficientVolume",
                "m_PercentVentRateOKOngoingCompsPerformance", "m_PercentVentRateHighOngoingCompsPerformance" },
                name => Value(percentages, name)));

            // Type 4 yields no reply, so the count taken before the request must stay unchanged.
            int count = Replies().Count;
            Send("<Msg Id=\"ReqCprStats\" Rev=\"1\"><Type>4</Type></Msg>");
            Assert.Equal(count, Replies().Count);
        }

        [Theory]
        [InlineData("01555a", "90", "0")]                       // compression only
        [InlineData("025550", "0", "80")]                       // ventilation only
        [InlineData("03555a00000000000000000050", "90", "80")] // both, ventilation after compression
        public void TheScoringLayoutPicksTheScoresRead(string scoring, string compScore, string ventScore)
        {
            // The hex string fills only the front of the 20-byte buffer; the rest stays zero.
            byte[] bytes = new byte[20];
            Convert.FromHexString(scoring).CopyTo(bytes, 0);
            // The bytes stored under this key replace whatever the manikin held there before the
            // debrief.
            Manikin["00000131" + Zalrevel] = bytes;

            State(1);
            Command("EndSessionGoToDebrief", 1);
            var scores = Stats(5);
            // Byte 0 picks the layout and byte 1, 0x55, is the overall 85 in every row; with
            // layout 01 byte 2 (0x5a = 90) is the compression score, with 02 byte 2 (0x50 = 80) is
            // the ventilation score, and with 03 the ventilation score moves to byte 12, while an
            // absent part reads 0.
            Assert.Equal("85", Value(scores, "cprScore"));
            Assert.Equal(compScore, Value(scores, "compScore"));
            Assert.Equal(ventScore, Value(scores, "ventScore"));
        }
    }
}
