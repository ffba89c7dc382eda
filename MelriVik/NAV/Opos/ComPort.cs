using System.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Frames commands as &lt;STX&gt;&lt;data&gt;&lt;ETX&gt;&lt;two hex checksum digits&gt; and
    /// checks replies of the same shape on one serial port.
    /// </summary>
    public class ComPort
    {
        /// <summary>
        /// This is the pretty much the only calls needed to send any commands to an ePay registry.
        /// These commands are used to test the registry.
        /// 
        /// First open port to selectd comport:
        /// Then send Data to registry:
        /// send ENQ as a check that device is out there and ready for commands.
        /// if an ACK is received then:
        /// send actual data to device.
        /// 
        /// Registry will respond with a string according to command.
        /// 
        /// </summary>

        //void of function lib
        public void InitSerialPort(int baudrate, int DataBits, string ComPort)
        {
            //Set up serial port
            sp.BaudRate = baudrate;
            // The settings take effect at the next Open. Changing them while the port is open goes
            // straight to the driver.
            sp.DataBits = DataBits;
            sp.StopBits = StopBits.One;
            sp.Parity = Parity.None;
            sp.PortName = ComPort;
        }

        //Needed to talk to register
        public bool OpenPort()
        {
            //Check if port is open
            if (sp.IsOpen != true)
            {
                try
                {
                    sp.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    string error = ex.Message;
                    // The failure message can be read afterwards through GetTextReceived.
                    ReceivedInfo = error;
                    return false;
                }
            }
            // Also true when the port was already open, so callers cannot tell the two cases
            // apart.
            return true; //Port already open
        }
        //Needed to talk to register
        public bool ClosePort()
        {
            //Check if port is open
            if (sp.IsOpen == true)
            {
                sp.Close();
                return true;
            }
            else { return false; }
        }
        //Needed to talk to register
        public bool SendENQ()
        {
            // Each call adds the handler again, so every earlier call's subscription also runs on
            // received data.
            sp.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);

            byte[] Bytea = new byte[1]; //enq
            Bytea[0] = ENQ; // 05

            sp.Write(Bytea, 0, 1);
            return true;
        }
        //void of function lib
        public bool SendData(List<string> ListToSend)
        {
            // Stale bytes are discarded so an older reply is not mixed into this one.
            sp.DiscardInBuffer();
            sp.DiscardOutBuffer();
            receivedstring = null; //need to be cleared
            string DataToSend = "";
            ASCIIEncoding asciiencode = new ASCIIEncoding();

            byte[] stxBytes = new byte[1]; //Start of text
            stxBytes[0] = STX; // 02

            byte[] etxBytes = new byte[1]; //End of text
            etxBytes[0] = ETX; // 03

            byte[] dataBytes;

            //Build string from list
            for (int i = 0; i < ListToSend.Count; i++)
            {
                DataToSend += ListToSend[i];
            }
            dataBytes = asciiencode.GetBytes(DataToSend.ToCharArray());
            DataToSend = asciiencode.GetString(stxBytes) + asciiencode.GetString(dataBytes) + asciiencode.GetString(etxBytes);

            //Add checksum on byte to end of string.
            int checksum = CheckSum(DataToSend);
            // Uppercase hex, padded to two digits, so 10 gives "A" and then "0A".
            string CS_String = checksum.ToString("X");
            while (CS_String.Length < 2)
            { CS_String = "0" + CS_String; }
            DataToSend = DataToSend + CS_String; // add checksum to data. it's encapsulated by the STX and ETX. <STX><Data><ETX><CheckSum>

            //Send string in one go.
            sp.Write(DataToSend); //Having "STX" and "ETX" as strings!
            return true;

        }
        //void of function lib
        public void BuildSend(string StringIn)
        {
            BuiltString.Add(StringIn);
        }

        //Instead of being asynchronous.. we are waiting for response..
        public void DataReceivedHandler(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            //Synchronous..
            System.IO.Ports.SerialPort sp = (System.IO.Ports.SerialPort)sender;
            Int32 bytesToRead = (sp.BytesToRead);
            byte[] bytes = new byte[bytesToRead];
            sp.Read(bytes, 0, bytesToRead);

            // Chunks of two bytes or fewer leave ReceivinginProgress unchanged but are still
            // appended below.
            if (bytesToRead > 2)
            {
                if (bytes[0] == STX) //Start of Text.
                {
                    // A chunk starting with STX begins a new reply, so earlier text is dropped.
                    ReceivinginProgress = true;
                    ReceivedInfo = "";
                }
                // ETX is expected third from the end, followed only by the two checksum digits.
                if (bytes[bytesToRead - 3] == ETX) // End of Text
                {
                    ReceivinginProgress = false;
                }
            }

            receivedstring = System.Text.Encoding.ASCII.GetString(bytes);

            // Replies can arrive in several chunks, and this joins them. receivedstring holds only
            // the latest chunk.
            ReceivedInfo = ReceivedInfo + receivedstring;

            if (receivedstring.Length > 2)
            {
                char[] a = new char[2] { '1', '2' };
                receivedstring.CopyTo(receivedstring.Length - 2, a, 0, 1);

                string CS_String = CheckSum(receivedstring.Remove(receivedstring.Length - 2)).ToString("X");
            }
        }

        //void of function lib
        public string GetTextReceived()
        {
            return ReceivedInfo;
        }

        public int CheckSum(string InString)
        {
            int CheckSumSum = 0;
            for (int i = 0; i < InString.Length; i++)
            {
                CheckSumSum = CheckSumSum + InString[i];
            }
            // Sum of all character codes kept to one byte, e.g. "AB" gives 65+66=131, so 0x83.
            return CheckSumSum % 256;
        }

        public bool DecodeResponse(string DataIn)
        {
            if (DataIn.Length > 2)
            {
                string receivedChecksum = DataIn.Substring(DataIn.Length - 2);
                int computedChecksum = CheckSum(DataIn.Substring(0, DataIn.Length - 2));
                string computedChecksumHex = computedChecksum.ToString("X");
                while (computedChecksumHex.Length < 2)
                { computedChecksumHex = "0" + computedChecksumHex; }
                // The comparison is case-sensitive, so the unit must send the checksum as
                // uppercase hex.
                if (computedChecksumHex != receivedChecksum)
                {
                    return false;
                }
                //making one big list for all response methods... Should be ok..
                ResponseList = DataIn.Substring(2, DataIn.Length - 5).Split(';').ToList();
                // The p/n flag always comes last, after the split fields.
                ResponseList.Add(DataIn.Substring(1, 1)); // Add (p)ositive or (n)egativ response to list..
            }
            //Received a NACK
            else if (DataIn.Length < 2 || DataIn[1] == NACK)
            {
                return false;
            }
            return true;
        }

        public List<string> EtaxResponse()
        {
            return ResponseList;
        }


        public void RetrieveError()
        {
            // The error is requested only once, until AskedForError is set back to false
            // elsewhere.
            if (AskedForError == false)
            {
                //need to clear last error
                ReceivedInfo = null; //need to be cleared
                List<string> ListToSend = new List<string>();
                ListToSend.Add("E");
                SendData(ListToSend);
                AskedForError = true;
            }
        }
        private byte ENQ = 0x05;
        private byte NACK = 0x15;
        private byte STX = 0x02;
        private byte ETX = 0x03;
        public List<String> BuiltString = new List<String>(); //if something goes wrong, we try to build the list again...
        public List<String> ResponseList = new List<String>(); //Save response as strings in a list..
        public bool ReceivinginProgress = false; //Register is writing a response..
        public bool AskedForError = false; //Error has been requested from register..

        private string ReceivedInfo;

        SerialPort sp = new SerialPort();
        public String receivedstring; //byte should also work, but skip that for now.



    }
}
