// Stand-in for the OPOS common control objects (COM devices these machines lack). Each control keeps what it is
// given in a text file named after its device (<device>.out) and takes its input from the lines that a person or a
// test appends to another (<device>.in), both in the folder OPOS_DEVICES_DIR (default: <temp>/opos).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace OposStandIn
{
    public abstract class OposControl
    {
        public const int OPOS_SUCCESS = 0, OPOS_E_CLOSED = 101, OPOS_E_NOTCLAIMED = 103, OPOS_E_DISABLED = 105,
            OPOS_E_ILLEGAL = 106, OPOS_E_TIMEOUT = 112;
        public const int OPOS_S_CLOSED = 1, OPOS_S_IDLE = 2;

        private readonly bool _exclusive;
        private Timer _inputTimer;
        private long _inputRead;

        protected OposControl(bool exclusive) { _exclusive = exclusive; }

        public static string DevicesFolder =>
            Environment.GetEnvironmentVariable("OPOS_DEVICES_DIR") ?? Path.Combine(Path.GetTempPath(), "opos");

        public string DeviceName { get; private set; }
        public string OutputFile => Path.Combine(DevicesFolder, DeviceName + ".out");
        public string InputFile => Path.Combine(DevicesFolder, DeviceName + ".in");

        public int ResultCode { get; protected set; }
        public int ResultCodeExtended { get; protected set; }
        public int OpenResult { get; private set; }
        public int State { get; private set; } = OPOS_S_CLOSED;
        public bool Claimed { get; private set; }
        public string CheckHealthText { get; private set; } = "";
        public int ControlObjectVersion { get; } = 1014001;
        public int CapPowerReporting => 0;
        public int PowerNotify { get; set; }
        public int PowerState => 2000;
        public int BinaryConversion { get; set; }
        public bool FreezeEvents { get; set; }

        private bool _enabled;
        public bool DeviceEnabled
        {
            get { return _enabled; }
            set
            {
                if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED) || Fails(_exclusive && !Claimed, OPOS_E_NOTCLAIMED)) return;
                _enabled = value;
                ResultCode = OPOS_SUCCESS;
            }
        }

        /// <summary>Sets the result code of a call: the error where the condition holds, else success.</summary>
        protected bool Fails(bool condition, int error)
        {
            ResultCode = condition ? error : OPOS_SUCCESS;
            return condition;
        }

        protected bool NotEnabled() => Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED) || Fails(!_enabled, OPOS_E_DISABLED);

        public int Open(string deviceName)
        {
            DeviceName = deviceName;
            Directory.CreateDirectory(DevicesFolder);
            // Input written before the device opens is not replayed.
            _inputRead = File.Exists(InputFile) ? new FileInfo(InputFile).Length : 0;
            _inputTimer = new Timer(_ => PollInput(), null, 100, 100);
            State = OPOS_S_IDLE;
            OpenResult = 0;
            return ResultCode = OPOS_SUCCESS;
        }

        public int Close()
        {
            if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED)) return ResultCode;
            _inputTimer?.Dispose();
            _enabled = false;
            Claimed = false;
            State = OPOS_S_CLOSED;
            return ResultCode;
        }

        public int ClaimDevice(int timeout)
        {
            if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED)) return ResultCode;
            Claimed = true;
            return ResultCode;
        }

        public int ReleaseDevice()
        {
            if (Fails(!Claimed, OPOS_E_NOTCLAIMED)) return ResultCode;
            Claimed = false;
            _enabled = false;
            return ResultCode;
        }

        public int CheckHealth(int level)
        {
            if (NotEnabled()) return ResultCode;
            CheckHealthText = "Internal HCheck: Successful (" + GetType().Name + " stand-in " + DeviceName + ")";
            return ResultCode;
        }

        /// <summary>A vendor command: it is written to the output file and its data are handed back as they came.</summary>
        public int DirectIO(int command, ref int data, ref string dataString)
        {
            if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED)) return ResultCode;
            Write("DirectIO " + command + " " + data + " " + dataString);
            return ResultCode;
        }

        /// <summary>Appends a line to the device's output file.</summary>
        protected void Write(string line)
        {
            lock (this)
                File.AppendAllText(OutputFile, line + Environment.NewLine);
        }

        /// <summary>Replaces the device's output file.</summary>
        protected void Show(string text)
        {
            lock (this)
                File.WriteAllText(OutputFile, text);
        }

        private void PollInput()
        {
            if (!File.Exists(InputFile)) return;
            var lines = new List<string>();
            using (var stream = new FileStream(InputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < _inputRead) _inputRead = 0;
                stream.Seek(_inputRead, SeekOrigin.Begin);
                var reader = new StreamReader(stream);
                string text = reader.ReadToEnd();
                int end = text.LastIndexOf('\n');
                if (end < 0) return;
                _inputRead += System.Text.Encoding.UTF8.GetByteCount(text.Substring(0, end + 1));
                lines.AddRange(text.Substring(0, end).Split('\n'));
            }
            foreach (string line in lines)
                if (line.Trim().Length > 0)
                    OnInput(line.Trim());
        }

        /// <summary>A line of input for the device.</summary>
        protected virtual void OnInput(string line) { }

        /// <summary>Waits for a condition that input sets; false when the time runs out (a negative timeout waits for ever).</summary>
        protected bool WaitFor(Func<bool> condition, int timeout)
        {
            DateTime until = timeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// An input device: its data events are raised while it is enabled with DataEventEnabled and events are not
    /// frozen; input that comes before that waits in a queue (DataCount).
    /// </summary>
    public abstract class OposInputControl : OposControl
    {
        private readonly Queue<string> _queue = new Queue<string>();

        protected OposInputControl(bool exclusive) : base(exclusive) { }

        public bool AutoDisable { get; set; }
        public int DataCount { get { lock (_queue) return _queue.Count; } }

        private bool _dataEventEnabled;
        public bool DataEventEnabled
        {
            get { return _dataEventEnabled; }
            set { _dataEventEnabled = value; Deliver(); }
        }

        public int ClearInput()
        {
            if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED)) return ResultCode;
            lock (_queue) _queue.Clear();
            return ResultCode;
        }

        protected override void OnInput(string line)
        {
            lock (_queue) _queue.Enqueue(line);
            Deliver();
        }

        private void Deliver()
        {
            while (DeviceEnabled && DataEventEnabled && !FreezeEvents)
            {
                string line;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    line = _queue.Dequeue();
                }
                // The control disables data events before it raises one; the application enables them again.
                _dataEventEnabled = false;
                if (AutoDisable) DeviceEnabled = false;
                RaiseData(line);
            }
        }

        /// <summary>Sets the device's data properties from a line of input and raises its data event.</summary>
        protected abstract void RaiseData(string line);
    }
}
