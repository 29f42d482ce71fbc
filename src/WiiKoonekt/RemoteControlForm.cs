/*
 * Shows a small window from which the user searches for remotes over Bluetooth and through
 * WiimoteLib, with progress shown in a status bar. On load the form creates a speech voice and a
 * ServiceBT, which tries to make the primary radio discoverable and keeps a synchronized list of
 * the remotes it has linked. The combined search menu starts ServiceBT.RechercheBluetooth on a
 * background thread while WiimoteLib searches on the UI thread. Both report through Status, which
 * moves the text onto the UI thread. The search menu shows a copy of that list in the combo box,
 * and a ten-second timer counts how many listed devices are connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WiimoteLib;
using Microsoft.Win32;
using System.Threading;
using SpeechLib;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace WiiKoonekt {
    /// <summary>
    /// Holds the controls, the WiimoteLib collection reused by each combined search, and the
    /// ServiceBT that only exists once Load has run.
    /// </summary>
    public class RemoteControlForm : System.Windows.Forms.Form {

        private System.Windows.Forms.MainMenu mainMenu1;

        private System.Windows.Forms.MenuItem mnuClose;

        private System.Windows.Forms.MenuItem menuItem2;

        private System.Windows.Forms.ComboBox cmbDevices;

        /// <summary>
        /// Cleared and refilled on each combined search; the connect menu searches with a fresh
        /// collection of its own instead.
        /// </summary>
        private WiimoteCollection wmc = new WiimoteCollection();

        private System.Windows.Forms.MenuItem mnuSearch;

        private System.Windows.Forms.MenuItem mnuConnect;

        private System.Windows.Forms.MenuItem mnuSC;

        private System.Windows.Forms.TextBox mnuTxtBox;

        private System.Windows.Forms.StatusBar stBar;

        private System.Windows.Forms.StatusBarPanel stPan;

        private System.Windows.Forms.StatusBarPanel stCon;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Enabled with an interval of 10000 ms in InitializeComponent, so Timer_Tick recounts
        /// connected devices every ten seconds.
        /// </summary>
        private System.Windows.Forms.Timer Clock;

        private System.Windows.Forms.Label label1;

        private SpVoice voix;

        /// <summary>
        /// Null until the Load handler runs; the menus and the timer use it without checking, so
        /// they rely on Load having run first.
        /// </summary>
        private ServiceBT ServBT;

        #region Méthodes
        /// <summary>
        /// Only builds the controls; the voice and ServiceBT are created later, in the Load
        /// handler.
        /// </summary>
        public RemoteControlForm() {

            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {

            // Only on explicit disposal is the container disposed, and with it the main menu and
            // the timer that were added to it.
            if (disposing && (components != null)) {

                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Permet de stocker le contenu de l'IHM
        /// </summary>
        private void InitializeComponent() {

            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteControlForm));

            // MenuPrincipal
            this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.mnuSearch = new System.Windows.Forms.MenuItem();
            this.mnuConnect = new System.Windows.Forms.MenuItem();
            this.mnuSC = new System.Windows.Forms.MenuItem();
            this.mnuClose = new System.Windows.Forms.MenuItem();

            this.cmbDevices = new System.Windows.Forms.ComboBox();
            this.mnuTxtBox = new System.Windows.Forms.TextBox();

            this.stBar = new System.Windows.Forms.StatusBar();
            this.stPan = new System.Windows.Forms.StatusBarPanel();
            this.stCon = new System.Windows.Forms.StatusBarPanel();

            this.Clock = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.stPan)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.stCon)).BeginInit();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem2,
            this.mnuClose});
            resources.ApplyResources(this.mainMenu1, "mainMenu1");
            // 
            // menuItem2
            // 
            this.menuItem2.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnuSearch,
            this.mnuConnect,
            this.mnuSC});
            resources.ApplyResources(this.menuItem2, "menuItem2");
            this.menuItem2.Index = 0;
            // 
            // mnuSearch
            // 
            resources.ApplyResources(this.mnuSearch, "mnuSearch");
            this.mnuSearch.Index = 0;
            this.mnuSearch.Click += new System.EventHandler(this.mnuSearch_Click);
            // 
            // mnuConnect
            // 
            resources.ApplyResources(this.mnuConnect, "mnuConnect");
            this.mnuConnect.Index = 1;
            this.mnuConnect.Click += new System.EventHandler(this.mnuConnect_Click);
            // 
            // mnuSC
            // 
            resources.ApplyResources(this.mnuSC, "mnuSC");
            this.mnuSC.Index = 2;
            this.mnuSC.Click += new System.EventHandler(this.mnuSC_Click);
            // 
            // mnuClose
            // 
            resources.ApplyResources(this.mnuClose, "mnuClose");
            this.mnuClose.Index = 1;
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
            // 
            // cmbDevices
            // 
            this.cmbDevices.AccessibleDescription = null;
            this.cmbDevices.AccessibleName = null;
            resources.ApplyResources(this.cmbDevices, "cmbDevices");
            this.cmbDevices.BackgroundImage = null;
            this.cmbDevices.Font = null;
            this.cmbDevices.Name = "cmbDevices";
            this.mnuTxtBox.AccessibleDescription = null;
            this.mnuTxtBox.AccessibleName = null;
            resources.ApplyResources(this.mnuTxtBox, "mnuTxtBox");
            this.mnuTxtBox.BackgroundImage = null;
            this.mnuTxtBox.Font = null;
            this.mnuTxtBox.Name = "mnuTxtBox";
            // 
            // stBar
            // 
            this.stBar.AccessibleDescription = null;
            this.stBar.AccessibleName = null;
            resources.ApplyResources(this.stBar, "stBar");
            this.stBar.BackgroundImage = null;
            this.stBar.Font = null;
            this.stBar.Name = "stBar";
            this.stBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.stPan,
            this.stCon});
            this.stBar.ShowPanels = true;
            this.stBar.SizingGrip = false;
            // 
            // stPan
            // 
            resources.ApplyResources(this.stPan, "stPan");
            this.stPan.Icon = null;
            // 
            // stCon
            // 
            resources.ApplyResources(this.stCon, "stCon");
            this.stCon.Icon = null;
            // 
            // Clock
            // 
            this.Clock.Enabled = true;
            this.Clock.Interval = 10000;
            this.Clock.Tick += new System.EventHandler(this.Timer_Tick);
            // 
            // label1
            // 
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Font = null;
            this.label1.Name = "label1";
            // 
            // RemoteControlForm
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbDevices);
            this.Controls.Add(this.mnuTxtBox);
            this.Controls.Add(this.stBar);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = null;
            this.Menu = this.mainMenu1;
            this.Name = "RemoteControlForm";
            this.Load += new System.EventHandler(this.RemoteControlForm_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.RemoteControlForm_KeyUp);
            ((System.ComponentModel.ISupportInitialize)(this.stPan)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.stCon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Le main
        /// </summary>
        static void Main() {

            // Runs the message loop on this thread until the form is closed.
            System.Windows.Forms.Application.Run(new RemoteControlForm());
        }

        /// <summary>
        /// Chargement de l'application
        /// </summary>
        private void RemoteControlForm_Load(object sender, System.EventArgs e) {

            voix = new SpeechLib.SpVoiceClass();
            
            // Constructing ServiceBT already sets up the radio and posts a status message; as this
            // runs on the UI thread, Status sets the panel directly.
            ServBT = new ServiceBT(this);
        }

        /// <summary>
        /// Menu Recherche SC
        /// </summary>
        private void mnuSC_Click(object sender, System.EventArgs e) {

            // The Bluetooth search runs on its own thread while the remote search below runs on
            // the UI thread. Its messages reach the status bar through Status. It runs in the
            // background, so that closing the window ends the program.
            Thread RechercheBlueT = new Thread(new ThreadStart(ServBT.RechercheBluetooth));
            RechercheBlueT.IsBackground = true;
            
            RechercheBlueT.Start();
            
            try {
            
                // Clearing first keeps remotes from an earlier search out of this search's count.
                wmc.Clear();
                Status("Recherche Wiimote dans le système");
                // This runs on the UI thread, so the window does not repaint until it returns;
                // when no remote is found it throws, the message goes to the status bar, and the
                // count check below picks the text box message.
                wmc.FindAllWiimotes();

            } catch (WiimoteNotFoundException wex) {

                Status("Aucune Wiimote trouvée ! " + wex.Message);

            }
            // The loop writes the same status and text once per remote: with two remotes, the
            // panel shows the count 2 twice and the text box ends on the found message.
            if (wmc.Count > 0) {
                
                foreach (Wiimote wiimote in wmc) {
            
                    try {

                        Status("Wiimote connectée (" + wmc.Count + ")");
                    
                    } catch (Exception ex) {
            
                        MessageBox.Show("Cannot find a wii remote: " + ex.Message);
                    }
                    this.mnuTxtBox.Text = "Wiimote Found. Connecting.";
                }
            }
            else {
            
                this.mnuTxtBox.Text = "Wiimote Not Found. Shit.";
            }
        }

        /// <summary>
        /// Menu Recherche
        /// </summary>
        private void mnuSearch_Click(object sender, System.EventArgs e) {

            // Bound to a copy of the list, so that each click reads it afresh.
            cmbDevices.DisplayMember = "DeviceName";
            cmbDevices.DataSource = ServBT.getListeClient().Clone();
        }

        /// <summary>
        /// Menu Connect
        /// </summary>
        private void mnuConnect_Click(object sender, System.EventArgs e) {

            // SelectedValue is null when nothing is selected or the list was never bound, and the
            // click then does nothing.
            if (cmbDevices.SelectedValue != null) {

                try {

                    // Removing the combo box hides the choice once a device is picked; the
                    // background turns green, or salmon if this step throws.
                    this.Controls.Remove(this.cmbDevices);
                    this.BackColor = Color.PaleGreen;
                    this.Focus();

                } catch {

                    this.BackColor = Color.Salmon;
                }

                // A separate collection is searched here, so this click leaves wmc and the
                // combined search's result unchanged; a WiimoteNotFoundException just leaves it
                // empty.
                WiimoteCollection wc = new WiimoteCollection();

                try {

                    wc.FindAllWiimotes();

                } catch (WiimoteNotFoundException) { }
                
                if (wc.Count > 0) {

                    mnuTxtBox.Text = "QQch";
                
                }
                else {
                    
                    mnuTxtBox.Text = "Et merde";
                }
            }
        }

        /// <summary>
        /// Menu Close
        /// </summary>
        private void mnuClose_Click(object sender, System.EventArgs e) {
            this.Close();        
        }

        private void RemoteControlForm_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
        
        }

        /// <summary>
        /// Delegate
        /// </summary>
        private delegate void InvokeStatus(string message);

        /// <summary>
        /// Permet d'afficher les messages d'états
        /// </summary>
        public void Status(string message) {

            // When called from the search thread, BeginInvoke followed by EndInvoke blocks the
            // caller until the UI thread has set the text. The UI thread must not wait on that
            // thread, or both would block. Once the window is closed, the message is dropped.
            if (this.InvokeRequired) {
                
                // The delegate points back at this method, so when the UI thread runs it,
                // InvokeRequired is false and the else branch sets the text.
                InvokeStatus iStatus = new InvokeStatus(Status);
                try {
                    this.EndInvoke(this.BeginInvoke(iStatus, new object[] { message }));
                } catch (InvalidOperationException) { }
            
            } else {
                
                this.stPan.Text = message;
            }
        }

        /// <summary>
        /// Horloge
        /// </summary>
        private void Timer_Tick(object sender, System.EventArgs eArgs) {
            
            // The check ties the handler to Clock, the only timer wired to it.
            if (sender == this.Clock) {

                int cpt = 0;
                
                // ServBT is created in RemoteControlForm_Load. Its list exists even when no radio was
                // found. A copy is counted, as the search thread may add to the list meanwhile.
                foreach (BluetoothDeviceInfo conn in this.ServBT.getListeClient().ToArray()) {
                    
                    // Refresh reloads the device's state so that Connected shows the present link;
                    // for example, three listed devices of which one is linked give "Connecté :
                    // 1".
                    conn.Refresh();
                    
                    if (conn.Connected) {
                        cpt++;
                    }
                }

                stCon.Text = "Connecté : " + cpt;
            }
        }
        #endregion
    }

    /// <summary>
    /// Service Bluetooth
    /// </summary>
    public class ServiceBT {
        
        /// <summary>
        /// Holds the result of the most recent discovery and is replaced by each search.
        /// </summary>
        private BluetoothDeviceInfo[] bdi;
        
        /// <summary>
        /// Stays null when setting up the radio threw, which makes RechercheBluetooth return at
        /// once.
        /// </summary>
        private BluetoothClient bc;

        private System.Collections.ArrayList listeClientBT;

        /// <summary>
        /// The form whose Status receives every message from this class.
        /// </summary>
        private RemoteControlForm FormeAppelante;

        #region Méthodes
        public ServiceBT(RemoteControlForm r) {
            
            FormeAppelante = r;
            DemarrerBluetooth();
        }
        
        /// <summary>
        /// Returns the shared list itself, not a copy; the form copies it before enumerating, with
        /// Clone or ToArray, because the search thread may add to it.
        /// </summary>
        public System.Collections.ArrayList getListeClient() {
            
            return listeClientBT;
        }
        
        private void Status(string message) {
            
            FormeAppelante.Status(message);
        }
        
        private void DemarrerBluetooth() {
            
            try  {
                
                // If there is no primary radio or setting the mode fails, the exception skips
                // creating bc, which then stays null.
                BluetoothRadio.PrimaryRadio.Mode = RadioMode.Discoverable;
                bc = new BluetoothClient();
                Status("BlueTooth en marche");

            }  catch (Exception) {
                
                Status("BlueTooth introuvable");
            }
            
            // The list is created outside the try so that getListeClient never returns null, even
            // without a radio. It is shared by the search thread and the UI thread.
            listeClientBT = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList());
        }

        // One search at a time: a search started meanwhile waits for this one to end.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void RechercheBluetooth() {

            if (bc == null) {

                Status("BlueTooth introuvable");
                return;
            }

            // Discovery with a limit of 10 devices blocks this background thread until it ends,
            // and the cursor is reset afterwards.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Status("Recherche périphériques Bluetooth en cours ...");
            bdi = bc.DiscoverDevices(10);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // Aucun client
            if (bdi.Length == 0) {
    
                Status("Aucun client BT trouvé");

            } else {
            
                // Each device is tried in turn; an exception from one is reported and the loop
                // goes on to the next.
                for (int i = 0; i < bdi.Length; i++) {
                   
                    try {
                    
                        ConnecterClientBT(bdi[i]);

                    } catch (Exception ex) {
                        
                        Status("Connexion impossible : " + ex.Message);
                    }
                }

                // The list holds every remote linked so far, not only in this search, so one
                // linked earlier keeps this message from showing.
                if (this.getListeClient().Count == 0) {
                    
                    Status("Aucune Wiimote trouvée");
                }
            }
        }

        /// <summary>
        /// Acts only on a device whose name equals the name compared below and that is not yet
        /// connected; any other device is passed over.
        /// </summary>
        private void ConnecterClientBT(BluetoothDeviceInfo clientBT) {

            // Rafraîchissement info appareil
            clientBT.Refresh();
            
            if ((clientBT.DeviceName == "Nintendo RVL-CNT-01") && (!clientBT.Connected)) {

                // A device that already lists installed services is removed from the system's
                // known devices before it is enabled again.
                if (clientBT.InstalledServices.Length != 0) {
                    
                    Status("Suppression Wiimote mémorisée");
                    BluetoothSecurity.RemoveDevice(clientBT.DeviceAddress);
                }

                Status("Connexion Wiimote en cours ...");
                // Enabling the human interface device service asks the system to link the device
                // as an input device.
                clientBT.SetServiceState(BluetoothService.HumanInterfaceDevice, true);

                // Contains is checked first so that an entry equal to one already listed is not
                // added a second time.
                if (!listeClientBT.Contains(clientBT)) {
                    
                    listeClientBT.Add(clientBT);
                }

                Status("Fin connexion");
            }
        }
        #endregion
    }
}
