using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SynolixUI
{
    /// <summary>
    /// The WCF duplex client of the Synolix agent (client endpoint "SynolixAgent" in the app
    /// config). Requests from the form go to the agent; the agent's callbacks come back here on
    /// WCF threads and update the form's controls or raise the events the form handles.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SynolixDispatcher : ISynolixAgentCallback
    {
        private const int PingInterval = 5000;

        private PictureBox _signature;
        private Label _lblStatus;
        private Button _btnUSD;
        private Button _btnForeign;
        private NumericUpDown _laneSpinner;
        private CheckBox _chkDCCPrompting;
        private ProgressBar _pbWrite;

        private DuplexChannelFactory<ISynolixAgent> _factory;
        private ISynolixAgent _agent;
        private System.Threading.Timer _ping;
        private int _faulted;

        public event Action<DeviceState> StateUpdated;
        public event Action<LogLevel, string> WriteLog;
        public event EventHandler Faulted;

        public SynolixDispatcher(Button btnConnected, Label lblConnected, PictureBox signature, Label lblStatus,
            Button btnUSD, Button btnForeign, NumericUpDown laneSpinner, CheckBox chkDCCPrompting,
            Button btnWrite, ProgressBar pbWrite)
        {
            _signature = signature;
            _lblStatus = lblStatus;
            _btnUSD = btnUSD;
            _btnForeign = btnForeign;
            _laneSpinner = laneSpinner;
            _chkDCCPrompting = chkDCCPrompting;
            _pbWrite = pbWrite;
        }

        /// <summary>
        /// Opens the session with the agent, which keeps this callback for its lanes, and pings it
        /// while connected so a stopped agent faults the channel. False when the agent can't be
        /// reached.
        /// </summary>
        public bool InitiateConnection()
        {
            try
            {
                _factory = new DuplexChannelFactory<ISynolixAgent>(new InstanceContext(this), "SynolixAgent");
                _agent = _factory.CreateChannel();
                ((ICommunicationObject)_agent).Faulted += OnChannelFaulted;
                ((ICommunicationObject)_agent).Open();
                _agent.InitiateConnection(true);
                if (!_chkDCCPrompting.Checked)
                    _agent.BatchIgnoreDCC();
                _ping = new System.Threading.Timer(Ping, null, PingInterval, PingInterval);
                return true;
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, "Agent not reachable: " + e.Message);
                Abort();
                return false;
            }
        }

        public string GetTokenFromSynolix()
        {
            return Call(a => a.GetTokenFromSynolix());
        }

        public string GetTestTokenFromSynolix()
        {
            return Call(a => a.GetTestTokenFromSynolix());
        }

        public KeyValuePair<string, string>[] GetConfig()
        {
            return Call(a => a.GetConfig());
        }

        public void SendDCCAnswer(bool useDCC)
        {
            Send(a => a.UseDCC(useDCC));
        }

        public void ResetTheDevice()
        {
            Send(a => a.ResetDevice((int)_laneSpinner.Value));
        }

        public void InitiateRBAWrite()
        {
            _pbWrite.Invoke(p => { p.Value = 0; p.Visible = true; });
            Send(a => a.ForceRBAFileWrite());
        }

        public void BatchDCCIgnore(bool ignore)
        {
            if (ignore)
                Send(a => a.BatchIgnoreDCC());
            else
                Send(a => a.HonorDCC());
        }

        #region ISynolixAgentCallback

        public void UpdateDeviceState(DeviceState state)
        {
            // A new sale takes the last signature off the status area.
            if (state == DeviceState.AwaitingSwipe)
                _signature.Invoke(p => p.Visible = false);
            StateUpdated?.Invoke(state);
        }

        public void WriteLogEntry(LogLevel level, string log)
        {
            Log(level, log);
        }

        /// <summary>
        /// The blob is the agent's signature text "SCD1:[S]:width:height:x,y;x,y;..." with
        /// "-1,-1" lifting the pen; it is drawn to fit the picture box.
        /// </summary>
        public void UpdateSignature(object blob)
        {
            string[] parts = (blob as string ?? "").Split(':');
            if (parts.Length < 5)
                return;
            float w = Math.Max(1, int.Parse(parts[2])), h = Math.Max(1, int.Parse(parts[3]));
            Size size = _signature.Size;
            float scale = Math.Min(size.Width / w, size.Height / h);
            Bitmap bmp = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                PointF? last = null;
                foreach (string pt in parts[4].Split(';'))
                {
                    string[] xy = pt.Split(',');
                    int x = int.Parse(xy[0]), y = int.Parse(xy[1]);
                    PointF? p = (x == -1 && y == -1) ? (PointF?)null : new PointF(x * scale, y * scale);
                    if (last != null && p != null)
                        g.DrawLine(Pens.Black, last.Value, p.Value);
                    last = p;
                }
            }
            _signature.Invoke(p => { p.Image = bmp; p.Visible = true; });
        }

        /// <summary>
        /// The agent sends the quote lines (sale amount, rate, margin, foreign amount) and, when
        /// the choice is made here rather than on the device, the two currency names for the buttons.
        /// </summary>
        public void DisplayDCC(string[] whatever)
        {
            foreach (string line in whatever)
                Log(LogLevel.Information, line);
            if (whatever.Length >= 4)
                _lblStatus.Invoke(l => l.Text = whatever[3]);
            if (whatever.Length >= 6)
            {
                _btnUSD.Invoke(b => { b.Text = whatever[4]; b.Visible = true; });
                _btnForeign.Invoke(b => { b.Text = whatever[5]; b.Visible = true; });
            }
        }

        public void DisplayFileWriteProgress(int total, int written)
        {
            _pbWrite.Invoke(p =>
            {
                p.Maximum = Math.Max(total, 1);
                p.Value = Math.Min(Math.Max(written, 0), p.Maximum);
                p.Visible = true;
            });
        }

        #endregion ISynolixAgentCallback

        private void Log(LogLevel level, string text)
        {
            WriteLog?.Invoke(level, text);
        }

        /// <summary>
        /// A two-way call runs off the UI thread while the UI keeps pumping, so the agent's
        /// callbacks during the call (device states while a card is awaited) reach the form.
        /// Without an agent, or when the call fails, the answer is the type's default.
        /// </summary>
        private T Call<T>(Func<ISynolixAgent, T> call)
        {
            ISynolixAgent agent = _agent;
            if (agent == null)
                return default(T);
            Task<T> task = Task.Run(() => call(agent));
            try
            {
                while (!task.Wait(50))
                    Application.DoEvents();
                return task.Result;
            }
            catch (AggregateException e)
            {
                Log(LogLevel.Error, e.InnerException.Message);
                return default(T);
            }
        }

        private void Send(Action<ISynolixAgent> call)
        {
            ISynolixAgent agent = _agent;
            if (agent == null)
                return;
            try
            {
                call(agent);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, e.Message);
            }
        }

        private void Ping(object state)
        {
            try
            {
                _agent.Ping();
            }
            catch (Exception)
            {
                OnChannelFaulted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Drops the channel (on Mono a duplex channel's Close() times out, so it is aborted) and
        /// tells the form once, off the WCF thread, which builds a new dispatcher.
        /// </summary>
        private void OnChannelFaulted(object sender, EventArgs e)
        {
            if (Interlocked.Exchange(ref _faulted, 1) == 1)
                return;
            Abort();
            ThreadPool.QueueUserWorkItem(s => Faulted?.Invoke(this, EventArgs.Empty));
        }

        private void Abort()
        {
            if (_ping != null)
                _ping.Dispose();
            if (_agent != null)
                ((ICommunicationObject)_agent).Abort();
            if (_factory != null)
                _factory.Abort();
            _agent = null;
        }
    }
}
