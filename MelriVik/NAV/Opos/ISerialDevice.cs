using System;
using System.Runtime.InteropServices;
using System.IO.Ports;

namespace  MelriVik.NAV.Opos {
    /// <summary>
    /// Dual interface, so COM clients can bind early or late; changing the Guid breaks registered
    /// clients.
    /// </summary>
    [Guid("FD8646DC-DC9F-4459-B8EE-B0DE01BCC64F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface ISerialDevice : IOposDevice {

        event EventHandler<SerialDeviceEventArgs> OnDataEvent;      
        string PortName {get;set;}
        int BaudRate { get; set; }
        /// <summary>
        /// Parity and Handshake are ints, while StopBits uses the System.IO.Ports enum.
        /// </summary>
        int Parity {get;set;}
        int DataBits {get;set;}
        StopBits StopBits {get;set;}
        int Handshake { get; set; }
        bool RTSEnable { get; set; }
        Boolean DTREnable { get; set; }

        //methods
        bool SetProperty(string key, object value);
        object GetProperty(string key);
        bool Open();
        void Close();
        void Write(string text);
        void Write(byte[] buffer, int offset, int count);
        void Write(char[] buffer, int offset, int count);

        /// <summary>
        ///  INLINE -  Convert Int32 to 4 bytes and write result to COM port.
        /// </summary>
        /// <param name="value">Integer to convert</param>
        void WriteInt(int value);

        /// <summary>
        /// INLINE - convert remaining part of input buffer (after last terminator char) to integer
        /// </summary>
        /// <param name="idx">idx from which to start convert</param>
        /// <returns>converted Integer</returns>
        int GetLastBufferAsInt(int idx);

        /// <summary>
        /// Gets length of remaining part of buffer after last terminator char
        /// IN -> LF - important to read what is comming from stream to prevent next read, to have results
        /// </summary>
        int GetLastBufferLength();
        /// <summary>
        /// Reads input as a string; check IsErrorState or LastError when the result is unexpected.
        /// </summary>
        string Read();
        string LastError();
        int GetState();
        bool IsOpen { get; }
        bool IsErrorState { get; }
        int ReadSleeper { get; set; }

        /// <summary>
        /// in default value false, InputString comes directly from serial port
        /// if IN -> LF or OUT -> LF - if true, than InputsString of serial port will be encoded in base-64
        /// </summary>
        bool EncodeAsBase64 { get; set; }
        /// <summary>
        /// Code page used to turn bytes into text when base-64 encoding is off.
        /// </summary>
        int CodePage { get; set; }
        string PrefixText { get; set; }
        string PostfixText { get; set; }
        /// <summary>
        /// duration in miliseconds of timer to trigger timeout event if no responses
        /// </summary>
        double TimeToTrigger { get; set; }
        /// <summary>
        /// The Ascii properties hold single character codes, while the Text properties hold whole
        /// prefix and postfix strings.
        /// </summary>
        int PrefixAscii { get; set; }
        int PostfixAscii { get; set; }
        /// <summary>
        /// AutoWaitEtxMaxTime caps how long the AutoWaitEtx wait may last.
        /// </summary>
        int AutoWaitEtx { get; set; }
        int AutoWaitEtxMaxTime { get; set; }
        bool ClearInput();
    }

    /// <summary>
    /// Late-bound event interface for COM; clients reach OnDataEvent through DispId 1000, so that
    /// number must stay fixed.
    /// </summary>
    [Guid("842E9D38-D9D2-4D17-A761-A62ABA29BA23")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface ISerialDeviceEvents {
        [DispId(1000)]
        void OnDataEvent(string deviceId, string data);
    }

    /// <summary>
    /// Same arguments as the COM event, device id first.
    /// </summary>
    public delegate void SerialDeviceEventDelegate(string deviceID, string data);
}
