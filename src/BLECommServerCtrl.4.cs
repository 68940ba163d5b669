/*
 * Reads revision strings from the device and sends them to pipe clients, and turns GATT
 * notifications for compression and ventilation into pipe messages. Each notification handler
 * reads the characteristic's bytes through GetBytesfromBuffer, checks a minimum length, and
 * decodes fixed offsets into numbers. Each result is serialized as a PipeMessage with
 * decimal-string parameters and sent on bleCommControlPipe. SendGuidelineRsp builds one message
 * from the current guideline description, compression and ventilation objects, including a
 * composed guideline ID string. InitializeGuidelineData creates the previous-value holders that
 * the two SavePrevious methods write into, so it has to run before either of them.
 */
using System;
using System.IO.Pipes;
using System.Windows;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Linq;
using System.Threading.Tasks;

namespace BLECommServer
{
    // This BLECommServer module hosts the BLE adapter functionality in current implementation
    // The module uses named pipes for send-and-receive messages between CyPR clients
    //

    partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {

        #region LC1910-CYPRBleManikinEmulAdapterV1 UUID

        public async Task ReadSoftwareRev()
        {
            String firmwareVersion = "";
            byte[] byte_array = null;

            // A null or empty result takes the warning branch, so a failed read never produces a
            // pipe message.
            byte_array = await ReadWithRetries(LCName.StandardDeviceSoftwareRev, 1, 3);

            if (byte_array != null && byte_array.Length > 0)
            {
                // Each byte becomes one char with the same code value, so an ASCII revision passes
                // through unchanged. A multibyte UTF-8 sequence would become several separate
                // characters. For example, bytes 0x31 0x2E 0x34 give "1.4".
                for (int i = 0; i < byte_array.Length; i++)
                {
                    firmwareVersion += ((char)byte_array.ElementAt(i)).ToString();
                }


                // The response carries a single parameter keyed "0" holding the whole string, and
                // it is sent before the line is written to the log file.
                PipeMessage pm = new PipeMessage(BleRspSoftwareRev, "1");
                pm.AddParameter("0", firmwareVersion);
                bleCommControlPipe.Send(pm.Serialize());
                LogMessageToFile("Software rev:" + firmwareVersion, manikinQcprLogFileName);
            }
            else
            {
                // Only a report is raised here, so pipe clients get no response on failure.
                MakeReport(ReportKind.Warning, WarningSeverity.WaringTrace, "%msg=Failed to read software revision");
            }
        }

        public async Task ReadFirmwareRev()
        {
            String firmwareVersion = "";
            byte[] byte_array = null;

            // The body matches ReadSoftwareRev except for the characteristic read, the response ID
            // and the log text. Each copy decodes its bytes on its own, so a change to one is not
            // picked up by the other.
            byte_array = await ReadWithRetries(LCName.StandardDeviceFirmwareRev, 1, 3);

            if (byte_array != null && byte_array.Length > 0)
            {
                for (int i = 0; i < byte_array.Length; i++)
                {
                    // Same byte-to-char copy as above, so any byte above 0x7F becomes the char
                    // with that code value.
                    firmwareVersion += ((char)byte_array.ElementAt(i)).ToString();
                }


                PipeMessage pm = new PipeMessage(BleRspFirmwareRev, "1");
                pm.AddParameter("0", firmwareVersion);
                bleCommControlPipe.Send(pm.Serialize());
                LogMessageToFile("Firmware rev:" + firmwareVersion, manikinQcprLogFileName);
            }
            else
            {
                MakeReport(ReportKind.Warning, WarningSeverity.WaringTrace, "%msg=Failed to read firmware revision");
            }
        }

        #endregion


        #region LCQCPRGattServiceTestAdapterV1 UUID

        #region EventHandlers - Notifications
        // Note: Microsoft's 'GattValueChangedEventArgs' class is equivalent to SIG 'Notification'

        //
        // compression waveform data
        //

        private void CompWave_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {

            byte[] byte_array = null;

            byte_array = GetBytesfromBuffer(args.CharacteristicValue);

            // The payload is a 4-byte time followed by a 1-byte depth. Bytes past offset 4 are
            // ignored, and a notification shorter than 5 bytes is dropped without a log entry.
            if (byte_array != null && byte_array.Length >= 5)
            {
                // BitConverter reads in the host's byte order, which is little-endian on typical
                // Windows machines. There, bytes 10 00 00 00 give 16.
                uint e_encoded_time = BitConverter.ToUInt32(byte_array, 0);
                // A single unsigned byte, so depth is always between 0 and 255.
                int depth = (int)byte_array[4];

                // Parameter "0" is the time and "1" is the depth, both as decimal strings.
                PipeMessage pm = new PipeMessage(BleRspCompWv, "1");
                pm.AddParameter("0", e_encoded_time.ToString());
                pm.AddParameter("1", depth.ToString());

                bleCommControlPipe.Send(pm.Serialize());
            }
        }

        //
        // ventilation waveform data
        //
 
        private void VentWave_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {

            byte[] byte_array = null;

            byte_array = GetBytesfromBuffer(args.CharacteristicValue);

            // Same 5-byte layout as the compression waveform, with a one-byte pressure in place of
            // depth. Short payloads are dropped silently.
            if (byte_array != null && byte_array.Length >= 5)
            {
                uint e_encoded_time = BitConverter.ToUInt32(byte_array, 0);
                // Unsigned byte, so pressure ranges from 0 to 255.
                int pressure = (int)byte_array[4];

                PipeMessage pm = new PipeMessage(BleRspVentWv, "1");
                pm.AddParameter("0", e_encoded_time.ToString());
                pm.AddParameter("1", pressure.ToString());

                bleCommControlPipe.Send(pm.Serialize());
            }
        }

        //
        // computed compression parameters
        //

        private void CompCompleteEvent_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            uint e_encoded_time = 0;
            byte[] byte_array = null;

            byte_array = GetBytesfromBuffer(args.CharacteristicValue);

            // The layout needs 12 bytes: time at 0–3, time to peak at 4–5, peak depth at 6, time
            // to start at 7–8, then one byte each for release, symmetry and in-tolerance
            // percentage at 9, 10 and 11.
            if (byte_array != null && byte_array.Length >= 12)
            {
                e_encoded_time = BitConverter.ToUInt32(byte_array, 0);

                // A two-byte field in host byte order. On little-endian hardware, bytes 0x2C 0x01
                // give 300.
                uint timeToPeak = BitConverter.ToUInt16(byte_array, 4);
                uint peakDepth = (uint)byte_array[6];
                // This starts at odd offset 7, directly after the one-byte peak depth.
                // BitConverter accepts unaligned offsets.
                uint timeToStart = BitConverter.ToUInt16(byte_array, 7);

                uint ReleaseRcoil = (uint)byte_array[9];
                uint SymmetricalPercent = (uint)byte_array[10];
                uint TcpInTolerancePercent = (uint)byte_array[11];

                // Parameters "0" to "6" follow the byte order of the payload, so a client reads
                // them by position.
                PipeMessage pm = new PipeMessage(BleRspCompEv, "1");
                pm.AddParameter("0", e_encoded_time.ToString());
                pm.AddParameter("1", timeToPeak.ToString());
                pm.AddParameter("2", peakDepth.ToString());
                pm.AddParameter("3", timeToStart.ToString());
                pm.AddParameter("4", ReleaseRcoil.ToString());
                pm.AddParameter("5", SymmetricalPercent.ToString());
                pm.AddParameter("6", TcpInTolerancePercent.ToString());

                bleCommControlPipe.Send(pm.Serialize());

                // Only start time, time to peak and time to start are logged. The other four
                // values go to the pipe alone.
                LogMessageToFile("CompComplete event:st=" + e_encoded_time.ToString() + " ttp=" + timeToPeak.ToString() + " tts=" + timeToStart.ToString(), manikinQcprLogFileName);

            }
            else
            {
                // Unlike the waveform handlers, a short payload here is written to the log file,
                // but still no pipe message is sent.
                LogMessageToFile("Failed to read CompComplete event", manikinQcprLogFileName);
            }
        }

