/*
 * Sets up a controller that links a named-pipe message channel to a Bluetooth LE manikin
 * connection, keeping the device, watcher, guideline and session state that its other methods
 * share. The constructor attaches the pipe's MessageReceived handler and prepares a machine-wide
 * log folder, trimming it to the newest 100 entries. It then builds three log file names that
 * share one timestamp and calls InitializeGuidelineData. Last, it fills characteristicLookup,
 * which maps each LCName to its GATT characteristic UUID so later code can find characteristics by
 * name rather than by UUID string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows;
using Windows.Devices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Linq;
using Windows.Foundation;
using static System.Net.Mime.MediaTypeNames;

namespace BLECommServer
{
    partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// A field-like event with no arguments; it stays null until a handler subscribes, so code
        /// that raises it must check for null or use ?.Invoke.
        /// </summary>
        public event Action ShutdownEvent;

        /// <summary>
        /// Field initializers run before the constructor body, so this pipe object already exists
        /// when the constructor attaches MessageReceived to it.
        /// </summary>
        NamedPipeServer bleCommControlPipe = new NamedPipeServer(
            "BleCommControlPipe",
            "BleCommPipeThread"
            );

        private Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher bluetoothLEAdvertisementWatcher;
        int manufacturerIdScanCode = 0;
        BluetoothLEDevice bleManikin;
        DeviceWatcher deviceWatcher;
        QCPRGuideLineDescriptionStructure currentGuidelineDescription;
        QCPRGuideLineDescriptionStructure newGuidelineDescription;
        /// <summary>
        /// All zero until the first guideline compression data is read; the new* fields hold incoming
        /// values until they are compared with the current ones.
        /// </summary>
        QCPRGuideLineCompression currentGuidelineCompression;
        QCPRGuideLineCompression newGuidelineCompression;
        QCPRGuideLineVentilation currentGuidelineVentilation;
        QCPRGuideLineVentilation newGuidelineVentilation;
        /// <summary>
        /// All zero until the manikin's scores are read.
        /// </summary>
        QCPRSessionStructure latestQcprSessionStructure;
        List<int> ManikinTypeIds = new List<int>();
        public ulong bleId;
        /// <summary>
        /// These three public names are set once in the constructor from a single captured time, so
        /// files from one run sort and group together.
        /// </summary>
        public string manikinQcprLogFileName;
        public string manikinQcprTempDataLogFileName;
        public string manikinQcprTempDataLogFileName2;
        /// <summary>
        /// Every flag in this group starts false except qcprScoreReady, which starts true.
        /// </summary>
        bool bleHasConnected = false;
        bool debriefingReadScores = false;
        bool wentToPauseFromAutoStart = false;
        bool bleLowLevelConnected = false;
        private bool qcprScoreReady = true;

        private ConnectionStates connectionState;

        /// <summary>
        /// Filled only in the constructor. Dictionary.Add throws ArgumentException on a repeated
        /// key, so each LCName may be added once; a copy-pasted duplicate would make construction
        /// fail.
        /// </summary>
        Dictionary<LCName, GattCharacteristicsId> characteristicLookup = new Dictionary<LCName, GattCharacteristicsId>();

        /// <summary>
        /// Service UUIDs share one Zalrevel base and differ only in the first group. They must
        /// match the manikin firmware.
        /// </summary>
        public const String ZalrevelCompressionService = "00000026-d746-4092-84e7-dad34863fe4a";
        public const String ZalrevelVentilationService = "00500050-d746-4092-84e7-dad34863fe4a";
        public const String ZalrevelQCPRSessionService = "00000126-d746-4092-84e7-dad34863fe4a";
        public const String ZalrevelAuthenticationService = "000001b0-d746-4092-84e7-dad34863fe4a";
        public const String ZalrevelDeviceService = "000001e0-d746-4092-84e7-dad34863fe4a";
        public const String ZalrevelQCPRGuidelinesService = "00000231-d746-4092-84e7-dad34863fe4a";
        public const String AEDLinkService = "000001f0-d746-4092-84e7-dad34863fe4a";
        public const String StandardBatteryService = "0000180f-0000-1000-8000-00805f9b34fb";
        public const String StandardDeviceInfoService = "0000180a-0000-1000-8000-00805f9b34fb";


        /// <summary>
        /// These are const, so their values are compiled into every caller; changing a string here
        /// needs callers in other assemblies rebuilt, or the two sides stop matching.
        /// </summary>
        public const String BleCmdSync = "Sync";
        public const String BleCmdShutdown = "Shutdown";
        public const String BleCmdScan = "Scan";
        public const String BleCmdConnect = "Connect";
        public const String BleRspConnected = "Connected";
        public const String BleRspConnectFailed = "ConnectFailed";
        public const String BleCmdSessionControl = "SessionControl";
        public const String BleCmdStartNewSession = "StartNewSession";
        public const String BleCmdEndSessionGoToDebrief = "EndSessionGoToDebrief";
        public const String BleCmdPauseSession = "PauseSession";
        public const String BleCmdQcprProtocol = "QcprProtocol";
        public const String BleCmdInactivityControl = "InactivityControl";
        public const String BleCmdInactivityConfiguration = "InactivityConfiguration";
        public const String BleCmdGuideline = "Guideline";
        public const String BleRspGuideline = "GuidelineRsp";
        public const String BleCmdReqCprStats = "ReqCprStats";

        public const String BleRspGLIndependetBasic = "GLIndependetBasic";
        public const String BleRspGLDependentBasic = "GLDependentBasic";
        public const String BleRspGLDependentScores = "GLDependentScores";
        public const String BleRspAck = "Ack";
        public const String BleRspManFound = "ManikinFound";

        public const String BleRspCompWv = "CompWv";
        public const String BleRspVentWv = "VentWv";

        public const String BleRspCompEv = "CompEv";
        public const String BleRspVentEv = "VentEv";

        public const String BleCmdReadAedDeviceType = "ReadAedDeviceType";
        public const String BleRspAedDeviceType = "AedDeviceType";
        public const String BleCmdAedSetEcgType = "AedSetEcgType";

        public const String BleRspAedEvent = "AedEvent";

        public const String BleRspBatteryLevel = "BatteryLevel";
        public const String BleRspFirmwareRev = "FirmwareRev";
        public const String BleRspSoftwareRev = "SoftwareRev";

        public const String BleRspReport = "Report";

        /// <summary>
        /// Static, so one counter is shared by all BLECommServerCtrl instances rather than reset
        /// per controller.
        /// </summary>
        private static int ventCnt;

        /// <summary>
        /// There is one m_Prev field per guideline kind: six for compression (depth, release, rate,
        /// inactivity, count, hand position) and four for ventilation (volume, rate, count,
        /// inactivity).
        /// </summary>
        GuidelineComparer m_Comparer;
        private GuidelineServiceData m_GuidelineServiceData;
        GuidelineServiceData.GuidelineCompressionDepth m_PrevGuidelineCompDepthData;
        GuidelineServiceData.GuidelineCompressionRelease m_PrevGuidelineCompReleaseData;
        GuidelineServiceData.GuidelineCompressionRate m_PrevGuidelineCompRateData;
        GuidelineServiceData.GuidelineCompressionInactivity m_PrevGuidelineCompInactivityData;
        GuidelineServiceData.GuidelineCompressionCount m_PrevGuidelineCompCountData;
        GuidelineServiceData.GuidelineCompressionHandPos m_PrevGuidelineCompHandPosData;
        GuidelineServiceData.GuidelineVentVolume m_PrevGuidelineVentVolData;
        GuidelineServiceData.GuidelineVentRate m_PrevGuidelineVentRateData;
        GuidelineServiceData.GuidelineVentCount m_PrevGuidelineVentCountData;
        GuidelineServiceData.GuidelineVentInactivity m_PrevGuidelineVentInactivityData;

        private byte m_AvailableGuideline;

        bool guidelinesWritten = false;
        bool guidelinesRead = false;
        ConnectionErrors connectionError;
        private int currentSessionValue = -1;
        /// <summary>
        /// Readonly, so the object used as a lock can't be swapped out; replacing it would let two
        /// threads hold different locks at once.
        /// </summary>
        private readonly object logFileLock = new object();

        public BLECommServerCtrl()
        {
            bleCommControlPipe.MessageReceived += MessageReceived;

            // The time is read once so that all three log names below carry the same suffix, even
            // if the clock ticks between the lines.
            var timestamp = DateTime.Now;
            // CommonApplicationData is the machine-wide data folder rather than a per-user one, so
            // logs from every account end up in the same place.
            var logFilesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "BLEQcpr", "Logs");
            // CreateDirectory also builds any missing parent folders, so the Zalrevel Medical and
            // BLEQcpr levels need no checks of their own.
            if (!Directory.Exists(logFilesFolder))
            {
                Directory.CreateDirectory(logFilesFolder);
            }
            // The three names differ only in the "_event" and "_comp" infixes. Building a name
            // here does not create the file, so the trimming below never counts or deletes this
            // run's logs.
            manikinQcprLogFileName = logFilesFolder + "\\BLEQcprLog_" + timestamp.Year.ToString() + "-" + timestamp.Month.ToString() + "-" + timestamp.Day.ToString() + "_" + timestamp.Hour.ToString() + timestamp.Minute.ToString() + timestamp.Second.ToString() + ".txt";
            manikinQcprTempDataLogFileName =  logFilesFolder + "\\BLEQcprLog_event_" + timestamp.Year.ToString() + "-" + timestamp.Month.ToString() + "-" + timestamp.Day.ToString() + "_" + timestamp.Hour.ToString() + timestamp.Minute.ToString() + timestamp.Second.ToString() + ".txt";
            manikinQcprTempDataLogFileName2 = logFilesFolder + "\\BLEQcprLog_comp_" + timestamp.Year.ToString() + "-" + timestamp.Month.ToString() + "-" + timestamp.Day.ToString() + "_" + timestamp.Hour.ToString() + timestamp.Minute.ToString() + timestamp.Second.ToString() + ".txt";

            // Keeps at most 100 entries. For example, with 103 files numToRemove is 103 - 100 = 3,
            // so the loop deletes the oldest entry three times.
            try
            {
                var files = Directory.GetFiles(logFilesFolder);
                if (files.Length > 100)
                {
                    // numToRemove is fixed once before the loop starts, so the number of passes
                    // does not change as files disappear.
                    for (int numToRemove = files.Length - 100, run = 0; run < numToRemove; run++)
                    {
                        // The folder is listed and sorted by CreationTime again on each pass, so
                        // the entry deleted on the last pass is gone and First() picks the next
                        // oldest.
                        File.Delete(new DirectoryInfo(logFilesFolder)
                            .GetFileSystemInfos()
                            .OrderBy(fi => fi.CreationTime)
                            .First()
                            .FullName);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is only printed and then swallowed. Any deletions done before the
                // failure stay done, and the constructor goes on to set up guidelines and the
                // lookup.
                Console.WriteLine(e);
                // Does not matter, only cleanup logs.
            }

            InitializeGuidelineData();

            // We has to create dictionary of our characteristics here.
            characteristicLookup.Add(LCName.ZalrevelCompressionWave, new GattCharacteristicsId("00000027-d746-4092-84e7-dad34863fe4a"));
            // Each characteristic UUID uses the same base as its service, with a first group just
            // above the service's. Here 27 to 31 follow the compression service's 26.
            characteristicLookup.Add(LCName.ZalrevelCompressionEvent, new GattCharacteristicsId("00000028-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelCompressionInactivityTime, new GattCharacteristicsId("00000030-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelCompressionStartEvent, new GattCharacteristicsId("00000031-d746-4092-84e7-dad34863fe4a"));

            // The ventilation characteristics keep the 0050xxxx pattern of the ventilation
            // service, with 51 for the wave and 54 for the complete event.
            characteristicLookup.Add(LCName.ZalrevelVentilationWave, new GattCharacteristicsId("00500051-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelVentilationCompleteEvent, new GattCharacteristicsId("00500054-d746-4092-84e7-dad34863fe4a"));

            // Session control, protocol, inactivity, scoring and statistics UUIDs start right
            // after the session service's 126. The ventilation statistics (200 to 202) are added
            // further down, in the 2xx range.
            characteristicLookup.Add(LCName.ZalrevelQCPRSessionControlAttr, new GattCharacteristicsId("00000127-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPREpisodeDuration, new GattCharacteristicsId("0000012a-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCPRProtocol, new GattCharacteristicsId("0000012b-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCPRInactivityConfig, new GattCharacteristicsId("0000012c-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCPRInactivityControl, new GattCharacteristicsId("0000012d-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRScoring, new GattCharacteristicsId("00000131-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRAdditionalScoring, new GattCharacteristicsId("00000132-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRHpcprStats, new GattCharacteristicsId("00000133-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGeneralCompressionStatistics, new GattCharacteristicsId("00000151-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGeneralHandPosStatistics, new GattCharacteristicsId("00000152-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionDepthStatistics, new GattCharacteristicsId("00000153-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionRateStatistics, new GattCharacteristicsId("00000154-d746-4092-84e7-dad34863fe4a"));

            // The authentication entries 1b1 and 1b2 follow the authentication service 1b0, and
            // the device name 1e1 follows the device service 1e0.
            characteristicLookup.Add(LCName.ZalrevelAuthenticationAttr, new GattCharacteristicsId("000001b1-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelAuthenticationStatus, new GattCharacteristicsId("000001b2-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelDeviceName, new GattCharacteristicsId("000001e1-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGeneralVentilationStatistics, new GattCharacteristicsId("00000200-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationVolumeStatistics, new GattCharacteristicsId("00000201-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationRateStatistics, new GattCharacteristicsId("00000202-d746-4092-84e7-dad34863fe4a"));
            // The guideline entries from 232 up to 254 follow the guidelines service 231.
            // Detection, the individual compression and ventilation guidelines, and then
            // description, status, availability, enumeration and activation come in that order.
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionDetection, new GattCharacteristicsId("00000232-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionDepthGuideline, new GattCharacteristicsId("00000233-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionReleaseGuideline, new GattCharacteristicsId("00000234-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionRateGuideline, new GattCharacteristicsId("00000235-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionInactivityGuideline, new GattCharacteristicsId("00000236-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRCompressionCountGuideline, new GattCharacteristicsId("00000237-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRHandPositionGuideline, new GattCharacteristicsId("00000238-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationDetection, new GattCharacteristicsId("00000240-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationVolumeGuideline, new GattCharacteristicsId("00000241-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationRateGuideline, new GattCharacteristicsId("00000242-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRInflationTimeGuideline, new GattCharacteristicsId("00000243-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationCountGuideline, new GattCharacteristicsId("00000244-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRVentilationInactivityGuideline, new GattCharacteristicsId("00000246-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRPreVentilationGuideline, new GattCharacteristicsId("00000247-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGuidelinesDescription, new GattCharacteristicsId("00000250-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGuidelinesStatus, new GattCharacteristicsId("00000251-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRAvailabeGuidelines, new GattCharacteristicsId("00000252-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGuidelinesEnumeration, new GattCharacteristicsId("00000253-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.ZalrevelQCPRGuidelinesActivation, new GattCharacteristicsId("00000254-d746-4092-84e7-dad34863fe4a"));

            // The AED link entries 1f1 to 1f4 and 1f9 follow the AED link service 1f0, so the
            // lookup has no entries for 1f5 to 1f8.
            characteristicLookup.Add(LCName.AEDLinkDeviceInfo, new GattCharacteristicsId("000001f1-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.AEDLinkECGRhythm, new GattCharacteristicsId("000001f2-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.AEDLinkECGStatus, new GattCharacteristicsId("000001f3-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.AEDLinkAEDEvent, new GattCharacteristicsId("000001f4-d746-4092-84e7-dad34863fe4a"));
            characteristicLookup.Add(LCName.AEDLinkPhysicalPadsStatus, new GattCharacteristicsId("000001f9-d746-4092-84e7-dad34863fe4a"));

            // 0x2A19 is the Bluetooth SIG Battery Level characteristic, written in the standard
            // base UUID like StandardBatteryService (0x180F).
            characteristicLookup.Add(LCName.StandardBatteryLevel, new GattCharacteristicsId("00002a19-0000-1000-8000-00805f9b34fb"));

            // 0x2A26 and 0x2A28 are the standard Firmware Revision String and Software Revision
            // String characteristics of the Device Information service (0x180A).
            characteristicLookup.Add(LCName.StandardDeviceFirmwareRev, new GattCharacteristicsId("00002a26-0000-1000-8000-00805f9b34fb"));
            characteristicLookup.Add(LCName.StandardDeviceSoftwareRev, new GattCharacteristicsId("00002a28-0000-1000-8000-00805f9b34fb"));


        }

    }
}
