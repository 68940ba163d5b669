/*
 * Keeps a manikin's GATT characteristics mapped to names and unlocks its authentication
 * characteristic. doCharacteristicLookup must run before Connect or WriteWithRetry, because both
 * dereference characteristicLookup entries by name, and those entries only get a live
 * characteristic object once a service discovery succeeds. Discovery walks the device's services,
 * keeps those whose UUID matches a known service, and matches each characteristic's UUID against
 * the ids already in characteristicLookup. Connect then reads the authentication status and writes
 * a fixed byte sequence through WriteWithRetry. Outcomes are logged to the manikin log file rather
 * than thrown.
 */
namespace BLECommServer
{
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Input;

   using System.Diagnostics;
   using System.ServiceProcess;
   using System.Threading.Tasks;
   using System.Timers;

   using System.Diagnostics.SymbolStore;

   using Windows.Devices.Bluetooth;
   using Windows.Devices.Bluetooth.Advertisement;
   using Windows.Storage.Streams;
   using Windows.Devices.Bluetooth.GenericAttributeProfile;
   using System.Printing;
   using System.Runtime.InteropServices.WindowsRuntime;
   using System.Runtime.CompilerServices;
   using System.Security.Policy;
   using System.Windows.Documents.Serialization;
   using System.Collections.Generic;

   internal partial class BLECommServerCtrl : PropertyChangedBase, IDisposable {
      /// <summary>
      /// Connect in this code returns only NoError or WriteAuthFailure; the other values are
      /// available to callers elsewhere.
      /// </summary>
      public enum ConnectionErrors { NoError, MissingCharacteristic, SetupHandlerFailure, WriteAuthFailure, WriteAuthRespFailed, WriteAuthFailed, UnknownexceptionError };
      /// <summary>
      /// Keys of characteristicLookup; each key's entry carries a UUID string that
      /// doCharacteristicLookup compares against the device's characteristics to fill in a live
      /// reference.
      /// </summary>
      private enum LCName 
      {
         ZalrevelCompressionWave,
         ZalrevelCompressionEvent,
         ZalrevelCompressionInactivityTime,
         ZalrevelCompressionStartEvent,
         ZalrevelVentilationWave,
         ZalrevelVentilationCompleteEvent,
         ZalrevelQCPRSessionControlAttr,
         ZalrevelQCPREpisodeDuration,
         ZalrevelQCPRCPRProtocol,
         ZalrevelQCPRCPRInactivityConfig,
         ZalrevelQCPRCPRInactivityControl,
         ZalrevelQCPRScoring,
         ZalrevelQCPRAdditionalScoring,
         ZalrevelQCPRHpcprStats,
         ZalrevelQCPRGeneralCompressionStatistics,
         ZalrevelQCPRGeneralHandPosStatistics,
         ZalrevelQCPRCompressionDepthStatistics,
         ZalrevelQCPRCompressionRateStatistics,
         ZalrevelAuthenticationAttr,
         ZalrevelAuthenticationStatus,
         ZalrevelDeviceName,
         ZalrevelQCPRGeneralVentilationStatistics,
         ZalrevelQCPRVentilationVolumeStatistics,
         ZalrevelQCPRVentilationRateStatistics,
         ZalrevelQCPRCompressionDetection,
         ZalrevelQCPRCompressionDepthGuideline,
         ZalrevelQCPRCompressionReleaseGuideline,
         ZalrevelQCPRCompressionRateGuideline,
         ZalrevelQCPRCompressionInactivityGuideline,
         ZalrevelQCPRCompressionCountGuideline,
         ZalrevelQCPRHandPositionGuideline,
         ZalrevelQCPRVentilationDetection,
         ZalrevelQCPRVentilationVolumeGuideline,
         ZalrevelQCPRVentilationRateGuideline,
         ZalrevelQCPRInflationTimeGuideline,
         ZalrevelQCPRVentilationCountGuideline,
         ZalrevelQCPRVentilationInactivityGuideline,
         ZalrevelQCPRPreVentilationGuideline,

         ZalrevelQCPRGuidelinesDescription,
         ZalrevelQCPRGuidelinesStatus,
         ZalrevelQCPRAvailabeGuidelines,
         ZalrevelQCPRGuidelinesEnumeration,
         ZalrevelQCPRGuidelinesActivation,

