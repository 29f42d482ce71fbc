// Stand-in for WiimoteLib, which finds Wii remotes among the system's HID devices; these machines
// have none. The system's remotes here are those that the Bluetooth stand-in (InTheHand.Net.cs)
// holds as linked. Only what the form calls is here.
using System;
using System.Collections.ObjectModel;
using InTheHand.Net.Bluetooth;

namespace WiimoteLib {

    /// <summary>
    /// Wiimote
    /// </summary>
    public class Wiimote {
    }

    /// <summary>
    /// Aucune Wiimote dans le système
    /// </summary>
    public class WiimoteNotFoundException : Exception {

        public WiimoteNotFoundException(string message) : base(message) {
        }
    }

    /// <summary>
    /// Wiimotes du système
    /// </summary>
    public class WiimoteCollection : Collection<Wiimote> {

        /// <summary>
        /// Adds one Wiimote for each linked remote; throws when there is none.
        /// </summary>
        public void FindAllWiimotes() {

            int found = 0;

            foreach (BluetoothDeviceInfo device in BluetoothRadio.Devices) {

                if (device.DeviceName == "Nintendo RVL-CNT-01" && device.Connected) {

                    Add(new Wiimote());
                    found++;
                }
            }

            if (found == 0) {

                throw new WiimoteNotFoundException("No Wiimote linked to the system");
            }
        }
    }
}
