namespace Outreach.Local.App {
    public sealed partial class MainForm {
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.brandHeader = new BrandHeader();
            this.topPanel = new System.Windows.Forms.Panel();
            this.btnDiscover = new System.Windows.Forms.Button();
            this.btnConnectAll = new System.Windows.Forms.Button();
            this.btnDisconnectAll = new System.Windows.Forms.Button();
            this.btnSetAllClocks = new System.Windows.Forms.Button();
            this.btnClearGrid = new System.Windows.Forms.Button();
            this.btnExport = new System.Windows.Forms.Button();
            this.btnStopLive = new System.Windows.Forms.Button();
            this.lblLiveFile = new System.Windows.Forms.Label();
            this.btnHelp = new System.Windows.Forms.Button();
            this.controlPanel = new System.Windows.Forms.Panel();
            this.lblSelected = new System.Windows.Forms.Label();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.btnBeeper = new System.Windows.Forms.Button();
            this.btnBoxSettings = new System.Windows.Forms.Button();
            this.btnZeroPoints = new System.Windows.Forms.Button();
            this.btnAllPoints = new System.Windows.Forms.Button();
            this.lblPointsSince = new System.Windows.Forms.Label();
            this.btnQueryClock = new System.Windows.Forms.Button();
            this.btnSetClock = new System.Windows.Forms.Button();
            this.tipRtc = new System.Windows.Forms.ToolTip();
            this.btnRewind = new System.Windows.Forms.Button();
            this.btnStopRewind = new System.Windows.Forms.Button();
            this.lblRtc = new System.Windows.Forms.Label();
            this.tabs = new BrandTabControl();
            this.tabReaders = new System.Windows.Forms.TabPage();
            this.tabScoring = new System.Windows.Forms.TabPage();
            this.tlpScoring = new System.Windows.Forms.TableLayoutPanel();
            this.tabSettings = new System.Windows.Forms.TabPage();
            this.grpGeneral = new System.Windows.Forms.GroupBox();
            this.chkRememberBoxes = new System.Windows.Forms.CheckBox();
            this.chkChipCodesInHex = new System.Windows.Forms.CheckBox();
            this.btnClearReads = new System.Windows.Forms.Button();
            this.lblStoredReads = new System.Windows.Forms.Label();
            this.chkServeRace = new System.Windows.Forms.CheckBox();
            this.lblServeNote = new System.Windows.Forms.Label();
            this.lblServePort = new System.Windows.Forms.Label();
            this.numServePort = new System.Windows.Forms.NumericUpDown();
            this.lblServeAddress = new System.Windows.Forms.Label();
            this.lblHexNote = new System.Windows.Forms.Label();
            this.lblRememberNote = new System.Windows.Forms.Label();
            this.chkAdvanced = new System.Windows.Forms.CheckBox();
            this.lblAdvancedNote = new System.Windows.Forms.Label();
            this.pnlAdvanced = new System.Windows.Forms.Panel();
            this.tlpBoxes = new System.Windows.Forms.TableLayoutPanel();
            this.grpRemote = new System.Windows.Forms.GroupBox();
            this.chkRemoteSettings = new System.Windows.Forms.CheckBox();
            this.pnlRemoteBody = new System.Windows.Forms.Panel();
            this.grpLocal = new System.Windows.Forms.GroupBox();
            this.chkLocalSettings = new System.Windows.Forms.CheckBox();
            this.lblLocalState = new System.Windows.Forms.Label();
            this.pnlLocalBody = new System.Windows.Forms.Panel();
            this.lblSqlServer = new System.Windows.Forms.Label();
            this.txtSqlServer = new System.Windows.Forms.TextBox();
            this.lblSqlDatabase = new System.Windows.Forms.Label();
            this.txtSqlDatabase = new System.Windows.Forms.TextBox();
            this.rbSqlWindowsAuth = new System.Windows.Forms.RadioButton();
            this.rbSqlAuth = new System.Windows.Forms.RadioButton();
            this.lblSqlUser = new System.Windows.Forms.Label();
            this.txtSqlUser = new System.Windows.Forms.TextBox();
            this.lblSqlPassword = new System.Windows.Forms.Label();
            this.txtSqlPassword = new System.Windows.Forms.TextBox();
            this.lblSqlProcedure = new System.Windows.Forms.Label();
            this.txtSqlProcedure = new System.Windows.Forms.TextBox();
            this.chkSqlReaderAntenna = new System.Windows.Forms.CheckBox();
            this.chkSqlPushLive = new System.Windows.Forms.CheckBox();
            this.btnSqlTest = new System.Windows.Forms.Button();
            this.btnSqlScripts = new System.Windows.Forms.Button();
            this.btnSqlPushNow = new System.Windows.Forms.Button();
            this.btnSqlPushSelection = new System.Windows.Forms.Button();
            this.lblSqlResult = new System.Windows.Forms.Label();
            this.grpLocalTiming = new TimingServerPanel("Local timing server", "http://192.168.1.20:5115");
            this.grpCloudTiming = new TimingServerPanel("Cloud timing server", "https://timing.example.com");
            this.grpField = new FieldPanel();
            this.grpRaceScreen = new System.Windows.Forms.GroupBox();
            this.grpScoring = new ScoringPanel();
            this.layout = new System.Windows.Forms.TableLayoutPanel();
            this.lblRemoteHeading = new System.Windows.Forms.Label();
            this.lblRemoteServer = new System.Windows.Forms.Label();
            this.lblUser = new System.Windows.Forms.Label();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.btnSignIn = new System.Windows.Forms.Button();
            this.lblSignInState = new System.Windows.Forms.Label();
            this.lblAddMac = new System.Windows.Forms.Label();
            this.txtAddMac = new System.Windows.Forms.TextBox();
            this.btnAddMac = new System.Windows.Forms.Button();
            this.lstRemoteDevices = new System.Windows.Forms.ListBox();
            this.btnRemoveMac = new System.Windows.Forms.Button();
            this.gridSlots = new System.Windows.Forms.DataGridView();
            this.gridPoints = new System.Windows.Forms.DataGridView();
            this.lvReads = new System.Windows.Forms.ListView();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.lblStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblPaths = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblUpdate = new System.Windows.Forms.ToolStripStatusLabel();
            ((System.ComponentModel.ISupportInitialize)(this.gridSlots)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPoints)).BeginInit();
            this.topPanel.SuspendLayout();
            this.controlPanel.SuspendLayout();
            this.layout.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // topPanel
            // 
            this.topPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.topPanel.Height = 44;
            this.topPanel.BackColor = Brand.Mist;
            this.topPanel.Controls.Add(this.lblLiveFile);
            this.topPanel.Controls.Add(this.btnStopLive);
            this.topPanel.Controls.Add(this.btnExport);
            this.topPanel.Controls.Add(this.btnHelp);
            this.topPanel.Controls.Add(this.btnClearGrid);
            this.topPanel.Controls.Add(this.btnSetAllClocks);
            this.topPanel.Controls.Add(this.btnDisconnectAll);
            this.topPanel.Controls.Add(this.btnConnectAll);
            this.topPanel.Controls.Add(this.btnDiscover);
            // 
            // btnDiscover
            // 
            this.btnDiscover.Text = "Discover";
            this.btnDiscover.Click += this.OnDiscoverClicked;
            // 
            // btnConnectAll
            // 
            this.btnConnectAll.Text = "Connect all";
            this.btnConnectAll.Click += this.OnConnectAllClicked;
            // 
            // btnDisconnectAll
            // 
            this.btnDisconnectAll.Text = "Stop all";
            this.btnDisconnectAll.Click += this.OnDisconnectAllClicked;
            // 
            // btnSetAllClocks
            // 
            this.btnSetAllClocks.Text = "Set all clocks...";
            this.btnSetAllClocks.Click += this.OnSetAllClocksClicked;
            // 
            // btnClearGrid
            // 
            this.btnClearGrid.Text = "Clear grid";
            this.btnClearGrid.Click += this.OnClearGridClicked;
            // 
            // btnExport
            // 
            this.btnExport.Text = "Export...";
            this.btnExport.Click += this.OnExportClicked;
            // 
            // btnHelp
            // 
            this.btnHelp.Text = "Help";
            this.btnHelp.Click += this.OnHelpClicked;
            // 
            // btnStopLive
            // 
            this.btnStopLive.Text = "Stop live file";
            this.btnStopLive.Visible = false;
            this.btnStopLive.Click += this.OnStopLiveClicked;
            // 
            // lblLiveFile
            // 
            this.lblLiveFile.AutoSize = true;
            this.lblLiveFile.Location = new System.Drawing.Point(920, 13);
            this.lblLiveFile.Visible = false;
            // 
            // controlPanel
            // 
            this.controlPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlPanel.BackColor = Brand.Paper;
            this.controlPanel.Controls.Add(this.lblPointsSince);
            this.controlPanel.Controls.Add(this.btnAllPoints);
            this.controlPanel.Controls.Add(this.btnZeroPoints);
            this.controlPanel.Controls.Add(this.lblRtc);
            this.controlPanel.Controls.Add(this.btnStopRewind);
            this.controlPanel.Controls.Add(this.btnRewind);
            this.controlPanel.Controls.Add(this.btnSetClock);
            this.controlPanel.Controls.Add(this.btnQueryClock);
            this.controlPanel.Controls.Add(this.btnBoxSettings);
            this.controlPanel.Controls.Add(this.btnBeeper);
            this.controlPanel.Controls.Add(this.btnStop);
            this.controlPanel.Controls.Add(this.btnStart);
            this.controlPanel.Controls.Add(this.lblSelected);
            // 
            // lblSelected
            // 
            this.lblSelected.Text = "No reader selected";
            // 
            // btnStart
            // 
            this.btnStart.Text = "►  Start";
            this.btnStart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStart.BackColor = Brand.Green;
            this.btnStart.ForeColor = Brand.OnInk;
            this.btnStart.FlatAppearance.BorderColor = Brand.GreenDark;
            this.btnStart.Click += this.OnStartClicked;
            // 
            // btnStop
            // 
            this.btnStop.Text = "■  Stop";
            this.btnStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStop.BackColor = Brand.Red;
            this.btnStop.ForeColor = Brand.OnInk;
            this.btnStop.FlatAppearance.BorderColor = Brand.RedDark;
            this.btnStop.Click += this.OnStopClicked;
            // 
            // btnBeeper
            // 
            this.btnBeeper.Text = "♪  Beeper";
            this.btnBeeper.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBeeper.Click += this.OnBeeperClicked;
            // 
            // btnBoxSettings
            // 
            this.btnBoxSettings.Text = "⚙  Box settings...";
            this.btnBoxSettings.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnBoxSettings.Click += this.OnBoxSettingsClicked;
            // 
            // btnQueryClock
            // 
            this.btnQueryClock.Text = "Query Clock";
            this.btnQueryClock.Click += this.OnQueryClockClicked;
            // 
            // btnSetClock
            // 
            this.btnSetClock.Text = "Set clock...";
            this.btnSetClock.Click += this.OnSetClockClicked;
            // 
            // btnRewind
            // 
            this.btnRewind.Text = "Rewind...";
            this.btnRewind.Click += this.OnRewindClicked;
            // 
            // btnStopRewind
            // 
            this.btnStopRewind.Text = "Stop rewind";
            this.btnStopRewind.Click += this.OnStopRewindClicked;
            // 
            // lblRtc
            // 
            this.lblRtc.Text = "RTC: -";
            // 
            // btnZeroPoints
            // 
            this.btnZeroPoints.Text = "Clear table";
            this.btnZeroPoints.Click += this.OnZeroPointsClicked;
            // 
            // btnAllPoints
            // 
            this.btnAllPoints.Text = "Show all";
            this.btnAllPoints.Click += this.OnAllPointsClicked;
            // 
            // lblPointsSince
            // 
            this.lblPointsSince.AutoSize = true;
            // 
            // tabs
            // 
            this.tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabs.TabPages.Add(this.tabReaders);
            this.tabs.TabPages.Add(this.tabSettings);
            // 
            // tabReaders
            // 
            this.tabReaders.Text = "Readers";
            this.tabReaders.UseVisualStyleBackColor = false;
            this.tabReaders.BackColor = Brand.Paper;
            this.tabReaders.Controls.Add(this.layout);
            // 
            // tabScoring
            // 
            this.tabScoring.Text = "Scoring";
            this.tabScoring.UseVisualStyleBackColor = false;
            this.tabScoring.BackColor = Brand.Mist;
            this.tabScoring.Padding = new System.Windows.Forms.Padding(12);
            this.tabScoring.AutoScroll = true;
            this.tabScoring.Controls.Add(this.tlpScoring);
            // 
            // tlpScoring
            // 
            this.tlpScoring.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpScoring.AutoSize = true;
            this.tlpScoring.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpScoring.ColumnCount = 1;
            this.tlpScoring.RowCount = 3;
            this.tlpScoring.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpScoring.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpScoring.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpScoring.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpScoring.Controls.Add(this.grpField, 0, 0);
            this.tlpScoring.Controls.Add(this.grpScoring, 0, 1);
            this.tlpScoring.Controls.Add(this.grpRaceScreen, 0, 2);
            // 
            // tabSettings
            // 
            this.tabSettings.Text = "Settings";
            this.tabSettings.UseVisualStyleBackColor = false;
            this.tabSettings.BackColor = Brand.Mist;
            this.tabSettings.Padding = new System.Windows.Forms.Padding(12);
            // The size the page's anchored groups were placed for; without it they are anchored to an
            // empty page and run past its edges.
            this.tabSettings.Size = new System.Drawing.Size(760, 588);
            this.tabSettings.Controls.Add(this.pnlAdvanced);
            this.tabSettings.Controls.Add(this.lblAdvancedNote);
            this.tabSettings.Controls.Add(this.chkAdvanced);
            this.tabSettings.Controls.Add(this.grpGeneral);
            ////
            //// grpGeneral
            ////
            this.grpGeneral.Text = "General";
            this.grpGeneral.Location = new System.Drawing.Point(12, 8);
            this.grpGeneral.Size = new System.Drawing.Size(736, 190);
            this.grpGeneral.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.grpGeneral.Controls.Add(this.chkRememberBoxes);
            this.grpGeneral.Controls.Add(this.lblRememberNote);
            this.grpGeneral.Controls.Add(this.chkChipCodesInHex);
            this.grpGeneral.Controls.Add(this.lblHexNote);
            this.grpGeneral.Controls.Add(this.btnClearReads);
            this.grpGeneral.Controls.Add(this.lblStoredReads);
            ////
            //// chkRememberBoxes
            ////
            this.chkRememberBoxes.Text = "Remember readers between sessions";
            this.chkRememberBoxes.AutoSize = true;
            this.chkRememberBoxes.Location = new System.Drawing.Point(12, 24);
            this.chkRememberBoxes.CheckedChanged += this.OnRememberBoxesChanged;
            //// lblRememberNote
            ////
            this.lblRememberNote.Text = "The grid opens with the readers set up last time, ready to connect. Turn this off to start with an empty grid; the readers are kept and come back if you turn it on again.";
            this.lblRememberNote.AutoSize = true;
            this.lblRememberNote.MaximumSize = new System.Drawing.Size(660, 0);
            this.lblRememberNote.Location = new System.Drawing.Point(30, 48);
            this.lblRememberNote.ForeColor = System.Drawing.SystemColors.GrayText;
            ////
            //// chkChipCodesInHex
            ////
            this.chkChipCodesInHex.Text = "Output chip code in HEX (only changes over LAN connections)";
            this.chkChipCodesInHex.AutoSize = true;
            this.chkChipCodesInHex.Location = new System.Drawing.Point(12, 74);
            this.chkChipCodesInHex.CheckedChanged += this.OnChipCodesInHexChanged;
            //// lblHexNote
            ////
            this.lblHexNote.Text = "Sent to each reader over the network as it connects. Readers on a dongle are left alone. The same tag reads 27522009 in decimal and 1A3F3D9 in hex.";
            this.lblHexNote.AutoSize = true;
            this.lblHexNote.MaximumSize = new System.Drawing.Size(660, 0);
            this.lblHexNote.Location = new System.Drawing.Point(30, 98);
            this.lblHexNote.ForeColor = System.Drawing.SystemColors.GrayText;
            ////
            //// btnClearReads
            ////
            this.btnClearReads.Text = "Clear stored reads...";
            this.btnClearReads.Location = new System.Drawing.Point(12, 130);
            this.btnClearReads.Width = 160;
            this.btnClearReads.Height = 26;
            this.btnClearReads.Click += this.OnClearReadsClicked;
            ////
            //// lblStoredReads
            ////
            this.lblStoredReads.AutoSize = true;
            this.lblStoredReads.MaximumSize = new System.Drawing.Size(660, 0);
            this.lblStoredReads.Location = new System.Drawing.Point(182, 136);
            this.lblStoredReads.ForeColor = System.Drawing.SystemColors.GrayText;
            // 
            // grpRaceScreen
            // 
            this.grpRaceScreen.Text = "Race screen";
            this.grpRaceScreen.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.grpRaceScreen.Margin = new System.Windows.Forms.Padding(12, 4, 12, 8);
            this.grpRaceScreen.Controls.Add(this.chkServeRace);
            this.grpRaceScreen.Controls.Add(this.lblServeNote);
            this.grpRaceScreen.Controls.Add(this.lblServePort);
            this.grpRaceScreen.Controls.Add(this.numServePort);
            this.grpRaceScreen.Controls.Add(this.lblServeAddress);
            // 
            // chkServeRace
            // 
            this.chkServeRace.Text = "Serve the race to phones and tablets on this network";
            this.chkServeRace.AutoSize = true;
            this.chkServeRace.Location = new System.Drawing.Point(12, 24);
            this.chkServeRace.CheckedChanged += this.OnServeRaceChanged;
            // 
            // lblServeNote
            // 
            this.lblServeNote.Text = "For scoring with no internet. A browser cannot talk to a timing box, so this machine serves the reads to any device on the same network. Read only.";
            this.lblServeNote.AutoSize = true;
            this.lblServeNote.MaximumSize = new System.Drawing.Size(660, 0);
            this.lblServeNote.Location = new System.Drawing.Point(30, 48);
            this.lblServeNote.ForeColor = System.Drawing.SystemColors.GrayText;
            // 
            // lblServePort
            // 
            this.lblServePort.Text = "Port";
            this.lblServePort.AutoSize = true;
            this.lblServePort.Location = new System.Drawing.Point(30, 84);
            // 
            // numServePort
            // 
            this.numServePort.Location = new System.Drawing.Point(70, 80);
            this.numServePort.Width = 80;
            this.numServePort.Minimum = 1;
            this.numServePort.Maximum = 65535;
            this.numServePort.Value = 8080;
            this.numServePort.ValueChanged += this.OnServeRaceChanged;
            // 
            // lblServeAddress
            // 
            this.lblServeAddress.Text = string.Empty;
            this.lblServeAddress.AutoSize = true;
            this.lblServeAddress.MaximumSize = new System.Drawing.Size(560, 0);
            this.lblServeAddress.Location = new System.Drawing.Point(170, 84);
            this.lblServeAddress.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F, System.Drawing.FontStyle.Bold);
            // 
            // chkAdvanced
            // 
            this.chkAdvanced.Text = "Advanced settings";
            this.chkAdvanced.AutoSize = true;
            this.chkAdvanced.Location = new System.Drawing.Point(16, 228);
            this.chkAdvanced.CheckedChanged += this.OnAdvancedChanged;
            // 
            // lblAdvancedNote
            // 
            this.lblAdvancedNote.Text = "Outreach cloud account, boxes added by MAC address, and pushing reads to a scoring database. Anything already set up keeps working while this is off.";
            this.lblAdvancedNote.AutoSize = true;
            this.lblAdvancedNote.MaximumSize = new System.Drawing.Size(560, 0);
            this.lblAdvancedNote.Location = new System.Drawing.Point(34, 252);
            this.lblAdvancedNote.ForeColor = System.Drawing.SystemColors.GrayText;
            // 
            // pnlAdvanced
            // 
            this.pnlAdvanced.Location = new System.Drawing.Point(0, 296);
            this.pnlAdvanced.Size = new System.Drawing.Size(760, 292);
            this.pnlAdvanced.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.pnlAdvanced.AutoScroll = true;
            this.pnlAdvanced.Visible = false;
            this.pnlAdvanced.Controls.Add(this.tlpBoxes);
            // 
            // tlpBoxes
            // 
            this.tlpBoxes.Dock = System.Windows.Forms.DockStyle.Top;
            this.tlpBoxes.AutoSize = true;
            this.tlpBoxes.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tlpBoxes.ColumnCount = 1;
            this.tlpBoxes.RowCount = 4;
            this.tlpBoxes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpBoxes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBoxes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBoxes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBoxes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpBoxes.Controls.Add(this.grpLocalTiming, 0, 0);
            this.tlpBoxes.Controls.Add(this.grpCloudTiming, 0, 1);
            this.tlpBoxes.Controls.Add(this.grpRemote, 0, 2);
            this.tlpBoxes.Controls.Add(this.grpLocal, 0, 3);
            ////
            //// grpRemote
            ////
            this.grpRemote.Text = "Podium Lite Server";
            this.grpRemote.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.grpRemote.Margin = new System.Windows.Forms.Padding(12, 8, 12, 4);
            this.grpRemote.Controls.Add(this.chkRemoteSettings);
            this.grpRemote.Controls.Add(this.lblRemoteServer);
            this.grpRemote.Controls.Add(this.pnlRemoteBody);
            ////
            //// chkRemoteSettings
            ////
            this.chkRemoteSettings.Text = "Show settings";
            this.chkRemoteSettings.AutoSize = true;
            this.chkRemoteSettings.Location = new System.Drawing.Point(12, 24);
            this.chkRemoteSettings.CheckedChanged += this.OnSettingsBoxToggled;
            ////
            //// lblRemoteServer
            ////
            this.lblRemoteServer.Text = "Not configured";
            this.lblRemoteServer.AutoSize = true;
            this.lblRemoteServer.Location = new System.Drawing.Point(140, 25);
            this.lblRemoteServer.ForeColor = System.Drawing.SystemColors.GrayText;
            ////
            //// pnlRemoteBody
            ////
            this.pnlRemoteBody.Location = new System.Drawing.Point(8, 48);
            this.pnlRemoteBody.Size = new System.Drawing.Size(684, 292);
            this.pnlRemoteBody.Visible = false;
            this.pnlRemoteBody.Controls.Add(this.btnRemoveMac);
            this.pnlRemoteBody.Controls.Add(this.lstRemoteDevices);
            this.pnlRemoteBody.Controls.Add(this.btnAddMac);
            this.pnlRemoteBody.Controls.Add(this.txtAddMac);
            this.pnlRemoteBody.Controls.Add(this.lblAddMac);
            this.pnlRemoteBody.Controls.Add(this.lblSignInState);
            this.pnlRemoteBody.Controls.Add(this.btnSignIn);
            this.pnlRemoteBody.Controls.Add(this.txtPassword);
            this.pnlRemoteBody.Controls.Add(this.lblPassword);
            this.pnlRemoteBody.Controls.Add(this.txtUser);
            this.pnlRemoteBody.Controls.Add(this.lblUser);
            this.lblRemoteHeading.Visible = false;

            // lblUser
            this.lblUser.Text = "Outreach user";
            this.lblUser.AutoSize = true;
            this.lblUser.Location = new System.Drawing.Point(8, 12);
            this.txtUser.Location = new System.Drawing.Point(112, 8);
            this.txtUser.Width = 180;

            // lblPassword
            this.lblPassword.Text = "Password";
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(8, 44);
            this.txtPassword.Location = new System.Drawing.Point(112, 40);
            this.txtPassword.Width = 180;
            this.txtPassword.UseSystemPasswordChar = true;
            this.btnSignIn.Text = "Sign in";
            this.btnSignIn.Location = new System.Drawing.Point(304, 38);
            this.btnSignIn.Size = new System.Drawing.Size(90, 28);
            this.btnSignIn.Click += this.OnSignInClicked;
            this.lblSignInState.Text = "Not signed in";
            this.lblSignInState.AutoSize = true;
            this.lblSignInState.Location = new System.Drawing.Point(404, 44);

            // lblAddMac
            this.lblAddMac.Text = "Add box by MAC";
            this.lblAddMac.AutoSize = true;
            this.lblAddMac.Location = new System.Drawing.Point(8, 76);
            this.txtAddMac.Location = new System.Drawing.Point(112, 72);
            this.txtAddMac.Width = 180;
            this.btnAddMac.Text = "Add";
            this.btnAddMac.Location = new System.Drawing.Point(304, 70);
            this.btnAddMac.Size = new System.Drawing.Size(90, 28);
            this.btnAddMac.Click += this.OnAddMacClicked;
            this.lstRemoteDevices.Location = new System.Drawing.Point(112, 104);
            this.lstRemoteDevices.Size = new System.Drawing.Size(282, 110);
            this.lstRemoteDevices.IntegralHeight = false;
            this.btnRemoveMac.Text = "Remove";
            this.btnRemoveMac.Location = new System.Drawing.Point(404, 104);
            this.btnRemoveMac.Size = new System.Drawing.Size(90, 28);
            this.btnRemoveMac.Click += this.OnRemoveMacClicked;
            ////
            //// grpLocal
            ////
            this.grpLocal.Text = "3rd Party Server";
            this.grpLocal.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.grpLocal.Margin = new System.Windows.Forms.Padding(12, 4, 12, 8);
            this.grpLocal.Controls.Add(this.chkLocalSettings);
            this.grpLocal.Controls.Add(this.lblLocalState);
            this.grpLocal.Controls.Add(this.pnlLocalBody);
            ////
            //// chkLocalSettings
            ////
            this.chkLocalSettings.Text = "Show settings";
            this.chkLocalSettings.AutoSize = true;
            this.chkLocalSettings.Location = new System.Drawing.Point(12, 24);
            this.chkLocalSettings.CheckedChanged += this.OnSettingsBoxToggled;
            ////
            //// lblLocalState
            ////
            this.lblLocalState.Text = "Not configured";
            this.lblLocalState.AutoSize = true;
            this.lblLocalState.Location = new System.Drawing.Point(140, 25);
            this.lblLocalState.ForeColor = System.Drawing.SystemColors.GrayText;
            ////
            //// pnlLocalBody
            ////
            this.pnlLocalBody.Location = new System.Drawing.Point(8, 48);
            this.pnlLocalBody.Size = new System.Drawing.Size(684, 330);
            this.pnlLocalBody.Visible = false;
            this.pnlLocalBody.Controls.Add(this.lblSqlServer);
            this.pnlLocalBody.Controls.Add(this.txtSqlServer);
            this.pnlLocalBody.Controls.Add(this.lblSqlDatabase);
            this.pnlLocalBody.Controls.Add(this.txtSqlDatabase);
            this.pnlLocalBody.Controls.Add(this.rbSqlWindowsAuth);
            this.pnlLocalBody.Controls.Add(this.rbSqlAuth);
            this.pnlLocalBody.Controls.Add(this.lblSqlUser);
            this.pnlLocalBody.Controls.Add(this.txtSqlUser);
            this.pnlLocalBody.Controls.Add(this.lblSqlPassword);
            this.pnlLocalBody.Controls.Add(this.txtSqlPassword);
            this.pnlLocalBody.Controls.Add(this.lblSqlProcedure);
            this.pnlLocalBody.Controls.Add(this.txtSqlProcedure);
            this.pnlLocalBody.Controls.Add(this.chkSqlReaderAntenna);
            this.pnlLocalBody.Controls.Add(this.chkSqlPushLive);
            this.pnlLocalBody.Controls.Add(this.btnSqlTest);
            this.pnlLocalBody.Controls.Add(this.btnSqlScripts);
            this.pnlLocalBody.Controls.Add(this.btnSqlPushNow);
            this.pnlLocalBody.Controls.Add(this.btnSqlPushSelection);
            this.pnlLocalBody.Controls.Add(this.lblSqlResult);

            // lblSqlServer
            this.lblSqlServer.Text = "Server";
            this.lblSqlServer.AutoSize = true;
            this.lblSqlServer.Location = new System.Drawing.Point(8, 12);
            this.txtSqlServer.Location = new System.Drawing.Point(112, 8);
            this.txtSqlServer.Width = 200;
            this.txtSqlServer.Leave += this.OnSqlSettingChanged;

            // lblSqlDatabase
            this.lblSqlDatabase.Text = "Database";
            this.lblSqlDatabase.AutoSize = true;
            this.lblSqlDatabase.Location = new System.Drawing.Point(8, 44);
            this.txtSqlDatabase.Location = new System.Drawing.Point(112, 40);
            this.txtSqlDatabase.Width = 200;
            this.txtSqlDatabase.Leave += this.OnSqlSettingChanged;

            // rbSqlWindowsAuth
            this.rbSqlWindowsAuth.Text = "Windows account";
            this.rbSqlWindowsAuth.AutoSize = true;
            this.rbSqlWindowsAuth.Location = new System.Drawing.Point(112, 72);
            this.rbSqlWindowsAuth.Checked = true;
            this.rbSqlWindowsAuth.CheckedChanged += this.OnSqlAuthChanged;
            this.rbSqlAuth.Text = "SQL sign in";
            this.rbSqlAuth.AutoSize = true;
            this.rbSqlAuth.Location = new System.Drawing.Point(260, 72);

            // lblSqlUser
            this.lblSqlUser.Text = "User";
            this.lblSqlUser.AutoSize = true;
            this.lblSqlUser.Location = new System.Drawing.Point(8, 104);
            this.txtSqlUser.Location = new System.Drawing.Point(112, 100);
            this.txtSqlUser.Width = 200;
            this.txtSqlUser.Leave += this.OnSqlSettingChanged;

            // lblSqlPassword
            this.lblSqlPassword.Text = "Password";
            this.lblSqlPassword.AutoSize = true;
            this.lblSqlPassword.Location = new System.Drawing.Point(8, 136);
            this.txtSqlPassword.Location = new System.Drawing.Point(112, 132);
            this.txtSqlPassword.Width = 200;
            this.txtSqlPassword.UseSystemPasswordChar = true;
            this.txtSqlPassword.Leave += this.OnSqlSettingChanged;

            // lblSqlProcedure
            this.lblSqlProcedure.Text = "Procedure";
            this.lblSqlProcedure.AutoSize = true;
            this.lblSqlProcedure.Location = new System.Drawing.Point(8, 168);
            this.txtSqlProcedure.Location = new System.Drawing.Point(112, 164);
            this.txtSqlProcedure.Width = 200;
            this.txtSqlProcedure.Leave += this.OnSqlSettingChanged;

            // chkSqlReaderAntenna
            this.chkSqlReaderAntenna.Text = "Procedure takes reader and antenna numbers";
            this.chkSqlReaderAntenna.AutoSize = true;
            this.chkSqlReaderAntenna.Location = new System.Drawing.Point(112, 196);
            this.chkSqlReaderAntenna.CheckedChanged += this.OnSqlSettingChanged;

            // chkSqlPushLive
            this.chkSqlPushLive.Text = "Send reads to this database as they arrive";
            this.chkSqlPushLive.AutoSize = true;
            this.chkSqlPushLive.Location = new System.Drawing.Point(112, 220);
            this.chkSqlPushLive.CheckedChanged += this.OnSqlSettingChanged;

            // btnSqlTest
            this.btnSqlTest.Text = "Test connection";
            this.btnSqlTest.Location = new System.Drawing.Point(112, 248);
            this.btnSqlTest.Size = new System.Drawing.Size(130, 28);
            this.btnSqlTest.Click += this.OnSqlTestClicked;
            this.btnSqlScripts.Text = "Table and procedure...";
            this.btnSqlScripts.Location = new System.Drawing.Point(250, 248);
            this.btnSqlScripts.Size = new System.Drawing.Size(160, 28);
            this.btnSqlScripts.Click += this.OnSqlScriptsClicked;

            // btnSqlPushNow
            this.btnSqlPushNow.Text = "Send everything outstanding";
            this.btnSqlPushNow.Location = new System.Drawing.Point(112, 282);
            this.btnSqlPushNow.Size = new System.Drawing.Size(190, 28);
            this.btnSqlPushNow.Click += this.OnSqlPushNowClicked;
            this.btnSqlPushSelection.Text = "Send a selection...";
            this.btnSqlPushSelection.Location = new System.Drawing.Point(310, 282);
            this.btnSqlPushSelection.Size = new System.Drawing.Size(140, 28);
            this.btnSqlPushSelection.Click += this.OnSqlPushSelectionClicked;

            // lblSqlResult
            this.lblSqlResult.AutoSize = false;
            this.lblSqlResult.Location = new System.Drawing.Point(8, 312);
            this.lblSqlResult.Size = new System.Drawing.Size(660, 34);
            this.lblSqlResult.ForeColor = System.Drawing.SystemColors.GrayText;
            // 
            // layout
            // 
            this.layout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layout.ColumnCount = 1;
            this.layout.RowCount = 4;
            this.layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 268F));
            this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 70F));
            this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 132F));
            this.layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.layout.Controls.Add(this.gridSlots, 0, 0);
            this.layout.Controls.Add(this.controlPanel, 0, 1);
            this.layout.Controls.Add(this.gridPoints, 0, 2);
            this.layout.Controls.Add(this.lvReads, 0, 3);
            // 
            // gridSlots
            // 
            this.gridSlots.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridSlots.AllowUserToAddRows = false;
            this.gridSlots.AllowUserToDeleteRows = false;
            this.gridSlots.AllowUserToResizeRows = false;
            this.gridSlots.RowHeadersVisible = false;
            this.gridSlots.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.gridSlots.MultiSelect = false;
            this.gridSlots.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2;
            this.gridSlots.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            this.gridSlots.RowTemplate.Height = 28;
            this.gridSlots.CellEndEdit += this.OnSlotCellEndEdit;
            this.gridSlots.CellContentClick += this.OnSlotActionClicked;
            this.gridSlots.AllowDrop = true;
            this.gridSlots.MouseDown += this.OnSlotMouseDown;
            this.gridSlots.MouseMove += this.OnSlotMouseMove;
            this.gridSlots.DragOver += this.OnSlotDragOver;
            this.gridSlots.DragDrop += this.OnSlotDragDrop;

            AddTextColumn(this.gridSlots, ColumnSlotNumber, "#", 34, readOnly: true);
            AddIconColumn(this.gridSlots, ColumnTransport, "Link", 50);
            AddTextColumn(this.gridSlots, ColumnDevice, "Device", 80, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnAddress, "Address/Port", 130, readOnly: false);
            AddTextColumn(this.gridSlots, ColumnTimingPoint, "Timing point", 150, readOnly: false);
            AddTextColumn(this.gridSlots, ColumnState, "State", 140, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnReaderMode, "Mode", 80, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnClock, "Box clock", 150, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnBoxType, "Type", 80, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnRelay, "Relay", 170, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnReads, "Reads", 70, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnLastRead, "Last read", 115, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnBeat, "Beat", 60, readOnly: true);
            AddTextColumn(this.gridSlots, ColumnBattery, "Battery", 70, readOnly: true);
            var action = new System.Windows.Forms.DataGridViewButtonColumn();
            action.Name = ColumnAction;
            action.HeaderText = "Connect";
            action.Width = 100;
            action.UseColumnTextForButtonValue = false;
            action.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.gridSlots.Columns.Add(action);
            // 
            // gridPoints
            // 
            this.gridPoints.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridPoints.AllowUserToAddRows = false;
            this.gridPoints.AllowUserToDeleteRows = false;
            this.gridPoints.ReadOnly = true;
            this.gridPoints.RowHeadersVisible = false;
            this.gridPoints.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridPoints.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None;
            AddTextColumn(this.gridPoints, ColumnTimingPoint, "Timing point", 180, readOnly: true);
            AddTextColumn(this.gridPoints, "boxes", "Boxes", 70, readOnly: true);
            AddTextColumn(this.gridPoints, ColumnReads, "Reads", 90, readOnly: true);
            AddTextColumn(this.gridPoints, "chips", "Unique chips", 100, readOnly: true);
            AddTextColumn(this.gridPoints, "last", "Last read", 130, readOnly: true);
            // 
            // lvReads
            // 
            this.lvReads.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvReads.View = System.Windows.Forms.View.Details;
            this.lvReads.VirtualMode = true;
            this.lvReads.FullRowSelect = true;
            this.lvReads.HideSelection = false;
            this.lvReads.Columns.Add("Received", 90);
            this.lvReads.Columns.Add("Device", 75);
            this.lvReads.Columns.Add("Timing point", 130);
            this.lvReads.Columns.Add("Record", 80);
            this.lvReads.Columns.Add("Chip", 110);
            this.lvReads.Columns.Add("Reader time", 175);
            this.lvReads.Columns.Add("Antenna", 70);
            this.lvReads.Columns.Add("RSSI", 55);
            this.lvReads.Columns.Add("Note", 120);
            this.lvReads.RetrieveVirtualItem += this.OnRetrieveVirtualItem;
            // 
            // statusStrip
            // 
            this.statusStrip.Items.Add(this.lblStatus);
            this.statusStrip.Items.Add(this.lblPaths);
            this.statusStrip.Items.Add(this.lblUpdate);
            this.lblStatus.Text = "Ready";
            this.lblPaths.Text = string.Empty;
            this.lblUpdate.Text = string.Empty;
            this.lblUpdate.Visible = false;
            this.lblUpdate.IsLink = true;
            this.lblUpdate.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.lblUpdate.Click += this.OnUpdateNoticeClicked;
            this.lblPaths.Spring = true;
            this.lblPaths.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1480, 780);
            this.Controls.Add(this.tabs);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.topPanel);
            this.Controls.Add(this.brandHeader);
            this.MinimumSize = new System.Drawing.Size(1000, 620);
            this.Text = "GarvoTix";
            ((System.ComponentModel.ISupportInitialize)(this.gridSlots)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridPoints)).EndInit();
            this.topPanel.ResumeLayout(false);
            this.topPanel.PerformLayout();
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.layout.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

            Theme.Apply(this);
            Theme.Primary(this.btnHelp);
        }

        private System.ComponentModel.IContainer components;
        private BrandHeader brandHeader;
        private System.Windows.Forms.Panel topPanel;
        private System.Windows.Forms.Button btnDiscover;
        private System.Windows.Forms.Button btnConnectAll;
        private System.Windows.Forms.Button btnDisconnectAll;
        private System.Windows.Forms.Button btnSetAllClocks;
        private System.Windows.Forms.Button btnClearGrid;
        private System.Windows.Forms.Button btnExport;
        private System.Windows.Forms.Button btnStopLive;
        private System.Windows.Forms.Label lblLiveFile;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.Panel controlPanel;
        private System.Windows.Forms.Label lblSelected;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.Button btnBeeper;
        private System.Windows.Forms.Button btnBoxSettings;
        private System.Windows.Forms.Button btnZeroPoints;
        private System.Windows.Forms.Button btnAllPoints;
        private System.Windows.Forms.Label lblPointsSince;
        private System.Windows.Forms.Button btnQueryClock;
        private System.Windows.Forms.Button btnSetClock;
        private System.Windows.Forms.ToolTip tipRtc;
        private System.Windows.Forms.Button btnRewind;
        private System.Windows.Forms.Button btnStopRewind;
        private System.Windows.Forms.Label lblRtc;
        private BrandTabControl tabs;
        private System.Windows.Forms.TabPage tabReaders;
        private System.Windows.Forms.TabPage tabScoring;
        private System.Windows.Forms.TableLayoutPanel tlpScoring;
        private System.Windows.Forms.TabPage tabSettings;
        private System.Windows.Forms.GroupBox grpGeneral;
        private System.Windows.Forms.CheckBox chkRememberBoxes;
        private System.Windows.Forms.CheckBox chkChipCodesInHex;
        private System.Windows.Forms.Button btnClearReads;
        private System.Windows.Forms.Label lblStoredReads;
        private System.Windows.Forms.CheckBox chkServeRace;
        private System.Windows.Forms.Label lblServeNote;
        private System.Windows.Forms.Label lblServePort;
        private System.Windows.Forms.NumericUpDown numServePort;
        private System.Windows.Forms.Label lblServeAddress;
        private System.Windows.Forms.Label lblHexNote;
        private System.Windows.Forms.Label lblRememberNote;
        private System.Windows.Forms.CheckBox chkAdvanced;
        private System.Windows.Forms.Label lblAdvancedNote;
        private System.Windows.Forms.Panel pnlAdvanced;
        private System.Windows.Forms.TableLayoutPanel tlpBoxes;
        private System.Windows.Forms.GroupBox grpRemote;
        private System.Windows.Forms.CheckBox chkRemoteSettings;
        private System.Windows.Forms.Panel pnlRemoteBody;
        private System.Windows.Forms.GroupBox grpLocal;
        private System.Windows.Forms.CheckBox chkLocalSettings;
        private System.Windows.Forms.Label lblLocalState;
        private System.Windows.Forms.Panel pnlLocalBody;
        private System.Windows.Forms.Label lblSqlServer;
        private System.Windows.Forms.TextBox txtSqlServer;
        private System.Windows.Forms.Label lblSqlDatabase;
        private System.Windows.Forms.TextBox txtSqlDatabase;
        private System.Windows.Forms.RadioButton rbSqlWindowsAuth;
        private System.Windows.Forms.RadioButton rbSqlAuth;
        private System.Windows.Forms.Label lblSqlUser;
        private System.Windows.Forms.TextBox txtSqlUser;
        private System.Windows.Forms.Label lblSqlPassword;
        private System.Windows.Forms.TextBox txtSqlPassword;
        private System.Windows.Forms.Label lblSqlProcedure;
        private System.Windows.Forms.TextBox txtSqlProcedure;
        private System.Windows.Forms.CheckBox chkSqlReaderAntenna;
        private System.Windows.Forms.CheckBox chkSqlPushLive;
        private System.Windows.Forms.Button btnSqlTest;
        private System.Windows.Forms.Button btnSqlScripts;
        private System.Windows.Forms.Button btnSqlPushNow;
        private System.Windows.Forms.Button btnSqlPushSelection;
        private System.Windows.Forms.Label lblSqlResult;
        private TimingServerPanel grpLocalTiming;
        private TimingServerPanel grpCloudTiming;
        private FieldPanel grpField;
        private System.Windows.Forms.GroupBox grpRaceScreen;
        private ScoringPanel grpScoring;
        private System.Windows.Forms.TableLayoutPanel layout;
        private System.Windows.Forms.Label lblRemoteHeading;
        private System.Windows.Forms.Label lblRemoteServer;
        private System.Windows.Forms.Label lblUser;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.Button btnSignIn;
        private System.Windows.Forms.Label lblSignInState;
        private System.Windows.Forms.Label lblAddMac;
        private System.Windows.Forms.TextBox txtAddMac;
        private System.Windows.Forms.Button btnAddMac;
        private System.Windows.Forms.ListBox lstRemoteDevices;
        private System.Windows.Forms.Button btnRemoveMac;
        private System.Windows.Forms.DataGridView gridSlots;
        private System.Windows.Forms.DataGridView gridPoints;
        private System.Windows.Forms.ListView lvReads;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel lblStatus;
        private System.Windows.Forms.ToolStripStatusLabel lblPaths;
        private System.Windows.Forms.ToolStripStatusLabel lblUpdate;
    }
}