         AEDLinkDeviceInfo,
         AEDLinkECGRhythm,
         AEDLinkECGStatus,
         AEDLinkAEDEvent,
         AEDLinkPhysicalPadsStatus,

         StandardBatteryLevel,
         StandardDeviceFirmwareRev,
         StandardDeviceSoftwareRev,

         BleQualificationAuth,
         BleQualificationResp
      };
      public enum GuidelineCompDataType { COMP_DEPTH, COMP_RELEASE, COMP_RATE, COMP_INACTIVITY, COMP_COUNT, COMP_HANDPOS };
      public enum GuidelineVentDataType { VENT_VOLUME, VENT_RATE, VENT_COUNT, VENT_INACTIVITY };

      /// <summary>
      /// The explicit values fix the numeric codes, so Stop is 0 through AutoStart 4, and CONFIG is
      /// 0xFF (255), apart from the others.
      /// </summary>
      public enum SessionState { Stop = 0, Abort = 1, Pause = 2, Start = 3, AutoStart = 4, CONFIG = 0xFF };
      public enum ConnectionStates { unconnected, connected, disconnected };
      public enum ResultValue { Success, Error };
      public enum WarningSeverity { WarningNone, WarningException, WarningAssert, WaringTrace, WarningError };
      public enum ReportKind { Trace, Warning, Error, Exception, BleCommOk };

      #region OctoTest
      /// <summary>
      /// Awaits both GATT operations in order, so the write starts only after the status read
      /// completes; the result depends only on the write.
      /// </summary>
      private async Task<ConnectionErrors> Connect()
      {
         // Throws KeyNotFoundException if the lookup has no entry for this name, and fails if the
         // entry's reference was never filled by a successful discovery.
         await this.characteristicLookup[LCName.ZalrevelAuthenticationStatus].reference.ReadValueAsync();
         
         // The bytes are written in this exact order; WriteWithRetry detaches them as one buffer,
         // so the characteristic receives them as a single value.
         DataWriter dataWriter = new DataWriter();
         dataWriter.WriteByte( 0x5C );
         dataWriter.WriteByte( 0x0E );
         dataWriter.WriteByte( 0xB9 );
         dataWriter.WriteByte( 0xBE );
         dataWriter.WriteByte( 0x03 );
         dataWriter.WriteByte( 0xD2 );
         dataWriter.WriteByte( 0x60 );
         dataWriter.WriteByte( 0x09 );
         dataWriter.WriteByte( 0x6D );
         dataWriter.WriteByte( 0x3E );
         dataWriter.WriteByte( 0x1F );
         dataWriter.WriteByte( 0x0C );
         dataWriter.WriteByte( 0x80 );
         dataWriter.WriteByte( 0x26 );
         dataWriter.WriteByte( 0xC8 );
         dataWriter.WriteByte( 0x10 );
         dataWriter.WriteByte( 0x73 );
         dataWriter.WriteByte( 0xCD );
         dataWriter.WriteByte( 0x2E );
         dataWriter.WriteByte( 0xA2 );

         // Allows up to three write attempts; any non-success after the last one is reported as
         // WriteAuthFailure.
         if( (await WriteWithRetry( LCName.ZalrevelAuthenticationAttr, dataWriter, 3 )) == GattCommunicationStatus.Success ) {
            LogMessageToFile( "Connect: ZalrevelAuthentication string written", manikinQcprLogFileName );
            return ConnectionErrors.NoError;
         }

         LogMessageToFile( "Connect: ZalrevelAuthentication failed to write", manikinQcprLogFileName );
         return ConnectionErrors.WriteAuthFailure;
      }

