/*
 * Drives a serial-attached bluefin unit through a byte-level command and response protocol, with
 * the caller blocking the UI thread. InitialisePort opens the port and hooks DataReceivedHandler,
 * which appends incoming bytes to the shared static buffer m_arrReceived on a worker thread.
 * SendMessage clears that buffer, writes a command with a pause after its first byte, and usually
 * calls Listen. Listen polls the buffer while pumping the viewer's dispatcher and matches it
 * against expected patterns, in which an element with 0x01 in its high byte accepts any byte and
 * is overwritten with the byte it matched. The public operations build those patterns, read
 * captured bytes back out of them after a Good result, and report the outcome as a string while
 * moving a progress bar, so InitialisePort must succeed before any command is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Windows.Controls;
using bluefinDesktop;
using System.Threading;

namespace bluefinControl
{
    /// <summary>
    /// Holds one serial port, a shared receive buffer and the details learned from the unit; the
    /// receive buffer and listening flag are static, so every instance in the process shares them.
    /// </summary>
    public class bluefinController
    {
        /// <summary>
        /// Null until InitialisePort runs; it is assigned before Open, so after a failed open it
        /// holds a port that is not open, which ClosePort tolerates.
        /// </summary>
        private SerialPort m_SerialPort;

        /// <summary>
        /// Bytes received since the last SendMessage cleared it, or null when nothing has arrived
        /// since then. Listen removes only the matched prefix, so any bytes after a reply stay here
        /// for the next Listen call.
        /// </summary>
        private static byte[] m_arrReceived;
        /// <summary>
        /// Loop flag for Listen, cleared either by a match inside Listen or by OnTimeOut on the
        /// timer's thread.
        /// </summary>
        private static bool m_bListening;
        /// <summary>
        /// Held by every change of m_arrReceived, so an append on the serial worker thread and a
        /// trim or clear on the UI thread never overwrite each other.
        /// </summary>
        private static readonly object m_lockReceived = new object();

        /// <summary>
        /// May be null, in which case no dispatcher pumping happens; when it is set, ReadFlash and
        /// ProgramFlash cast it to bluefinViewer to post status lines.
        /// </summary>
        private ContentControl m_wndViewer;

        /// <summary>
        /// Exposes the record that DoSecurity, GetDetails, GetExtendedDetails, GetFeaturesInfo and
        /// GetMultifileInfo fill from the unit's replies.
        /// </summary>
        internal BluefinInfo BluefinInformation
        {
            get { return this.infoBluefin; }
            set { this.infoBluefin = value; }
        }
        private BluefinInfo infoBluefin = new BluefinInfo();

        /// <summary>
        /// Milliseconds of pause between the first byte of a command and the rest, used whenever a
        /// caller passes 0 as the spacing. InitialisePort replaces the default of 100, and
        /// ProgramFlash forces it to 100 while retrying a block.
        /// </summary>
        private int m_nSpacing = 100;

        /// <summary>
        /// Being private, this keeps construction from outside the class going through the
        /// constructor that takes a viewer.
        /// </summary>
        private bluefinController() { }

        /// <summary>
        /// The viewer is only used to pump its dispatcher during waits and, in flash reads and
        /// programming, to post status lines.
        /// </summary>
        public bluefinController(ContentControl wndViewer)
        {
            m_wndViewer = wndViewer;
        }

        /// <summary>
        /// Runs on a serial port worker thread. New bytes are appended by building a fresh array,
        /// filled before it is swapped into the field, rather than growing the existing array in
        /// place.
        /// </summary>
        private static void DataReceivedHandler(
                                    object sender,
                                    SerialDataReceivedEventArgs e)
        {
            // Only InitialisePort attaches this handler, so the sender is m_SerialPort.
            SerialPort sp = (SerialPort)sender;

            // The count is taken once and the bytes are read before the lock is entered, so port
            // I/O never runs while the UI thread is waiting on the lock.
            int nOriginalLength = sp.BytesToRead;
            byte[] arrNew = new byte[nOriginalLength];
            sp.Read(arrNew, 0, nOriginalLength);

            lock (m_lockReceived)
            {
                // A null buffer counts as empty, so the first bytes after a clear start a new
                // array.
                int nLength = (m_arrReceived == null) ? 0 : m_arrReceived.Length;

                // Example: 3 bytes already held and 2 new ones give a 5-byte array, old bytes
                // first and new ones at indices 3 and 4.
                byte[] arrTotal = new byte[nLength + arrNew.Length];
                for (int i = 0; i < nLength; i++)
                {
                    arrTotal[i] = m_arrReceived[i];
                }

                for (int i = 0; i < arrNew.Length; i++)
                {
                    arrTotal[nLength + i] = arrNew[i];
                }

                // The reference is replaced only after the new array is completely filled, so a
                // reader of the field never sees a half-copied array.
                m_arrReceived = arrTotal;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the Listen timer elapses; it only ends the
        /// polling loop and leaves the buffer alone.
        /// </summary>
        private static void OnTimeOut(Object source, System.Timers.ElapsedEventArgs e)
        {
            m_bListening = false;
        }

        /// <summary>
        /// Polls the shared buffer every 20 ms until a pattern matches or the timer clears
        /// m_bListening. Patterns are compared against the start of the buffer only, and bytes past
        /// a pattern's length are ignored. It returns Good or Fail with the index of the matched
        /// pattern, or TimeOut with index -1. arrResponse holds a copy of the whole buffer as last
        /// seen, including any bytes after the match. Any wildcard element is overwritten with
        /// 0x0100 ORed with the byte it faced, so callers read captured bytes back from their own
        /// pattern arrays.
        /// </summary>
        private Response Listen(double rTimeout, short[][] responsesGood, short[][] responsesFail)
        {
            Response response;

            // These defaults are what the caller gets if the timer fires before any pattern
            // matches.
            response.nType = EResponses.TimeOut;
            response.nIndex = -1;
            response.arrResponse = null;

            // Set before the timer starts, so an early Elapsed event cannot be undone by this
            // assignment.
            m_bListening = true;

            // The System.Timers timer raises Elapsed on a pool thread and, with the default
            // AutoReset, keeps firing every interval until it is disabled below.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimeOut);
            // Seconds to milliseconds, truncated: 3 gives 3000 and 0.0205 gives 20. Every call
            // with a timeout of 0 also passes bListening false to SendMessage, so this line never
            // gets a zero interval, which the timer rejects.
            timer.Interval = (int)(rTimeout * 1000);
            timer.Enabled = true;
            while (m_bListening)
            {
                // Sets the polling granularity, so a reply is noticed up to about 20 ms plus
                // dispatcher work after it arrives.
                Thread.Sleep(20);
                // Listen runs on the UI thread and blocks it. Invoking an empty delegate at
                // Background priority lets the dispatcher first process pending higher-priority
                // work such as layout and rendering, so progress bars and text set by the caller
                // are drawn during the wait.
                if (m_wndViewer != null)
                {
                    m_wndViewer.UpdateLayout();
                    m_wndViewer.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new ThreadStart(delegate { }));
                }

                if (m_arrReceived != null)
                {
                    if (m_arrReceived.Length > 0)
                    {

                        // The length is taken once, so the matching below works on this many bytes
                        // even if the handler appends more meanwhile.
                        int nLength = m_arrReceived.Length;
                        response.arrResponse = new byte[nLength];
                        for (int i = 0; i < nLength; i++)
                        {
                            response.arrResponse[i] = m_arrReceived[i];
                        }

                        // bResponsePartial is set again for each good pattern that is longer than
                        // the buffer, so it ends up reflecting the last such pattern. It is true
                        // when every byte received so far agrees with that pattern, and then the
                        // fail patterns are not tried on this poll. Example: with good pattern
                        // {0x0100, 0x0100} and one byte received, j = 0 is a wildcard and j = 1 is
                        // beyond the data, so partial stays true and a lone byte is not yet tested
                        // against the fail patterns.
                        bool bResponsePartial = false;
                        bool bResponseMatch = true;
                        bool bResponseFailMatch = true;
                        for (int k = 0; k < responsesGood.Length; k++)
                        {
                            bResponseMatch = true;
                            // Only a buffer at least as long as the pattern can match; shorter
                            // buffers go to the partial check below.
                            if (nLength >= responsesGood[k].Length)
                            {
                                for (int j = 0; j < responsesGood[k].Length; j++)
                                {
                                    // A wildcard captures the byte at once, before the rest of the
                                    // pattern is checked, so a pattern that fails later in this
                                    // loop still holds bytes from this poll.
                                    if ((responsesGood[k][j] & 0xFF00) == 0x0100)
                                    {
                                        responsesGood[k][j] = (short)(0x0100 | m_arrReceived[j]);
                                    }
                                    else
                                    {
                                        // An exact element is a short with a zero high byte, so it
                                        // equals the promoted received byte only when the low byte
                                        // matches.
                                        if (responsesGood[k][j] != m_arrReceived[j])
                                        {
                                            bResponseMatch = false;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A buffer shorter than the pattern can never match it, but it can
                                // still be a correct beginning of that reply.
                                bResponseMatch = false;
                                bResponsePartial = true;
                                for (int j = 0; j < responsesGood[k].Length; j++)
                                {
                                    if (j < nLength)
                                    {
                                        // Wildcards cannot break a partial match; only a literal
                                        // element that differs from a byte already received rules
                                        // the pattern out.
                                        if (((responsesGood[k][j] & 0xFF00) != 0x0100) &&
                                            (responsesGood[k][j] != m_arrReceived[j]))
                                        {
                                            bResponsePartial = false;
                                            break;
                                        }
                                    }
                                }
                            }

                            // The first good pattern that matches wins, and its index is reported.
                            if (bResponseMatch == true)
                            {
                                m_bListening = false;
                                response.nType = EResponses.Good;
                                response.nIndex = k;

                                // The remainder is worked out inside the lock from the current
                                // field, so bytes the handler appended after the snapshot are kept
                                // behind the matched prefix. Example: 5 bytes held and a 1-element
                                // pattern leave 4 bytes, starting with the old index 1.
                                lock (m_lockReceived)
                                {
                                    int nRemainder = m_arrReceived.Length - responsesGood[response.nIndex].Length;
                                    byte[] arrReceived = new byte[nRemainder];
                                    for (int i = 0; i < nRemainder; i++)
                                    {
                                        arrReceived[i] = m_arrReceived[i + responsesGood[response.nIndex].Length];
                                    }
                                    m_arrReceived = arrReceived;
                                }

                                break;
                            }
                        }

                        // Fail patterns are tried only when no good pattern matched and the caller
                        // gave some. responsesGood itself must not be null whenever Listen runs,
                        // since its Length is read above.
                        if ((bResponseMatch == false) && (responsesFail != null))
                        {
                            if (bResponsePartial == false)
                            {
                                for (int k = 0; k < responsesFail.Length; k++)
                                {
                                    bResponseFailMatch = true;
                                    // Fail patterns have no partial tracking: a buffer shorter
                                    // than one of them simply does not match it on this poll.
                                    if (nLength >= responsesFail[k].Length)
                                    {
                                        for (int j = 0; j < responsesFail[k].Length; j++)
                                        {
                                            // Fail patterns capture wildcard bytes in the same way
                                            // the good patterns do.
                                            if ((responsesFail[k][j] & 0xFF00) == 0x0100)
                                            {
                                                responsesFail[k][j] = (short)(0x0100 | m_arrReceived[j]);
                                            }
                                            else
                                            {
                                                if (responsesFail[k][j] != m_arrReceived[j])
                                                {
                                                    bResponseFailMatch = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        bResponseFailMatch = false;
                                    }

                                    if (bResponseFailMatch == true)
                                    {

                                        m_bListening = false;
                                        response.nType = EResponses.Fail;
                                        response.nIndex = k;

                                        // As with a good match, only the matched prefix is
                                        // removed, so later bytes stay for the next Listen.
                                        lock (m_lockReceived)
                                        {
                                            int nRemainder = m_arrReceived.Length - responsesFail[response.nIndex].Length;
                                            byte[] arrReceived = new byte[nRemainder];
                                            for (int i = 0; i < nRemainder; i++)
                                            {
                                                arrReceived[i] = m_arrReceived[i + responsesFail[response.nIndex].Length];
                                            }
                                            m_arrReceived = arrReceived;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The loop ends either through a match or through OnTimeOut; stopping the timer here
            // keeps it from firing during a later Listen.
            timer.Enabled = false;
            return response;
        }

        /// <summary>
        /// Discards port buffers and clears the shared buffer so stale bytes cannot match, then
        /// writes the first byte, pauses, and writes the rest. A spacing of 0 means m_nSpacing, and
        /// a negative value means no pause. With bListening false it returns the TimeOut default at
        /// once, and the caller then uses Listen itself. messageSent must hold at least one byte.
        /// </summary>
        private Response SendMessage(double rTimeout, byte[] messageSent, short[][] responsesGood, 
                                         short[][] responsesFail, bool bListening = true, int nFirstCharSpacing = 0)
        {
            if (nFirstCharSpacing == 0)
            {
                nFirstCharSpacing = m_nSpacing;
            }

            Response response;
            response.nType = EResponses.TimeOut;
            response.nIndex = -1;
            response.arrResponse = null;

            // The driver buffers are discarded before the shared buffer is cleared, so bytes the
            // handler had already copied out are dropped as well.
            m_SerialPort.DiscardInBuffer();
            m_SerialPort.DiscardOutBuffer();

            lock (m_lockReceived)
            {
                m_arrReceived = null;
            }
            // Listen sets the flag again itself; here the value only decides whether Listen is
            // called below.
            m_bListening = bListening;

            // Example: {0x51, 0x51, 0x51} is sent as {0x51}, then the default 100 ms pause, then
            // {0x51, 0x51}. A one-byte message leaves an empty remainder, written with a count of
            // 0.
            byte[] arrFirstByte = new byte[] { messageSent[0] };
            byte[] arrRemainder = new byte[messageSent.Length - 1];
            for (int i = 1; i < messageSent.Length; i++)
            {
                arrRemainder[i - 1] = messageSent[i];
            }

            m_SerialPort.Write(arrFirstByte, 0, 1);

            if (nFirstCharSpacing > 0)
            {
                Thread.Sleep(nFirstCharSpacing);
            }

            m_SerialPort.Write(arrRemainder, 0, arrRemainder.Length);

            if (m_bListening == true)
            {
                // Listen blocks for up to rTimeout seconds while it pumps the viewer's dispatcher.
                response = Listen(rTimeout, responsesGood, responsesFail);
            }

            return response;
        }

        /// <summary>
        /// Returns "CONNECTED" on success and error text otherwise, and never throws. The handler
        /// is attached before Open so no received data is missed, and m_nSpacing changes only after
        /// Open succeeds.
        /// </summary>
        public string InitialisePort(string strPortName, int nBaudRate, Parity parity, StopBits stopbits, 
                                        int nDataBits, Handshake handshake, int nSpacing)
        {
            try
            {
                m_SerialPort = new SerialPort(strPortName);
                m_SerialPort.BaudRate = nBaudRate;
                m_SerialPort.Parity = parity;
                m_SerialPort.StopBits = stopbits;
                m_SerialPort.DataBits = nDataBits;
                m_SerialPort.Handshake = handshake;
                m_SerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);

                m_SerialPort.Open();

                m_nSpacing = nSpacing;
            }
            catch (IOException ex)
            {
                return "Initialise Port - IOException: " + ex.Message;
            }
            catch (Exception ex)
            {
                return "Initialise Port - Exception: " + ex.Message;
            }
            return "CONNECTED";
        }

        /// <summary>
        /// Always returns 0. Any exception from Close is swallowed, and a null or unopened port is
        /// skipped.
        /// </summary>
        public int ClosePort()
        {
            try
            {
                if (m_SerialPort != null)
                {
                    if (m_SerialPort.IsOpen)
                    {
                        m_SerialPort.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Sends the one-byte hello up to five times with a 3 second timeout each. A Good reply
        /// stops the loop, and a Fail or TimeOut uses up one retry. The returned text describes the
        /// last attempt, or is empty if none ran. textConnection is cleared before the first
        /// attempt.
        /// </summary>
        public string SayHello(ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection, bool bShowMessages = true)
        {
            progress.Value = nProgressStart;
            string strResult = "";
            UpdateTextBlock( textConnection, "" );
            byte[] arrRunMessage = new byte[] {0x53}; // S
            short[][] arrGoodResponses = new short[][] {  new short[]{0x78}, }; // x - Program mode
            short[][] arrFailResponses = new short[][] {  new short[]{0x86}  }; // ? - Run Mode

            int nRetries = 5;

            while (nRetries > 0)
            {
                // Each attempt adds a fifth of the range, using integer division. Example: 0 to 50
                // adds 10 per attempt, and the bar is set to 50 at the end whatever the number of
                // attempts.
                progress.Value = progress.Value + ((nProgressEnd - nProgressStart) / 5);
                if (bShowMessages == true)
                {
                    UpdateTextBlock(textProgress, "Initialising Communications");
                }
                // The spacing argument 0 selects m_nSpacing.
                Response response = SendMessage(3, arrRunMessage, arrGoodResponses, arrFailResponses, true, 0);
                switch (response.nType)
                {
                    case EResponses.Good:
                        strResult = "CONNECTED";
                        // Setting the counter to 0 is what ends the loop after a Good reply.
                        nRetries = 0;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to connect";
                        nRetries--;
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to connect (Timeout)";
                        nRetries--;
                        break;
                    default:
                        nRetries--;
                        break;
                }
            }

            progress.Value = nProgressEnd;
            return strResult;
        }

        /// <summary>
        /// The two seed bytes form a big-endian 16-bit value, which is XORed with entries from two
        /// tables. The entries are chosen by the low four bits of nSeed1*nSeed2, so the index is
        /// 0..15. Example: seeds 0x12 and 0x34 give input 0x1234 and index 0x3A8 &amp; 0x0F = 8.
        /// The key is returned high byte first.
        /// </summary>
        private byte[] CalculateBluefinSecurity(byte nSeed1, byte nSeed2)
        {
            byte[] arrResult = new byte[2];

            // The first seed becomes the high byte. The cast to short makes inputs of 0x8000 and
            // above negative, but the masks at the end still pull out the same two bytes.
            short nSeedInput = (short)((nSeed1 << 8) + (nSeed2));
            byte nTableIndex = (byte)((nSeed1 * nSeed2) & 0x0F);

            short nSeedOutput = (short)(nSeedInput ^ HashTables.g_ADSCRAM1[nTableIndex]);
            nSeedOutput ^= HashTables.g_ADSCRAM2[nTableIndex];

            arrResult[0] = (byte)((nSeedOutput >> 8) & 0xFF);
            arrResult[1] = (byte)(nSeedOutput & 0xFF);

            return arrResult;
        }

        /// <summary>
        /// Two exchanges. The seed request expects two wildcard bytes, which are fed to
        /// CalculateBluefinSecurity. The key is then sent after the K command byte, and the reply's
        /// two trailing bytes are stored as status and hardware version. Returns "PASSED" or error
        /// text, and sets progress halfway after the seed and fully at the end.
        /// </summary>
        public string DoSecurity( ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;

            string strResult = "";

            bool bSeedFound = false;
            byte nSeed1 = 0;
            byte nSeed2 = 0;
            // The seed request is sent until two seed bytes arrive. A refusal or timeout returns its
            // strResult at once.
            while(bSeedFound == false)
            {
                byte[] arrSecurityReq1 = new byte[] { 0x51, 0x51, 0x51 }; //QQQ
                short[][] arrGoodResponses = new short[][] { new short[] { 0x0100, 0x0100 }, }; // 2 Seed bytes
                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode
                Response response = SendMessage(3, arrSecurityReq1, arrGoodResponses, arrFailResponses, true, 0);
                switch (response.nType)
                {
                    case EResponses.Good:
                        // The wildcard elements now hold 0x0100 ORed with the received byte;
                        // masking recovers it, so 0x0112 gives 0x12.
                        nSeed1 = (byte)(arrGoodResponses[response.nIndex][0] & 0xFF);
                        nSeed2 = (byte)(arrGoodResponses[response.nIndex][1] & 0xFF);
                        // Half of the range is added once the seed arrives, for example 25 for 0
                        // to 50.
                        progress.Value = progress.Value + ((nProgressEnd - nProgressStart) / 2);
                        bSeedFound = true;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to connect";
                        return strResult;
                    case EResponses.TimeOut:
                        strResult = "Failed to connect (Timeout)";
                        return strResult;
                }
            }

            // The two key bytes come back high byte first and are sent in that order.
            byte[] arrSecurityKey = CalculateBluefinSecurity(nSeed1, nSeed2);

            byte[] arrSecurityReq2 = new byte[] { 0x4b, arrSecurityKey[0], arrSecurityKey[1] }; //K
            short[][] arrGoodResponses2 = new short[][] { new short[] { 0x78, 0x0100, 0x0100 }, }; // Success reply + 2 Status bytes
            short[][] arrFailResponses2 = new short[][] { new short[] { 0x3f } }; // ? - Rejection response
            Response response2 = SendMessage(3, arrSecurityReq2, arrGoodResponses2, arrFailResponses2, true, 0);
            switch (response2.nType)
            {
                case EResponses.Good:
                    // Indices 1 and 2 are the two wildcard bytes that follow the fixed first byte
                    // of the reply.
                    infoBluefin.nStatus = (byte)(arrGoodResponses2[response2.nIndex][1] & 0xFF);
                    infoBluefin.nHardwareVersion = (byte)(arrGoodResponses2[response2.nIndex][2] & 0xFF);
                    strResult = "PASSED";
                    break;
                case EResponses.Fail:
                    strResult = "Refused to connect (Rejection)";
                    break;
                case EResponses.TimeOut:
                    strResult = "Failed to pass security (Timeout)";
                    break;
            }
            progress.Value = nProgressEnd;
            return strResult;
        }

        /// <summary>
        /// Expects a 25-byte reply made only of wildcards. Bytes 0 to 7 become the serial number
        /// and bytes 20 to 23 the version text, both read as ASCII, and the other bytes are not
        /// used. A reply shorter than 25 bytes keeps Listen waiting until its 3 second timeout.
        /// </summary>
        public string GetDetails(ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            string strResult = "";

            //Get Serial Number
            byte[] arrProcedure = new byte[] { 0x45, 0x4f }; //EO (Details)
            // Any reply of 25 or more bytes matches, because every element is set to a wildcard
            // below.
            short[][] arrGoodResponses = new short[][] { new short[25]}; // Details
            for (int i = 0; i < 25; i++)
            {
                arrGoodResponses[0][i] = 0x0100;
            }
            short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode


            UpdateTextBlock(textProgress, "Getting details from bluefin");
            Response response = SendMessage(3, arrProcedure, arrGoodResponses, arrFailResponses, true, 0);
            switch (response.nType)
            {
                case EResponses.Good:
                    strResult = "SUCCESS";

                    byte[] arrSerialNumber = new byte[8];
                    for (int i = 0; i < 8; i++)
                    {
                        // Casting the short to byte keeps its low byte, the same as masking with
                        // 0xFF.
                        arrSerialNumber[i] = (byte)arrGoodResponses[response.nIndex][i];
                    }
                    infoBluefin.strSerialNumber = System.Text.Encoding.ASCII.GetString(arrSerialNumber);

                    byte[] arrVersion = new byte[4];
                    for (int i = 20; i < 24; i++)
                    {
                        arrVersion[i - 20] = (byte)arrGoodResponses[response.nIndex][i];
                    }
                    infoBluefin.strBluefinVersion = System.Text.Encoding.ASCII.GetString(arrVersion);
                    break;
                case EResponses.Fail:
                    strResult = "Refused to get details";
                    break;
                case EResponses.TimeOut:
                    strResult = "Failed to get details (Timeout)";
                    break;
            }
            progress.Value = nProgressEnd;
            return strResult;
        }

        /// <summary>
        /// Expects a 274-byte reply made only of wildcards. Bytes 2 to 5 are stored raw as
        /// arrPCMType, and bytes 146 to 162, 17 in all, are read as ASCII into strVIN.
        /// </summary>
        public string GetExtendedDetails(ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            string strResult = "";

            byte[] arrProcedure = new byte[] { 0x45, 0x5a, 0x00 }; //EZ (Extended details)
            short[][] arrGoodResponses = new short[][] { new short[274] };
            for (int i = 0; i < 274; i++)
            {
                arrGoodResponses[0][i] = 0x0100;
            }
            short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode


            UpdateTextBlock(textProgress, "Getting extended details");
            Response response = SendMessage(3, arrProcedure, arrGoodResponses, arrFailResponses, true, 0);
            switch (response.nType)
            {
                case EResponses.Good:
                    strResult = "SUCCESS";

                    infoBluefin.arrPCMType = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        // The +2 offset skips the first two bytes of the reply.
                        infoBluefin.arrPCMType[i] = (byte)arrGoodResponses[response.nIndex][i+2];
                    }

                    byte[] arrVIN = new byte[17];
                    for (int i = 146; i < 163; i++)
                    {
                        arrVIN[i - 146] = (byte)arrGoodResponses[response.nIndex][i];
                    }
                    // Bytes outside 7-bit ASCII are not dropped by this decoder; they come out as
                    // replacement characters.
                    infoBluefin.strVIN = System.Text.Encoding.ASCII.GetString(arrVIN);
                    break;
                case EResponses.Fail:
                    strResult = "Refused to get details";
                    break;
                case EResponses.TimeOut:
                    strResult = "Failed to get details (Timeout)";
                    break;
            }
            progress.Value = nProgressEnd;
            return strResult;
        }

        private static string[] arrFeatureNames = new string[]{
	        "Unknown",
	        "Diagnostics",
	        "Immobilise",
        };

        /// <summary>
        /// For feature numbers 1 and 2, sends the one-byte F request with a 1 second timeout and,
        /// once it is accepted, sends S with the feature number and stores the status byte of the
        /// reply. bFeaturesAllowed becomes true once any F is accepted. The loop stops at the first
        /// F that is not accepted, and the returned text is from the last exchange that set one.
        /// </summary>
        public string GetFeaturesInfo(ProgressBar progress, int nProgressStart, int nProgressEnd, 
                                                TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Getting features");
            // Two exchanges per feature and two features make four steps. Example: 0 to 100 adds
            // 25 per accepted exchange.
            int nIncrement = (nProgressEnd - nProgressStart) / 4;
            string strResult = "";

            byte[] arrProcedure = new byte[] { 0x46 }; //F
            short[][] arrGoodResponses = new short[][] { new short[] { 0x78 }, }; // Accepted
            short[][] arrFailResponses = new short[][] { new short[] { 0x86 }, new short[] { 0xAA } }; // ? - Program Mode or refuse
            infoBluefin.bFeaturesAllowed = false;

            for (int i = 1; i < 3; i++)
            {
                Response response = SendMessage(1, arrProcedure, arrGoodResponses, arrFailResponses, true, 0);
                switch (response.nType)
                {
                    case EResponses.Good:
                        infoBluefin.bFeaturesAllowed = true;
                        progress.Value += nIncrement;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to get features";
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to get features (Timeout)";
                        break;
                }

                // The break inside the switch only leaves the switch, so this separate check is
                // what exits the loop over features.
                if (response.nType != EResponses.Good)
                {
                    break;
                }

                // The feature number goes out as the second byte, so the S request is {0x53, 1}
                // and then {0x53, 2}.
                byte[] arrProcedure2 = new byte[] {0x53, (byte)i };
                short[][] arrGoodResponses2 = new short[][] { new short[] { 0x78, 0x0100 }, }; // Success + status
                short[][] arrFailResponses2 = new short[][] { new short[] { 0x86 }, new short[] { 0xAA } }; // ? - Program Mode or refuse
                Response response2 = SendMessage(3, arrProcedure2, arrGoodResponses2, arrFailResponses2, true, 0);
                switch (response2.nType)
                {
                    case EResponses.Good:
                        // The wildcard byte after the fixed first byte is cast straight to
                        // FeatureState.
                        infoBluefin.arrFeatureStatus[i] = (FeatureState)(arrGoodResponses2[response2.nIndex][1] & 0xFF);
                        strResult = "SUCCESS";
                        progress.Value += nIncrement;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to get feature status";
                        // A refused or timed-out status request marks only this feature as not
                        // available; the loop goes on to the next feature.
                        infoBluefin.arrFeatureStatus[i] = FeatureState.NotAvailable;
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to get feature status (Timeout)";
                        infoBluefin.arrFeatureStatus[i] = FeatureState.NotAvailable;
                        break;
                }
            }

            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "");
            return strResult;
        }

        /// <summary>
        /// Issues one 4-byte read with a 1 second timeout. The reply must start with the two fixed
        /// bytes of the pattern, and the two captured bytes that follow are stored in
        /// arrMultifileInfo[0] and [1].
        /// </summary>
        public string GetMultifileInfo(ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Get Multi file information");
            string strResult = "";
            byte[] arrProcedure = new byte[] { 0x52, 0x02, 0x48, 0x04 }; //R (Read 0x0248, 4 bytes)
            short[][] arrGoodResponses = new short[][] { new short[] { 0x4d, 0x46, 0x0100, 0x0100 }, }; // MF + Details
            short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode


            Response response = SendMessage(1, arrProcedure, arrGoodResponses, arrFailResponses, true, 0);
            switch (response.nType)
            {
                case EResponses.Good:
                    strResult = "SUCCESS";

                    infoBluefin.arrMultifileInfo[0] = (byte)(arrGoodResponses[response.nIndex][2] & 0xFF);
                    infoBluefin.arrMultifileInfo[1] = (byte)(arrGoodResponses[response.nIndex][3] & 0xFF);
                    break;
                case EResponses.Fail:
                    strResult = "Refused to get multifile information";
                    break;
                case EResponses.TimeOut:
                    strResult = "Failed to get multifile information (Timeout)";
                    break;
            }
            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "");
            return strResult;
        }

        /// <summary>
        /// Reads the range [nEEPROMStart, nEEPROMEnd) in blocks of up to 255 bytes, each as R, a
        /// 16-bit address and a one-byte count, and expects exactly that many wildcard bytes back.
        /// A failed block sets the error text but the loop goes on, so the returned text is the
        /// last failure, or "SUCCESS", and the bytes of failed blocks stay zero.
        /// </summary>
        public string ReadEEPROM(int nEEPROMStart, int nEEPROMEnd, out byte[] arrEEPROM, ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Reading bluefin details");


            string strResult = "SUCCESS";
            arrEEPROM = new byte[nEEPROMEnd - nEEPROMStart];
            // A block never exceeds 255, so its size fits the single count byte of the request.
            int nBlockSize = (((nEEPROMEnd - nEEPROMStart) >= 0xFF) ? 0xFF : (nEEPROMEnd - nEEPROMStart));
            int nIncrement = ((nProgressEnd - nProgressStart) / ((nEEPROMEnd - nEEPROMStart) / nBlockSize));

            int nPos = 0;
            // Example: 0 to 600 reads 255 bytes at 0, 255 bytes at 255, and then 90 bytes at 510,
            // because the last block is trimmed below.
            for (int nAddress=nEEPROMStart; nAddress<nEEPROMEnd; nAddress += nBlockSize, nPos += nBlockSize)
            {
                // The last block is shortened so the read stops exactly at nEEPROMEnd.
                if(nAddress + nBlockSize > nEEPROMEnd)
                {
                    nBlockSize = nEEPROMEnd - nAddress;
                }

                // Only the low 16 bits of the address are sent, high byte first.
                byte[] arrProcedure = new byte[] { 0x52, (byte)((nAddress >> 8) & 0xFF), 
                        (byte)(nAddress & 0xFF), (byte)nBlockSize }; //R (Read)
                short[][] arrGoodResponses = new short[][] { new short[nBlockSize]}; // EEPROM Data
                for (int i = 0; i < nBlockSize; i++ )
                {
                    arrGoodResponses[0][i] = 0x0100;
                }
                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                Response response = SendMessage(3, arrProcedure, arrGoodResponses, arrFailResponses, true, 0);
                switch (response.nType)
                {
                    case EResponses.Good:
                        progress.Value += nIncrement;
                        for (int i = 0; i < nBlockSize; i++)
                        {
                            // nPos moves with nAddress, so block data lands at its offset from
                            // nEEPROMStart.
                            arrEEPROM[nPos + i] = (byte)(arrGoodResponses[response.nIndex][i] & 0xFF);
                        }
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to read EEPROM";
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to read EEPROM (Timeout)";
                        break;
                }
            }

            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "Bluefin details read complete");
            // Pumps the dispatcher once more so the completion text is drawn before the caller
            // regains control.
            if (m_wndViewer != null)
            {
                m_wndViewer.UpdateLayout();
                m_wndViewer.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new ThreadStart(delegate { }));
            }
            return strResult;
        }

        /// <summary>
        /// Sends P without listening and then repeatedly listens, 30 seconds at a time, for a
        /// 28-byte status line. The line has fixed bytes, 8 wildcard bytes, more fixed bytes and 4
        /// wildcard bytes, and the first two of those last four carry the status code. Each code
        /// updates the progress and text, and codes that end the run set bFail or bSuccess. A
        /// TimeOut ends the run with a communication error.
        /// </summary>
        public string ProgramFirmwareVicarious(ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection, bool bShowText = true)
        {
            progress.Value = nProgressStart;
            if (bShowText == true)
            {
                UpdateTextBlock(textProgress, "Initialising Firmware Programming");
            }

            string strResult = "SUCCESS";

            short[] arrGoodStatusLine = new short[] { 0x42, 0x4C, 0x55, 0x45, 0x46, 0x49, 0x4E, 0x3A, 256, 256, 256, 256, 256, 256, 256, 256, 0x20, 0x53, 0x54, 0x41, 0x54, 0x55, 0x53, 0x3A, 256, 256, 256, 256 };
            // The single pattern is reused for every status line; its captured positions keep 0x01
            // in the high byte, so they go on matching any byte.
            short[][] arrGoodResponses = new short[][] { arrGoodStatusLine };
            int nBlockNumber = 0;

            bool bSuccess = false;
            bool bFail = false;

            double rTimeout = 30;

            byte[] arrBroadCast = new byte[] { 0x50 }; //P
            SendMessage(0, arrBroadCast, null, null, false);

            bool bListen = true;
            do
            {
                // The fail patterns are null, so Listen returns only Good or TimeOut here. Each
                // match removes just one status line from the buffer, and a line already waiting
                // is found on the next pass.
                Response response = Listen(rTimeout, arrGoodResponses, null);
                switch (response.nType)
                {
                    case EResponses.TimeOut:
                        bListen = false;
                        strResult = "Unable to communicate with the target bluefin";
                        break;
                    case EResponses.Good:
                        rTimeout = 30;
                        // Indices 24 and 25 hold two ASCII decimal digits, and subtracting 48
                        // turns each into its value. Example: 0x35 and 0x32 give 5 * 10 + 2 = 52.
                        int nProgramStatus = (((arrGoodResponses[response.nIndex][24] & 0xFF) - 48) * 10) + ((arrGoodResponses[response.nIndex][25] & 0xFF) - 48);
                        // Progress is proportional to the status out of 65. Example: range 0 to
                        // 100 with status 52 gives 0 + 100 * 0.8 = 80.
                        progress.Value = nProgressStart + (int)((nProgressEnd - nProgressStart) * ((double)nProgramStatus / 65));
                        // bFail is reset for each line, while bSuccess is set only by status 60,
                        // which ends the loop.
                        bFail = false;
                        switch (nProgramStatus)
                        {
                            // The dialog blocks until it is closed, and then F is sent without
                            // listening. Because SendMessage discards the port buffers and clears
                            // the shared buffer, status bytes that arrived while the dialog was
                            // open are dropped.
                            case 10:
                                DesktopMessageBox dmb = new DesktopMessageBox("Please ensure that you have pressed the back arrow on the target bluefin", 0);
                                dmb.ShowDialog();
                                byte[] arrBroadCast1 = new byte[] { 0x46 }; //F
                                SendMessage(0, arrBroadCast1, null, null, false);
                                break;
                            case 20:
                                textProgress.Text = "Serial communications started with bluefin";
                                break;
                            case 25:
                                textProgress.Text = "Serial communications fault with bluefin";
                                bFail = true;
                                break;
                            case 26:
                                textProgress.Text = "Unexpected response from target bluefin";
                                bFail = true;
                                break;
                            case 27:
                                textProgress.Text = "Target bluefin not in blank state";
                                bFail = true;
                                break;
                            case 28:
                                textProgress.Text = "Failed security on target bluefin";
                                bFail = true;
                                break;
                            case 30:
                                textProgress.Text = "Target bluefin serial number match: OK";
                                break;
                            case 35:
                                textProgress.Text = "Target bluefin serial number match: INVALID";
                                bFail = true;
                                break;
                            case 36:
                                textProgress.Text = "Target bluefin status: RESET";
                                break;
                            case 37:
                                textProgress.Text = "Target bluefin status: NOT RESET";
                                bFail = true;
                                break;
                            case 40:
                                textProgress.Text = "Target bluefin entered bootloader mode";
                                break;
                            case 41:
                                // Every Good line resets the timeout to 30 first, so the longer
                                // 120 second wait applies only until the next status line arrives.
                                rTimeout = 120;
                                textProgress.Text = "Target bluefin in bootloader recovery mode";
                                break;
                            case 45:
                                textProgress.Text = "Target bluefin encountered a problem entering bootloader mode";
                                bFail = true;
                                break;
                            case 50:
                                textProgress.Text = "Target bluefin ready to accept firmware info";
                                // The block counter restarts here, so the message for status 52
                                // counts accepted blocks from 0.
                                nBlockNumber = 0;
                                break;
                            case 52:
                                textProgress.Text = "Firmware block " + nBlockNumber + " accepted";
                                nBlockNumber += 1;
                                break;
                            case 55:
                                textProgress.Text = "Target bluefin not ready to accept firmware";
                                bFail = true;
                                break;
                            case 60:
                                textProgress.Text = "Firmware accepted by target bluefin";
                                bSuccess = true;
                                break;
                            case 65:
                                textProgress.Text = "Firmware NOT accepted by target bluefin";
                                bFail = true;
                                break;
                            default:
                                textProgress.Text = "Unrecognised status: " + nProgramStatus;
                                bFail = true;
                                break;
                        }
                        arrGoodResponses[0] = arrGoodStatusLine;

                        if (bFail == true)
                        {
                            // On failure, the text just shown becomes the returned result.
                            strResult = textProgress.Text;
                            bListen = false;
                        }
                        if (bSuccess == true)
                        {
                            strResult = "SUCCESS";
                            bListen = false;
                        }
                        break;
                    // No fail patterns are passed to Listen, so this case does not occur.
                    case EResponses.Fail:
                        break;
                }
            } while (bListen == true);
            return strResult;
        }

        /// <summary>
        /// Rejects a start or end above 1024, then writes the range in blocks of up to 128 bytes.
        /// Each block goes out as E, M, a 16-bit address, a 16-bit length and the data, with a 5
        /// second wait for the one-byte acceptance. A failed block sets the error text but the
        /// remaining blocks are still sent.
        /// </summary>
        public string ProgramEEPROM(int nEEPROMStart, int nEEPROMEnd, byte[] arrEEPROM, ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection, bool bShowText = true)
        {
            string strResult = "SUCCESS";
            if ((nEEPROMStart > 1024) || (nEEPROMEnd > 1024))
            {
                strResult = "EEPROM programming address out of range";
                return strResult;
            }
            progress.Value = nProgressStart;
            if (bShowText == true)
            {
                UpdateTextBlock(textProgress, "Programming bluefin");
            }

            // Example: 0 to 300 gives blocks of 128 at 0, 128 at 128 and a trimmed 44 at 256.
            int nBlockSize = (((nEEPROMEnd - nEEPROMStart) >= 128) ? 128 : (nEEPROMEnd - nEEPROMStart));
            // The divisor is the integer count of whole blocks, 300 / 128 = 2 in the example
            // above.
            int nIncrement = ((nProgressEnd - nProgressStart) / ((nEEPROMEnd - nEEPROMStart) / nBlockSize));

            int nPos = 0;
            for (int nAddress = nEEPROMStart; nAddress < nEEPROMEnd; nAddress += nBlockSize, nPos += nBlockSize)
            {
                if (nAddress + nBlockSize > nEEPROMEnd)
                {
                    nBlockSize = nEEPROMEnd - nAddress;
                }

                // Six header bytes come before the block data.
                byte[] arrProcedure = new byte[nBlockSize + 6]; //EM (Program)
                arrProcedure[0] = 0x45;
                arrProcedure[1] = 0x4D;
                arrProcedure[2] = (byte)((nAddress >> 8) & 0xFF);
                arrProcedure[3] = (byte)(nAddress & 0xFF);
                // The length is sent high byte first; for blocks of at most 128 bytes the high
                // byte is always 0.
                arrProcedure[4] = (byte)(nBlockSize >> 8);
                arrProcedure[5] = (byte)(nBlockSize & 0xFF);

                for (int i = 0; i < nBlockSize; i++)
                {
                    arrProcedure[i + 6] = arrEEPROM[nPos + i];
                }

                short[][] arrGoodResponses = new short[][] { new short[] { 0x78 }, }; // Good response

                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                // With the default arguments, SendMessage listens and uses m_nSpacing.
                Response response = SendMessage(5, arrProcedure, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        progress.Value += nIncrement;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to program EEPROM";
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to program EEPROM (Timeout)";
                        break;
                }
            }

            progress.Value = nProgressEnd;
            if (bShowText == true)
            {
                UpdateTextBlock(textProgress, "Bluefin details programming complete");
            }
            return strResult;
        }

        /// <summary>
        /// Reads flash in 1024-byte blocks, each as E, X, a 24-bit address and a 16-bit length, and
        /// expects the data plus one trailing byte that equals the XOR of all data bytes. A
        /// checksum error, refusal or timeout ends the loop with text naming the address in six hex
        /// digits. A block of all zero bytes is read a second time once after a 100 ms pause before
        /// it is accepted.
        /// </summary>
        public string ReadFlash(int nFlashStart, int nFlashEnd, out byte[] arrFlash, ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            string strResult = "SUCCESS";

            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Reading bluefin data");

            arrFlash = new byte[nFlashEnd - nFlashStart];
            int nBlockSize = 1024;
            double dProgressValue = nProgressStart;
            // The divisor is the integer count of whole blocks. Example: 0x10000 bytes over a
            // range of 0 to 100 gives 100 / 64 = 1.5625 per block, kept as a double so the
            // fractions add up.
            double dProgressIncrement = (((double)(nProgressEnd - nProgressStart)) / ((double)((nFlashEnd - nFlashStart) / nBlockSize)));

            int nPos = 0;
            bool bReread = true;
            bluefinViewer wndViewer = (bluefinViewer)m_wndViewer;

            for (int nAddress = nFlashStart; nAddress < nFlashEnd; nPos += nBlockSize, nAddress += nBlockSize)
            {
                if (nAddress + nBlockSize > nFlashEnd)
                {
                    nBlockSize = nFlashEnd - nAddress;
                }

                // Address bytes go out high byte first as three bytes, followed by the two length
                // bytes.
                byte[] arrProcedure = new byte[] { 0x45, 0x58, (byte)((nAddress >> 16) & 0xFF), 
                        (byte)((nAddress >> 8) & 0xFF), (byte)(nAddress & 0xFF), 
                        (byte)((nBlockSize >> 8) & 0xFF), (byte)(nBlockSize & 0xFF) }; //EX (Read)

                // One element longer than the block, because the last element captures the
                // checksum byte.
                short[][] arrGoodResponses = new short[][] { new short[nBlockSize + 1] }; // Flash Data + checksum
                for (int i = 0; i < nBlockSize + 1; i++)
                {
                    arrGoodResponses[0][i] = 0x0100;
                }

                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                Response response = SendMessage(3, arrProcedure, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        dProgressValue += dProgressIncrement;
                        progress.Value = (int)dProgressValue;
                        bool bBlank = true;
                        byte nChecksum = 0;
                        for (int i = 0; i < nBlockSize; i++)
                        {
                            arrFlash[nPos + i] = (byte)(arrGoodResponses[response.nIndex][i] & 0xFF);
                            nChecksum ^= (byte)(arrGoodResponses[response.nIndex][i] & 0xFF);
                            // The running XOR stays zero through every byte only when every byte
                            // is zero, so bBlank marks an all-zero block.
                            if (nChecksum != 0)
                            {
                                bBlank = false;
                            }
                        }

                        if (nChecksum != (byte)(arrGoodResponses[response.nIndex][nBlockSize] & 0xFF))
                        {
                            strResult = "Read checksum error @ location " + nAddress.ToString("x6");
                            // Setting nAddress to the end makes the for-increment push it past
                            // nFlashEnd, which ends the loop after this switch.
                            nAddress = nFlashEnd;
                            break;
                        }

                        if (bBlank)
                        {
                            // Stepping nAddress, nPos and the progress back by one block, then
                            // leaving the switch, makes the for-increment repeat the same block.
                            // bReread becomes false, so the second read of that block is accepted
                            // even if it is again all zero.
                            if (bReread)
                            {
                                bReread = false;
                                nAddress -= nBlockSize;
                                nPos -= nBlockSize;
                                dProgressValue -= dProgressIncrement;
                                Thread.Sleep(100);
                                break;
                            }
                        }

                        // After a reread (bReread false), a block with a nonzero XOR is reported
                        // to the viewer under status code 415.
                        if ((!bReread) && (nChecksum != 0))
                        {
                            wndViewer.UpdateStatus("Bogus blank block reread correctly @ " + nAddress.ToString("x6"), 415);
                        }
                        // Re-armed after each accepted block, so every new all-zero block gets its
                        // own single reread.
                        bReread = true;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to read Flash @ location " + nAddress.ToString("x6");
                        nAddress = nFlashEnd;
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to read Flash (Timeout) @ location " + nAddress.ToString("x6");
                        nAddress = nFlashEnd;
                        break;
                }
            }

            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "Bluefin data read complete");
            return strResult;
        }

        /// <summary>
        /// Reads the same blocks in the same way as ReadFlash and compares each byte with
        /// arrCompare at the same offset from nFlashStart. A mismatch, checksum error, refusal or
        /// timeout stops after the current block. There is no reread of blank blocks.
        /// </summary>
        public string CompareFlash(int nFlashStart, int nFlashEnd, byte[] arrCompare, ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            string strResult = "SUCCESS";

            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Reading bluefin data");

            int nBlockSize = 1024;
            double dProgressValue = nProgressStart;
            double dProgressIncrement = (((double)(nProgressEnd - nProgressStart)) / ((double)((nFlashEnd - nFlashStart) / nBlockSize)));

            int nPos = 0;
            for (int nAddress = nFlashStart; nAddress < nFlashEnd; nPos += nBlockSize, nAddress += nBlockSize)
            {
                if (nAddress + nBlockSize > nFlashEnd)
                {
                    nBlockSize = nFlashEnd - nAddress;
                }

                byte[] arrProcedure = new byte[] { 0x45, 0x58, (byte)((nAddress >> 16) & 0xFF), 
                        (byte)((nAddress >> 8) & 0xFF), (byte)(nAddress & 0xFF), 
                        (byte)((nBlockSize >> 8) & 0xFF), (byte)(nBlockSize & 0xFF) }; //EX (Read)

                short[][] arrGoodResponses = new short[][] { new short[nBlockSize + 1] }; // Flash Data + checksum
                for (int i = 0; i < nBlockSize + 1; i++)
                {
                    arrGoodResponses[0][i] = 0x0100;
                }

                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                Response response = SendMessage(3, arrProcedure, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        dProgressValue += dProgressIncrement;
                        progress.Value = (int)dProgressValue;
                        byte nChecksum = 0;
                        for (int i = 0; i < nBlockSize; i++)
                        {
                            // A mismatch does not leave the byte loop, so the checksum is still
                            // worked out over the whole block. A checksum error then replaces the
                            // mismatch text.
                            if (arrCompare[nPos + i] != (byte)(arrGoodResponses[response.nIndex][i] & 0xFF))
                            {
                                strResult = "This file contains a different original file to what is currently stored in the bluefin";
                                nAddress = nFlashEnd;
                            }

                            nChecksum ^= (byte)(arrGoodResponses[response.nIndex][i] & 0xFF);
                        }
                        if (nChecksum != (byte)(arrGoodResponses[response.nIndex][nBlockSize] & 0xFF))
                        {
                            strResult = "Read checksum error @ location " + nAddress.ToString("x6");
                            nAddress = nFlashEnd;
                        }
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to read Flash @ location " + nAddress.ToString("x6");
                        nAddress = nFlashEnd;
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to read Flash (Timeout) @ location " + nAddress.ToString("x6");
                        nAddress = nFlashEnd;
                        break;
                }
            }

            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "Bluefin data read complete");
            return strResult;
        }

        /// <summary>
        /// First erases the 64 KiB regions the range touches, then writes it in 1024-byte blocks
        /// and reads each block back to validate it. A write refused or timed out returns at once.
        /// A failed validation is retried up to twice, the second time with the spacing set to 100,
        /// before the loop gives up.
        /// </summary>
        public string ProgramFlash(int nFlashStart, int nFlashEnd, byte[] arrFlash, ProgressBar progress, 
                                        int nProgressStart, int nProgressEnd, TextBlock textProgress, TextBlock textConnection)
        {
            progress.Value = nProgressStart;
            UpdateTextBlock(textProgress, "Programming bluefin");

            string strResult = "SUCCESS";

            int nBlockSize = 1024;
            // This float increment is added to the progress bar once per erased region and once
            // per written block.
            float fProgressIncrement = ((float)(nProgressEnd - nProgressStart) / ((float)(nFlashEnd - nFlashStart - 1) / nBlockSize));

            int nPos = 0;

            //erase the Flash blocks concerned
            int nNumBlocks = ((nFlashEnd - nFlashStart - 1) / 65536) + 1;
            // Example: start 0x10000 and end 0x30000 give ((0x1FFFF) / 0x10000) + 1 = 2 regions
            // starting at region 1. Both values are sent as single bytes.
            int nFirstBlock = nFlashStart / 65536;
            byte[] arrProcedurePreErase = new byte[] { 0x45, 0x53, (byte)nFirstBlock,
                                                                   (byte)(nNumBlocks) };
            // Erase is sent without listening, and the loop below then expects one acceptance byte
            // per region, each within 5 seconds.
            SendMessage(0, arrProcedurePreErase, null, null, false);

            short[][] arrGoodPreEraseResponses = new short[][] { new short[] { 0x78 }, }; // Good response
            short[][] arrFailPreEraseResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

            // Erase failures only set the text and do not stop the programming; the "SUCCESS" set
            // after a later validated block replaces that text.
            for (int i = 0; i < nNumBlocks; i++)
            {
                Response responsePreErase = Listen(5, arrGoodPreEraseResponses, arrFailPreEraseResponses);
                switch(responsePreErase.nType)
                {
                    case EResponses.Good:
                        progress.Value += fProgressIncrement;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to erase flash block";
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to erase flash block (Timeout)";
                        break;
                }
            }


            int nTries = 0;
            // The spacing in force at entry, restored after a retry at the forced spacing of 100
            // succeeds.
            int nMasterSpacing = m_nSpacing;
            bluefinViewer wndViewer = (bluefinViewer)m_wndViewer;

            //Start the programming
            for (int nAddress = nFlashStart; nAddress < nFlashEnd; nAddress += nBlockSize)
            {
                if (nAddress + nBlockSize > nFlashEnd)
                {
                    nBlockSize = nFlashEnd - nAddress;
                }

                // Seven header bytes, the data, and a two-byte checksum make up the request.
                byte[] arrProcedure = new byte[nBlockSize + 9];
                arrProcedure[0] = 0x45;
                arrProcedure[1] = 0x4c;
                arrProcedure[2] = (byte)((nAddress >> 16) & 0xFF);
                arrProcedure[3] = (byte)((nAddress >> 8) & 0xFF);
                arrProcedure[4] = (byte)(nAddress & 0xFF);
                arrProcedure[5] = (byte)((nBlockSize >> 8));
                arrProcedure[6] = (byte)(nBlockSize & 0xFF);
                // This checksum is the arithmetic sum of the data bytes, not the XOR used by
                // reads, and only its low 16 bits are sent. Example: 1024 bytes of 0xFF sum to
                // 0x3FC00, sent as 0xFC then 0x00.
                int nChecksum = 0;
                for (int i = 0; i < nBlockSize; i++)
                {
                    arrProcedure[i + 7] = arrFlash[nPos + i];
                    nChecksum += arrFlash[nPos + i];
                }
                arrProcedure[nBlockSize + 7] = (byte)((nChecksum >> 8) & 0xFF);
                arrProcedure[nBlockSize + 8] = (byte)(nChecksum & 0xFF);

                short[][] arrGoodResponses = new short[][] { new short[] { 0x78 }, }; // Good response
                short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                Response response = SendMessage(5, arrProcedure, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        progress.Value += fProgressIncrement;
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to program flash\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                        return strResult;
                    case EResponses.TimeOut:
                        strResult = "Failed to program flash (Timeout)\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                        return strResult;
                }

                //Validate
                byte[] arrValidateProcedure = new byte[] { 0x45, 0x58, (byte)((nAddress >> 16) & 0xFF), 
                        (byte)((nAddress >> 8) & 0xFF), (byte)(nAddress & 0xFF), 
                        (byte)((nBlockSize >> 8) & 0xFF), (byte)(nBlockSize & 0xFF) }; //EX (Read)

                short[][] arrGoodValidateResponses = new short[][] { new short[nBlockSize + 1] }; // Flash Data + checksum
                for (int i = 0; i < nBlockSize + 1; i++)
                {
                    arrGoodValidateResponses[0][i] = 0x0100;
                }

                short[][] arrFailValidateResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

                Response responseValidate = SendMessage(3, arrValidateProcedure, arrGoodValidateResponses, arrFailValidateResponses);
                bool bBadResponse = false;
                switch (responseValidate.nType)
                {
                    case EResponses.Good:
                        byte nValidateChecksum = 0;
                        for (int i = 0; i < nBlockSize; i++)
                        {
                            // Only matching bytes feed the XOR, so when every byte matches it
                            // equals the XOR of the data that was written. The loop stops at the
                            // first differing byte and reports that byte's own address.
                            if (arrFlash[nPos + i] == (byte)(arrGoodValidateResponses[responseValidate.nIndex][i] & 0xFF))
                            {
                                nValidateChecksum ^= arrFlash[nPos + i];
                            }
                            else
                            {
                                strResult = "Validation failed @ location " + (nAddress + i).ToString("x6") + "\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                                bBadResponse = true;
                                break;
                            }
                        }
                        if ((byte)(arrGoodValidateResponses[responseValidate.nIndex][nBlockSize] & 0xFF) != nValidateChecksum)
                        {
                            strResult = "Validation checksum error @ location " + nAddress.ToString("x6") + "\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                            bBadResponse = true;
                        }
                        break;
                    case EResponses.Fail:
                        strResult = "Refused to validate Flash @ location " + nAddress.ToString("x6") + "\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                        bBadResponse = true;
                        break;
                    case EResponses.TimeOut:
                        strResult = "Failed to read validate (Timeout) @ location " + nAddress.ToString("x6") + "\n\nDO NOT PROGRAM YOUR CAR.\n\nIf this is the first time your bluefin has failed to program please try again.\n\nIf this has failed more than once, please go to settings (in the bottom left corner of the main screen) and change Comms Speed from 'Fast' to 'Standard' and then try again.";
                        bBadResponse = true;
                        break;
                }
                // First failure: the same block is repeated at the current spacing. Second
                // failure: the spacing is set to 100 and the block is repeated. Third failure:
                // nAddress jumps to the end and the failure text is returned. Stepping back by
                // nBlockSize works because the for-increment adds it again.
                if (bBadResponse)
                {
                    wndViewer.UpdateStatus("Program failure at " + nAddress.ToString("x6") + " - Try: " + (nTries + 1) + " - Spacing: " + m_nSpacing, 414);
                    if (nTries == 0)
                    {
                        nAddress -= nBlockSize;
                    }
                    else if (nTries == 1)
                    {
                        m_nSpacing = 100;
                        nAddress -= nBlockSize;
                    }
                    else
                    {
                        nAddress = nFlashEnd;
                    }
                    nTries++;
                }
                else
                {
                    // nPos advances only after a validated block, so it stays in step with
                    // nAddress across retries.
                    nPos += nBlockSize;
                    // The spacing is restored only when the retry at 100 was needed, meaning
                    // nTries reached 2 before this success.
                    if( nTries > 1 )
                    {
                        m_nSpacing = nMasterSpacing;
                    }
                    nTries = 0;
                    strResult = "SUCCESS";
                    
                }
            }

            progress.Value = nProgressEnd;
            UpdateTextBlock(textProgress, "Bluefin program complete");
            return strResult;
        }

        /// <summary>
        /// Sends a 34-byte message made of 17 repeats of the same two-byte command. If it is
        /// accepted, after 200 ms bytes 2 to 33 are replaced by the first 32 checksum bytes and the
        /// message is sent again. If the first send fails or times out, the text says the firmware
        /// cannot add this data.
        /// </summary>
        public string ProgramChecksums(byte[] arrChecksums)
        {
            string strResult = "SUCCESS";

            short[][] arrGoodResponses = new short[][] { new short[] { 0x78 }, }; // Good response

            short[][] arrFailResponses = new short[][] { new short[] { 0x86 } }; // ? - Program Mode

            byte[] arrCheckMessage = new byte[34];
            for (int i = 0; i < 34; i += 2)
            {
                arrCheckMessage[i] = 0x45;
                arrCheckMessage[i + 1] = 0x51;
            }
            Response response = SendMessage(1, arrCheckMessage, arrGoodResponses, arrFailResponses);
            switch (response.nType)
            {
                case EResponses.Good:
                    Thread.Sleep(200);
                    for (int i = 0; i < arrChecksums.Length; i++)
                    {
                        // Only the first 32 checksum bytes fit after the two header bytes; further
                        // ones are ignored, and fewer leave the repeated command bytes in the
                        // remaining positions.
                        if (i < 32)
                        {
                            arrCheckMessage[i + 2] = arrChecksums[i];
                        }
                    }

                    response = SendMessage(1, arrCheckMessage, arrGoodResponses, arrFailResponses);
                    switch (response.nType)
                    {
                        case EResponses.Good:
                            break;
                        case EResponses.Fail:
                            strResult = "Refused to program checksums into EEPROM";
                            break;
                        case EResponses.TimeOut:
                            strResult = "Failed to program checksums into EEPROM";
                            break;
                    }
                    break;
                case EResponses.Fail:
                    strResult = "This unit needs to add specific file data to the EEPROM section but the firmware is not capable of doing this";
                    break;
                case EResponses.TimeOut:
                    strResult = "This unit needs to add specific file data to the EEPROM section but the firmware is not capable of doing this";
                    break;
            }

            return strResult;
        }

        /// <summary>
        /// Sends E, D and the data without listening, then drains the reply. Each Listen accepts
        /// any single byte, and the loop ends only when 10 seconds pass with no byte arriving. The
        /// result is always "SUCCESS".
        /// </summary>
        public string ProgramDBInfo(byte[] arrDBInfo)
        {
            string strResult = "SUCCESS";

            int nLen = arrDBInfo.Length + 2; //+2 to account for ED
            byte[] arrCheckMessage = new byte[nLen];
            arrCheckMessage[0] = 0x45;
            arrCheckMessage[1] = 0x44;
            // Data is copied two bytes per step, so arrDBInfo must have an even length; for
            // example, 4 data bytes fill message indices 2 to 5.
            for (int i = 2; i < nLen; i += 2)
            {
                arrCheckMessage[i] = arrDBInfo[i - 2];
                arrCheckMessage[i + 1] = arrDBInfo[i - 1];
            }

            // A lone wildcard matches the first received byte, so each Listen returns Good as soon
            // as any byte arrives and removes just that byte; the good pattern is tried first, so
            // the identical fail pattern never wins.
            short[][] arrGoodResponses = new short[][] { new short[] { 0x100 }, }; // Dummy Good response
            short[][] arrFailResponses = new short[][] { new short[] { 0x100 } }; // Dummy FAil response

            bool bTimedOut = false;
            SendMessage(0, arrCheckMessage, null, null, false);
            while (bTimedOut == false)
            {
                Response response = Listen(10, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        break;
                    case EResponses.Fail:
                        break;
                    case EResponses.TimeOut:
                        bTimedOut = true;
                        break;
                }
            }
            return strResult;
        }

        /// <summary>
        /// Sends E, B and the status byte without listening, then drains any reply the same way as
        /// ProgramDBInfo until 10 seconds pass with no byte arriving. Always returns "SUCCESS".
        /// </summary>
        public string UpdateStatus(byte nStatus)
        {
            string strResult = "SUCCESS";

            byte[] arrMessage = new byte[3];
            arrMessage[0] = 0x45;
            arrMessage[1] = 0x42;
            arrMessage[2] = nStatus;

            short[][] arrGoodResponses = new short[][] { new short[] { 0x100 }, }; // Dummy Good response
            short[][] arrFailResponses = new short[][] { new short[] { 0x100 } }; // Dummy FAil response

            bool bTimedOut = false;
            SendMessage(0, arrMessage, null, null, false);
            while (bTimedOut == false)
            {
                Response response = Listen(10, arrGoodResponses, arrFailResponses);
                switch (response.nType)
                {
                    case EResponses.Good:
                        break;
                    case EResponses.Fail:
                        break;
                    case EResponses.TimeOut:
                        bTimedOut = true;
                        break;
                }
            }
            return strResult;
        }

        /// <summary>
        /// Sends F, the state and the feature, each cast to a byte, with a 1000 ms pause after the
        /// first byte. It expects three identical acceptance bytes. While fewer than three have
        /// arrived and all agree, the fail patterns are not tried. A Good reply keeps the default
        /// "SUCCESS".
        /// </summary>
        public string SetFeature(Features eFeature, FeatureState eState)
        {
            string strResult = "SUCCESS";

            byte[] arrSetMessage = new byte[3];
            arrSetMessage[0] = 0x46;
            arrSetMessage[1] = (byte)eState;
            arrSetMessage[2] = (byte)eFeature;

            short[][] arrGoodResponses = new short[][] { new short[] { 0x78, 0x78, 0x78 }, }; // Accepted dummy responses
            short[][] arrFailResponses = new short[][] { new short[] { 0x86 }, new short[] { 0xAA } }; // ? - Program Mode or refuse

            Response response = SendMessage(3, arrSetMessage, arrGoodResponses, arrFailResponses, true, 1000);
            switch (response.nType)
            {
                case EResponses.Fail:
                    strResult = "Failed to set status";
                    break;
                case EResponses.TimeOut:
                    strResult = "Unable to set status (Time Out)";
                    break;
            }

            return strResult;
        }

        /// <summary>
        /// Sends a 10-byte message, E, A and up to 8 code bytes, without listening. It then waits
        /// 12 seconds, moving the progress bar once a second, and always returns "SUCCESS". A code
        /// shorter than 8 bytes leaves the rest of the message zero.
        /// </summary>
        public string ResetTEA(byte[] arrCode, ProgressBar progress, int nProgressStart, int nProgressEnd, TextBlock textConnection)
        {
            byte[] arrReset = new byte[10];
            arrReset[0] = 0x45;
            arrReset[1] = 0x41;
            for (int i = 0; i < arrCode.Length; i++)
            {
                arrReset[i + 2] = arrCode[i];
            }

            SendMessage(0, arrReset, null, null, false);
            // Example: a range of 0 to 120 gives 10 per second, so the bar shows 0, 10, up to 110
            // and is set to 120 at the end.
            double nIncrement = (nProgressEnd - nProgressStart) / 12.0;
            for (int i = 0; i < 12; i++)
            {
                // cause progress bar to update here
                if (m_wndViewer != null)
                {
                    m_wndViewer.UpdateLayout();
                    m_wndViewer.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new ThreadStart(delegate { }));
                }
                progress.Value = nProgressStart + (nIncrement * i);
                Thread.Sleep( 1000 );
            }

            progress.Value = nProgressEnd;

            return "SUCCESS";
        }

        /// <summary>
        /// Builds a printable view of [nStart, nEnd): bytes below 31 or above 0x7F become a dot,
        /// and all others are decoded as ASCII. Example: {0x41, 0x0A} gives "A.".
        /// </summary>
        private string MakeReadableASCII(byte[] arrData, int nStart, int nEnd)
        {
            string strResult = "";
            for (int i = nStart; i < nEnd; i++)
            {
                if( (arrData[i] < 31) || (arrData[i] > 0x7F) )
                {
                    strResult += ".";
                }
                else
                {
                    strResult += System.Text.Encoding.ASCII.GetString(arrData, i, 1);
                }
            }
            return strResult;
        }

        /// <summary>
        /// Sets the text and then pumps the viewer's dispatcher, so the change is drawn even though
        /// the caller keeps the UI thread busy with serial waits.
        /// </summary>
        private void UpdateTextBlock(TextBlock textBlock, string strText)
        {
            textBlock.Text = strText;
            if (m_wndViewer != null)
            {
                m_wndViewer.UpdateLayout();
                m_wndViewer.Dispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new ThreadStart(delegate { }));
            }
        }
    }
}
