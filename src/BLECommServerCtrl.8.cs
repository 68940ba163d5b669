/*
 * Subscribes to value changes on a fixed set of GATT characteristics of a connected device. These
 * cover session control, compression and ventilation waveforms and events, AED link data,
 * guideline and authentication status, and the standard battery level. Each step writes the client
 * characteristic configuration descriptor to turn on notifications or indications, awaits the
 * device's status, and attaches the matching ValueChanged handler only on success. The steps run
 * one after another in the written order, and a failed step does not stop the later ones. Failures
 * are recorded in the shared connectionError field, which the method returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BLECommServer
{
    partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Expects characteristicLookup to already hold an entry with a populated reference for
        /// every name used below, so it belongs after characteristic discovery. connectionError is
        /// never cleared here, so if every write succeeds the caller gets whatever value the field
        /// held before the call. Handlers are added with +=, so running this twice on the same
        /// references attaches each handler twice and each change would then fire it twice.
        /// </summary>
        public async Task<ConnectionErrors> SetupCharacteristicValueChangeHandlers()
        {
            // Session control is subscribed with Indicate rather than Notify, so the device sends
            // its updates as indications, which the client acknowledges under GATT.
            GattCommunicationStatus status = await characteristicLookup[LCName.ZalrevelQCPRSessionControlAttr].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

            // Register to all the characteristic value change events so we get notified when a change happens
            #region Characteristic registration
            if (status == GattCommunicationStatus.Success)
            {
                // The handler is attached only after the descriptor write succeeded, so a
                // characteristic that refused the subscription gets no handler.
                characteristicLookup[LCName.ZalrevelQCPRSessionControlAttr].reference.ValueChanged += SessContrContr_ValueChanged;
            }
            else
            {
                // Only the error field is set and execution carries on with the next
                // characteristic, so one failure still leaves the rest subscribed. Several
                // failures all collapse into the same single value, which does not tell which step
                // failed.
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            // The waveform streams and completion events that follow use Notify, which needs no
            // acknowledgement from the client.
            status = await characteristicLookup[LCName.ZalrevelCompressionWave].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelCompressionWave].reference.ValueChanged += CompWave_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }
            status = await characteristicLookup[LCName.ZalrevelVentilationWave].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelVentilationWave].reference.ValueChanged += VentWave_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }
            status = await characteristicLookup[LCName.ZalrevelCompressionEvent].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelCompressionEvent].reference.ValueChanged += CompCompleteEvent_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }
            status = await characteristicLookup[LCName.ZalrevelVentilationCompleteEvent].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelVentilationCompleteEvent].reference.ValueChanged += VentilationCompleteEvent_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            // AED Events
            status = await characteristicLookup[LCName.AEDLinkDeviceInfo].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            // The AED link characteristics follow the same pattern: device info, AED event, pads
            // status and ECG rhythm each get their own handler.
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.AEDLinkDeviceInfo].reference.ValueChanged += AEDType_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }
            status = await characteristicLookup[LCName.AEDLinkAEDEvent].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.AEDLinkAEDEvent].reference.ValueChanged += AEDEvent_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            status = await characteristicLookup[LCName.AEDLinkPhysicalPadsStatus].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.AEDLinkPhysicalPadsStatus].reference.ValueChanged += PhysicalPadStatus_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            status = await characteristicLookup[LCName.AEDLinkECGRhythm].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.AEDLinkECGRhythm].reference.ValueChanged += EcgRhythm_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            // Other events

            status = await characteristicLookup[LCName.ZalrevelQCPRGuidelinesStatus].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);
            // Guidelines status is the second and last characteristic here subscribed with
            // Indicate.
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelQCPRGuidelinesStatus].reference.ValueChanged += GuidelinesStatus_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            status = await characteristicLookup[LCName.ZalrevelAuthenticationStatus].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.ZalrevelAuthenticationStatus].reference.ValueChanged += AuthStatus_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }

            // Battery level is a standard characteristic but goes through the same
            // write-then-attach sequence as the device-specific ones.
            status = await characteristicLookup[LCName.StandardBatteryLevel].reference.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status == GattCommunicationStatus.Success)
            {
                characteristicLookup[LCName.StandardBatteryLevel].reference.ValueChanged += BatteryLevel_ValueChanged;
            }
            else
            {
                connectionError = ConnectionErrors.SetupHandlerFailure;
            }
            #endregion
            // Twelve characteristics are handled in all. For example, if only the ventilation wave
            // write fails, eleven handlers are attached and the result is SetupHandlerFailure. If
            // all twelve writes succeed, the result is the unchanged prior value of
            // connectionError.
            return connectionError;
        }
    }
}