        //
        // computed ventilation parameters
        //

        private void VentilationCompleteEvent_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] byte_array = null;

            byte_array = GetBytesfromBuffer(args.CharacteristicValue);

            // The layout needs 8 bytes: time at 0–3, inflation time at 4–5, then one byte for peak
            // pressure at 6 and one for substitution at 7. Shorter payloads are dropped without
            // logging.
            if (byte_array != null && byte_array.Length >= 8)
            {
                uint e_encoded_time = BitConverter.ToUInt32(byte_array, 0);

                uint inflationTime = BitConverter.ToUInt16(byte_array, 4);
                uint peakPressure = (uint)byte_array[6];
                uint substitutionBy = (uint)byte_array[7];

                // Parameters "0" to "3" mirror the payload order.
                PipeMessage pm = new PipeMessage(BleRspVentEv, "1");
                pm.AddParameter("0", e_encoded_time.ToString());
                pm.AddParameter("1", inflationTime.ToString());
                pm.AddParameter("2", peakPressure.ToString());
                pm.AddParameter("3", substitutionBy.ToString());
                bleCommControlPipe.Send(pm.Serialize());
            }
        }

        #endregion // EventHandlers - Notifications


        #region Local Functions for handling Guideline
        
        // Initialize data structures for guideline handling
        private void InitializeGuidelineData()
        {
            // Instantiate a guideline comparer
            m_Comparer = new GuidelineComparer();

            // Instantiate data objects with valid data
            m_GuidelineServiceData = new GuidelineServiceData();

            // Instantiate previous accepted guideline structures  
            m_PrevGuidelineCompDepthData = new GuidelineServiceData.GuidelineCompressionDepth();
            // The SavePrevious methods store into these holders field by field. They must exist
            // first, and calling this method again replaces them with fresh objects.
            m_PrevGuidelineCompReleaseData = new GuidelineServiceData.GuidelineCompressionRelease();
            m_PrevGuidelineCompRateData = new GuidelineServiceData.GuidelineCompressionRate();
            m_PrevGuidelineCompInactivityData = new GuidelineServiceData.GuidelineCompressionInactivity();
            m_PrevGuidelineCompCountData = new GuidelineServiceData.GuidelineCompressionCount();
            m_PrevGuidelineCompHandPosData = new GuidelineServiceData.GuidelineCompressionHandPos();

            // These are the ventilation counterparts, filled by
            // SavePreviousGuidelineVentilationData.
            m_PrevGuidelineVentVolData = new GuidelineServiceData.GuidelineVentVolume();
            m_PrevGuidelineVentRateData = new GuidelineServiceData.GuidelineVentRate();
            m_PrevGuidelineVentCountData = new GuidelineServiceData.GuidelineVentCount();
            m_PrevGuidelineVentInactivityData = new GuidelineServiceData.GuidelineVentInactivity();
        }

        //
        // This function sends guideline data over named pipe message
        //
        private void SendGuidelineRsp()
        {
            // Unlike the notification messages, this message uses named parameter keys. Values
            // come from whatever currentGuidelineDescription, currentGuidelineCompression and
            // currentGuidelineVentilation hold when it is called.
            PipeMessage pm = new PipeMessage(BleRspGuideline, "1");

            byte flags = currentGuidelineDescription.m_QcprGuidelineStatus_Flags;
            // Bit 0 marks default and bit 1 marks official, so flags 0x03 set both. Other bits are
            // ignored.
            bool isDefault = ((flags & 0x01) != 0);
            bool isOfficial = ((flags & 0x02) != 0);
            // Constant, so m_isActive is always sent as "1".
            bool isActive = true;   // Currently only on active guideline preloaded by GC1910

            String guidelineIdString = "";

            // Name will be the string itself if it is custom,             
            // else it is compiled on the basis of spec - guideline preloaded over BLE manikin
            if (currentGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined)
            {
                // A user-defined guideline gets only an age letter in its ID. Any age value
                // outside 0–3 falls back to the same "A" as 0.
                switch (currentGuidelineDescription.m_QcprGuidelineDescription_PatientAge)
                {
                    case 0:
                        guidelineIdString = "Custom.A";
                        break;

                    case 1:
                        guidelineIdString = "Custom.C";
                        break;

                    case 2:
                        guidelineIdString = "Custom.I";
                        break;

                    case 3:
                        guidelineIdString = "Custom.N";
                        break;

                    default:
                        guidelineIdString = "Custom.A";
                        break;
                }
            }
            else
            {
                // Placeholders are filled one by one with case-sensitive Replace, so "YYYY" does
                // not touch "yyyy". The ".T." match includes its dots, so the T in "MT" stays.
                // "MT" itself is never replaced and stays literal. For example, year 2015, region
                // 1, organization 1, age 0 and a modified date of 2016/3/7 give
                // "2015.US.AHA.A.MT.20160307".
                guidelineIdString = "YYYY.RR.OOO.T.MT.yyyymmdd";  // Format as defined in the LC1910 or any later CPR systems

                guidelineIdString = guidelineIdString.Replace("YYYY", (currentGuidelineDescription.m_QcprGuidelineDescription_Year).ToString());

                switch (currentGuidelineDescription.m_QcprGuidelineDescription_GeographicRegion)
                {
                    case 1:
                        guidelineIdString = guidelineIdString.Replace("RR", "US");
                        break;

                    case 2:
                        guidelineIdString = guidelineIdString.Replace("RR", "EU");
                        break;

                    default:
                        // An unknown region becomes two spaces, so the field keeps its
                        // two-character width.
                        guidelineIdString = guidelineIdString.Replace("RR", "  ");
                        break;
                }

                switch (currentGuidelineDescription.m_QcprGuidelineDescription_Organization)
                {
                    case 1:
                        guidelineIdString = guidelineIdString.Replace("OOO", "AHA");
                        break;

                    case 2:
                        guidelineIdString = guidelineIdString.Replace("OOO", "ERC");
                        break;

                    case 3:
                        guidelineIdString = guidelineIdString.Replace("OOO", "NLS");
                        break;

                    default:
                        // An unknown organization likewise becomes three spaces to keep the
                        // three-character width.
                        guidelineIdString = guidelineIdString.Replace("OOO", "   ");
                        break;
                }

                switch (currentGuidelineDescription.m_QcprGuidelineDescription_PatientAge)
                {
                    case 0:
                        guidelineIdString = guidelineIdString.Replace(".T.", ".A.");
                        break;

                    case 1:
                        guidelineIdString = guidelineIdString.Replace(".T.", ".C.");
                        break;

                    case 2:
                        guidelineIdString = guidelineIdString.Replace(".T.", ".I.");
                        break;

                    case 3:
                        guidelineIdString = guidelineIdString.Replace(".T.", ".N.");
                        break;

                    default:
                        // As in the custom branch, an out-of-range age maps to adult.
                        guidelineIdString = guidelineIdString.Replace(".T.", ".A.");
                        break;
                }

                // The year is written without padding, while month and day use "D2". A month of 3
                // therefore becomes "03".
                guidelineIdString = guidelineIdString.Replace("yyyy", (currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedYear).ToString());
                guidelineIdString = guidelineIdString.Replace("mm", (currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedMonth).ToString("D2"));
                guidelineIdString = guidelineIdString.Replace("dd", (currentGuidelineDescription.m_QcprGuidelineDescription_ModifiedDay).ToString("D2"));
            }

            pm.AddParameter("m_isDefault", (isDefault ? "1" : "0"));
            pm.AddParameter("m_isOfficial", (isOfficial ? "1" : "0"));
            pm.AddParameter("m_isActive", (isActive ? "1" : "0"));
            pm.AddParameter("m_guidelineID", guidelineIdString);
            // This value is fixed at "0" and not taken from the guideline.
            pm.AddParameter("m_force_limit_for_incomplete_release", "0");
            pm.AddParameter("m_depth_limit_for_incomplete_release", currentGuidelineCompression.m_QcprGuidelineCompression_Accepted_Release_Depth.ToString());
            pm.AddParameter("m_lower_comp_depth", currentGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit.ToString());
            pm.AddParameter("m_upper_comp_depth", currentGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit.ToString());
            // The target rate is the midpoint of the two rate limits. Lower 100 and upper 120 give
            // 100 + 20/2 = 110.
            pm.AddParameter("m_target_comp_rate", (currentGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit + 
                                                  ((currentGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit - currentGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit) / 2)).ToString());
            pm.AddParameter("m_comp_inactivity_level3_timeout", currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert.ToString());
            pm.AddParameter("m_comp_inactivity_level2_timeout", currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert.ToString());
            pm.AddParameter("m_comp_inactivity_level1_timeout", currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert.ToString());
            pm.AddParameter("m_comp_inactivity_level0_timeout", currentGuidelineCompression.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning.ToString());

            // Fudging the following value
            pm.AddParameter("m_comp_inactivity_level0_timeout_w_vents", "8");

            pm.AddParameter("m_min_comp_rate", currentGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit.ToString());
            pm.AddParameter("m_max_comp_rate", currentGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit.ToString());
            pm.AddParameter("m_attempt_depth", currentGuidelineCompression.m_QcprGuidelineCompression_Min_Depth_For_Detection.ToString());
            // Only the single-rescuer and two-rescuer compression counts are sent. The
            // compressions-only count is saved elsewhere but is not part of this message.
            pm.AddParameter("m_num_comps_in_cycle", currentGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer.ToString());
            pm.AddParameter("m_num_comps_in_cycle_two_rescuer", currentGuidelineCompression.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer.ToString());
            pm.AddParameter("m_min_accepted_flowtime_percentage_comps_only", currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only.ToString());
            pm.AddParameter("m_min_accepted_flowtime_percentage_cpr", currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer.ToString());
            pm.AddParameter("m_min_accepted_flowtime_percentage_cpr_two_rescuer", currentGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer.ToString());
            // The score-penalty boolean is what clients receive as the too-deep setting, as "1" or
            // "0".
            pm.AddParameter("m_compTooDeepSetting", (currentGuidelineCompression.m_QcprGuidelineCompression_Score_Penalty ? "1" : "0"));

            pm.AddParameter("m_vent_attempt_level", currentGuidelineVentilation.m_QcprGuidelineVentilation_Min_Detection_Volume.ToString());
            pm.AddParameter("m_vent_adequate_level", currentGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit.ToString());
            pm.AddParameter("m_vent_excessive_level", currentGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit.ToString());
            pm.AddParameter("m_vent_inflation_time_min", currentGuidelineVentilation.m_QcprGuidelineVentilation_Inflation_Time_Lower_Limit.ToString());
            pm.AddParameter("m_vent_inflation_time_max", currentGuidelineVentilation.m_QcprGuidelineVentilation_Inflation_Time_Upper_Limit.ToString());
            pm.AddParameter("m_vent_rate_low_vents_only", currentGuidelineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit.ToString());
            pm.AddParameter("m_vent_rate_high_vents_only", currentGuidelineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit.ToString());
            // Of the ventilation feedback timeouts, only the level-3 high-alert value is sent.
            pm.AddParameter("m_vent_inactivity_timeout", currentGuidelineVentilation.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert.ToString());
            // Only the single-rescuer ventilation count goes out. The two-rescuer and
            // ventilations-only counts are not included.
            pm.AddParameter("m_num_vents_in_cycle", currentGuidelineVentilation.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer.ToString());

            bleCommControlPipe.Send(pm.Serialize());
        }

        /// <summary>
        /// Copies only the fields of the group named by compType into its matching previous-value
        /// holder, leaving every other group untouched. An unlisted type changes nothing.
        /// </summary>
        private void SavePreviousGuidelineCompressionData(QCPRGuideLineCompression guidelineCompObj, GuidelineCompDataType compType)
        {
            switch (compType)
            {
                case GuidelineCompDataType.COMP_DEPTH:
                    {
                        m_PrevGuidelineCompDepthData.m_DepthLowerLimit = guidelineCompObj.m_QcprGuidelineCompression_Depth_Lower_Limit;
                        m_PrevGuidelineCompDepthData.m_DepthUpperLimit = guidelineCompObj.m_QcprGuidelineCompression_Depth_Upper_Limit;
                    }

                    break;
                case GuidelineCompDataType.COMP_RELEASE:
                    {
                        m_PrevGuidelineCompReleaseData.m_AcceptedReleaseDepth = guidelineCompObj.m_QcprGuidelineCompression_Accepted_Release_Depth;
                    }

                    break;
                case GuidelineCompDataType.COMP_RATE:
                    {
                        m_PrevGuidelineCompRateData.m_CompRateLowerLimit = guidelineCompObj.m_QcprGuidelineCompression_Rate_LowerLimit;
                        m_PrevGuidelineCompRateData.m_CompRateUpperLimit = guidelineCompObj.m_QcprGuidelineCompression_Rate_UpperLimit;
                    }

                    break;
                case GuidelineCompDataType.COMP_INACTIVITY:
                    {
                        // The inactivity group covers the three flow-time percentages and all four
                        // feedback-level timeouts, so they are always saved together.
                        m_PrevGuidelineCompInactivityData.m_FlowTimeSingleRescuer = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer;
                        m_PrevGuidelineCompInactivityData.m_FlowTimeTwoRescuer = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Two_Rescuer;
                        m_PrevGuidelineCompInactivityData.m_FlowTimeCompOnly = guidelineCompObj.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Compression_Only;
                        m_PrevGuidelineCompInactivityData.m_FBLevel0Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_0_Timeout_Warning;
                        m_PrevGuidelineCompInactivityData.m_FBLevel1Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_1_Timeout_Minor_Alert;
                        m_PrevGuidelineCompInactivityData.m_FBLevel2Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_2_Timeout_Moderate_Alert;
                        m_PrevGuidelineCompInactivityData.m_FBLevel3Timeout = guidelineCompObj.m_QcprGuidelineCompression_FB_Level_3_Timeout_High_Alert;
                    }

                    break;
                case GuidelineCompDataType.COMP_COUNT:
                    {
                        m_PrevGuidelineCompCountData.m_CompNumSingleRescuer = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Single_Rescuer;
                        m_PrevGuidelineCompCountData.m_CompNumTwoRescuer = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Two_Rescuer;
                        // The compressions-only count is stored here even though SendGuidelineRsp
                        // never sends it.
                        m_PrevGuidelineCompCountData.m_PerCycleComp = guidelineCompObj.m_QcprGuidelineCompressionNumber_Per_Cycle_Compressions_Only;
                    }

                    break;
                case GuidelineCompDataType.COMP_HANDPOS:
                    {
                        // Hand position is saved only as the score-on-hand-position setting.
                        m_PrevGuidelineCompHandPosData.m_ScoreOnHandPos = guidelineCompObj.m_QcprGuidelineCompression_Score_On_HandPos;
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Works the same way as the compression version. Only the selected group's holder is
        /// written, and unknown types are ignored.
        /// </summary>
        private void SavePreviousGuidelineVentilationData(QCPRGuideLineVentilation guidelineVentObj, GuidelineVentDataType ventType)
        {
            switch (ventType)
            {
                case GuidelineVentDataType.VENT_VOLUME:
                    {
                        m_PrevGuidelineVentVolData.m_VentVolLowerLimit = guidelineVentObj.m_QcprGuidelineVentilation_Volume_Lower_Limit;
                        m_PrevGuidelineVentVolData.m_VentVolUpperLimit = guidelineVentObj.m_QcprGuidelineVentilation_Volume_Upper_Limit;
                    }

                    break;
                case GuidelineVentDataType.VENT_RATE:
                    {
                        m_PrevGuidelineVentRateData.m_VentVolRateLowerLimit = guidelineVentObj.m_QcprGuidelineVentilation_Only_Lower_Limit;
                        m_PrevGuidelineVentRateData.m_VentVolRateUpperLimit = guidelineVentObj.m_QcprGuidelineVentilation_Only_Upper_Limit;
                    }

                    break;
                case GuidelineVentDataType.VENT_COUNT:
                    {
                        m_PrevGuidelineVentCountData.m_VentNumSingleRescuer = guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Single_Rescuer;
                        m_PrevGuidelineVentCountData.m_VentNumTwoRescuer = guidelineVentObj.m_QcprGuidelineVentilation_Num_Ventilation_Per_Cycle_Two_Rescuer;
                        // The ventilations-only minimum count is kept alongside the single-rescuer
                        // and two-rescuer counts.
                        m_PrevGuidelineVentCountData.m_VentNumOnly = guidelineVentObj.m_QcprGuidelineVentilation_Num_Min_Ventilation_Ventilations_Only;
                    }

                    break;
                case GuidelineVentDataType.VENT_INACTIVITY:
                    {
                        // Only the level-3 high-alert timeout is kept, which is also the only
                        // ventilation inactivity value SendGuidelineRsp sends.
                        m_PrevGuidelineVentInactivityData.m_VentFBLevel3Timeout = guidelineVentObj.m_QcprGuidelineVentilation_FB_Level_3_Timeout_High_Alert;
                    }
                    break;
                default:
                    break;
            }
        }
        #endregion

        #endregion
    }
}
