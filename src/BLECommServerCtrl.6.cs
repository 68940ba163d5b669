/*
 * Reads a finished QCPR session's results from a BLE manikin's GATT characteristics, decodes them
 * into the shared latestQcprSessionStructure, and forwards them as pipe messages. ReadQCPRScores
 * asks ReadWithRetries for each characteristic in turn, and ReadWithRetries turns each GATT buffer
 * into a byte array through GetBytesfromBuffer. Reads that fail or come back too short become
 * warnings through MakeReport, and some are also written to the QCPR log through LogMessageToFile.
 * The three Send methods only read latestQcprSessionStructure and send a serialized PipeMessage
 * over bleCommControlPipe, so they carry current values only after ReadQCPRScores has run. Dispose
 * detaches the pipe handler, stops the pipe and disposes bleManikin.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Runtime.CompilerServices;
using System.IO;
using BLECommServer;
using Windows.Devices.Bluetooth;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage;
using System.Security.Cryptography;
using static System.BitConverter;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;


namespace BLECommServer
{
    partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Reads the QCPR characteristics in a fixed order, with up to three attempts each, and
        /// copies the decoded fields into latestQcprSessionStructure. A block whose data is null or
        /// shorter than its minimum keeps its earlier field values and raises a warning, and the
        /// method still goes on to the next block. Multi-byte fields are decoded with BitConverter,
        /// so they are read in host byte order.
        /// </summary>
        async Task ReadQCPRScores()
        {
            // One variable is reused for every read. Each block checks it again because
            // ReadWithRetries can return null or a short array after its last attempt.
            byte[] data = null;
            try
            {
                // Read time related settings. 
                data = await ReadWithRetries(LCName.ZalrevelQCPREpisodeDuration, 12, 3);
                // Three 32-bit unsigned values sit at offsets 0, 4 and 8: start, stop and
                // duration, in that order.
                if (data != null && data.Length >= 12)
                {
                    latestQcprSessionStructure.m_QcprSession_Episode_StartTimestamp = BitConverter.ToUInt32(data, 0);
                    latestQcprSessionStructure.m_Qcpr_Session_Episode_StopTimestamp = BitConverter.ToUInt32(data, 4);
                    latestQcprSessionStructure.m_QcprSession_Episode_DurationField = BitConverter.ToUInt32(data, 8);
                    LogMessageToFile("Session_Episode_DurationField:" + latestQcprSessionStructure.m_QcprSession_Episode_DurationField.ToString(), manikinQcprLogFileName);
                    
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPREpisodeDuration)");
                // Read scores. 
                data = await ReadWithRetries(LCName.ZalrevelQCPRScoring, 1, 3);
                // Only 1 byte is asked of the retry helper because the real length depends on the
                // type bits in byte 0. A payload shorter than its type needs is therefore not
                // retried, and the inner length check drops it with no warning.
                if (data != null && data.Length != 0)
                {
                    int pType = 3;
                    // pt is the low two bits of byte 0 (mask 3), so it ranges from 0 to 3. For
                    // example, a first byte of 0x06 gives 6 & 3 = 2.
                    int pt = (data.ElementAtOrDefault(0) & pType);
                    int expectedLength = 0;
                    // The index starts at 1 because byte 0 is the type header, not a score.
                    int i = 1;
                    // The expected length is 1 header byte plus 1 total-score byte plus the groups
                    // that are present. pt 1 adds the 10 compression bytes (12 in all), pt 2 adds
                    // the 8 ventilation bytes (10), and pt 0 or 3 adds both groups (1+1+10+8 =
                    // 20).
                    if (pt == 1)
                    {
                        expectedLength = 12;
                    }
                    else if (pt == 2) expectedLength = 10;
                    else expectedLength = 20;


                    // When the data is shorter than expected, nothing is assigned and no report is
                    // made. The total score is then left at its earlier value too.
                    if (data != null && data.Length >= expectedLength)
                    {
                        // The total score is always byte 1. Later offsets shift with pt: when pt
                        // is 2, the ventilation score is byte 2 instead of byte 12.
                        latestQcprSessionStructure.m_QcprSession_Scoring_Total_Score = data.ElementAtOrDefault(i++);
                        // The compression group occupies bytes 2 to 11 and is present for every
                        // type except 2.
                        if (pt != 2)
                        {
                            latestQcprSessionStructure.m_QcprSession_Scoring_Compression_Score = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_FlowFractions_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompRelease_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompDepth_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompDeep_Stroke_Length_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompRate_Low_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompRate_High_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompHand_Pos_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_CompCycles_Score_Reduction = data.ElementAtOrDefault(i++);
                        }
                        // The ventilation group follows the compression group at bytes 12 to 19,
                        // or starts right after the total score at bytes 2 to 9 when pt is 2.
                        if (pt != 1)
                        {
                            latestQcprSessionStructure.m_QcprSession_Scoring_Ventilations_Score = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Shallow_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Excessive_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_VentCycles_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Pre_Vents_Too_Few_Score_Reduction = data.ElementAtOrDefault(i++);
                            latestQcprSessionStructure.m_QcprSession_Scoring_Pre_Vents_Too_Many_Score_Reduction = data.ElementAtOrDefault(i++);
                        }
                    }

                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRScoring)");

                // -----------
                data = await ReadWithRetries(LCName.ZalrevelQCPRAdditionalScoring, 4, 3);
                // Four one-byte reductions are read at offsets 0 to 3, in the order assigned
                // below.
                if (data != null && data.Length >= 4)
                {
                    int i = 0;

                    latestQcprSessionStructure.m_QcprSession_Inflation_Time_Slow_Score_Reduction = data.ElementAtOrDefault(i++);
                    latestQcprSessionStructure.m_QcprSession_Inflation_Time_Fast_Score_Reduction = data.ElementAtOrDefault(i++);
                    latestQcprSessionStructure.m_QcprSession_Vents_Per_Minute_Slow_Score_Reduction = data.ElementAtOrDefault(i++);
                    latestQcprSessionStructure.m_QcprSession_Vents_Per_Minute_Fast_Score_Reduction = data.ElementAtOrDefault(i++);
                }
                else
                {
                    LogMessageToFile("Failure in reading QCPR additional scoring", manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRAdditionalScoring)");
                }
                // -----------
                data = await ReadWithRetries(LCName.ZalrevelQCPRHpcprStats, 1, 3);
                // Only byte 0 is used, as the ventilations-per-minute value.
                if (data != null && data.Length >= 1)
                {
                    latestQcprSessionStructure.m_QcprSession_Ventilations_Per_Minute = data.ElementAtOrDefault(0);
                }
                else
                {
                    LogMessageToFile("Failure in reading QCPR HPCPR stats", manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRHpcprStats)");
                }
                // -----------
                data = await ReadWithRetries(LCName.ZalrevelQCPRGeneralCompressionStatistics, 17, 3);
                // 16-bit values are read at offsets 0, 2, 10 and 14, plus one byte at 16. Bytes 4
                // to 9 and 12 to 13 are not read, although all 17 bytes are required.
                if (data != null && data.Length >= 17)
                {
                    latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions = BitConverter.ToUInt16(data, 0);
                    latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles = BitConverter.ToUInt16(data, 2);
                    latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods = BitConverter.ToUInt16(data, 10);
                    latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Hands_On_Time = BitConverter.ToUInt16(data, 14);
                    LogMessageToFile("Gen_Comp_Stat_Hands_On_Time:" + latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Hands_On_Time.ToString(), manikinQcprLogFileName);
                    
                    latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Percent_Hands_On_Time = data.ElementAtOrDefault(16);
                    LogMessageToFile("Percent_Hands_On_Time:" + latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Percent_Hands_On_Time.ToString(), manikinQcprLogFileName);
                    
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRGeneralCompressionStatistics)");

                // -----------
                data = await ReadWithRetries(LCName.ZalrevelQCPRGeneralHandPosStatistics, 1, 3);
                if (data != null && data.Length != 0)
                {
                    latestQcprSessionStructure.m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos = data.ElementAtOrDefault(0);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRGeneralHandPosStatistics)");

                // -----------
                data = await ReadWithRetries(LCName.ZalrevelQCPRCompressionDepthStatistics, 9, 3);
                // The layout is: average in byte 0, a 4-byte float at bytes 1 to 4, then single
                // bytes at 5 and 8. Bytes 6 and 7 are skipped.
                if (data != null && data.Length >= 9)
                {
                    latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Avg = data.ElementAtOrDefault(0);
                    latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Standard_Deviation = BitConverter.ToSingle(data, 1);
                    latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Adequate = data.ElementAtOrDefault(5);
                    latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release = data.ElementAtOrDefault(8);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRCompressionDepthStatistics)");
                
                // --------------
                data = await ReadWithRetries(LCName.ZalrevelQCPRCompressionRateStatistics, 8, 3);
                // Same shape as the depth block for bytes 0 to 6. Byte 7 is required by the length
                // check but not read.
                if (data != null && data.Length >= 8)
                {
                    latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Avg = data.ElementAtOrDefault(0);
                    latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Standard_Deviation = BitConverter.ToSingle(data, 1);
                    latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Adequate = data.ElementAtOrDefault(5);
                    latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow = data.ElementAtOrDefault(6);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRCompressionRateStatistics)");
                // -------------
                data = await ReadWithRetries(LCName.ZalrevelQCPRGeneralVentilationStatistics, 12, 3);
                // Of the 12 required bytes, only the first four are used, as two 16-bit counts.
                if (data != null && data.Length >= 12)
                {
                    latestQcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations = BitConverter.ToUInt16(data, 0);
                    latestQcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles = BitConverter.ToUInt16(data, 2);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRGeneralVentilationStatistics)");

                // --------------
                data = await ReadWithRetries(LCName.ZalrevelQCPRVentilationVolumeStatistics, 9, 3);
                // The average here is a 16-bit value at bytes 0 to 1, which pushes the float to
                // bytes 2 to 5 and the percentages to bytes 6 and 7. Byte 8 is required but not
                // read.
                if (data != null && data.Length >= 9)
                {
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Volume = BitConverter.ToUInt16(data, 0);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume = BitConverter.ToSingle(data, 2);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume = data.ElementAtOrDefault(6);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume = data.ElementAtOrDefault(7);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRVentilationVolumeStatistics)");

                // ---------------
                data = await ReadWithRetries(LCName.ZalrevelQCPRVentilationRateStatistics, 8, 3);
                // Byte 6 is skipped, and the too-fast percentage comes from byte 7. These values
                // land in the Vent_Vol_Stat_*_Rate fields, which the Send methods use for
                // ventilation rate.
                if (data != null && data.Length >= 8)
                {
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Rate = data.ElementAtOrDefault(0);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate = BitConverter.ToSingle(data, 1);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate = data.ElementAtOrDefault(5);
                    latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast = data.ElementAtOrDefault(7);
                }
                else MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to read scores (ZalrevelQCPRVentilationRateStatistics)");

                // Set once every block has been attempted, including blocks that only warned. It
                // is skipped only when an exception leaves a step, such as a failing
                // characteristic lookup.
                qcprScoreReady = true;
            }
            catch (Exception ee)
            {
                // The message and stack trace go to both the QCPR log and a warning report. Fields
                // decoded before the exception stay in the structure.
                string msg = "Exception in ReadQCPRScores" + ee.Message + "--->" + ee.StackTrace;
                LogMessageToFile(msg, manikinQcprLogFileName);
                MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=" + msg);
            }

        }

        /// <summary>
        /// Builds a BleRspGLIndependetBasic message from the structure's current values and sends
        /// it. The duration is divided by 1000 with whole-number division, so 120500 becomes 120.
        /// </summary>
        void SendGLIndependetBasic()
        {
            PipeMessage o = new PipeMessage(BleRspGLIndependetBasic, "1");
            o.AddParameter("m_SessionDuration", (latestQcprSessionStructure.m_QcprSession_Episode_DurationField / 1000).ToString());
            o.AddParameter("m_numCompsTotal", latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions.ToString());
            o.AddParameter("m_numCompCycles", latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions_Cycles.ToString());
            o.AddParameter("m_numVentsTotal", latestQcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations.ToString());
            o.AddParameter("m_numVentCycles", latestQcprSessionStructure.m_QcprSession_Gen_Vent_Stat_Total_Num_Ventilations_Cycles.ToString());
            o.AddParameter("m_sessionCompInactivityNumPeriods", latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Num_Compressions_Inactivity_Periods.ToString());
            o.AddParameter("m_depthStatsMean", (latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Avg * 100).ToString());  // because all other query commands return value in normal unit 
            o.AddParameter("m_depthStatsDeviation", latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Standard_Deviation.ToString());
            o.AddParameter("m_compRateStatsMean", latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Avg.ToString());
            o.AddParameter("m_compRateStatsDeviation", latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Standard_Deviation.ToString());
            o.AddParameter("m_volStatsMean", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Volume.ToString());
            o.AddParameter("m_volStatsDeviation", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Volume.ToString());
            o.AddParameter("m_ventsPrMinute", latestQcprSessionStructure.m_QcprSession_Ventilations_Per_Minute.ToString());
            o.AddParameter("m_ventMeanRate", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Avg_Rate.ToString());
            o.AddParameter("m_ventStdDevRate", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Standard_Deviation_Rate.ToString());
            o.AddParameter("m_handposOkPerformance", latestQcprSessionStructure.m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos.ToString());
            // Sent as the complement of the correct-hand-position percentage: 85 correct gives 15.
            o.AddParameter("m_handposXiphoidPerformance", (100 - latestQcprSessionStructure.m_QcprSession_Hand_Pos_Percent_Comp_With_Correct_HandPos).ToString());
            // The duration in the same whole units as above, minus hands-on time. For example,
            // 120500 gives 120, and minus 95 hands-on gives 25.
            o.AddParameter("m_inactivityTimeSec", (latestQcprSessionStructure.m_QcprSession_Episode_DurationField / 1000 - latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Hands_On_Time).ToString());
            o.AddParameter("m_percentHandsOnTime", latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Percent_Hands_On_Time.ToString());
            bleCommControlPipe.Send(o.Serialize());
        }

        /// <summary>
        /// Sends ten percentages unchanged. The ventilation-rate OK and too-fast values are each
        /// sent twice, under the ongoing-compressions name and the ventilations-only name, taken
        /// from the same two fields.
        /// </summary>
        void SendGLDependentBasic()
        {
            PipeMessage o = new PipeMessage(BleRspGLDependentBasic, "1");
            o.AddParameter("m_PercentCompsAdequateDepth", latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Adequate.ToString());
            o.AddParameter("m_PercentCompsCorrectRelease", latestQcprSessionStructure.m_QcprSession_Comp_Depth_Stat_Percent_Complete_Release.ToString());
            o.AddParameter("m_PercentCompsAdequateRate", latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Adequate.ToString());
            o.AddParameter("m_PercentCompsLowRate", latestQcprSessionStructure.m_QcprSession_Comp_Rate_Stat_Percent_Too_Slow.ToString());
            o.AddParameter("m_PercentVentsAdequateVolume", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Volume.ToString());
            o.AddParameter("m_PercentVentsInsufficientVolume", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Too_Low_Volume.ToString());
            o.AddParameter("m_PercentVentRateOKOngoingCompsPerformance", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate.ToString());
            o.AddParameter("m_PercentVentRateHighOngoingCompsPerformance", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast.ToString());
            o.AddParameter("m_PercentVentRateOKVentsOnlyPerformance", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Adequate_Rate.ToString());
            o.AddParameter("m_PercentVentRateHighVentsOnlyPerformance", latestQcprSessionStructure.m_QcprSession_Vent_Vol_Stat_Percent_Ventilations_Rate_Too_Fast.ToString());

            bleCommControlPipe.Send(o.Serialize());
        }

        /// <summary>
        /// Sends the episode timestamps, the compression count, the inactivity time, and every
        /// score and reduction decoded from the scoring and additional-scoring blocks. cprScore
        /// carries the total score.
        /// </summary>
        void SendGLDependentScores()
        {
            PipeMessage o = new PipeMessage(BleRspGLDependentScores, "1");
            o.AddParameter("m_sessionStartTime", latestQcprSessionStructure.m_QcprSession_Episode_StartTimestamp.ToString());
            o.AddParameter("m_sessionStopTime", latestQcprSessionStructure.m_Qcpr_Session_Episode_StopTimestamp.ToString());
            o.AddParameter("m_numCompsTotal", latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Total_Num_Compressions.ToString());
            // Unlike the basic message, inactivity stays in the duration field's unit, with
            // hands-on time scaled up by 1000. For example, 120500 − 95 × 1000 = 25500.
            o.AddParameter("m_sessionCompInactivityTime", (latestQcprSessionStructure.m_QcprSession_Episode_DurationField - latestQcprSessionStructure.m_QcprSession_Gen_Comp_Stat_Hands_On_Time * 1000u).ToString());
            o.AddParameter("compReleaseScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompRelease_Score_Reduction.ToString());
            o.AddParameter("compShallowDepthScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompDepth_Score_Reduction.ToString());
            o.AddParameter("compRateLowScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompRate_Low_Score_Reduction.ToString());
            o.AddParameter("compRateHighScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompRate_High_Score_Reduction.ToString());
            o.AddParameter("compHandposScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompHand_Pos_Score_Reduction.ToString());
            o.AddParameter("compScore", latestQcprSessionStructure.m_QcprSession_Scoring_Compression_Score.ToString());
            o.AddParameter("ventShallowScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Shallow_Score_Reduction.ToString());
            o.AddParameter("ventExcessiveScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Excessive_Score_Reduction.ToString());
            o.AddParameter("ventRateLowScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_Low_Score_Reduction.ToString());
            o.AddParameter("ventRateHighScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_Vent_Rate_High_Score_Reduction.ToString());
            o.AddParameter("ventsPerSetScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_VentCycles_Score_Reduction.ToString());
            o.AddParameter("ventScore", latestQcprSessionStructure.m_QcprSession_Scoring_Ventilations_Score.ToString());
            o.AddParameter("compDeepDepthScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompDeep_Depth_Score_Reduction.ToString());
            o.AddParameter("compsPerSetScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_CompCycles_Score_Reduction.ToString());
            o.AddParameter("flowfractionScoreReduction", latestQcprSessionStructure.m_QcprSession_Scoring_FlowFractions_Score_Reduction.ToString());
            o.AddParameter("inflationTimeSlowScoreReduction", latestQcprSessionStructure.m_QcprSession_Inflation_Time_Slow_Score_Reduction.ToString());
            o.AddParameter("inflationTimeFastScoreReduction", latestQcprSessionStructure.m_QcprSession_Inflation_Time_Fast_Score_Reduction.ToString());
            o.AddParameter("ventsPerMinuteLowScoreReduction", latestQcprSessionStructure.m_QcprSession_Vents_Per_Minute_Slow_Score_Reduction.ToString());
            o.AddParameter("ventsPerMinuteHighScoreReduction", latestQcprSessionStructure.m_QcprSession_Vents_Per_Minute_Fast_Score_Reduction.ToString());
            o.AddParameter("cprScore", latestQcprSessionStructure.m_QcprSession_Scoring_Total_Score.ToString());
            bleCommControlPipe.Send(o.Serialize());
        }



        /// <summary>
        /// The lock lets only one thread write at a time, so lines from concurrent calls don't
        /// interleave. The file is opened for appending (created if missing) on each call and
        /// closed in the finally block even if the write throws. The timestamp is local time in the
        /// "G" format of the current culture.
        /// </summary>
        public void LogMessageToFile(String msg, string logFile) 
        {
            lock (logFileLock) {
                StreamWriter sw = File.AppendText(logFile);
                try
                {
                    string logLine = String.Format("{0:G}: {1}", DateTime.Now, msg);
                    sw.WriteLine(logLine);
                }
                finally
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Unlike LogMessageToFile, it takes no lock and adds no timestamp. It appends the raw line
        /// to manikinQcprTempDataLogFileName2, opening and closing the file on each call.
        /// </summary>
        public void LogSampleToFile(String msg) 
        {
            StreamWriter sw = File.AppendText(manikinQcprTempDataLogFileName2);
            try
            {
                sw.WriteLine(msg);
            }
            finally
            {
                sw.Close();
            }
        }


        /// <summary>
        /// Reads one characteristic until it succeeds with at least minNumBytes or the attempts run
        /// out, with no delay between attempts. A non-empty rr marks a failed attempt. With
        /// numRetries 3, the pre-decrement check allows attempts 1, 2 and 3, and a value of 1 or
        /// less gives a single attempt. The result is the last array stored, which can be short,
        /// can come from an earlier attempt, or is null if no attempt stored one.
        /// </summary>
        async Task<byte[]> ReadWithRetries(LCName charateristicId, int minNumBytes, int numRetries)
        {
            string rr = "";
            byte[] bytes = null;

            do
            {
                // The lookup throws if no characteristic has this id. That call is outside the
                // try, so it ends the loop and reaches the caller instead of being retried.
                var cs = characteristicLookup[charateristicId].reference;

                // Cleared at the start of each attempt so that a later success ends the loop.
                rr = "";
                try
                {
                    GattReadResult b = await cs.ReadValueAsync();
                    if (b.Status != GattCommunicationStatus.Success)
                    {
                        rr = "GetCharacteristic.Read failed with status=" + b.Status.ToString() + " - retrying";
                        Debug.WriteLine(rr);
                    }
                    else
                    {
                        // GetBytesfromBuffer returns null for an empty buffer. The Length check
                        // below then throws, and the catch turns that into another attempt.
                        bytes = GetBytesfromBuffer(b.Value);                      
                        if (bytes.Length < minNumBytes)
                        {
                            rr = "Characteristic:" + " invalid data received - retrying. bytesread=" + bytes.Length + ", should have been " + minNumBytes;
                            Debug.WriteLine(rr);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Scenario is ReadValueAsync failues of which some are normal operation in BLE, try again...
                    // Libraries seem rather noisy on marginal connections, not sure why, therefore iterate:
                    rr = "GetCharacteristic.Read handler caught exception " + e.Message + " retrying";
                    Debug.WriteLine(rr);
                }
            }
            while (rr.Length != 0 && --numRetries > 0);

            return bytes;
        }


        /// <summary>
        /// Copies an IBuffer into a new byte array through DataReader. A null or empty buffer gives
        /// null. Exceptions are caught and not rethrown, and whatever returnArray holds at that
        /// point is returned.
        /// </summary>
        public static byte[] GetBytesfromBuffer(IBuffer buffer)
        {
            byte[] returnArray = null;

            try
            {
                if (buffer != null && buffer.Length > 0)
                {
                    returnArray = new byte[buffer.Length];
                    DataReader.FromBuffer(buffer).ReadBytes(returnArray);
                }
            }
            catch(Exception e)
            {
                e.Message.ToString();
            }

            return returnArray;
        }        

        /// <summary>
        /// Sends a BleRspReport message with the kind and severity as integer strings under keys
        /// "0" and "1" and the text under "2". Callers in this file prefix the text with "%msg=".
        /// </summary>
        public void MakeReport(ReportKind kind, WarningSeverity ws, string message)
        {
            PipeMessage o = new PipeMessage(BleRspReport, "1");
            o.AddParameter("0", ((int)kind).ToString());
            o.AddParameter("1", ((int)ws).ToString());
            o.AddParameter("2", message);
            bleCommControlPipe.Send(o.Serialize());
        }


        /// <summary>
        /// The handler is removed before Stop, so this object is no longer subscribed while the
        /// pipe shuts down. bleManikin is disposed only when it is set.
        /// </summary>
        public void Dispose()
        {
            bleCommControlPipe.MessageReceived -= MessageReceived;
            bleCommControlPipe.Stop();
            if (bleManikin != null) bleManikin.Dispose();
        }

    }
}
