// Stand-in for the Windows Runtime Bluetooth LE and device enumeration API that the program
// calls (see README.md): the real names and shapes, called members only. Behind it stands the
// simulated manikin of SimulatedManikin.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Cached, Uncached }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedManikin manikin;

        internal BluetoothLEDevice(SimulatedManikin manikin) { this.manikin = manikin; }

        /// <summary>Null when no manikin in range has the address.</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            Task.FromResult(SimulatedManikin.InRange.FirstOrDefault(m => m.Address == bluetoothAddress)?.Open());

        public static string GetDeviceSelectorFromBluetoothAddress(ulong bluetoothAddress) =>
            "System.DeviceInterface.Bluetooth.DeviceAddress:=\"" + bluetoothAddress.ToString("x12") + "\"";

        public string Name => manikin.Name;

        /// <summary>
        /// This reports Connected whenever the manikin is in range, even before any GATT call or
        /// after Dispose. On Windows the status is Connected only while a link to the device is up.
        /// </summary>
        public BluetoothConnectionStatus ConnectionStatus =>
            manikin.IsInRange ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        internal void RaiseConnectionStatusChanged() => ConnectionStatusChanged?.Invoke(this, null);

        public Task<GattDeviceServicesResult> GetGattServicesAsync() => Task.FromResult(manikin.Services());

        public void Dispose() => manikin.Close(this);
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public sealed class BluetoothLEManufacturerData
    {
        internal BluetoothLEManufacturerData(ushort companyId, IBuffer data) { CompanyId = companyId; Data = data; }
        public ushort CompanyId { get; }
        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(string localName, IList<BluetoothLEManufacturerData> manufacturerData)
        {
            LocalName = localName;
            ManufacturerData = manufacturerData;
        }
        public string LocalName { get; }
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisement advertisement, ulong bluetoothAddress, short rawSignalStrengthInDBm)
        {
            Advertisement = advertisement;
            BluetoothAddress = bluetoothAddress;
            RawSignalStrengthInDBm = rawSignalStrengthInDBm;
        }
        public BluetoothLEAdvertisement Advertisement { get; }
        public ulong BluetoothAddress { get; }
        public short RawSignalStrengthInDBm { get; }
    }

    /// <summary>Each Start hears one advert from every manikin in range, on another thread, and
    /// then one from each manikin that comes into range, until Stop.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile bool started;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>
        /// Each manikin is heard once per Start and once more each time it comes back into range. A
        /// Windows watcher hears a device's adverts again and again while it scans.
        /// </summary>
        public void Start()
        {
            started = true;
            SimulatedManikin.CameInRange += Hear;
            Task.Run(() =>
            {
                foreach (var manikin in SimulatedManikin.InRange)
                    Hear(manikin);
            });
        }

        private void Hear(SimulatedManikin manikin)
        {
            if (started)
                Received?.Invoke(this, manikin.Advert());
        }

        public void Stop()
        {
            started = false;
            SimulatedManikin.CameInRange -= Hear;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher(aqsFilter);
    }

    /// <summary>Start reports, on another thread, each manikin in range whose address the filter
    /// names, then the end of the enumeration.</summary>
    public sealed class DeviceWatcher
    {
        private readonly string aqsFilter;
        private volatile bool started;

        internal DeviceWatcher(string aqsFilter) { this.aqsFilter = aqsFilter; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;

        /// <summary>
        /// The filter is matched as text, by a quoted twelve-digit hex address, and only manikins
        /// in range are reported. A Windows watcher parses the AQS filter and goes on raising
        /// Added, Updated and Removed after EnumerationCompleted until Stop; this stub has no
        /// Updated or Removed.
        /// </summary>
        public void Start()
        {
            started = true;
            Task.Run(() =>
            {
                foreach (var manikin in SimulatedManikin.InRange)
                {
                    string address = manikin.Address.ToString("x12");
                    if (started && aqsFilter.Contains("\"" + address + "\""))
                        Added?.Invoke(this, new DeviceInformation("BluetoothLE#BluetoothLE" + address, manikin.Name));
                }
                if (started)
                    EnumerationCompleted?.Invoke(this, null);
            });
        }

        /// <summary>
        /// This only clears the flag; unlike Windows, no Stopped event is raised.
        /// </summary>
        public void Stop() => started = false;
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    public enum GattWriteOption { WriteWithResponse }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDeviceService
    {
        private readonly SimulatedManikin manikin;
        internal readonly IReadOnlyList<GattCharacteristic> Characteristics;

        internal GattDeviceService(SimulatedManikin manikin, Guid uuid, IReadOnlyList<GattCharacteristic> characteristics)
        {
            this.manikin = manikin;
            Uuid = uuid;
            Characteristics = characteristics;
        }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync() => Task.FromResult(manikin.IsInRange
            ? new GattCharacteristicsResult(GattCommunicationStatus.Success, Characteristics)
            : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value) { Status = status; Value = value; }
        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue) { CharacteristicValue = characteristicValue; }
        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly SimulatedManikin manikin;

        internal GattCharacteristic(SimulatedManikin manikin, Guid uuid) { this.manikin = manikin; Uuid = uuid; }

        public Guid Uuid { get; }

        /// <summary>The manikin's table holds no user descriptions.</summary>
        public string UserDescription => "";

        /// <summary>Set by a configuration descriptor write of Notify or Indicate.</summary>
        internal bool Subscribed { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal void RaiseValueChanged(byte[] value) =>
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));

        public Task<GattReadResult> ReadValueAsync() => ReadValueAsync(BluetoothCacheMode.Cached);

        /// <summary>
        /// cacheMode is ignored, and every read gives the manikin's present bytes. On Windows, a
        /// Cached read may be answered from the system's cache without reaching the device.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) => Task.FromResult(manikin.IsInRange
            ? new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(manikin[Uuid.ToString()]))
            : new GattReadResult(GattCommunicationStatus.Unreachable, null));

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value) => WriteValueAsync(value, GattWriteOption.WriteWithResponse);

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption) =>
            manikin.Write(Uuid, ((ByteBuffer)value).Bytes);

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!manikin.IsInRange)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            Subscribed = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
