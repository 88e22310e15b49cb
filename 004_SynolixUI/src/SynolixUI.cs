/*
 * Hosts a small, always-on-top, normally hidden status window for a card-reader dispatcher,
 * reading its switches from appSettings and reacting to dispatcher events. The constructor reads
 * configuration, hides tab headers, starts hidden and calls CreateDispatcher. The dispatcher then
 * drives the window through StateUpdated, WriteLog and Faulted. OnStateUpdated shows the window,
 * sets the status text and queues ReHide on a pool thread to hide it again after a delay, with the
 * shared _stopIt flag able to stop that hide. Token retrieval copies the result to the clipboard
 * and starts a timer that later clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace SynolixUI
{
    public partial class SynolixUI : Form
    {
        #region vars

        /// <summary>
        /// Win32 system-command message and its minimize and maximize codes, matched in WndProc to
        /// turn the title-bar buttons into hide-to-tray and log-panel toggles.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_MINIMIZE = 0xF020;

        /// <summary>
        /// Receives the form's controls in CreateDispatcher and raises the events this form
        /// handles; it is replaced each time a fault triggers CreateDispatcher.
        /// </summary>
        private SynolixDispatcher _disp;
        /// <summary>
        /// Writes dispatcher log lines into txtLog, which stays hidden until the maximize command
        /// shows it.
        /// </summary>
        private TextBoxWriter _messages;
        /// <summary>
        /// Clears the displayed token and the clipboard after the tokenClearTime delay; most device
        /// states stop it so a stale token is wiped as soon as a new transaction state arrives.
        /// </summary>
        private System.Windows.Forms.Timer _clearToken;

        /// <summary>
        /// Raw appSettings strings; a feature is switched off only when its value is exactly
        /// "false" (case-sensitive), so a missing key leaves it on.
        /// </summary>
        private string _enableSystemTrayIcon;
        private bool _displaySystemTrayIcon;
        private string intervalSetting;
        private NotifyIcon notifyIcon;
        private string popDown;
        private string winTitle;
        private string _loglevel;
        private string _showTokenButton;
        private string _showResetButton;
        private string _showLanes;
        private string _showRbaWrite;
        private string _showConfigButton;

        /// <summary>
        /// Read by ReHide after its sleep; true cancels the pending hide. AwaitingSwipe and Error
        /// set it, Finished and Closed clear it, and other states leave it unchanged.
        /// </summary>
        private bool _stopIt;
        /// <summary>
        /// Set only for the duration of btnTokenTest_Click so btnGetToken_Click fetches a test
        /// token instead of a real one.
        /// </summary>
        private bool fake;

        /// <summary>
        /// Optional StartX/StartY pixel values, parsed and range-checked in GetStartLocation each
        /// time the window is placed.
        /// </summary>
        private string _startX;
        private string _startY;

        #endregion vars

        /// <summary>
        /// Reads appSettings, hides the configured controls, starts minimized and hidden, then
        /// connects the dispatcher; CreateDispatcher must come after InitializeComponent because it
        /// passes the designer's controls to the dispatcher.
        /// </summary>
        public SynolixUI()
        {
            InitializeComponent();

            _enableSystemTrayIcon = ConfigurationManager.AppSettings.Get("enableSystemTrayIcon");
            _displaySystemTrayIcon = true;

            // Only the exact string "false" disables the tray icon; null or any other value keeps
            // it.
            if ("false".Equals(_enableSystemTrayIcon))
            {
                _displaySystemTrayIcon = false;
            }

            // Without the tray icon, PopFromTray is never wired, so the window appears only
            // through dispatcher state updates.
            if (_displaySystemTrayIcon)
            {
                SetUpTrayIcon();
            }
            this.PerformLayout();

            intervalSetting = ConfigurationManager.AppSettings.Get("tokenClearTime");
            popDown = ConfigurationManager.AppSettings.Get("hideTime");
            winTitle = ConfigurationManager.AppSettings.Get("windowTitle");
            _loglevel = ConfigurationManager.AppSettings.Get("logLevel");
            _startX = ConfigurationManager.AppSettings.Get("StartX");
            _startY = ConfigurationManager.AppSettings.Get("StartY");

            _showTokenButton = ConfigurationManager.AppSettings.Get("showTokenButton");
            if ("false".Equals(_showTokenButton)) { btnGetToken.Visible = false; }

            _showResetButton = ConfigurationManager.AppSettings.Get("showCancelButton");
            if ("false".Equals(_showResetButton)) { btnReset.Visible = false; }

            _showLanes = ConfigurationManager.AppSettings.Get("showLanes");
            if ("false".Equals(_showLanes)) { laneSpinner.Visible = false; }

            _showRbaWrite = ConfigurationManager.AppSettings.Get("showFileWriteButton");
            if ("false".Equals(_showRbaWrite)) { btnWrite.Visible = false; }

            _showConfigButton = ConfigurationManager.AppSettings.Get("showConfigButton");
            if ("false".Equals(_showConfigButton)) { btnShowConfig.Visible = false; }

            // A missing windowTitle key yields null from AppSettings.Get, leaving the title empty.
            this.Text = winTitle;
            _clearToken = new System.Windows.Forms.Timer();    

            // Flat buttons with a 0x1 fixed item size make the tab headers effectively invisible,
            // so pages change only through SelectTab calls in code.
            tabs.Appearance = TabAppearance.FlatButtons;
            tabs.ItemSize = new Size(0, 1);
            tabs.SizeMode = TabSizeMode.Fixed;

            _messages = new TextBoxWriter(txtLog);

            UpdateLabel("Ready", Color.Blue);

            // The form starts minimized and hidden; it is shown later by OnStateUpdated or a tray
            // click.
            WindowState = FormWindowState.Minimized;
            Hide();

            CreateDispatcher();
        }

        /// <summary>
        /// Builds a new dispatcher around the form's controls, subscribes the three handlers and
        /// attempts a connection, setting the indicator image and both labels from the boolean
        /// result; the lambda parameter f is this form.
        /// </summary>
        private void CreateDispatcher()
        {
            _disp = new SynolixDispatcher(btn_connected, lblConnected, pictureBox1, lblStatus,btnUSD,btnForeign, laneSpinner,chkDCCPrompting, btnWrite, pbWrite); 
            
            _disp.StateUpdated   += OnStateUpdated;
            _disp.WriteLog       += OnWriteLog;
            _disp.Faulted        += OnFault;
            // A false return only paints the disconnected state; no retry is made here.
            if (!_disp.InitiateConnection())
            {

                this.Invoke(f => f.btn_connected.BackgroundImage = global::SynolixUI.Properties.Resources.redsmall);
                this.Invoke(f => f.lblConnected.Text = "Disconnected");
                this.Invoke(f => f.lblStatus.Text = "Not Active");
            }
            else
            {
                this.Invoke(f => f.btn_connected.BackgroundImage = global::SynolixUI.Properties.Resources.greensmall);
                this.Invoke(f => f.lblConnected.Text = "Connected");
                this.Invoke(f => f.lblStatus.Text = "Ready");
            }
        }

        /// <summary>
        /// Logs the fault as an error and rebuilds the dispatcher and connection from scratch
        /// through CreateDispatcher.
        /// </summary>
        private void OnFault(object sender, EventArgs eventArgs)
        {
            OnWriteLog(LogLevel.Error,"Connection error!");
            CreateDispatcher();
        }

        /// <summary>
        /// The log level is not consulted here; every message is appended through the
        /// TextBoxWriter.
        /// </summary>
        private void OnWriteLog(LogLevel logLevel, string s)
        {
            this.Invoke(f => f._messages.WriteLine(s));
        }

        /// <summary>
        /// Maps each DeviceState to a status message and colour and resets token, progress and
        /// currency controls as that state requires. Every state except Finished restores and shows
        /// the window; all states reposition it.
        /// </summary>
        private void OnStateUpdated(DeviceState deviceState)
        {

            this.Invoke(l =>
            {
                if (deviceState != DeviceState.Finished)
                    l.WindowState = FormWindowState.Normal;
                l.Location = GetStartLocation();
                if (deviceState != DeviceState.Finished)
                    l.Show();
            });

            switch (deviceState)
            {
                // Finished and Closed both reset the progress bar and queue a delayed hide;
                // Finished passes false so the window state is not restored before hiding, Closed
                // passes true.
                case DeviceState.Finished:                                                                        
                    // Clearing _stopIt lets the queued ReHide actually hide the window when its
                    // sleep ends.
                    _stopIt = false;
                    this.Invoke(f => f.pbWrite.Visible=false);
                    this.Invoke(f => f.pbWrite.Value = 0);
                    ThreadPool.QueueUserWorkItem(i => ReHide(false));
                    break;
                case DeviceState.Closed:
                    _stopIt = false;
                    this.Invoke(f => f.pbWrite.Visible= false);
                    this.Invoke(f => f.pbWrite.Value = 0);
                    ThreadPool.QueueUserWorkItem(i => ReHide(true));
                    break;
                // Setting _stopIt keeps any ReHide still sleeping from hiding the window while the
                // customer is expected to swipe.
                case DeviceState.AwaitingSwipe:                                                                   
                    _stopIt = true;
                    // Stopping the clear timer and blanking the token and copied labels keeps an
                    // earlier token from showing during a new transaction.
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Please Swipe or Enter Card", Color.Green);
                    break;
                case DeviceState.Processing:                                                                      
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Processing", Color.DarkCyan);
                    break;
                case DeviceState.Error:                                                                           
                    _stopIt = true;
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Error", Color.Red);
                    break;
                // Terminal outcomes such as Approved, Declined, TimeOut and BadRequest also hide
                // the USD/foreign currency buttons that the dispatcher may have shown.
                case DeviceState.Approved:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Approved", Color.Blue);
                    this.Invoke(f => f.btnUSD.Visible = false);
                    this.Invoke(f => f.btnForeign.Visible = false);
                    break;                                                   
                case DeviceState.Declined:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Declined", Color.Red);
                    this.Invoke(f => f.btnUSD.Visible = false);
                    this.Invoke(f => f.btnForeign.Visible = false);
                    break;
                case DeviceState.AwaitingTip:                                                                    
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Awaiting Tip", Color.DarkCyan);
                    break;
                case DeviceState.AwaitingSignature:                                                              
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Awaiting Signature", Color.DarkCyan);
                    break;                                          
                case DeviceState.DCCNotify:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("DCC Eligible", Color.DarkCyan);
                    break;
                case DeviceState.ChipDecline:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Card Error, Retry or Key In", Color.Red);
                    break;
                case DeviceState.OfflineApproval:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Thank You", Color.Blue);
                    break;
                case DeviceState.BadRead:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Bad Read, Retry or Key In", Color.Red);
                    break;
                case DeviceState.TimeOut:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Timeout, Please Retry", Color.Red);
                    this.Invoke(f => f.btnUSD.Visible = false);
                    this.Invoke(f => f.btnForeign.Visible = false);
                    break;
                case DeviceState.BadRequest:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Device Error, Bad Request - Retry", Color.Red);
                    this.Invoke(f => f.btnUSD.Visible = false);
                    this.Invoke(f => f.btnForeign.Visible = false);
                    break;
                case DeviceState.InternalError:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Internal Error", Color.Red);
                    break;
                case DeviceState.BankErr:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Bank Error", Color.Red);
                    break;
                case DeviceState.UserCancel:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("User Canceled", Color.Red);
                    break;
                case DeviceState.OperatorCancel:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Operator Canceled", Color.Red);
                    break;
                // Token states leave the clear timer running, since it was just started by
                // btnGetToken_Click to wipe the token later.
                case DeviceState.TokenAvailable:
                    UpdateLabel("Token Available", Color.Blue);                                                 
                    break;
                case DeviceState.Completed:
                    UpdateLabel("Completed", Color.Blue);
                    break;
                // Reuses lblCopied to report connectivity when the test-token path returns a
                // token.
                case DeviceState.TestTokenAvailable:
                    UpdateLabel("Test Token Available", Color.Blue);
                    this.Invoke(f => f.lblCopied.Visible = true);
                    this.Invoke(f => f.lblCopied.Text = "Connectivity Confirmed");
                    break;
                case DeviceState.TokenError:
                    UpdateLabel("Token Error", Color.Red);
                    break;
                case DeviceState.ProcessorTimeOut:
                    UpdateLabel("Processor Time Out, Retry", Color.Red);
                    break;
                // DeviceBusy shows the write progress bar; Finished or Closed hide it again and
                // reset its value to 0.
                case DeviceState.DeviceBusy:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("CARD READER BUSY", Color.Red);
                    this.Invoke(f => f.pbWrite.Visible = true);
                    break;
                case DeviceState.Inaccessable:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("PROCESSOR INACCESSIBLE", Color.Red);
                    break;
                case DeviceState.InaccessableRetry:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Processor Inaccessible, Retry", Color.Red);
                    break;
                case DeviceState.NoDevice:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("NO DEVICE", Color.Red);
                    break;
                case DeviceState.LaneTimeout:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Device Timeout, Retry", Color.Red);
                    break;
                case DeviceState.DCCDeclined:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("DCC Declined by Customer", Color.Red);
                    break;
                case DeviceState.NoP2PE:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("P2PE DEVICE NOT DETECTED!", Color.Red);
                    break;
                case DeviceState.RemoveCard:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Remove Card and Try Again", Color.Red);
                    break;
                case DeviceState.NoDCC:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("DCC ERROR, USING USD", Color.Red);
                    break;
                case DeviceState.Premature:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Card Removed Prematurely", Color.Red);
                    break;
                case DeviceState.ErrorRetry:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Error, Try Again", Color.Red);
                    break;
                case DeviceState.VoiceAuthRequired:
                    if (_clearToken != null)
                        _clearToken.Stop();
                    UpdateLabel("Voice Auth Required", Color.Red); 
                    break;
                // States without a case also blank the token labels before showing the generic
                // error.
                default:
                    this.Invoke(f => f.lblToken.Text = "");
                    this.Invoke(f => f.lblCopied.Visible = false);
                    UpdateLabel("Unknown Error, Try Again", Color.Red);
                    break;
            }
        }

        /// <summary>
        /// Re-applies the designer's size, position, font and alignment on every call because
        /// lblStatus is also handed to the dispatcher, then sets the text; a null colour falls back
        /// to the form's ForeColor.
        /// </summary>
        private void UpdateLabel(string text, Color? color = null)
        {
            lblStatus.Invoke(l =>
                {
                    l.Size = new Size(288, 22);
                    l.Location = new Point(17, 42);
                    l.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                    l.TextAlign = ContentAlignment.TopCenter;
                    l.Text = text;
                    l.ForeColor = color ?? ForeColor;
                }
            );
        }

        /// <summary>
        /// Fetches a token synchronously from the dispatcher with the button disabled, shows it,
        /// copies it to the clipboard when appropriate and arms the clear timer.
        /// </summary>
        private void btnGetToken_Click(object sender, EventArgs e)
        {
            lblToken.Visible = false;
            lblCopied.Visible = false;
            lblCopied.Text = "Token has been copied to your clipboard";
            btnGetToken.Enabled = false;

            string token;
            if (!fake)
                token = _disp.GetTokenFromSynolix();
            else
                token = _disp.GetTestTokenFromSynolix();
            
            btnGetToken.Enabled = true;
            // An empty or whitespace result returns before the timer is armed, so nothing is
            // scheduled for clearing.
            if (string.IsNullOrWhiteSpace(token))
                return;

            // A result shorter than 16 characters is shown but not copied, and lblCopied is made
            // visible with blank text.
            if (token.Length < 16)
            {
                lblToken.Text = token;
                lblToken.Visible = true;
                lblCopied.Visible = true;
                lblCopied.Text = "";
                lblCopied.Text = "";
            }
            else
            {
                lblToken.Text = token;
                lblToken.Visible = true;
                // A "No Device Attached" reply is shown but the clipboard is cleared instead of
                // receiving it.
                if (token.Contains("No Device Attached"))
                {
                    Clipboard.Clear();
                    lblCopied.Visible = false;
                }
                else
                {
                    Clipboard.SetText(token);
                    lblCopied.Visible = true;
                }
            }
            //set the timer for clearing the token off the screen & copied version off of the system clipboard.
            int popInterval;
            // A missing or non-numeric tokenClearTime parses to 0 and falls back to 120 seconds;
            // for example "30" gives an Interval of 30000 ms.
            Int32.TryParse(intervalSetting, out popInterval);
            if (popInterval == 0)
                popInterval = 120;
            _clearToken.Interval = popInterval * 1000;
            _clearToken.Tick += _clearToken_Tick;
            _clearToken.Enabled = true;
            // Stop followed by Start restarts the countdown from the full interval even when the
            // timer was already running.
            _clearToken.Stop();
            _clearToken.Start();
        }

        /// <summary>
        /// Fires once per armed period: resets the status, blanks the token, empties the clipboard
        /// and disables the timer until the next token request.
        /// </summary>
        private void _clearToken_Tick(object sender, EventArgs e)
        {
            //clear the token & copied clipboard and hide the token textbox...
            UpdateLabel("Ready", Color.Blue);
            lblToken.Text = "";
            Clipboard.Clear();
            lblCopied.Visible = false;
            _clearToken.Stop();
            _clearToken.Enabled = false;
        }
        /// <summary>
        /// Loads the dispatcher's key/value configuration into the list and switches to the
        /// settings page; a null result leaves the current page and list unchanged.
        /// </summary>
        private void btnShowConfig_Click(object sender, EventArgs e)
        {

            Cursor.Current = Cursors.WaitCursor;
            KeyValuePair<string, string>[] settings = _disp.GetConfig();
            if (settings != null)
            {
                lvSettings.Items.Clear();
                lvSettings.Items.AddRange(settings
                .Select(x => new ListViewItem(new string[] { x.Key, x.Value }))
                .ToArray());
                tabs.SelectTab(tabSettings);
            }
            Cursor.Current = Cursors.Default;
        }
        
        /// <summary>
        /// Returns to the main page; btnTokenTest_Click also calls this to leave settings after its
        /// test.
        /// </summary>
        private void btnCloseSettings_Click(object sender, EventArgs e)
        {
            tabs.SelectTab(tabProxy);
        }

        #region Form operations

        /// <summary>
        /// Added to the window class style so the title-bar close button is disabled and the user
        /// cannot close the form from there.
        /// </summary>
        private const int CP_NOCLOSE_BUTTON = 0x200;
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams myCp = base.CreateParams;
                myCp.ClassStyle = myCp.ClassStyle | CP_NOCLOSE_BUTTON;
                return myCp;
            }
        }

        /// <summary>
        /// Intercepts title-bar system commands: minimize hides the window instead of minimizing
        /// and maximize toggles the log panel instead of maximizing; both return without calling
        /// the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                switch ((int)m.WParam)
                {
                    case SC_MINIMIZE:
                        Hide();
                        return;
                    case SC_MAXIMIZE:
                        // Showing the log grows the client height from 160 to 346 so the anchored
                        // message group gets room; hiding it restores the designer size.
                        txtLog.Visible = !txtLog.Visible;

                        if (txtLog.Visible)
                        {
                            ClientSize = new Size(345, 346);
                            lblCopied.Location = new Point(15, 83);
                            lblToken.Location = new Point(17, 65);
                        }
                        else
                        {
                            ClientSize = new Size(345, 160);
                            lblCopied.Location = new Point(15, 83);
                            lblToken.Location = new Point(17, 65);
                        }
                        return;
                }
            }

            base.WndProc(ref m);
        }
        #endregion Form operations

        #region System Tray Support

        /// <summary>
        /// Creates a tray icon whose click restores the window through PopFromTray; its texts take
        /// whatever winTitle holds when this runs.
        /// </summary>
        private void SetUpTrayIcon()
        {
            notifyIcon = new NotifyIcon();
            notifyIcon.BalloonTipText = winTitle;
            notifyIcon.BalloonTipTitle = winTitle;
            notifyIcon.Text = winTitle;
            notifyIcon.Icon = Properties.Resources.WPPIcon;
            notifyIcon.Visible = true;
            notifyIcon.Click += new EventHandler(PopFromTray);
        }

        /// <summary>
        /// Chooses where the window appears on the screen that contains its current location, using
        /// StartX/StartY when both parse and fall inside the working area, otherwise the
        /// bottom-right corner.
        /// </summary>
        private Point GetStartLocation()
        {
            Screen windowSpot = Screen.FromPoint(Location);
            System.Drawing.Point startPoint = windowSpot.WorkingArea.Location;

            //Convert X&Y variables to integer values
            int customStartPointX = 0;
            int customStartPointY = 0;

            //Look for Custom start location
            bool customStart = !string.IsNullOrEmpty(_startX)
                               && Int32.TryParse(_startX, out customStartPointX)
                               && customStartPointX >= 0
                               && customStartPointX < windowSpot.WorkingArea.Right
                               && !string.IsNullOrEmpty(_startY)
                               && Int32.TryParse(_startY, out customStartPointY)
                               && customStartPointY >= 0
                               && customStartPointY < windowSpot.WorkingArea.Bottom;

            if (customStart)
            {
                //if it does exist, apply it to new point
                startPoint = new Point(customStartPointX, customStartPointY);

            }
            else
            {
                //Default Location is the (Bottom corner of screen) - (window height/width)
                startPoint = new Point(windowSpot.WorkingArea.Right - this.Width,
                        windowSpot.WorkingArea.Bottom - this.Height);

            }
            return startPoint;
        }
        /// <summary>
        /// Tray click handler: restores the normal state, repositions and shows the window.
        /// </summary>
        private void PopFromTray(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Location = GetStartLocation();
            this.PerformLayout();
            Show();
        }
        /// <summary>
        /// Sets the normal state and start location before base.OnLoad so the first display uses
        /// the computed position.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            
            Location = GetStartLocation();
            this.PerformLayout();

            base.OnLoad(e);
        }
        /// <summary>
        /// Runs on a thread-pool thread, sleeps for the hideTime delay, then hides the window and
        /// resets the status, write button and currency buttons unless _stopIt was set meanwhile.
        /// It takes an object so it can serve as a WaitCallback; a null state, as from
        /// btnReset_Click, means true.
        /// </summary>
        private void ReHide(object newState)
        {
            if (newState == null)
            {
                newState = true;
            }
            bool show = (bool)newState;
                            
            int hideInterval;
            // A missing or non-numeric hideTime parses to 0 and falls back to 3 seconds.
            Int32.TryParse(popDown, out hideInterval);
            if (hideInterval == 0)
                hideInterval = 3;
            Thread.Sleep(hideInterval * 1000);
            // _stopIt is checked only once, after the full sleep, so a state that sets it during
            // the wait cancels this hide.
            if (_stopIt == false)
            {
                this.Invoke(l =>
                {
                    if (show)
                        l.WindowState = FormWindowState.Normal;
                    l.Location = GetStartLocation();
                    l.Hide();

                    UpdateLabel("Ready", Color.Blue);
                    // Re-enables the write button that btnWrite_Click disabled.
                    btnWrite.Enabled = true;
                    btnForeign.Visible = false;
                    btnUSD.Visible = false;
                });
            }
        }
        #endregion System Tray Support

        /// <summary>
        /// Answers the dispatcher's currency prompt with false, reports the button's caption as the
        /// currency used and hides both currency buttons.
        /// </summary>
        private void btnUSD_Click(object sender, EventArgs e)
        {
            _disp.SendDCCAnswer(false);
            UpdateLabel("Currency used: " + btnUSD.Text, Color.Blue);
            btnForeign.Visible = false;
            btnUSD.Visible = false;
        }

        /// <summary>
        /// Same as btnUSD_Click but answers true for the foreign currency.
        /// </summary>
        private void btnForeign_Click(object sender, EventArgs e)
        {
            _disp.SendDCCAnswer(true);
            UpdateLabel("Currency used: " + btnForeign.Text, Color.Blue);
            btnForeign.Visible = false;
            btnUSD.Visible = false;
        }

        /// <summary>
        /// Resets the device and queues ReHide with a null state, which it treats as true.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            _disp.ResetTheDevice();
            ThreadPool.QueueUserWorkItem(ReHide);
        }

        /// <summary>
        /// Runs the token flow in test mode by raising fake around a direct call to
        /// btnGetToken_Click, clears the clipboard so the test token is not left there, and returns
        /// to the main page.
        /// </summary>
        private void btnTokenTest_Click(object sender, EventArgs e)
        {
            fake = true;
            btnGetToken_Click(sender,e);
            Clipboard.Clear();
            fake = false;
            btnCloseSettings_Click(sender, e);
            Clipboard.Clear();
        }

        /// <summary>
        /// Disables the write button until ReHide re-enables it, starts the device write through
        /// the dispatcher and switches to the main page where the progress bar lives.
        /// </summary>
        private void btnWrite_Click(object sender, EventArgs e)
        {
            this.Invoke(l =>
            {
                btnWrite.Enabled = false;
            });
            _disp.InitiateRBAWrite();
            tabs.SelectTab(tabProxy);
        }

        /// <summary>
        /// A checked box tells the dispatcher not to ignore DCC (false) and an unchecked box tells
        /// it to ignore DCC (true); the box starts checked in the designer.
        /// </summary>
        private void chkDCCPrompting_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox chk = new CheckBox();
            chk = (CheckBox)sender;
            if (chk.CheckState == CheckState.Checked)
                _disp.BatchDCCIgnore(false);
            else
                _disp.BatchDCCIgnore(true);
        }
    }
}
