// Stand-in for the manikin itself (see README.md): a simulated CPR manikin behind the Bluetooth
// stand-ins. It advertises while in radio range, holds a GATT table loaded from a text file, and
// answers as the firmware does for the writes that the server waits on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Stubs
{
    public sealed class SimulatedManikin
    {
        private static readonly Guid AuthenticationAttr = Guid.Parse("000001b1-d746-4092-84e7-dad34863fe4a");
        private static readonly Guid AuthenticationStatus = Guid.Parse("000001b2-d746-4092-84e7-dad34863fe4a");
        private static readonly Guid SessionControl = Guid.Parse("00000127-d746-4092-84e7-dad34863fe4a");
        private static readonly Guid GuidelinesService = Guid.Parse("00000231-d746-4092-84e7-dad34863fe4a");
        private static readonly Guid GuidelinesStatus = Guid.Parse("00000251-d746-4092-84e7-dad34863fe4a");

        /// <summary>The manikins in radio range, in the order in which they came.</summary>
        private static readonly List<SimulatedManikin> radio = new List<SimulatedManikin>();

        internal static SimulatedManikin[] InRange { get { lock (radio) return radio.ToArray(); } }

        /// <summary>Raised as a manikin comes into range, for the advertisement watchers.</summary>
        internal static event Action<SimulatedManikin> CameInRange;

        internal ulong Address { get; }
        internal string Name { get; }
        private readonly ushort companyId;
        private readonly byte type;
        private readonly short signalStrength;

        /// <summary>Each characteristic's service, in the table's order, and its bytes.</summary>
        private readonly List<KeyValuePair<Guid, Guid>> table = new List<KeyValuePair<Guid, Guid>>();
        private readonly Dictionary<Guid, byte[]> values = new Dictionary<Guid, byte[]>();

        private readonly List<BluetoothLEDevice> devices = new List<BluetoothLEDevice>();
        /// <summary>The GATT objects of the present connection; each connection gets its own.</summary>
        private List<GattDeviceService> services;

        /// <summary>The UUIDs of the characteristics whose writes the firmware rejects.</summary>
        public ISet<string> RefusedWrites { get; } = new HashSet<string>();

        /// <summary>Completed writes and the notifications that they cause are handed on by one
        /// thread, in order, as the Windows Runtime does.</summary>
        private readonly BlockingCollection<Action> radioThreadWork = new BlockingCollection<Action>();

        /// <summary>A manikin that is switched on in range. A line of the table file: service UUID,
        /// characteristic UUID, the value's bytes in hex.</summary>
        public SimulatedManikin(ulong address, string name, ushort companyId, byte type, short signalStrength, string gattTableFile)
        {
            Address = address;
            Name = name;
            this.companyId = companyId;
            this.type = type;
            this.signalStrength = signalStrength;
            foreach (var line in File.ReadAllLines(gattTableFile))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#"))
                    continue;
                var characteristic = Guid.Parse(parts[1]);
                table.Add(new KeyValuePair<Guid, Guid>(Guid.Parse(parts[0]), characteristic));
                values[characteristic] = FromHex(string.Concat(parts.Skip(2)));
            }
            new Thread(() => { foreach (var work in radioThreadWork.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();
            ComeBackInRange();
        }

        private static byte[] FromHex(string hex) =>
            Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

        internal bool IsInRange { get { lock (radio) return radio.Contains(this); } }

        /// <summary>The stored bytes of a characteristic, by its UUID.</summary>
        public byte[] this[string characteristicUuid]
        {
            get { lock (values) return (byte[])values[Guid.Parse(characteristicUuid)].Clone(); }
            set { lock (values) values[Guid.Parse(characteristicUuid)] = (byte[])value.Clone(); }
        }

        public void GoOutOfRange()
        {
            lock (radio) radio.Remove(this);
            ConnectionStatusChanged();
        }

        /// <summary>The link comes back as a new connection.</summary>
        public void ComeBackInRange()
        {
            lock (radio)
            {
                if (!radio.Contains(this))
                    radio.Add(this);
                services = null;
            }
            CameInRange?.Invoke(this);
            ConnectionStatusChanged();
        }

        private void ConnectionStatusChanged()
        {
            foreach (var device in Devices())
                radioThreadWork.Add(device.RaiseConnectionStatusChanged);
        }

        private BluetoothLEDevice[] Devices() { lock (devices) return devices.ToArray(); }

        /// <summary>Stores the value and sends it from the characteristic to every subscriber of the
        /// present connection.</summary>
        public void Notify(string characteristicUuid, params byte[] value) =>
            radioThreadWork.Add(() => Indicate(Guid.Parse(characteristicUuid), value));

        private void Indicate(Guid characteristic, byte[] value)
        {
            this[characteristic.ToString()] = value;
            List<GattDeviceService> present;
            lock (radio) present = services;
            if (present == null || !IsInRange)
                return;
            foreach (var subscriber in present.SelectMany(s => s.Characteristics).Where(c => c.Uuid == characteristic && c.Subscribed))
                subscriber.RaiseValueChanged((byte[])value.Clone());
        }

        internal BluetoothLEAdvertisementReceivedEventArgs Advert() => new BluetoothLEAdvertisementReceivedEventArgs(
            new BluetoothLEAdvertisement(Name, new List<BluetoothLEManufacturerData>
            {
                new BluetoothLEManufacturerData(companyId, new ByteBuffer(new[] { type, (byte)0 }))
            }),
            Address, signalStrength);

        internal BluetoothLEDevice Open()
        {
            var device = new BluetoothLEDevice(this);
            lock (devices) devices.Add(device);
            return device;
        }

        internal void Close(BluetoothLEDevice device)
        {
            lock (devices) devices.Remove(device);
        }

        internal GattDeviceServicesResult Services()
        {
            lock (radio)
            {
                if (!radio.Contains(this))
                    return new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]);
                if (services == null)
                    services = table.GroupBy(row => row.Key).Select(service => new GattDeviceService(this, service.Key,
                        service.Select(row => new GattCharacteristic(this, row.Value)).ToList())).ToList();
                return new GattDeviceServicesResult(GattCommunicationStatus.Success, services);
            }
        }

        /// <summary>A write with response takes a few connection intervals over the air.</summary>
        private const int WriteTime = 30;

        /// <summary>The write completes on the radio thread; the firmware's answers follow it.</summary>
        internal Task<GattCommunicationStatus> Write(Guid characteristic, byte[] value)
        {
            var written = new TaskCompletionSource<GattCommunicationStatus>();
            radioThreadWork.Add(() =>
            {
                if (!IsInRange)
                {
                    written.SetResult(GattCommunicationStatus.Unreachable);
                    return;
                }
                if (RefusedWrites.Contains(characteristic.ToString()))
                {
                    written.SetResult(GattCommunicationStatus.ProtocolError);
                    return;
                }
                Thread.Sleep(WriteTime);
                this[characteristic.ToString()] = value;
                written.SetResult(GattCommunicationStatus.Success);

                if (characteristic == AuthenticationAttr)
                    Indicate(AuthenticationStatus, new byte[] { 0x55 });
                else if (characteristic == SessionControl)
                {
                    Indicate(SessionControl, value);
                    // After a Stop the scores are there, and the manikin is ready.
                    if (value.Length > 0 && value[0] == 0)
                        Indicate(SessionControl, new byte[] { 0xFF });
                }
                else if (table.Any(row => row.Key == GuidelinesService && row.Value == characteristic))
                    Indicate(GuidelinesStatus, this[GuidelinesStatus.ToString()]);
            });
            return written.Task;
        }
    }
}
