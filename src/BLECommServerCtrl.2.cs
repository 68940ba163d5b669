/*
 * Takes commands that arrive as text on a named pipe and drives a Bluetooth LE manikin from them:
 * scanning for advertisements, connecting, changing the device's session-control value, and
 * writing guideline, protocol, inactivity and AED settings. MessageReceived splits the text into
 * messages and dispatches each by id on the calling thread. Most device writes are started as
 * tasks and waited on for one or two seconds; a timeout is only logged. Several commands poll
 * flags such as guidelinesRead, guidelinesWritten and qcprScoreReady every 20 ms for up to about
 * two seconds before answering. A link drop while connected reports the failure on the control
 * pipe and starts a loop that retries the characteristic lookup once a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Devices.Enumeration;
using static System.Net.Mime.MediaTypeNames;
using System.Windows;
using System.Threading;
using System.Runtime.InteropServices;
using Windows.Devices.Bluetooth.Advertisement;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace BLECommServer
{
    internal partial class BLECommServerCtrl : BLECommServer.PropertyChangedBase, IDisposable
    {
        #region Beacon processing logic

        /// <summary>
        /// Messages are handled one after another on the calling thread, so a command that blocks
        /// in a Wait or a polling loop delays every later message. A malformed number or bool makes
        /// Parse throw, and the exception leaves this method, so the remaining messages in the same
        /// string are not handled.
        /// </summary>
        public void MessageReceived(NamedPipeServer.Client client, string message)
        {
            var pipeMessages = PipeMessage.Parse(message);
            foreach (var pipeMessage in pipeMessages)
            {
                // Every message id is logged before dispatch, including ids that fall through to
                // the default case.
                LogMessageToFile("Msg received: " + pipeMessage.Id, manikinQcprLogFileName);

                switch (pipeMessage.Id)
                {
                    // Sync only answers with an acknowledgement carrying "0" and changes no state.
                    case BleCmdSync:
                        {
                            PipeMessage sendmessage = new PipeMessage(BleRspAck, "0");
                            bleCommControlPipe.Send(sendmessage.Serialize());
                        }
                        break;
                    case BleCmdShutdown:
                        {
                            // This state is set before the event is raised because the
                            // Reconnecting loop keeps running only while connectionState is not
                            // unconnected, so shutdown also ends any reconnect in progress.
                            connectionState = ConnectionStates.unconnected;
                            // MainWindow ends the process on this event.
                            ShutdownEvent?.Invoke();
                        }
                        break;
                    case BleCmdScan:
                        {
                            // Any Rev other than "1", including a missing one, is treated as a
                            // stop request.
                            if (pipeMessage.Rev == "1") // Scan start
                            {
                                LogMessageToFile("Cmd received: Scan start", manikinQcprLogFileName);

                                foreach (System.Tuple<String,String> parameter in pipeMessage.Parameters)
                                {
                                    switch (parameter.Item1)
                                    {
                                        // ManufacturerId replaces the type list, so ManikinId
                                        // entries count only when they come after it. For example,
                                        // ManufacturerId, ManikinId=3, ManikinId=7 gives the list
                                        // [3, 7], while a ManikinId placed before ManufacturerId
                                        // is added to the old list and then discarded.
                                        case "ManufacturerId":
                                            // NumberStyles.Integer accepts surrounding whitespace
                                            // and a leading sign but only decimal digits; the
                                            // value is later compared with an advertisement's
                                            // CompanyId.
                                            manufacturerIdScanCode = Int32.Parse(parameter.Item2, System.Globalization.NumberStyles.Integer);
                                            ManikinTypeIds = new List<int>();
                                            break;
                                        case "ManikinId":
                                            ManikinTypeIds.Add( Int32.Parse(parameter.Item2));
                                            break;
                                    }
                                }
                                // Starting a scan sends no acknowledgement; only the stop branch
                                // answers the pipe.
                                LookForBeacons();
                            }
                            else // Scan stop 
                            {
                                // A stop with no watcher yet created sends nothing back, so the
                                // client gets no acknowledgement in that case.
                                if (bluetoothLEAdvertisementWatcher != null)
                                {
                                    LogMessageToFile("Cmd received: Scan stop", manikinQcprLogFileName);
                                    PipeMessage sendmessage = new PipeMessage(BleRspAck, "0");
                                    bleCommControlPipe.Send(sendmessage.Serialize());
                                    bluetoothLEAdvertisementWatcher.Stop();
                                }
                            }

                        }
                        break;
                    case BleCmdConnect:
                        // Connect acts only when there is exactly one parameter and it is named
                        // HardwareId; any other shape is ignored without a reply.
                        if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "HardwareId")
                        {
                            // The address is read as a decimal ulong, the same form that
                            // OnAdvertisementReceived sends in ManikinBtHwId, so a found device's
                            // id can be passed straight back here.
                            bleId = ulong.Parse(pipeMessage.Parameters[0].Item2);

                            LogMessageToFile("Cmd received: Connect " + bleId.ToString(), manikinQcprLogFileName);

                            ConnectToManikin();
                        }
                        break;
                    case BleCmdSessionControl:
                        {

                            // The transition is chosen from the session value held when the
                            // command arrives, not from the value the writes below leave.
                            int oldSessionValue = currentSessionValue;
                            if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "Value")
                            {
                                int sessionValue = Int32.Parse(pipeMessage.Parameters[0].Item2);
                                LogMessageToFile("Cmd received:SessionControl:" + sessionValue.ToString(), manikinQcprLogFileName);
                                // For example, with the old value 0 and a request for 3, the code
                                // writes 255 and then 3; a request for 1 or 2 writes only 255.
                                // From 255 a request for 0, 1 or 2 writes nothing, from 1 or 4 a
                                // request for 0 or 2 writes nothing, and from 2 or 3 a request for
                                // 4 or 255 writes nothing. Old values not listed, such as -1,
                                // write nothing.
                                switch (oldSessionValue)
                                {
                                    case 0:
                                        // Get ready for a new session
                                        if (!WriteSessionCtrl(255).Wait(1000))
                                            LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        if (sessionValue != 1 && sessionValue != 2)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    case 255:
                                        // Was ready
                                        if (sessionValue != 0 && sessionValue !=1 && sessionValue != 2)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    case 1:            // Start
                                        if (sessionValue != 0 && sessionValue != 2)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    case 2:
                                        if (sessionValue != 4 && sessionValue != 255)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    case 3:
                                        if (sessionValue != 4 && sessionValue != 255)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    case 4:
                                        if (sessionValue != 0 && sessionValue != 2)
                                        {
                                            if (!WriteSessionCtrl(sessionValue).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        // The autostart-pause flag is cleared even when the parameters did not
                        // match, so any session-control command cancels a pending resume to 4.
                        wentToPauseFromAutoStart= false;
                        break;
                    case BleCmdStartNewSession:
                        {
                            // From 2, 3 or any value not listed below, this writes 1 and then 255.
                            // From 0, 1 or 4 it writes only 255, and from -1 or 255 it writes
                            // nothing; -1 and 255 are listed so they do not reach the default
                            // branch.
                            int oldSessionValue = currentSessionValue;
                            switch (oldSessionValue)
                            {
                                case 2: // zero and start
                                case 3:
                                default:
                                    if (!WriteSessionCtrl(1).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                    if (!WriteSessionCtrl(255).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                    break;
                                case 1: // In a session, just ready
                                case 4:
                                case 0:
                                    if (!WriteSessionCtrl(255).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                    break;
                                case -1:
                                case 255:
                                    break;
                            }
                        }
                        wentToPauseFromAutoStart = false;
                        break;
                    case BleCmdEndSessionGoToDebrief:
                        {
                            // From 1 or 4, scores are read for up to two seconds before 255 is
                            // written. From 2 or 3, qcprScoreReady is cleared and 0 is written, so
                            // a later ReqCprStats waits until that flag is set again. Any other
                            // value writes nothing.
                            int oldSessionValue = currentSessionValue;
                            switch (oldSessionValue)
                            {
                                case 1:            // Start
                                case 4:
                                    if (!ReadQCPRScores().Wait(2000))
                                        LogMessageToFile("Task wait timeout: ReadQCPRScores", manikinQcprLogFileName);
                                    if (!WriteSessionCtrl(255).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                    break;
                                case 2:
                                case 3:
                                    qcprScoreReady = false;
                                    debriefingReadScores = true;
                                    if (!WriteSessionCtrl(0).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                    break;
                            }
                        }
                        wentToPauseFromAutoStart = false;
                        break;
                    case BleCmdPauseSession:
                        {

                            // Only the value 3 or 4 reacts to a pause request, and only 2 or 255
                            // reacts to a resume request; other old values make no write.
                            int oldSessionValue = currentSessionValue;
                            if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "Value")
                            {
                                bool pauseActive = bool.Parse(pipeMessage.Parameters[0].Item2);
                                LogMessageToFile("Cmd received:PauseSession:" + pauseActive.ToString(), manikinQcprLogFileName);
                                if (pauseActive)
                                {
                                    switch (oldSessionValue)
                                    {
                                        // A pause request with the old value 3 writes 2.
                                        case 3:            // Pause, continue with encounter
                                            if (!WriteSessionCtrl(2).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                            break;
                                        case 4:            // In Countdown/autostart
                                            // The flag is set before the writes so that a later
                                            // resume, seeing the value 255 these writes leave,
                                            // knows to go back to 4. Any other session command
                                            // clears it.
                                            wentToPauseFromAutoStart= true;
                                            if (!WriteSessionCtrl(1).Wait(1000))
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                            if (!WriteSessionCtrl(255).Wait(1000)) // reset encounter counters
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                            break;

                                    }
                                }
                                else
                                {
                                    switch (oldSessionValue)
                                    {
                                        // A resume request with the old value 2 writes 3.
                                        case 2:            // In Session, so pause
                                            if (!WriteSessionCtrl(3).Wait(1000)) 
                                                LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                            break;
                                        case 255:          // ready
                                            // From 255 a resume writes 4 only when the earlier
                                            // pause came from state 4; otherwise nothing is
                                            // written.
                                            if (wentToPauseFromAutoStart)
                                            {
                                                if (!WriteSessionCtrl(4).Wait(1000))
                                                    LogMessageToFile("Task wait timeout: SessionControl", manikinQcprLogFileName);
                                                wentToPauseFromAutoStart = false;
                                            }
                                            break;

                                    }


                                }
                            }
                        }
                        break;
                    case BleCmdQcprProtocol:
                        {
                            if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "Value")
                            {
                                // The protocol number is passed on unchanged; no range is checked
                                // here.
                                int qcprProtool = Int32.Parse(pipeMessage.Parameters[0].Item2);

                                LogMessageToFile("Cmd received:QcprProtocol:" + qcprProtool.ToString(), manikinQcprLogFileName);
                                if (!WriteQcprProtocol(qcprProtool).Wait(1000))
                                    LogMessageToFile("Task wait timeout: QcprProtocol", manikinQcprLogFileName);
                                
                            }
                        }

                        break;
                    case BleCmdInactivityConfiguration:
                        {
                            if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "Value")
                            {
                                // bool.Parse accepts "True" or "False" in any letter case, with
                                // surrounding whitespace, and throws on anything else.
                                bool inactivityEnabled = bool.Parse(pipeMessage.Parameters[0].Item2);

                                LogMessageToFile("Cmd received:InactivityConfiguration:" + inactivityEnabled.ToString(), manikinQcprLogFileName);

                                if (!WriteInactivityConfiguration(inactivityEnabled).Wait(1000))
                                    LogMessageToFile("Task wait timeout: InactivityConf", manikinQcprLogFileName);

                            }
                        }
                        break;
                    case BleCmdInactivityControl:
                        {
                            if (pipeMessage.Parameters.Count == 1 && pipeMessage.Parameters[0].Item1 == "Value")
                            {
                                bool inactivityControl = bool.Parse(pipeMessage.Parameters[0].Item2);

                                LogMessageToFile("Cmd received:InactivityControl:" + inactivityControl.ToString(), manikinQcprLogFileName);
                                if (!WriteInactivityControl(inactivityControl).Wait(1000))
                                    LogMessageToFile("Task wait timeout: InactivityContr", manikinQcprLogFileName);
                            }
                        }
                        break;
                    case BleCmdGuideline:
                        {
                            // Only Cmd "Modify" followed by at least one more parameter changes
                            // anything. "Modify" alone, or any other Cmd value, is logged and
                            // ignored.
                            if (pipeMessage.Parameters.Count >= 1 && pipeMessage.Parameters[0].Item1 == "Cmd")
                            {
                                var cmd = pipeMessage.Parameters[0].Item2;
                                LogMessageToFile("Cmd received:Guideline:" + cmd, manikinQcprLogFileName);
                                if (cmd == "Modify")
                                {
                                    if (pipeMessage.Parameters.Count > 1) // If more parameter just read is needed
                                    {
                                        if(!guidelinesRead)
                                        {
                                            // The loop polls guidelinesRead every 20 ms, 100 times
                                            // at most, so it gives up after about two seconds.
                                            int timeoutCount;
                                            const int waitNoOfTimes = 100;
                                            for (timeoutCount = 0; !guidelinesRead && timeoutCount < waitNoOfTimes; timeoutCount++)
                                            {
                                                Thread.Sleep(20);
                                            }
                                            if (guidelinesRead)
                                                LogMessageToFile("guidelinesRead read", manikinQcprLogFileName);
                                            else
                                                LogMessageToFile("Failed to read guidelines", manikinQcprLogFileName);
                                        }
                                        // If the guidelines were never read, nothing is written
                                        // and no response is sent.
                                        if (guidelinesRead)
                                        {
                                            // The new guideline values start from the current
                                            // ones, so only the parameters named below change;
                                            // names not listed are ignored.
                                            newGuidelineCompression = currentGuidelineCompression;
                                            newGuidelineVentilation = currentGuidelineVentilation;
                                            newGuidelineDescription = currentGuidelineDescription;
                                            foreach (var parameter in pipeMessage.Parameters)
                                            {
                                                if (parameter.Item1 == "m_attempt_depth")
                                                {
                                                    // byte.Parse throws for values outside 0 to 255,
                                                    // which ends handling of this and all later messages
                                                    // in the string.
                                                    newGuidelineCompression.m_QcprGuidelineCompression_Min_Depth_For_Detection = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_lower_comp_depth")
                                                {
                                                    newGuidelineCompression.m_QcprGuidelineCompression_Depth_Lower_Limit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_upper_comp_depth")
                                                {
                                                    newGuidelineCompression.m_QcprGuidelineCompression_Depth_Upper_Limit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_min_comp_rate")
                                                {
                                                    newGuidelineCompression.m_QcprGuidelineCompression_Rate_LowerLimit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_max_comp_rate")
                                                {
                                                    newGuidelineCompression.m_QcprGuidelineCompression_Rate_UpperLimit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_vent_adequate_level")
                                                {
                                                    // The ventilation volume limits are ushort, so they
                                                    // accept 0 to 65535.
                                                    newGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Lower_Limit = ushort.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_vent_excessive_level")
                                                {
                                                    newGuidelineVentilation.m_QcprGuidelineVentilation_Volume_Upper_Limit = ushort.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_vent_rate_low_vents_only")
                                                {
                                                    newGuidelineVentilation.m_QcprGuidelineVentilation_Only_Lower_Limit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_vent_rate_high_vents_only")
                                                {
                                                    newGuidelineVentilation.m_QcprGuidelineVentilation_Only_Upper_Limit = byte.Parse(parameter.Item2);
                                                }
                                                else
                                                if (parameter.Item1 == "m_guidelineID")
                                                {
                                                    // The value of m_guidelineID is not read; its
                                                    // presence alone marks the description as
                                                    // user-defined.
                                                    newGuidelineDescription.m_IsQcprGuidelineDescription_UserDefined = true;
                                                }
                                            }
                                            // The single-rescuer flow-time percentage is always
                                            // set to 80, whatever parameters were sent.
                                            newGuidelineCompression.m_QcprGuidelineCompression_Min_AcceptedFlowTimePercentage_Single_Rescuer = 80;

                                            // The flag is cleared before the write starts, so the
                                            // polling below can only see this write finishing.
                                            guidelinesWritten = false;

                                            // The task is not awaited here. Completion is first
                                            // polled through guidelinesWritten and then confirmed
                                            // with a two-second Wait before the response is sent.
                                            Task<bool> guidelinesWriting = WriteChangedGuidelines();

                                            if (!guidelinesWritten)
                                            {
                                                int timeoutCount;
                                                const int waitNoOfTimes = 100;
                                                // Like the read wait above, this gives up after 100
                                                // polls of 20 ms, about two seconds.
                                                for (timeoutCount = 0; !guidelinesWritten && timeoutCount < waitNoOfTimes; timeoutCount++)
                                                {
                                                    Thread.Sleep(20);
                                                }
                                                if (guidelinesWritten)
                                                    LogMessageToFile("guidelinesRead written", manikinQcprLogFileName);
                                                else
                                                    LogMessageToFile("Failed to write guidelines", manikinQcprLogFileName);
                                            }
                                            // The response is built from the guidelines that the
                                            // write leaves, so it also waits for the write to end.
                                            if (guidelinesWritten && guidelinesWriting.Wait(2000))
                                                SendGuidelineRsp();

                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case BleCmdReqCprStats:
                        {
                            // Stats are sent only for exactly one parameter named Type. If
                            // qcprScoreReady does not become true within about two seconds,
                            // nothing is sent back.
                            if (pipeMessage.Parameters.Count == 1)
                            {
                                if (pipeMessage.Parameters[0].Item1 == "Type")
                                {
                                    var type = pipeMessage.Parameters[0].Item2;

                                    LogMessageToFile("Cmd received:ReqCprStats:" + type + " ScoreReady:" + qcprScoreReady.ToString(), manikinQcprLogFileName);
                                    if (!qcprScoreReady)
                                    {
                                        int timeoutCount;
                                        const int waitNoOfTimes = 100;
                                        for (timeoutCount = 0; !qcprScoreReady && timeoutCount < waitNoOfTimes; timeoutCount++)
                                        {
                                            Thread.Sleep(20);
                                        }
                                        if (qcprScoreReady)
                                            LogMessageToFile("ReadQCPRScores read ScoreReady:" + qcprScoreReady.ToString(), manikinQcprLogFileName);
                                        else
                                            LogMessageToFile("Failed to ReadQCPRScores:" + currentSessionValue.ToString(), manikinQcprLogFileName);
                                    }
                                    if (qcprScoreReady)
                                    {

                                        // Only the types "0", "3" and "5" produce a response; any
                                        // other type sends nothing.
                                        switch (type)
                                        {
                                            case "0":
                                                SendGLIndependetBasic();
                                                break;
                                            case "3":
                                                SendGLDependentBasic();
                                                break;
                                            case "5":
                                                SendGLDependentScores();
                                                LogMessageToFile("QCPRScores sent", manikinQcprLogFileName);
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }

                        }
                        break;
                    case BleCmdAedSetEcgType:
                        {
                            if (pipeMessage.Parameters.Count == 1)
                            {
                                if (pipeMessage.Parameters[0].Item1 == "EcgType")
                                {
                                    // The parsed int is cast to byte. In the default unchecked
                                    // context, 300 becomes 44 and -1 becomes 255.
                                    int ecgValue = Int32.Parse(pipeMessage.Parameters[0].Item2);
                                    LogMessageToFile("Cmd received:AedSetEcgType:" + ecgValue.ToString(), manikinQcprLogFileName);

                                    if (!WriteAedEcgRhythm((byte)ecgValue).Wait(1000))
                                        LogMessageToFile("Task wait timeout: SetEcgType", manikinQcprLogFileName);
                                }
                            }
                        }
                        break;
                    case BleCmdReadAedDeviceType:
                        LogMessageToFile("Cmd received:ReadAedDeviceType", manikinQcprLogFileName);
                        // Only a timeout is handled here; the type that is read is not sent from
                        // this method.
                        if (!ReadAedType().Wait(1000))
                            LogMessageToFile("Task wait timeout: ReadAedDeviceType", manikinQcprLogFileName);
                        break;
                    default:
                        // Unknown ids get no reply on the pipe; they are only logged.
                        LogMessageToFile("Unknown Cmd received:" + pipeMessage.Id, manikinQcprLogFileName);
                        break;
                }
            }

        }

        /// <summary>
        /// Each call creates a new watcher. A watcher from an earlier call is stopped first, so
        /// only the newest, which the field points to, is running.
        /// </summary>
        public void LookForBeacons()
        {
            bluetoothLEAdvertisementWatcher?.Stop();
            // Create Bluetooth Listener
            bluetoothLEAdvertisementWatcher = new BluetoothLEAdvertisementWatcher();

            // The handler is attached to the new watcher only.
            bluetoothLEAdvertisementWatcher.Received += OnAdvertisementReceived;

            bluetoothLEAdvertisementWatcher.Start();

        }

        /// <summary>
        /// Only the first manufacturer section of an advertisement is checked, and advertisements
        /// with an empty local name are skipped. A device that keeps advertising is reported again
        /// for each matching advertisement, because nothing here removes duplicates.
        /// </summary>
        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs eventArgs)
        {
            IList<BluetoothLEManufacturerData> manufacturerData = eventArgs.Advertisement.ManufacturerData;
            if (manufacturerData.Count > 0)
            {
                BluetoothLEManufacturerData manufacturerSection = manufacturerData[0];

                if (eventArgs.Advertisement.LocalName.Length > 0)
                {
                    using (var reader = DataReader.FromBuffer(manufacturerSection.Data))
                    {
                        // This stays 0 when the manufacturer data is empty, so an empty payload
                        // matches only if 0 is in the type list.
                        int manikinTypeFound = 0;

                        // Only the byte at index 0 is kept as the manikin type; the other bytes
                        // read by the loop do not affect the result.
                        for (int i = 0; i < reader.UnconsumedBufferLength; i++)
                        {
                            var b = reader.ReadByte();
                            if (i == 0)
                                manikinTypeFound = b;
                        }

                        // CompanyId is a ushort, and it is compared with the scan code parsed from
                        // the ManufacturerId parameter.
                        if (manufacturerSection.CompanyId == manufacturerIdScanCode)
                        {
                            bool match = false;
                            // The match is true if any entry equals the type, so duplicate ids in
                            // the list do no harm.
                            foreach (int id in ManikinTypeIds)
                            {
                                if (id == manikinTypeFound)
                                    match = true;
                            }

                            // For example, with CompanyId equal to the scan code, first data byte
                            // 5 and the type list [3, 5], the device is reported with
                            // ManikinTypeId 5.
                            if (match)
                            {
                                PipeMessage sendmessage = new PipeMessage(BleRspManFound, "1");

                                sendmessage.AddParameter("Name", eventArgs.Advertisement.LocalName);
                                // The Bluetooth address is sent as a decimal ulong string, which
                                // the Connect command parses back.
                                sendmessage.AddParameter("ManikinBtHwId", eventArgs.BluetoothAddress.ToString());
                                sendmessage.AddParameter("ManikinTypeId", manikinTypeFound.ToString());
                                sendmessage.AddParameter("SignalStrength", eventArgs.RawSignalStrengthInDBm.ToString());

                                bleCommControlPipe.Send(sendmessage.Serialize());
                            }
                        }
                    }
                }
            }
        }

        #endregion
        #region Connection

        /// <summary>
        /// The status is read from the bleManikin field, not from sender. A connect only sets the
        /// low-level flag; a disconnect always clears it, but a failure is reported and a reconnect
        /// started only when the logical state was connected.
        /// </summary>
        private void BleManikin_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            if (bleManikin.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                LogMessageToFile("Connect: BLE connected", manikinQcprLogFileName);
                bleLowLevelConnected = true;
            }
            else
            {
                LogMessageToFile("Connect: BLE disconncted", manikinQcprLogFileName);
                bleLowLevelConnected = false;
                if (connectionState == ConnectionStates.connected)
                {
                    // Moving to disconnected before starting the reconnect means a second
                    // disconnect event does not start another loop, because that path needs the
                    // state to be connected.
                    connectionState = ConnectionStates.disconnected;
                    PipeMessage bleCommCmdPipeMsg;
                    bleCommCmdPipeMsg = new PipeMessage(BleRspConnectFailed, "1");
                    // Reason "3" marks a lost link, while reconnect failures below send their own
                    // numeric error as the reason.
                    bleCommCmdPipeMsg.AddParameter("Reason", "3");
                    bleCommControlPipe.Send(bleCommCmdPipeMsg.Serialize());
                    // The returned task is not awaited. The method runs on this thread up to its
                    // first incomplete await, which includes the first one-second sleep.
                    Reconnecting();
                }
            }
        }

        /// <summary>
        /// Each pass sleeps one second and redoes the lookup. If a characteristic is missing,
        /// bleHasConnected is cleared and the loop tries again. If handler setup or Connect fails,
        /// the failure is reported but bleHasConnected stays true, so the loop ends without
        /// retrying. The loop also ends when connectionState becomes unconnected.
        /// </summary>
        async Task Reconnecting()
        {
            // Cleared so the loop runs until the lookup sets it again, rather than ending on a
            // value left by an earlier connection.
            bleHasConnected = false;

            // Reset so an error from an earlier attempt cannot be reported for this one.
            connectionError = ConnectionErrors.NoError;

            while (!bleHasConnected && connectionState != ConnectionStates.unconnected)
            {
                Thread.Sleep(1000);

                await doCharacteristicLookup();

                if (bleHasConnected)
                {
                    if (CheckForNotFoundCharateristics())
                    {
                        connectionError = await SetupCharacteristicValueChangeHandlers();

                        // Connect runs only if every handler was set up; the first error found
                        // decides the Reason sent.
                        if (connectionError == ConnectionErrors.NoError)
                        {
                            connectionError = await Connect();
                        }

                        if (connectionError != ConnectionErrors.NoError)
                        {
                            MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, some charateristics not found");

                            PipeMessage bleCommCmdPipeMsg;
                            bleCommCmdPipeMsg = new PipeMessage(BleRspConnectFailed, "1");
                            bleCommCmdPipeMsg.AddParameter("Reason", ((int)connectionError).ToString());
                            bleCommControlPipe.Send(bleCommCmdPipeMsg.Serialize());

                        }
                        else
                        {
                            // connectionState is not changed here; success only means the setup
                            // steps returned NoError.
                            LogMessageToFile("Reconnect: Reconnecting completed, waiting for Auth response", manikinQcprLogFileName);
                            MakeReport(ReportKind.Trace, WarningSeverity.WarningNone, "BleReconnect: Reconnecting completed, waiting for Auth response");
                        }
                    }
                    else
                    {
                        LogMessageToFile("Reconnect: CheckForNotFoundCharateristics failed", manikinQcprLogFileName);
                        bleHasConnected = false;
                    }
                }
            }
        }


        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
            // Events from any watcher other than the one the field now holds are ignored, so an
            // older watcher cannot trigger a second connect.
            if (sender == deviceWatcher)
            {
                deviceWatcher.Stop();

                DoConnect();
            }
        }

        #endregion Connection


        /// <summary>
        /// Returns true only when every lookup entry has a resolved reference, and true as well
        /// when the lookup is empty. It logs each missing characteristic instead of stopping at the
        /// first one, so one call lists them all.
        /// </summary>
        private bool CheckForNotFoundCharateristics()
        {
            bool allOk = true;

            foreach (KeyValuePair<LCName, BLECommServer.GattCharacteristicsId> lookup in characteristicLookup)
            {
                if (lookup.Value.reference == null)
                {
                    LogMessageToFile("GattCharacteristic not found:" + lookup.Key.ToString(), manikinQcprLogFileName);
                    allOk = false;
                }

            }
            return allOk;

        }


    }
}
