/*
 * Sends changed guideline settings to a connected Bluetooth LE device as GATT characteristic
 * writes and tracks whether the device has confirmed them. WriteChangedGuidelines checks the
 * compression, ventilation and description groups against the last values applied. Within each
 * changed group, it rewrites only the sub-records whose own m_Prev snapshot differs, each as a
 * little-endian packet sent through WriteWithRetry. If any data write succeeds, it then sends an
 * activation index. guidelinesWritten is cleared at the start of each call and set again either
 * when nothing changed or when GuidelinesStatus_ValueChanged sees a status notification.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BLECommServer
{
    internal partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Returns writeStatus, which is true if a write succeeded after the last caught exception.
        /// A later write that returns a failure status does not clear it. For example, if depth
        /// succeeds and release fails, the method returns true but also issues the summary warning.
        /// Success and failure are therefore reported separately, through the return value and
        /// through MakeReport.
        /// </summary>
        private async Task<bool> WriteChangedGuidelines()
        {
            // Becomes true on each successful write and becomes false only inside a catch block.
            bool writeStatus = false;
            // Set by any successful data write in any group, and decides whether the activation
            // packet is sent at the end.
            bool guideLineChanged = false;
            // Never cleared between groups. A compression failure therefore also keeps
            // currentGuidelineVentilation and currentGuidelineDescription unchanged on this call,
            // even if their own writes succeeded.
            bool writeError = false;
            // Cleared here so that a caller polling it sees true only after a no-change pass or a
            // status notification from the device.
            guidelinesWritten = false;

            // Group gate: the whole compression block is skipped when m_Comparer finds the new
            // settings equal to the last fully applied set.
            if (!m_Comparer.GuidelineCompressionCompare(newGuidelineCompression, currentGuidelineCompression))
            {
                try
                {
                    // Compared against the per-characteristic snapshot rather than
                    // currentGuidelineCompression, so a sub-record that is already on the device
                    // is not sent again.
                    if (!m_GuidelineServiceData.GuidelineCompressionDepthCompare(newGuidelineCompression, m_PrevGuidelineCompDepthData))
                    {
                        // Each packet gets a fresh DataWriter, and the buffered bytes go to
                        // WriteWithRetry. Little-endian order only affects the multi-byte fields.
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Four-byte packet: lower limit, upper limit, penalty flag, then a
                        // constant false byte. WriteBoolean writes one byte, 1 or 0. For example,
                        // limits 50 and 60 with the penalty on give 32 3C 01 00.
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit);
                        writer.WriteBoolean(newGuidelineCompression.m_QcprGuidelineCompression_Score_Penalty);
                        writer.WriteBoolean(false);

                        // The third argument, 3, is passed to WriteWithRetry for each
                        // characteristic in this file.
                        var status = await WriteWithRetry(LCName.ZalrevelQCPRCompressionDepthGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            // The snapshot is saved only on success, so a failed sub-record still
                            // differs from its snapshot and is rewritten on the next call.
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_DEPTH);
                        }
                        else
                        {
                            // A failure status does not stop the block. The remaining sub-records
                            // are still compared and written.
                            LogMessageToFile("Failure in writing Guideline Compression Depth Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Depth Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineCompressionReleaseCompare(newGuidelineCompression, m_PrevGuidelineCompReleaseData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Three-byte packet: one release-depth byte followed by a UInt16 0xFFFF,
                        // which goes out as FF FF in either byte order.
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Depth);          
                        writer.WriteUInt16(0xFFFF); // reservedPad

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRCompressionReleaseGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_RELEASE);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Compression Release Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Release Values");
                            writeError = true;
                        }
                    }
                    // Two-byte packet: lower and upper rate limits, one byte each.
                    if (!m_GuidelineServiceData.GuidelineCompressionRateCompare(newGuidelineCompression, m_PrevGuidelineCompRateData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRCompressionRateGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_RATE);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Compression Rate Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Rate Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineCompressionInactivityCompare(newGuidelineCompression, m_PrevGuidelineCompInactivityData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Seven-byte packet. The three flow-time percentages come first, then the
                        // four feedback timeouts from level 0 to level 3, one byte each in this
                        // order.
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRCompressionInactivityGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_INACTIVITY);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Compression Inactivity Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Inactivity Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineCompressionCountCompare(newGuidelineCompression, m_PrevGuidelineCompCountData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Four-byte packet: two single-byte counts, then a little-endian UInt16.
                        // For example, 100 for the compressions-only count is sent as 64 00.
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer);
                        writer.WriteByte(newGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer);
                        writer.WriteUInt16(newGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRCompressionCountGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_COUNT);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Compression Count Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Count Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineCompressionHandPosCompare(newGuidelineCompression, m_PrevGuidelineCompHandPosData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // One-byte packet holding only the hand-position scoring flag.
                        writer.WriteBoolean(newGuidelineCompression.m_QcprGuidelineCompression_Score_On_HandPos);
           
                        var status = await WriteWithRetry(LCName.ZalrevelQCPRHandPositionGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineCompressionData(newGuidelineCompression, GuidelineCompDataType.COMP_HANDPOS);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Compression Hand Pos Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Compression Hand Pos Values");
                            writeError = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in any sub-write skips the remaining compression sub-writes. It
                    // also forces writeStatus false, even if an earlier sub-write in this call
                    // succeeded.
                    writeStatus = false;

                    string message = String.Format("Exception Occured while writing Guideline Compression Values, Exception details {0} ", ex.Message.ToString());
                    LogMessageToFile(message, manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=" + message);
                    writeError = true;
                }

                // Assigned only when no write failed, so the group gate above reopens on the next
                // call and a failed sub-write, whose m_Prev snapshot was left untouched, is retried.
                if (!writeError)
                    currentGuidelineCompression = newGuidelineCompression;
            }
            // Ventilation gate, handled the same way as compression: a group-level check first,
            // then per-characteristic snapshots.
            if (!m_Comparer.GuidelineVentilationCompare(newGuidelineVentilation, currentGuidelineVentilation))
            {
                try
                {
                    if (!m_GuidelineServiceData.GuidelineVentVolumeCompare(newGuidelineVentilation, m_PrevGuidelineVentVolData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Four-byte packet of two little-endian UInt16 volume limits. For example,
                        // limits 500 and 600 are sent as F4 01 58 02.
                        writer.WriteUInt16(newGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit);
                        writer.WriteUInt16(newGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRVentilationVolumeGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineVentilationData(newGuidelineVentilation, GuidelineVentDataType.VENT_VOLUME);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Ventilation Volume Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Ventilation Volume Values");
                            writeError = true;
                        }
                    }
                    // Only sent when the rate sub-record differs from m_PrevGuidelineVentRateData.
                    if (!m_GuidelineServiceData.GuidelineVentRateCompare(newGuidelineVentilation, m_PrevGuidelineVentRateData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Two-byte packet: lower and upper limits, one byte each.
                        writer.WriteByte(newGuidelineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit);
                        writer.WriteByte(newGuidelineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRVentilationRateGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineVentilationData(newGuidelineVentilation, GuidelineVentDataType.VENT_RATE);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Ventilation Rate Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Ventilation Rate Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineVentCountCompare(newGuidelineVentilation, m_PrevGuidelineVentCountData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // Four-byte packet: two single-byte per-cycle counts, then the
                        // ventilations-only minimum as a little-endian UInt16.
                        writer.WriteByte(newGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer);
                        writer.WriteByte(newGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer);
                        writer.WriteUInt16(newGuidelineVentilation.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRVentilationCountGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineVentilationData(newGuidelineVentilation, GuidelineVentDataType.VENT_COUNT);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Ventilation Count Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Ventilation Count Values");
                            writeError = true;
                        }
                    }
                    if (!m_GuidelineServiceData.GuidelineVentInactivityCompare(newGuidelineVentilation, m_PrevGuidelineVentInactivityData))
                    {
                        var writer = new DataWriter();
                        writer.ByteOrder = ByteOrder.LittleEndian;

                        // One-byte packet. Only the level 3 timeout is written for ventilation
                        // inactivity.
                        writer.WriteByte(newGuidelineVentilation.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert);

                        var status = await WriteWithRetry(LCName.ZalrevelQCPRVentilationInactivityGuideline, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                            SavePreviousGuidelineVentilationData(newGuidelineVentilation, GuidelineVentDataType.VENT_INACTIVITY);
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Ventilation Inactivity Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Ventilation Inactivity Values");
                            writeError = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As in the compression block, the remaining ventilation sub-writes are
                    // skipped and currentGuidelineVentilation is not updated below.
                    writeStatus = false;

                    string message = String.Format("Exception Occured while writing Guideline Ventilation Values, Exception details {0} ", ex.Message.ToString());
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=" + message);
                    LogMessageToFile(message, manikinQcprLogFileName);
                    writeError = true;
                }

                // Assigned only when no write failed, so a failed sub-write is retried on the
                // next call.
                if (!writeError)
                    currentGuidelineVentilation = newGuidelineVentilation;
            }
            // The description group has no sub-record snapshots. When it differs from
            // currentGuidelineDescription, the whole record is considered for sending.
            if (!m_Comparer.GuidelineDescriptionCompare(newGuidelineDescription, currentGuidelineDescription))
            {
                try
                {
                    // Created before the user-defined check, so for a non-user-defined description
                    // it stays empty and is never sent.
                    var writer = new DataWriter();
                    writer.ByteOrder = ByteOrder.LittleEndian;

                    // For a non-user-defined description nothing is written, writeError stays as
                    // it was, and the description can still be marked as current below.
                    if (newGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined)
                    {
                        // The index sent is m_AvailableGuideline plus one. For example, 2 is sent
                        // as 3. Byte increment in the default unchecked context wraps 255 to 0.
                        byte ind = m_AvailableGuideline;
                        ind++; //increment index before sending
                        writer.WriteByte(ind);

                        // Eleven-byte packet: index, flag, UInt16 year, organization, region, age,
                        // modified day, modified month, then the UInt16 modified year.
                        writer.WriteBoolean(newGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined);
                        writer.WriteUInt16(newGuidelineDescription.m_QcprGuidelineDescription_Year);
                        writer.WriteByte(newGuidelineDescription.m_QcprGuidelineDescription_Organization);
                        writer.WriteByte(newGuidelineDescription.m_QcprGuidelineDescription_GeographicRegion);
                        writer.WriteByte(newGuidelineDescription.m_QcprGuidelineDescription_PatientAge);
                        writer.WriteByte(newGuidelineDescription.m_QcprGuidelineDescription_ModifiedDay);
                        writer.WriteByte(newGuidelineDescription.m_QcprGuidelineDescription_ModifiedMonth);
                        writer.WriteUInt16(newGuidelineDescription.m_QcprGuidelineDescription_ModifiedYear);

                        // The result affects only the flags. No per-characteristic snapshot is
                        // kept for the description.
                        var status = await WriteWithRetry(LCName.ZalrevelQCPRGuidelinesDescription, writer, 3);

                        // A successful description write also counts as a change, so activation
                        // follows even if no compression or ventilation data changed.
                        if (status == GattCommunicationStatus.Success)
                        {
                            writeStatus = true;
                            guideLineChanged = true;
                        }
                        else
                        {
                            LogMessageToFile("Failed to write Guideline Description Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to write Guideline Description Values");
                            writeError = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the other groups, the description catch covers a single write, so no
                    // further writes in this block are skipped.
                    string message = String.Format("Exception Occured while writing Guideline Description Values, Exception details {0} ", ex.Message.ToString());
                    LogMessageToFile(message, manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=" + message);
                    writeStatus = false;
                    writeError = true;
                }

                // Assigned even when nothing was sent because the description is not user-defined,
                // but not after a failed write, so that it is written again on the next call.
                if (!writeError)
                    currentGuidelineDescription = newGuidelineDescription;
            }

            // Activation is attempted only when at least one data write succeeded during this
            // call. Failed writes alone do not trigger it.
            if (guideLineChanged)
            {
                // A separate writer is used for the one-byte activation packet.
                var writer = new DataWriter();
                writer.ByteOrder = ByteOrder.LittleEndian;
                try
                {
                    // Uses the same m_AvailableGuideline plus one value that the description
                    // packet carries, so both packets name the same index.
                    byte ind = m_AvailableGuideline;
                    // When the new description is not user-defined, no activation is sent and
                    // guidelinesWritten stays false until a status notification arrives.
                    if (newGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined)
                    {
                        ind++;//increment index before sending
                        writer.WriteByte(ind);
                        // Written after all data characteristics, so the activation follows the
                        // data it refers to within this call.
                        var status = await WriteWithRetry(LCName.ZalrevelQCPRGuidelinesActivation, writer, 3);

                        if (status == GattCommunicationStatus.Success)
                        {
                            // Sets writeStatus back to true even if a data write earlier in this
                            // call hit an exception.
                            writeStatus = true;
                        }
                        else
                        {
                            LogMessageToFile("Failure in writing Guideline Activation Values", manikinQcprLogFileName);
                            MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failure in writing Guideline Activation Values");
                            // This failure also triggers the summary warning below but does not
                            // affect the current* assignments, which have already been made.
                            writeError = true;
                        }
                    }                 
                }
                catch (Exception ex)
                {
                    string message = String.Format("Exception Occured while writing Guideline Activation Value, Exception details {0} ", ex.Message.ToString());
                    LogMessageToFile(message, manikinQcprLogFileName);
                    MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=" + message);
                    writeStatus = false;
                    writeError = true;
                }
            }
            else
            {
                // With no successful data write, nothing waits for a device notification, so the
                // settings are treated as written at once. This includes calls where every write
                // failed.
                guidelinesWritten = true;
            }

            // Issued once per call in addition to the per-write warnings, whenever any write in
            // any group failed or threw.
            if (writeError)
            {
                MakeReport(ReportKind.Warning, WarningSeverity.WarningError, "%msg=Failed to update guidelines on BLE manikin");
            }

            // May be true alongside writeError, as described for writeStatus above.
            return writeStatus;
        }

        /// <summary>
        /// GATT notification handler for the guideline status characteristic. It may run on a
        /// different thread from WriteChangedGuidelines and shares guidelinesWritten with it.
        /// </summary>
        private void GuidelinesStatus_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // The buffer is converted to a byte array before any check. Its contents are not
            // otherwise inspected here.
            byte[] notificationValues = GetBytesfromBuffer(args.CharacteristicValue); 

            // A null array gives a null length, which fails the comparison, so null and payloads
            // shorter than two bytes are ignored. Any longer payload counts as confirmation,
            // whatever its value.
            if (notificationValues?.Length >= 2)
            {
                LogMessageToFile("GuidelineStatus  changed", manikinQcprLogFileName);
                // Set here for any accepted notification, including one that arrives when no
                // activation was sent during the current call.
                guidelinesWritten = true;
            }
        }
    }
}
