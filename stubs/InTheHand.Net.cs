// Stand-in for 32feet.NET (InTheHand.Net): these machines have no Bluetooth radio and no remotes.
// The devices in range come from the text file named by the environment variable BLUETOOTH_DEVICES,
// one device a line, "address;name;paired;linked", the last two 1 or 0; blank lines are skipped.
// Without the variable or the file there is no radio. Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net {

    /// <summary>
    /// Adresse d'un appareil Bluetooth
    /// </summary>
    public class BluetoothAddress {

        private readonly string address;

        public BluetoothAddress(string address) {

            this.address = address;
        }

        public override string ToString() {

            return address;
        }
    }
}

namespace InTheHand.Net.Bluetooth {

    public enum RadioMode {
        Discoverable
    }

    /// <summary>
    /// Radio Bluetooth de la machine
    /// </summary>
    public class BluetoothRadio {

        /// <summary>
        /// The devices in range, as read from the file at the last PrimaryRadio.
        /// </summary>
        internal static List<BluetoothDeviceInfo> Devices = new List<BluetoothDeviceInfo>();

        /// <summary>
        /// Reads the device file afresh; null when there is no such file.
        /// </summary>
        public static BluetoothRadio PrimaryRadio {
            get {
                string path = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
                List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();

                if (String.IsNullOrEmpty(path) || !File.Exists(path)) {

                    Devices = devices;
                    return null;
                }

                foreach (string line in File.ReadAllLines(path)) {

                    if (line.Trim().Length != 0) {

                        string[] fields = line.Split(';');
                        devices.Add(new BluetoothDeviceInfo(new BluetoothAddress(fields[0].Trim()), fields[1].Trim(),
                            fields[2].Trim() == "1", fields[3].Trim() == "1"));
                    }
                }

                Devices = devices;
                return new BluetoothRadio();
            }
        }

        public RadioMode Mode { get; set; }
    }

    /// <summary>
    /// Services Bluetooth
    /// </summary>
    public static class BluetoothService {

        public static readonly Guid HumanInterfaceDevice = new Guid("00001124-0000-1000-8000-00805F9B34FB");
    }

    /// <summary>
    /// Appareil Bluetooth à portée
    /// </summary>
    public class BluetoothDeviceInfo {

        private bool paired;

        private bool linked;

        internal BluetoothDeviceInfo(BluetoothAddress address, string name, bool paired, bool linked) {

            DeviceAddress = address;
            DeviceName = name;
            this.paired = paired;
            this.linked = linked;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        public string DeviceName { get; private set; }

        public bool Connected {
            get { return linked; }
        }

        /// <summary>
        /// Not empty while a pairing is stored.
        /// </summary>
        public Guid[] InstalledServices {
            get { return paired ? new Guid[] { BluetoothService.HumanInterfaceDevice } : new Guid[0]; }
        }

        /// <summary>
        /// The entry always holds the device's current state, so there is nothing to read again.
        /// </summary>
        public void Refresh() {
        }

        /// <summary>
        /// Enabling the input service links the device; disabling it unlinks it.
        /// </summary>
        public void SetServiceState(Guid service, bool state) {

            if (service == BluetoothService.HumanInterfaceDevice) {

                linked = state;
            }
        }

        internal void Forget() {

            paired = false;
        }
    }

    /// <summary>
    /// Appairages mémorisés
    /// </summary>
    public static class BluetoothSecurity {

        public static bool RemoveDevice(BluetoothAddress device) {

            BluetoothDeviceInfo found = BluetoothRadio.Devices.FirstOrDefault(d => d.DeviceAddress.ToString() == device.ToString());

            if (found != null) {

                found.Forget();
            }
            return found != null;
        }
    }
}

namespace InTheHand.Net.Sockets {

    /// <summary>
    /// Client Bluetooth
    /// </summary>
    public class BluetoothClient {

        /// <summary>
        /// At most max of the devices in range, in the file's order.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int max) {

            return BluetoothRadio.Devices.Take(max).ToArray();
        }
    }
}