      /// <summary>
      /// Returns the status of the last attempt. With numRetries 3, a failure then a success writes
      /// twice and returns Success; three failures return the third failure's status. With
      /// numRetries 0 or less, nothing is written and Unreachable is returned.
      /// </summary>
      private async Task<GattCommunicationStatus> WriteWithRetry(LCName charateristicId, DataWriter data, int numRetries)
      {
         GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
         // The buffer is detached once and the same buffer is resent on every attempt, so the
         // writer must not be used again after this call.
         IBuffer buffer = data.DetachBuffer();
         while( numRetries > 0 && status != GattCommunicationStatus.Success ) {
            status = await this.characteristicLookup[charateristicId].reference.WriteValueAsync( buffer );

            if( status != GattCommunicationStatus.Success ) {
               LogMessageToFile( "Write failed\n", manikinQcprLogFileName );
            }

            --numRetries;
         }

         return status;
      }

      /// <summary>
      /// Retries service discovery up to three times, but only while GetGattServicesAsync itself
      /// fails; one successful call ends the loop even if no characteristic matched.
      /// </summary>
      private async Task doCharacteristicLookup()
      {
         int retryCount = 3;
         bleHasConnected = false;
         try
         {
            // The post-decrement allows exactly three passes: the check sees 3, 2, 1 and stops at
            // 0.
            while (bleManikin != null && retryCount-- > 0 && !bleHasConnected)
            {
               GattDeviceServicesResult result = await bleManikin.GetGattServicesAsync();
               if (result.Status == GattCommunicationStatus.Success)
               {
                  // Set before the services are scanned, so an exception during the scan still
                  // leaves bleHasConnected true.
                  bleHasConnected = true;

                  // Matches are collected here and copied afterwards because assigning into
                  // characteristicLookup while the inner loop enumerates it would throw
                  // InvalidOperationException.
                  Dictionary<LCName, GattCharacteristicsId> newSecondaryDictionary = new Dictionary<LCName, GattCharacteristicsId>();
                  LogMessageToFile("doCharacteristicLookup: GetServices succeeded", manikinQcprLogFileName);

                  foreach (var service in result.Services)
                  {
                     // Guid.ToString() gives the lowercase hyphenated form, so the service
                     // constants and the stored ids must use that exact form to match.
                     switch (service.Uuid.ToString())
                     {
                        case ZalrevelAuthenticationService:
                        case ZalrevelQCPRSessionService:
                        case ZalrevelCompressionService:
                        case ZalrevelVentilationService:
                        case ZalrevelQCPRGuidelinesService:
                        case ZalrevelDeviceService:
                        case AEDLinkService:
                        case StandardBatteryService:
                        case StandardDeviceInfoService:
                           LogMessageToFile("doCharacteristicLookup: Service found: " + service.Uuid.ToString(), manikinQcprLogFileName);
                           GattCharacteristicsResult characteristics = await service.GetCharacteristicsAsync();

                           if (characteristics.Status == GattCommunicationStatus.Success)
                           {
                              foreach (var characteristic in characteristics.Characteristics)
                              {
                                 // Every lookup entry is checked, so one characteristic fills each
                                 // name that shares its UUID.
                                 foreach (var reference in characteristicLookup)
                                 {
                                    if (reference.Value.id == characteristic.Uuid.ToString())
                                    {
                                       // If a second characteristic matches a name already
                                       // collected, Add throws ArgumentException; the catch below
                                       // ends discovery and nothing is copied back.
                                       newSecondaryDictionary.Add(reference.Key, new GattCharacteristicsId(reference.Value.id, characteristic));
                                    }
                                 }
                              }
                           }
                           break;
                        default:
                           LogMessageToFile("doCharacteristicLookup: Service ignored: " + service.Uuid.ToString(), manikinQcprLogFileName);
                           break;
                     }
                  }

                  // Replaces only the names that were found; entries for characteristics the
                  // device lacks keep their earlier values.
                  foreach (var charEntry in newSecondaryDictionary)
                  {
                     characteristicLookup[charEntry.Key] = charEntry.Value;
                  }
               }
               else
               {
                  LogMessageToFile("doCharacteristicLookup: GetGattServices failed:"+result.Status.ToString(), manikinQcprLogFileName);
               }
            }
         }
         catch (Exception ec)
         {
            // The catch sits outside the loop, so any exception ends discovery without using the
            // remaining retries.
            LogMessageToFile("doCharacteristicLookup: exception"+ec.Message+"--->"+ec.StackTrace, manikinQcprLogFileName);
         }
      }
      #endregion
   }
}
