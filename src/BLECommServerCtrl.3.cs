/*
 * Handles the GATT traffic of a connected BLE device for BLECommServerCtrl: it reads configuration
 * characteristics, writes single-byte control values and reacts to change notifications. An
 * authentication-status notification of 0x55 drives the connection step. That step writes the
 * guideline enumeration characteristic, reads the session value, reads the guidelines if still
 * unconnected, marks the state connected, sends a connected message over bleCommControlPipe and
 * starts the battery and revision reads. The guideline reads fill currentGuidelineDescription,
 * currentGuidelineCompression and currentGuidelineVentilation from fixed byte layouts and stop at
 * the first short or failed read. currentSessionValue is shared: a session read, a successful
 * session write and each session-control notification all overwrite it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BLECommServer
{
    internal partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {

        /// <summary>
        /// Reads the description characteristics first, then eleven guideline characteristics in a
        /// fixed order, decoding each into currentGuidelineCompression or
        /// currentGuidelineVentilation. Any null or short result reports a warning and returns
        /// Error at once. Fields decoded by earlier reads in the same call keep their new values,
        /// while the SavePrevious calls and guidelinesRead are skipped. Only the description read
        /// is wrapped in exception handling; an exception thrown by a later ReadWithRetries is not
        /// caught here.
        /// </summary>
        private async Task<ResultValue> ReadGuideLines()
        {
            byte[] byteArray = null;

            // A failed description, status or available-guideline read aborts before any
            // compression or ventilation field is touched.
            if (await ReadQCPRGuidelineDescriptionCharacteristics() != ResultValue.Success)
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            LogMessageToFile("Guidelines read start", manikinQcprLogFileName);
            // Each read below is followed by a length check against the highest byte index the
            // decode uses, so the ElementAt and BitConverter calls cannot run past the array.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionDetection, 2, 3);
            if (byteArray != null && byteArray.Length >= 2)
            {
                // Byte 0 holds the detection depth and byte 1 the detection force, one byte each.
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Min_Depth_For_Detection = byteArray.ElementAt(0);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Min_Force_For_Detection = byteArray.ElementAt(1);
            }
            else
            {
                // Every failure branch sends the same warning text, so the report does not say
                // which characteristic failed; only the position in this sequence does.
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Four bytes are required, but only indices 0 to 2 are decoded; byte 3 is not stored.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionDepthGuideline, 4, 3);
            if (byteArray != null && byteArray.Length >= 4)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit = byteArray.ElementAtOrDefault(0);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit = byteArray.ElementAtOrDefault(1);
                // Convert.ToBoolean on a byte gives true for any nonzero value, so 0x00 means
                // false and 0x01 or 0xFF both mean true.
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Score_Penalty = Convert.ToBoolean(byteArray.ElementAtOrDefault(2));
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Layout is one byte of accepted release depth followed by a two-byte force.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionReleaseGuideline, 3, 3);
            if (byteArray != null && byteArray.Length >= 3)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Depth = byteArray.ElementAtOrDefault(0);
                // BitConverter reads bytes 1 and 2 in the machine's byte order, little-endian on
                // Windows: for [5, 0xF4, 0x01] the force is 0x01F4 = 500 and the depth is 5.
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Force = BitConverter.ToUInt16(byteArray, 1);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Two single-byte rate limits, lower at index 0 and upper at index 1.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionRateGuideline, 2, 3);
            if (byteArray != null && byteArray.Length >= 2)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit = byteArray.ElementAtOrDefault(0);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit = byteArray.ElementAtOrDefault(1);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Seven bytes: three minimum flow-time percentages, one per rescuer mode, then four
            // feedback timeouts from level 0 to level 3.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionInactivityGuideline, 7, 3);
            if (byteArray != null && byteArray.Length >= 7)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer = byteArray.ElementAtOrDefault(0);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer = byteArray.ElementAtOrDefault(1);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only = byteArray.ElementAtOrDefault(2);
                // Bytes 3 to 6 are the timeouts in ascending alert level, so their order here must
                // match the device layout.
                this.currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning = byteArray.ElementAtOrDefault(3);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert = byteArray.ElementAtOrDefault(4);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert = byteArray.ElementAtOrDefault(5);
                this.currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert = byteArray.ElementAtOrDefault(6);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Two single-byte per-cycle counts followed by a two-byte count for compressions-only
            // mode.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRCompressionCountGuideline, 4, 3);
            if (byteArray != null && byteArray.Length >= 4)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer = byteArray.ElementAtOrDefault(0); ;
                this.currentGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer = byteArray.ElementAtOrDefault(1);
                // For [30, 15, 0x64, 0x00] this gives 30, 15 and 0x0064 = 100 compressions per
                // cycle.
                this.currentGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only = BitConverter.ToUInt16(byteArray, 2);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // A single byte acts as a flag for whether hand position is scored.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRHandPositionGuideline, 1, 3);
            if (byteArray != null && byteArray.Length >= 1)
            {
                this.currentGuidelineCompression.m_QcprGuidelineCompression_Score_On_HandPos = Convert.ToBoolean(byteArray.ElementAtOrDefault(0));
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Ventilation fields start here and are written to currentGuidelineVentilation rather
            // than the compression structure.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRVentilationDetection, 1, 3);
            if (byteArray != null && byteArray.Length >= 1)
            {
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Min_Detection_Volume = byteArray.ElementAtOrDefault(0);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Two consecutive two-byte volumes: lower limit at bytes 0 to 1 and upper limit at
            // bytes 2 to 3.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRVentilationVolumeGuideline, 4, 3);
            if (byteArray != null && byteArray.Length >= 4)
            {
                // For [0x2C, 0x01, 0x58, 0x02] the limits decode to 0x012C = 300 and 0x0258 = 600.
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit = BitConverter.ToUInt16(byteArray, 0);
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit = BitConverter.ToUInt16(byteArray, 2);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Two single-byte ventilation rate limits, lower then upper.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRVentilationRateGuideline, 2, 3);
            if (byteArray != null && byteArray.Length >= 2)
            {
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit = byteArray.ElementAtOrDefault(0);
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit = byteArray.ElementAtOrDefault(1);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Same shape as the compression count: two single-byte counts, then a two-byte value
            // at index 2.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRVentilationCountGuideline, 4, 3);
            if (byteArray != null && byteArray.Length >= 4)
            {
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer = byteArray.ElementAtOrDefault(0);
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer = byteArray.ElementAtOrDefault(1);
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only = BitConverter.ToUInt16(byteArray, 2);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // Only one timeout, the level 3 high alert, is carried for ventilation.
            byteArray = await ReadWithRetries(LCName.ZalrevelQCPRVentilationInactivityGuideline, 1, 3);
            if (byteArray != null && byteArray.Length >= 1)
            {
                this.currentGuidelineVentilation.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert = byteArray.ElementAtOrDefault(0);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                        WarningSeverity.WarningError,
                        "%msg=Failed to read the quidelines from the manikin");
                return ResultValue.Error;
            }

            // This point is reached only after all eleven guideline reads succeed, so the saved
            // copies always come from one complete set of values.
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_COUNT);
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_DEPTH);
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_HANDPOS);
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_INACTIVITY);
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_RATE);
            SavePreviousGuidelineCompressionData(this.currentGuidelineCompression, GuidelineCompDataType.COMP_RELEASE);
            SavePreviousGuidelineVentilationData(this.currentGuidelineVentilation, GuidelineVentDataType.VENT_COUNT);
            SavePreviousGuidelineVentilationData(this.currentGuidelineVentilation, GuidelineVentDataType.VENT_INACTIVITY);
            SavePreviousGuidelineVentilationData(this.currentGuidelineVentilation, GuidelineVentDataType.VENT_RATE);
            SavePreviousGuidelineVentilationData(this.currentGuidelineVentilation, GuidelineVentDataType.VENT_VOLUME);
            LogMessageToFile("Guidelines read", manikinQcprLogFileName);

            // guidelinesRead is set to true only on full success and is never cleared here, so a
            // later failed read leaves it as it was.
            this.guidelinesRead = true;
            return ResultValue.Success;
        }

        /// <summary>
        /// Reads the description, status and available-guideline characteristics into
        /// currentGuidelineDescription and m_AvailableGuideline. Any null or short result returns
        /// Error, and any exception is logged and turned into Error rather than propagated.
        /// </summary>
        private async Task<ResultValue> ReadQCPRGuidelineDescriptionCharacteristics()
        {
            byte[] byteArray = null;
            try
            {
                // Eleven-byte layout: number, user-defined flag, two-byte year, organization,
                // region, patient age, modified day, modified month and a two-byte modified year.
                byteArray = await ReadWithRetries(LCName.ZalrevelQCPRGuidelinesDescription, 11, 3);
                if (byteArray != null && byteArray.Length >= 11)
                {
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_Number = byteArray.ElementAtOrDefault(0);
                    this.currentGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined = Convert.ToBoolean(byteArray.ElementAtOrDefault(1));
                    // Bytes 2 and 3 form the year, e.g. [0xE4, 0x07] gives 0x07E4 = 2020.
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_Year = BitConverter.ToUInt16(byteArray, 2);
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_Organization = byteArray.ElementAtOrDefault(4);
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_GeographicRegion = byteArray.ElementAtOrDefault(5);
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_PatientAge = byteArray.ElementAtOrDefault(6);
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedDay = byteArray.ElementAtOrDefault(7);
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedMonth = byteArray.ElementAtOrDefault(8);
                    // The modified year takes the last two bytes, 9 and 10, which is why at least
                    // 11 bytes are required.
                    this.currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedYear = BitConverter.ToUInt16(byteArray, 9);
                }
                else
                {
                    return ResultValue.Error;
                }

                // Two bytes must arrive, but only byte 1 is kept as the status flags; byte 0 is
                // ignored.
                byteArray = await ReadWithRetries(LCName.ZalrevelQCPRGuidelinesStatus, 2, 3);
                if (byteArray != null && byteArray.Length >= 2)
                {
                    this.currentGuidelineDescription.m_QcprGuidelineStatus_Flags = byteArray.ElementAtOrDefault(1);
                }
                else
                {
                    return ResultValue.Error;
                }

                // The available-guideline value is read only while it is still 0, so a nonzero
                // value is cached for the object's life; a device reply of 0 causes a new read on
                // the next call.
                if (this.m_AvailableGuideline == 0)
                {
                    // Unlike the other reads this passes 0 as the second argument, and the check
                    // below needs only one byte.
                    byteArray = await ReadWithRetries(LCName.ZalrevelQCPRAvailabeGuidelines, 0, 3);
                    if (byteArray != null && byteArray.Length >= 1)
                    {
                        this.m_AvailableGuideline = byteArray.ElementAtOrDefault(0);
                    }
                    else
                    {
                        return ResultValue.Error;
                    }
                }

                return ResultValue.Success;
            }
            catch (Exception e)
            {
                // The exception text and stack trace go only to the log file; no warning report is
                // raised for this path.
                LogMessageToFile(string.Format("Exception Occured in ReadQCPRGuidelineDescriptionCharacteristics, Exception Details {0} --> {1}", e.Message.ToString(), e.StackTrace.ToString()), manikinQcprLogFileName);
                return ResultValue.Error;

            }
        }

        /// <summary>
        /// Notification handler for the authentication status characteristic. It takes the first
        /// byte of the value, or 0 when the value is empty, and runs the connection step only for
        /// 0x55.
        /// </summary>
        private void AuthStatus_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;
            byte val = 0;

            // An empty or null buffer leaves val at 0, which is logged and then ignored by the
            // check below.
            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                val = bytes[0];
            }

            LogMessageToFile("Connect: Authentication status changed: " + val.ToString(), manikinQcprLogFileName);

            if (val == 0x55)
            {
                // One byte of 1 is written to the enumeration characteristic with a response
                // requested. The returned task is not awaited, so the handler goes on before the
                // write completes and any failure is not seen here.
                DataWriter writer = new DataWriter();
                writer.WriteByte(
                    1);
                // The dictionary indexer throws if the enumeration characteristic was never added
                // to characteristicLookup.
                characteristicLookup[LCName.ZalrevelQCPRGuidelinesEnumeration].reference.WriteValueAsync(
                    writer.DetachBuffer(),
                    GattWriteOption.WriteWithResponse);

                // ReadSessionValue, ReadGuideLines and the three reads after the connected message
                // are asynchronous and not awaited, so they start in this order but may overlap
                // each other on the device.
                ReadSessionValue();

                // Guidelines are only read when the handler fires before the first connection. A
                // repeat of the 0x55 status while already connected skips the reads but still
                // resends the connected message and the battery and revision reads.
                if (connectionState == ConnectionStates.unconnected)
                {
                    // Blocks the notification thread for 10 ms before the guideline reads start.
                    System.Threading.Thread.Sleep(10);
                    ReadGuideLines();
                }

                // The state is set after the guideline check, so the check sees the state from
                // before this notification.
                connectionState = ConnectionStates.connected;

                // The connected message is sent on every 0x55 status, including repeats while
                // already connected.
                PipeMessage msg = new PipeMessage(BleRspConnected, "1");
                this.bleCommControlPipe.Send(msg.Serialize());

                ReadBatteryLevel();
                ReadFirmwareRev();
                ReadSoftwareRev();
            }

        }

        /// <summary>
        /// Reads the one-byte session control characteristic into currentSessionValue, or raises a
        /// warning when the read gives nothing.
        /// </summary>
        public async Task ReadSessionValue()
        {
            byte[] bytes = null;
            bytes = await ReadWithRetries(LCName.ZalrevelQCPRSessionControlAttr, 1, 3);
            if (bytes != null && bytes.Length >= 1)
            {
                // Length is checked first, so ElementAt(0) cannot throw here.
                currentSessionValue = bytes.ElementAt(0);
                LogMessageToFile("currentSessionValue: " + currentSessionValue.ToString(), manikinQcprLogFileName);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                    WarningSeverity.WarningError,
                    "%msg=Failed to read SessionValue" );
            }
        }

        /// <summary>
        /// Writes one byte to the session control characteristic and updates currentSessionValue
        /// only when the write status is Success.
        /// </summary>
        async Task WriteSessionCtrl(int val)
        {
            DataWriter writer = new DataWriter();
            // The int is cast to byte without a range check, so only its low eight bits are sent:
            // 256 becomes 0 and 300 becomes 44.
            writer.WriteByte((byte)val);

            try
            {
                GattCommunicationStatus status = await WriteWithRetry(LCName.ZalrevelQCPRSessionControlAttr, writer, 3);
                if (status == GattCommunicationStatus.Success)
                {
                    LogMessageToFile("SessionControl written: " + val.ToString(), manikinQcprLogFileName);
                    // currentSessionValue keeps the full int passed in, which can differ from the
                    // byte actually sent when val is above 255.
                    this.currentSessionValue = val;
                }
                else
                {
                    LogMessageToFile("SessionControl write failed", manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=SessionControl write failed");
                }
            }
            catch
            {
                // An exception here is only logged; unlike the other write helpers, no warning
                // report is raised.
                LogMessageToFile("SessionControl write crashed", manikinQcprLogFileName);
            }
        }

        /// <summary>
        /// Writes one byte to the CPR protocol characteristic, with the same low-eight-bit
        /// truncation of val as the session write. Failure status and exceptions both raise
        /// warnings.
        /// </summary>
        async Task WriteQcprProtocol(int val)
        {
            DataWriter writer = new DataWriter();
            writer.WriteByte((byte)val);

            try
            {
                GattCommunicationStatus status = await WriteWithRetry(LCName.ZalrevelQCPRCPRProtocol, writer, 3);
                if (status == GattCommunicationStatus.Success)
                {
                    LogMessageToFile("Connect: QcprProtocol written", manikinQcprLogFileName);
                }
                else
                {
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=QcprProtocol write failed");
                }
            }
            catch
            {
                MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=QcprProtocol write crashed");
            }
        }

        /// <summary>
        /// Writes the inactivity configuration flag. DataWriter.WriteBoolean stores one byte, 1 for
        /// true and 0 for false.
        /// </summary>
        async Task WriteInactivityConfiguration(bool val)
        {
            DataWriter writer = new DataWriter();
            writer.WriteBoolean(val);

            try
            {
                GattCommunicationStatus status = await WriteWithRetry(LCName.ZalrevelQCPRCPRInactivityConfig, writer, 3);
                if (status == GattCommunicationStatus.Success)
                {
                    LogMessageToFile("Connect: ZalrevelQCPRCPRInactivityConfig written", manikinQcprLogFileName);
                }
                else
                {
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=ZalrevelQCPRCPRInactivityConfig write failed");
                }
            }
            catch
            {
                MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=ZalrevelQCPRCPRInactivityConfig write crashed");
            }
        }

        /// <summary>
        /// Same one-byte boolean write as the configuration helper, aimed at the inactivity control
        /// characteristic.
        /// </summary>
        async Task WriteInactivityControl(bool val)
        {
            DataWriter writer = new DataWriter();
            writer.WriteBoolean(val);

            try
            {
                GattCommunicationStatus status = await WriteWithRetry(LCName.ZalrevelQCPRCPRInactivityControl, writer, 3);
                if (status == GattCommunicationStatus.Success)
                {
                    LogMessageToFile("Connect: InactivityControl written", manikinQcprLogFileName);
                }
                else
                {
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=InactivityControl write failed");
                }
            }
            catch
            {
                MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=InactivityControl write crashed");
            }
        }

        /// <summary>
        /// Notification handler for session control. It logs the first byte and stores it in
        /// currentSessionValue; an empty value changes nothing.
        /// </summary>
        private void SessContrContr_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                byte val = bytes[0];
                LogMessageToFile("Sess control:" + val.ToString(), manikinQcprLogFileName);

                // Scores are requested only when the byte is 0xFF and debriefingReadScores is set.
                // The flag is then cleared, so further 0xFF notifications do not read the scores
                // again until it is set once more.
                if (val == 0xff && this.debriefingReadScores == true)
                {
                    ReadQCPRScores();
                    debriefingReadScores = false;
                }
                // The stored value is updated after the score check, for every non-empty
                // notification.
                this.currentSessionValue = bytes[0];
            }
        }

        /// <summary>
        /// Notification handler for the AED device info. Byte 0 is the device type and every
        /// following byte is taken as one character of a firmware version string.
        /// </summary>
        private void AEDType_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            Int32 AEDType = 0;
            String firmwareVersion = "";
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                // For bytes [2, 0x31, 0x2E, 0x30] the type is 2 and the version is "1.0". An empty
                // value sends type 0 with no version.
                AEDType = bytes.ElementAt(0);
                for (int i = 1; i < bytes.Length; i++)
                {
                    // Convert the version number from bytes to chars to string
                    firmwareVersion += ((char)bytes.ElementAt(i)).ToString();
                }
            }

            PipeMessage msg = new PipeMessage(BleRspAedDeviceType, "1");
            msg.AddParameter("0", AEDType.ToString());
            // The version is added as parameter "1" only if it consists solely of letters, digits,
            // dots and dashes; the pattern needs at least one character, so an empty version is
            // left out.
            if (Regex.IsMatch(firmwareVersion, @"^[a-zA-Z0-9\.\-]+$"))
            {
                msg.AddParameter("1", firmwareVersion);
            }
            this.bleCommControlPipe.Send(msg.Serialize());
            LogMessageToFile("AEDDeviceType:" + AEDType.ToString() + " " + firmwareVersion, manikinQcprLogFileName);
        }

        /// <summary>
        /// Reads the AED device info and decodes it like the notification handler, but the message
        /// sent carries only the type as parameter "0".
        /// </summary>
        async Task ReadAedType()
        {
            Int32 AEDType = 0;
            String firmwareVersion = "";
            byte[] bytes = null;

            // The version string assembled from the remaining bytes reaches only the log line
            // below, not the pipe message.
            bytes = await ReadWithRetries(LCName.AEDLinkDeviceInfo, 1, 3);
            if (bytes != null && bytes.Length > 0)
            {
                AEDType = bytes.ElementAt(0);
                for (int i = 1; i < bytes.Length; i++)
                {
                    // Convert the version number from bytes to chars to string
                    firmwareVersion += ((char)bytes.ElementAt(i)).ToString();
                }

                PipeMessage msg = new PipeMessage(BleRspAedDeviceType, "1");
                msg.AddParameter("0", AEDType.ToString());
                this.bleCommControlPipe.Send(msg.Serialize());
                LogMessageToFile("AEDDeviceType:" + AEDType.ToString() + " " + firmwareVersion, manikinQcprLogFileName);
            }
            else
            {
                // Read failures here use the trace severity, not the error severity used for the
                // session and guideline reads.
                MakeReport(ReportKind.Warning,
                    WarningSeverity.WaringTrace,
                    "%msg=Failed to read AED type");
            }
        }

        /// <summary>
        /// Sends the rhythm as a two-byte value in which both bytes equal val.
        /// </summary>
        async Task WriteAedEcgRhythm(byte val)
        {
            DataWriter writer = new DataWriter();
            // The same byte is written twice, so val 3 becomes the payload [3, 3].
            writer.WriteByte(
                val);
            writer.WriteByte(
                val);

            try
            {
                GattCommunicationStatus status = await WriteWithRetry(LCName.AEDLinkECGRhythm, writer, 3);
                if (status == GattCommunicationStatus.Success)
                {
                    LogMessageToFile("Connect: AEDECGRhythm written", manikinQcprLogFileName);
                }
                else
                {
                    MakeReport(ReportKind.Warning,
                        WarningSeverity.WaringTrace,
                        "%msg=AEDECGRhythm write failed");
                }
            }
            catch
            {
                MakeReport(ReportKind.Warning,
                    WarningSeverity.WaringTrace,
                    "%msg=AEDECGRhythm write crashed");
            }
        }

        /// <summary>
        /// Forwards the first byte of each AED event notification over the pipe as parameter "0"
        /// and logs it; an empty value is dropped.
        /// </summary>
        private void AEDEvent_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                uint val = bytes[0];
                PipeMessage msg = new PipeMessage(BleRspAedEvent, "1");
                msg.AddParameter("0", val.ToString());
                this.bleCommControlPipe.Send(msg.Serialize());
                LogMessageToFile("AEDEvent:" + val.ToString(), manikinQcprLogFileName);
            }
        }

        /// <summary>
        /// Pad status notifications are only logged; nothing is sent over the pipe and no state is
        /// changed.
        /// </summary>
        private void PhysicalPadStatus_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                uint val = bytes[0];
                LogMessageToFile("Pad status changed:" + val.ToString(), manikinQcprLogFileName);
            }
        }

        /// <summary>
        /// Needs at least two bytes: byte 0 is the ECG rhythm and byte 1 the shock advisory. A
        /// one-byte value is ignored, and the pair is only logged.
        /// </summary>
        private void EcgRhythm_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 1)
            {
                uint ecgRhythm = bytes[0];
                uint shockAdvisory = bytes[1];
                LogMessageToFile("Ecg rhythm changed:" + ecgRhythm.ToString() + " " + shockAdvisory.ToString() , manikinQcprLogFileName);
            }
        }

        /// <summary>
        /// Sends the first byte of a battery level notification over the pipe. This is the same
        /// message ReadBatteryLevel sends, so the receiver cannot tell a pushed value from a read
        /// one.
        /// </summary>
        private void BatteryLevel_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bytes = null;

            bytes = GetBytesfromBuffer(args.CharacteristicValue);
            if (bytes != null && bytes.Length > 0)
            {
                uint val = bytes[0];
                PipeMessage msg = new PipeMessage(BleRspBatteryLevel, "1");
                msg.AddParameter("0", val.ToString());
                this.bleCommControlPipe.Send(msg.Serialize());
                LogMessageToFile("BatteryLevel:" + val.ToString(), manikinQcprLogFileName);
            }
        }

        /// <summary>
        /// Reads the battery level once and sends it in the same message format as the notification
        /// handler. Failure raises only a trace-severity warning.
        /// </summary>
        public async Task ReadBatteryLevel()
        {
            byte[] bytes = null;

            bytes = await ReadWithRetries(LCName.StandardBatteryLevel, 1, 3);
            if (bytes != null && bytes.Length >= 1)
            {
                uint val = bytes[0];
                PipeMessage msg = new PipeMessage(BleRspBatteryLevel, "1");
                msg.AddParameter("0", val.ToString());
                this.bleCommControlPipe.Send(msg.Serialize());
                LogMessageToFile("BatteryLevel:" + val.ToString(), manikinQcprLogFileName);
            }
            else
            {
                MakeReport(ReportKind.Warning,
                    WarningSeverity.WaringTrace,
                    "%msg=Failed to read battery level");
            }
        }
    }
}
