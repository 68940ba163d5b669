/*
 * Connects to a BLE manikin at the stored Bluetooth address and reports the outcome to a
 * controlling program over a pipe. ConnectToManikin resolves the device from bleId; when that
 * fails it starts a DeviceWatcher, and the watcher's Added handler resolves the device again and
 * calls DoConnect. DoConnect fills characteristicLookup, checks the characteristics, sets up
 * value-change handlers and then calls Connect, sending a BleRspConnectFailed message with a
 * numeric Reason if any of these steps fails. WriteAuth writes a zero byte to the qualification
 * auth characteristic and then to the response characteristic, logging each value read back. The
 * reads go through readUntilQualifValid, which repeats uncached reads until enough bytes arrive.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Cryptography;

namespace BLECommServer
{
    #region
    partial class BLECommServerCtrl : PropertyChangedBase, IDisposable
    {
        // ================================ comm. managment

        #region DoConnect and more-----  - Implementation begins
        /// <summary>
        /// Connect to the manikin, scan for it first when it is not yet known
        /// </summary>
        /// <returns></returns>
        private async Task ConnectToManikin()
        {
            // Reset so a code left by an earlier failed attempt does not carry into this one;
            // DoConnect and the setup steps overwrite it as they go.
            this.connectionError = ConnectionErrors.NoError;
            // A device object kept from an earlier attempt is reused; only when none is held is it
            // resolved from the stored address.
            if (this.bleManikin == null)
                this.bleManikin = await BluetoothLEDevice.FromBluetoothAddressAsync(this.bleId);

            // When the address cannot be resolved, the connect goes on only through watcher
            // events, so this method returns before any connection is attempted.
            if (this.bleManikin == null)
            {
                this.LogMessageToFile("Connect: BLE device unknown, start scan", this.manikinQcprLogFileName);
                // The selector limits the watcher to the single address bleId, so Added fires only
                // for that manikin.
                string selector = BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(this.bleId);
                this.deviceWatcher = DeviceInformation.CreateWatcher(selector);
                // Both handlers are attached before Start so that no event raised right after
                // starting is missed.
                this.deviceWatcher.Added += DeviceWatcher_Added;
                this.deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
                this.deviceWatcher.Start();
            }
            else
                await DoConnect();
        }

        /// <summary>
        /// The scan has found the manikin - stop scanning and connect
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Events from a watcher other than the current one are ignored, for instance one left
            // from an earlier scan.
            if (sender == this.deviceWatcher)
            {
                this.LogMessageToFile("Connect: BLE device found", this.manikinQcprLogFileName);
                // Stopped before connecting so that further Added events do not start a second
                // connect.
                this.deviceWatcher.Stop();
                // The device is resolved again by address, not from args; if this still gives
                // null, DoConnect reports Reason "2".
                this.bleManikin = await BluetoothLEDevice.FromBluetoothAddressAsync(this.bleId);
                // The task is not awaited; DoConnect catches exceptions inside its own try block
                // and reports them through the pipe.
                _ = DoConnect();
            }
        }

        /// <summary>
        /// Connect to a manikin 
        /// </summary>
        /// <returns></returns>
        private async Task DoConnect()
        {
            // Failures are reported three ways: in the log file, through MakeReport, and as a
            // BleRspConnectFailed pipe message whose Reason parameter carries a numeric code.
            try
            {
                this.LogMessageToFile("Connect: Connect and discover services", this.manikinQcprLogFileName);

                if (this.bleManikin != null)
                {
                    // is already connected
                    this.bleManikin.ConnectionStatusChanged += BleManikin_ConnectionStatusChanged;

                    // Fills characteristicLookup, which the later steps and WriteAuth index by
                    // LCName.
                    await doCharacteristicLookup();

                    // report the found characteristics
                    if (CheckForNotFoundCharateristics())
                    {
                        // Connect runs only if handler setup returned NoError, and the first code
                        // that is not NoError is kept in connectionError.
                        this.connectionError = await SetupCharacteristicValueChangeHandlers();
                        if (this.connectionError == ConnectionErrors.NoError)
                        {
                            this.connectionError = await Connect();
                        }

                        if (connectionError == ConnectionErrors.NoError)
                        {
                            // no errors creating a connection to qualification service
                            // successfull connect completition
                        }
                        else
                        {
                            this.MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, some charateristics not found");
                            PipeMessage sendToPipe = new PipeMessage(BLECommServerCtrl.BleRspConnectFailed, "1");
                            // Reason is the enum's integer value, so it names the step that
                            // failed, whether handler setup or Connect.
                            sendToPipe.AddParameter("Reason", ((int)this.connectionError).ToString()); // Setup failed
                            bleCommControlPipe.Send(sendToPipe.Serialize());
                        }
                    }
                    else
                    {
                        // The enum value is stored, but the pipe message below sends the literal
                        // Reason "1".
                        connectionError = ConnectionErrors.MissingCharacteristic;
                        this.LogMessageToFile("Connect: Failed, some charateristics not found", this.manikinQcprLogFileName);

                        this.MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, some charateristics not found");
                        PipeMessage sendToPipe = new PipeMessage(BLECommServerCtrl.BleRspConnectFailed, "1");
                        sendToPipe.AddParameter("Reason", "1");
                        bleCommControlPipe.Send(sendToPipe.Serialize());
                    }
                }
                else
                {
                    // Reached when no device object could be resolved, including on the watcher
                    // path.
                    this.LogMessageToFile("Connect: Failed, device not found" , this.manikinQcprLogFileName);
                    this.MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, manikin not found");
                    PipeMessage sendToPipe = new PipeMessage(BLECommServerCtrl.BleRspConnectFailed, "1");
                    sendToPipe.AddParameter("Reason", "2"); // This should not be posed
                    bleCommControlPipe.Send(sendToPipe.Serialize());
                }
            }
            catch (Exception wnerr)
            {
                // Exceptions are logged and reported, and the controlling program gets the
                // UnknownexceptionError code as the reason of a failed connect.
                this.LogMessageToFile("DoConnect: exception" + wnerr.Message + "--->" + wnerr.StackTrace, this.manikinQcprLogFileName);
                this.MakeReport(ReportKind.Exception, WarningSeverity.WarningNone, "Ble DoConnect: exception" + wnerr.Message + "--->" + wnerr.StackTrace);
                PipeMessage sendToPipe = new PipeMessage(BLECommServerCtrl.BleRspConnectFailed, "1");
                sendToPipe.AddParameter("Reason", ((int)ConnectionErrors.UnknownexceptionError).ToString());
                bleCommControlPipe.Send(sendToPipe.Serialize());
            }
        }
        #endregion

        /// <summary>
        /// Write 0 to the authentication charateristics
        /// </summary>
        /// <returns></returns>
        private async Task<ConnectionErrors> WriteAuth()
        {
            // Note: If not declared as async certain properties are not correctly updated!
            try
            {
                // Holds the text read back after each write; it is only logged and never compared.
                string auth;
                ConnectionErrors reason = ConnectionErrors.NoError;

                // Indexing the dictionary throws if the characteristic was not looked up; the
                // catch below turns that into UnknownexceptionError.
                GattCharacteristic getCharacteristic(LCName characRef)
                {
                    return this.characteristicLookup[characRef].reference;
                }

                // Write 0 to write auth charateristics - simple security
                GattCommunicationStatus result = await getCharacteristic(LCName.BleQualificationAuth).
                          WriteValueAsync(WriteToBuffer(new byte[] { 0 }), GattWriteOption.WriteWithResponse);

                // With WriteWithResponse, the status reflects the manikin's acknowledgement of the
                // write.
                if (result == GattCommunicationStatus.Success)
                {
                    // ReadTextChar waits synchronously for the retrying read of the same
                    // characteristic that was just written.
                    auth = ReadTextChar(LCName.BleQualificationAuth) ;
                    this.LogMessageToFile("Qualification service authentication data (string) " + auth, this.manikinQcprLogFileName);
                    // UserDescription is a string; FirstOrDefault takes its first char as a
                    // ushort, or 0 when it is empty.
                    ushort auth2 = getCharacteristic(LCName.BleQualificationAuth).UserDescription.FirstOrDefault();
                    this.LogMessageToFile("Qualification service authentication data (ushort) " + auth, this.manikinQcprLogFileName);

                    // Get the authentication (confirmation from 
                    GattCommunicationStatus result2 = await getCharacteristic(LCName.BleQualificationResp).
                                WriteValueAsync(WriteToBuffer(new byte[] { 0 }), GattWriteOption.WriteWithResponse);

                    // The response characteristic is written only after the auth write has
                    // succeeded.
                    if (result2 == GattCommunicationStatus.Success)
                    {
                        auth = ReadTextChar(LCName.BleQualificationResp);
                        this.LogMessageToFile("Qualification service authentication code (string) " + auth, this.manikinQcprLogFileName);
                        auth2 = getCharacteristic(LCName.BleQualificationResp).UserDescription.FirstOrDefault();
                        this.LogMessageToFile("Qualification service authentication code (ushort) " + auth, this.manikinQcprLogFileName);

                        this.LogMessageToFile("Connect: succesfull", this.manikinQcprLogFileName);
                        this.MakeReport(ReportKind.BleCommOk, WarningSeverity.WarningNone, "Ble Connect: succesfull");

                        // reason is still NoError at this point, so success is reported.
                        return reason;  // no error

                    }
                    else
                    {
                        this.LogMessageToFile("Connect: Failed, could not get auth response", this.manikinQcprLogFileName);
                        this.MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, Could not get authorization response");
                        // This code falls through to the shared return below.
                        reason = ConnectionErrors.WriteAuthRespFailed;
                    }
                }
                else
                {
                    this.LogMessageToFile("Connect: Failed, could not send auth msg", this.manikinQcprLogFileName);
                    this.MakeReport(ReportKind.Error, WarningSeverity.WarningNone, "Ble Connect: Failed, Could not send authorization mess");
                    // The auth write failed, so the response step is skipped entirely.
                    reason = ConnectionErrors.WriteAuthFailed;

                }
                // Reached only on the two failure paths.
                return reason;
            }
            catch (Exception wnerr)
            {
                this.LogMessageToFile("DoConnect: exception" + wnerr.Message + "--->" + wnerr.StackTrace, this.manikinQcprLogFileName);
                this.MakeReport(ReportKind.Exception, WarningSeverity.WarningNone, "Ble DoConnect: exception" + wnerr.Message + "--->" + wnerr.StackTrace);
                // Exceptions are mapped to the same code DoConnect uses, so the caller cannot tell
                // them apart from its own exceptions.
                return ConnectionErrors.UnknownexceptionError;
            }
        }

        /// <summary>
        /// The bytes as the buffer that a charateristic write takes
        /// </summary>
        private static Windows.Storage.Streams.IBuffer WriteToBuffer(byte[] data)
        {
            // Wraps the bytes in the IBuffer type that WriteValueAsync takes.
            return CryptographicBuffer.CreateFromByteArray(data);
        }

        /// <summary>
        /// Read a charateristic value as text, one character a byte
        /// </summary>
        private string ReadTextChar(LCName charateristicId)
        {
            // Blocks on the async read, using Constants.numRWRetries attempts and requiring at
            // least one byte.
            byte[] value = readUntilQualifValid(charateristicId, Constants.numRWRetries, 1).Result;
            // Each byte becomes the char with the same code, for example 0x41 gives 'A'; there is
            // no multibyte decoding.
            return new string(value.Select(b => (char)b).ToArray());
        }

        /// <summary>
        /// Try a number of times reading a charateristic value as the central has had to switch on notifications 
        /// and that can take some time
        /// </summary>
        /// <param name="charateristicId"></param>
        /// <param name="numRetries"></param>
        /// <param name="minNumBytes"></param>
        /// <returns></returns>
        private async Task<byte[]> readUntilQualifValid(LCName charateristicId, int numRetries, int minNumBytes)
        {
            // valid becomes true on the first read that yields at least minNumBytes bytes, and
            // that ends the loop.
            bool valid = false;
            int retryNo = numRetries;
            byte[] value = null;
            // The attempts run back to back with no wait between them. For example, with
            // numRetries 3, an empty first read and a 4-byte second read, the loop makes two reads
            // and returns the 4 bytes.
            while ((retryNo > 0) && (!valid))
            {
                // Read the charateristic
                var result = await this.characteristicLookup[charateristicId].reference.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result != null)
                {
                    // A read that fails or returns too few bytes still replaces value, so it holds
                    // the latest read.
                    value = GetBytesfromBuffer(result.Value);
                    if ((value != null) && (value.Length >= minNumBytes))
                        valid = true;
                }
                retryNo = retryNo - 1;
            }
            // If no attempt was valid, this returns the last value read, which can be short or
            // null; with numRetries 0 it is null.
            return value;
        }
    }
    #endregion
}
