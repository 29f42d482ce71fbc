/*
 * Drives the real form through its private menu items, panels and fields by reflection, with the
 * device list that BluetoothRadio reads from the file named by BLUETOOTH_DEVICES. Each test writes
 * that file, builds and shows a form, clicks menus, then pumps the message loop until the search
 * thread's results show. BluetoothRadio.Devices is static and replaced on each PrimaryRadio read,
 * so tests must not overlap; xUnit runs the tests of one class one after another.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InTheHand.Net.Bluetooth;
using WiiKoonekt;
using Xunit;

namespace WiiKoonekt.Tests {

    /// <summary>
    /// Jobs of the real form, with the Bluetooth stand-in's devices. One class, so the tests that
    /// share BLUETOOTH_DEVICES run one after the other.
    /// </summary>
    public class RemoteControlFormTests {

        private const string Remote = "Nintendo RVL-CNT-01";

        /// <summary>
        /// Shows a new form whose radio holds these device lines; null lines means no radio.
        /// </summary>
        private static RemoteControlForm Start(params string[] lines) {

            // A null path removes the variable, so PrimaryRadio finds no radio. An empty array
            // still makes an empty temp file: a radio with no devices.
            string path = null;
            if (lines != null) {
                path = Path.GetTempFileName();
                File.WriteAllLines(path, lines);
            }
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", path);
            RemoteControlForm form = new RemoteControlForm();
            form.Show();
            return form;
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name gives a null FieldInfo and a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(RemoteControlForm form, string name) {

            return (T)typeof(RemoteControlForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string Status(RemoteControlForm form) {

            return Field<StatusBarPanel>(form, "stPan").Text;
        }

        private static ArrayList Linked(RemoteControlForm form) {

            return Field<ServiceBT>(form, "ServBT").getListeClient();
        }

        private static void Click(RemoteControlForm form, string menu) {

            Field<MenuItem>(form, menu).PerformClick();
        }

        /// <summary>
        /// Pumps the message loop until the search thread has given its last status.
        /// </summary>
        private static void PumpUntil(Func<bool> done) {

            // DoEvents runs the calls queued for the UI thread by the search thread; without it
            // the status would never change. After 10 seconds the assert fails instead of looping
            // forever.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done()) {
                Assert.True(DateTime.Now < end, "the search thread did not finish");
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Recherche SC with the sample's devices, pumped until both remotes are linked.
        /// </summary>
        private static void SearchSample(RemoteControlForm form) {

            Click(form, "mnuSC");
            // Both conditions are awaited so that the list holds both remotes, not just the final
            // status.
            PumpUntil(() => Status(form) == "Fin connexion" && Linked(form).Count == 2);
        }

        /// <summary>
        /// From BaseDirectory tests/bin/Debug/&lt;framework&gt;/, four levels up is the folder
        /// above tests, so this reads stubs/devices.txt there. Read once, when the class loads.
        /// </summary>
        private static readonly string[] Sample = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/devices.txt"));

        [Fact]
        public void StartShowsTheRadioState() {

            using (RemoteControlForm form = Start(null)) {
                Assert.Equal("BlueTooth introuvable", Status(form));
            }
            using (RemoteControlForm form = Start(Sample)) {
                Assert.Equal("BlueTooth en marche", Status(form));
            }
        }

        [Fact]
        public void BluetoothSearchLinksTheRemotesAndForgetsTheStoredPairing() {

            using (RemoteControlForm form = Start(Sample)) {
                SearchSample(form);
                foreach (BluetoothDeviceInfo remote in Linked(form)) {
                    Assert.Equal(Remote, remote.DeviceName);
                    Assert.True(remote.Connected);
                    // An empty InstalledServices means the pairing flag was cleared through
                    // BluetoothSecurity.RemoveDevice.
                    Assert.Empty(remote.InstalledServices);
                }
                // Found again, an unlinked remote is linked anew and still kept once.
                ((BluetoothDeviceInfo)Linked(form)[0]).SetServiceState(BluetoothService.HumanInterfaceDevice, false);
                SearchSample(form);
                Assert.Equal(2, Linked(form).Count);
            }
        }

        /// <summary>
        /// A phone only (no device named as a remote), an empty file (no devices), and no file (no
        /// radio) each give their own status.
        /// </summary>
        [Theory]
        [InlineData("Aucune Wiimote trouvée", new[] { "11:22:33:44:55:66;Phone;0;0" })]
        [InlineData("Aucun client BT trouvé", new string[0])]
        [InlineData("BlueTooth introuvable", null)]
        public void BluetoothSearchReportsWhatItLacks(string status, string[] lines) {

            using (RemoteControlForm form = Start(lines)) {
                Click(form, "mnuSC");
                PumpUntil(() => Status(form) == status);
                Assert.Empty(Linked(form));
            }
        }

        [Fact]
        public void ClockCountsTheLinkedDevicesOfTheList() {

            using (RemoteControlForm form = Start(Sample)) {
                Timer clock = Field<Timer>(form, "Clock");
                // OnTick is protected; calling it raises Tick at once instead of waiting for the
                // interval.
                MethodInfo tick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
                tick.Invoke(clock, new object[] { EventArgs.Empty });
                // Before any search the list is empty, so the count is 0; after SearchSample it is
                // 2, and unlinking one remote gives 1.
                Assert.Equal("Connecté : 0", Field<StatusBarPanel>(form, "stCon").Text);
                SearchSample(form);
                tick.Invoke(clock, new object[] { EventArgs.Empty });
                Assert.Equal("Connecté : 2", Field<StatusBarPanel>(form, "stCon").Text);
                ((BluetoothDeviceInfo)Linked(form)[0]).SetServiceState(BluetoothService.HumanInterfaceDevice, false);
                tick.Invoke(clock, new object[] { EventArgs.Empty });
                Assert.Equal("Connecté : 1", Field<StatusBarPanel>(form, "stCon").Text);
            }
        }

        [Fact]
        public void RemoteSearchFindsTheRemotesLinkedByTheSearchBefore() {

            using (RemoteControlForm form = Start(Sample)) {
                Click(form, "mnuSC");
                // No remote is linked yet, so FindAllWiimotes throws and its message follows the
                // status text.
                Assert.Equal("Aucune Wiimote trouvée ! No Wiimote linked to the system", Status(form));
                Assert.Equal("Wiimote Not Found. Shit.", Field<TextBox>(form, "mnuTxtBox").Text);
                PumpUntil(() => Status(form) == "Fin connexion" && Linked(form).Count == 2);
                Click(form, "mnuSC");
                // The search that ran before linked both remotes, so FindAllWiimotes adds two.
                Assert.Equal("Wiimote connectée (2)", Status(form));
                Assert.Equal("Wiimote Found. Connecting.", Field<TextBox>(form, "mnuTxtBox").Text);
                // Waiting for this status keeps the form alive until that status has been shown.
                PumpUntil(() => Status(form) == "Recherche périphériques Bluetooth en cours ...");
            }
        }

        [Fact]
        public void SearchListsTheRemotesAndConnectUsesTheSelectedOne() {

            using (RemoteControlForm form = Start(Sample)) {
                ComboBox devices = Field<ComboBox>(form, "cmbDevices");
                Click(form, "mnuSearch");
                // With nothing found, Connect leaves the list on the form and the colour
                // unchanged.
                Click(form, "mnuConnect");
                Assert.Contains(devices, form.Controls.Cast<Control>());
                Assert.NotEqual(Color.PaleGreen, form.BackColor);

                SearchSample(form);
                Click(form, "mnuSearch");
                // The list holds the two linked remotes, shown by name, and one is selected.
                Assert.Equal(2, devices.Items.Count);
                Assert.Equal(Remote, devices.GetItemText(devices.Items[0]));
                Assert.NotNull(devices.SelectedValue);

                Click(form, "mnuConnect");
                Assert.DoesNotContain(devices, form.Controls.Cast<Control>());
                Assert.Equal(Color.PaleGreen, form.BackColor);
                Assert.Equal("QQch", Field<TextBox>(form, "mnuTxtBox").Text);

                foreach (BluetoothDeviceInfo remote in Linked(form)) {
                    remote.SetServiceState(BluetoothService.HumanInterfaceDevice, false);
                }
                // With every remote unlinked, Connect gives another text.
                Click(form, "mnuConnect");
                Assert.Equal("Et merde", Field<TextBox>(form, "mnuTxtBox").Text);
            }
        }

        [Fact]
        public void CloseClosesTheWindow() {

            RemoteControlForm form = Start(null);
            Click(form, "mnuClose");
            Assert.True(form.IsDisposed);

            // Closed while the Bluetooth search runs: the search goes on to its end, with no crash.
            form = Start(Sample);
            Click(form, "mnuSC");
            Click(form, "mnuClose");
            // Linked still reads the field of the disposed form by reflection, so the search's
            // result can be checked.
            PumpUntil(() => Linked(form).Count == 2);
        }
    }
}
