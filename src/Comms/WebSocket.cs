/*
 * Runs a WebSocket client over a TCPSocketClient, first completing the HTTP upgrade handshake and
 * then framing outgoing data and parsing incoming frames. ConnectTo allocates the receive buffers
 * and hooks the pre_negotiated handlers, and once a 101 response arrives those handlers are
 * swapped for ConnectionChange, RX and TX. RX appends bytes to RXBuffer, and AddDataToSecondBuffer
 * pulls complete frames off its front, gathering non-final fragments in secondaryBuffer and
 * raising whole messages through Raise_RX. Outgoing data goes through ToWebSocketPacket as a
 * masked final text frame, pings are answered automatically and pongs raise OnPong.
 */
using System;
using System.Linq;
using System.Text;

// SSSSSSSSSSSSSSS IIIIIIIIII MMMMMMMM               MMMMMMMM PPPPPPPPPPPPPPPPP   LLLLLLLLLLL             SSSSSSSSSSSSSSS IIIIIIIIII                  CCCCCCCCCCCCC  SSSSSSSSSSSSSSS HHHHHHHHH     HHHHHHHHH            AAA           RRRRRRRRRRRRRRRRR   PPPPPPPPPPPPPPPPP
// SS:::::::::::::::SI::::::::I M:::::::M             M:::::::M P::::::::::::::::P  L:::::::::L           SS:::::::::::::::SI::::::::I               CCC::::::::::::C  SS:::::::::::::::SH:::::::H     H:::::::H           A:::A          R::::::::::::::::R  P::::::::::::::::P 
//S:::::SSSSSS::::::SI::::::::I M::::::::M           M::::::::M P::::::PPPPPP:::::P L:::::::::L          S:::::SSSSSS::::::SI::::::::I            CC:::::::::::::::C S:::::SSSSSS::::::SH:::::::H     H:::::::H          A:::::A         R::::::RRRRRR:::::R P::::::PPPPPP:::::P
//S:::::S     SSSSSSSII::::::II M:::::::::M         M:::::::::M PP:::::P     P:::::PLL:::::::LL          S:::::S     SSSSSSSII::::::II           C:::::CCCCCCCC::::C S:::::S     SSSSSSSHH::::::H     H::::::HH         A:::::::A        RR:::::R     R:::::RPP:::::P     P:::::P
//S:::::S              I::::I   M::::::::::M       M::::::::::M   P::::P     P:::::P  L:::::L            S:::::S              I::::I            C:::::C       CCCCCCC S:::::S              H:::::H     H:::::H          A:::::::::A         R::::R     R:::::R  P::::P     P:::::P
//S:::::S              I::::I   M:::::::::::M     M:::::::::::M   P::::P     P:::::P  L:::::L            S:::::S              I::::I           C:::::C                S:::::S              H:::::H     H:::::H         A:::::A:::::A        R::::R     R:::::R  P::::P     P:::::P
//S::::SSSS           I::::I   M:::::::M::::M   M::::M:::::::M   P::::PPPPPP:::::P   L:::::L             S::::SSSS           I::::I           C:::::C                 S::::SSSS           H::::::HHHHH::::::H        A:::::A A:::::A       R::::RRRRRR:::::R   P::::PPPPPP:::::P 
//SS::::::SSSSS      I::::I   M::::::M M::::M M::::M M::::::M   P:::::::::::::PP    L:::::L              SS::::::SSSSS      I::::I           C:::::C                  SS::::::SSSSS      H:::::::::::::::::H       A:::::A   A:::::A      R:::::::::::::RR    P:::::::::::::PP   
//  SSS::::::::SS    I::::I   M::::::M  M::::M::::M  M::::::M   P::::PPPPPPPPP      L:::::L                SSS::::::::SS    I::::I           C:::::C                    SSS::::::::SS    H:::::::::::::::::H      A:::::A     A:::::A     R::::RRRRRR:::::R   P::::PPPPPPPPP     
//     SSSSSS::::S   I::::I   M::::::M   M:::::::M   M::::::M   P::::P              L:::::L                   SSSSSS::::S   I::::I           C:::::C                       SSSSSS::::S   H:::::H     H:::::H     A:::::AAAAAAAAA:::::A    R::::R     R:::::R  P::::P             
//          S:::::S  I::::I   M::::::M    M:::::M    M::::::M   P::::P              L:::::L                        S:::::S  I::::I           C:::::C                            S:::::S  H:::::H     H:::::H    A:::::::::::::::::::::A   R::::R     R:::::R  P::::P             
//          S:::::S  I::::I   M::::::M     MMMMM     M::::::M   P::::P              L:::::L         LLLLLL         S:::::S  I::::I            C:::::C       CCCCCC       S:::::S  H:::::H     H:::::H   A:::::AAAAAAAAAAAAA:::::A  R::::R     R:::::R  P::::P             
//SSSSSSS     S:::::SII::::::IIM::::::M               M::::::MPP::::::PP          LL:::::::LLLLLLLLL:::::LSSSSSSS     S:::::SII::::::II           C:::::CCCCCCCC::::CSSSSSSS     S:::::SHH::::::H     H::::::HHA:::::A             A:::::ARR:::::R     R:::::RPP::::::PP           
//S::::::SSSSSS:::::SI::::::::IM::::::M               M::::::MP::::::::P          L::::::::::::::::::::::LS::::::SSSSSS:::::SI::::::::I            CC:::::::::::::::CS::::::SSSSSS:::::SH:::::::H     H:::::::HA:::::A               A:::::AR::::::R     R:::::RP::::::::P           
//S:::::::::::::::SS I::::::::IM::::::M               M::::::MP::::::::P          L::::::::::::::::::::::LS:::::::::::::::SS I::::::::I              CCC::::::::::::CS:::::::::::::::SS H:::::::H     H:::::::HA:::::A                 A:::::AR::::::R     R:::::RP::::::::P           
// SSSSSSSSSSSSSSS   IIIIIIIIIIMMMMMMMM               MMMMMMMMPPPPPPPPPP          LLLLLLLLLLLLLLLLLLLLLLLL SSSSSSSSSSSSSSS   IIIIIIIIII                 CCCCCCCCCCCCC SSSSSSSSSSSSSSS   HHHHHHHHH     HHHHHHHHHAAAAAAA                   AAAAAAARRRRRRRR     RRRRRRRPPPPPPPPPP           
 
namespace Janus.Comms
{
    /// <summary>
    /// This web Socket client does not interact with HTTP server, but does implement the full protocol
    /// Extended field lengths SUPPORTED
    /// Framing SUPPORTED
    /// Continuation frames SUPPORTED
    /// Packet Masking SUPPORTED
    /// Packet UnMasking SUPPORTED
    /// Data frame Types SUPPORTED
    /// Control frame Types SUPPORTED
    /// Generic Control frame Types SUPPORTED
    /// </summary>
    public class WebSocket : Socket
    {
        public string DebugSystem { get { return myDebugger.Name; } }

        Janus.Debug.Printer myDebugger;
        TCPSocketClient tcpClient;
        /// <summary>
        /// Bytes received after the handshake; valid data runs from index 0 to posInBuffer, and
        /// each parsed frame is shifted off the front so the next frame header always starts at
        /// index 0.
        /// </summary>
        byte[] RXBuffer;
        /// <summary>
        /// Holds the unmasked payloads of frames that arrived without FIN, up to
        /// posInSecondaryBuffer, until a final frame joins them into one message.
        /// </summary>
        byte[] secondaryBuffer;
        byte[] fullyParsedData;
        int posInBuffer;
        int posInSecondaryBuffer;

        public delegate void J_WebSocketOnPongEventHandler(Socket j_Socket);
        /// <summary>
        /// Raised by the frame parser when a pong frame arrives; add, remove and raise all take
        /// J_WebSocketOnPongEventHandler_Lock, so handlers run while that lock is held.
        /// </summary>
        private event J_WebSocketOnPongEventHandler _OnPong;
        public event J_WebSocketOnPongEventHandler OnPong
        {
            add { lock (J_WebSocketOnPongEventHandler_Lock) { _OnPong += value; } }
            remove { lock (J_WebSocketOnPongEventHandler_Lock) { _OnPong -= value; } }
        }

        /// <summary>
        /// Request path sent in the GET line of the upgrade request; ConnectTo sets it before the
        /// TCP connection opens.
        /// </summary>
        private string Path = "";
        private object J_WebSocketOnPongEventHandler_Lock = new object();

        /// <summary>
        /// Collects the handshake response as ASCII text across receive events until the blank line
        /// that ends the HTTP headers arrives.
        /// </summary>
        private string pre_negotiated_buffer = "";
        private byte[] headerBytes = new byte[36];

        public WebSocket()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        public bool IsConnected
        {
            get
            {
                if (null != tcpClient)
                    return tcpClient.IsConnected;
                else
                    return false;
            }
        }
        public int Port
        {
            get
            {
                if (null != tcpClient)
                    return tcpClient.Port;
                else
                    return 0;
            }
        }
        public string RemoteAddress
        {
            get
            {
                if (null != tcpClient)
                    return tcpClient.RemoteAddress;
                else
                    return "0.0.0.0";
            }
        }
        public string LocalAddress
        {
            get
            {
                if (null != tcpClient)
                    return tcpClient.LocalAddress;
                else
                    return "0.0.0.0";
            }
        }

        /// <summary>
        /// Runs only before the handshake completes: on CONNECTED it sends the upgrade request
        /// instead of reporting the connection, so listeners see CONNECTED only after a 101
        /// response; every other status is passed straight through.
        /// </summary>
        void pre_negotiated_ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
            if (J_SocketStatus.CONNECTED == clientSocketStatus)
            {
                string newUpgradeRequest = "GET " + Path + " HTTP/1.1\r\n";
                // The Host header is built from the TCP client's RemoteAddress and Port.
                newUpgradeRequest += "Host: " + RemoteAddress + ":" + Port + "\r\n";
                newUpgradeRequest += "Upgrade: websocket\r\n";
                newUpgradeRequest += "Connection: Upgrade\r\n";
                // The key is 16 random bytes, which Base64 encodes as 24 characters.
                byte[] keybytes = new byte[16];
                Random rnd = new Random();
                for (int i = 0; i < 16; i++)
                {
                    keybytes[i] = (byte)rnd.Next(0, 256);
                }
                newUpgradeRequest += "Sec-WebSocket-Key: " + Convert.ToBase64String(keybytes) + "\r\n";
                newUpgradeRequest += "Origin: http://example.com\r\n";
                newUpgradeRequest += "Sec-WebSocket-Version: 13\r\n";
                newUpgradeRequest += "\r\n";

                myDebugger.PrintLine("Upgrade Request: \r\n" + newUpgradeRequest);
                // Byte counts for this request arrive at pre_negotiated_TX, not TX, so they are
                // never raised to this socket's listeners.
                tcpClient.SendData(Encoding.ASCII.GetBytes(newUpgradeRequest));
            }
            else
            {
                Raise_SocketStatusChange(this, clientSocketStatus);
            }
        }

        /// <summary>
        /// Handshake receive handler; it does nothing until the header terminator has been seen, so
        /// a response split across several TCP reads still works.
        /// </summary>
        void pre_negotiated_RX(Socket j_Socket, byte[] theData)
        {
            pre_negotiated_buffer += Encoding.ASCII.GetString(theData, 0, theData.Length);

            if (pre_negotiated_buffer.Contains("\r\n\r\n"))
            {
                myDebugger.PrintLine("Upgrade Response: \r\n" + pre_negotiated_buffer);
                // Number of characters after the header terminator, which are the start of
                // WebSocket frames; for a 120-character buffer with the terminator at index 100,
                // extra is 120 - 100 - 4 = 16.
                int extra = pre_negotiated_buffer.Length - pre_negotiated_buffer.IndexOf("\r\n\r\n", StringComparison.Ordinal) - 4;

                // The status line must sit at the very start of the buffer; any other response,
                // including a different status code, is reported as DISCONNECTED.
                if (0 == pre_negotiated_buffer.IndexOf("HTTP/1.1 101 Switching Protocols"))
                {
                    // Handlers are swapped before CONNECTED is raised and the leftover bytes are
                    // parsed, so later TCP events go to the framed RX, TX and ConnectionChange
                    // handlers.
                    tcpClient.SocketStatusChange -= pre_negotiated_ConnectionChange;
                    tcpClient.DataRX -= pre_negotiated_RX;
                    tcpClient.DataTX -= pre_negotiated_TX;

                    tcpClient.SocketStatusChange += ConnectionChange;
                    tcpClient.DataRX += RX;
                    tcpClient.DataTX += TX;

                    // CONNECTED is raised before the leftover frames reach RX, so listeners learn
                    // of the connection before its first message.
                    Raise_SocketStatusChange(this, J_SocketStatus.CONNECTED);
                    //extra data after the negotiation is the first frames
                    if (extra > 0)
                        RX(this, theData.Skip(theData.Length - extra).ToArray());
                }
                else
                {
                    Raise_SocketStatusChange(this, J_SocketStatus.DISCONNECTED);
                }
                // Cleared on both outcomes so the next handshake starts with an empty buffer.
                pre_negotiated_buffer = "";
            }
        }

        /// <summary>
        /// Handshake byte counts are only logged.
        /// </summary>
        void pre_negotiated_TX(Socket j_Socket, int numberOfBytes)
        {
            myDebugger.PrintLine("Sent: " + numberOfBytes);
        }

        /// <summary>
        /// After the handshake every status change is passed straight through.
        /// </summary>
        void ConnectionChange(Socket j_Socket, J_SocketStatus clientSocketStatus)
        {
            myDebugger.PrintLine("ConnectionChange: " + clientSocketStatus);
            Raise_SocketStatusChange(this, clientSocketStatus);
        }

        /// <summary>
        /// Appends the new bytes after posInBuffer, then parses as many complete frames as are now
        /// buffered.
        /// </summary>
        void RX(Socket j_Socket, byte[] theData)
        {
            myDebugger.PrintLine("Received: " + theData.Length + " bytes");
            try
            {
                // Array.Copy throws when the data would run past the end of RXBuffer; that is
                // caught below.
                Array.Copy(theData, 0, RXBuffer, posInBuffer, theData.Length);
                posInBuffer += theData.Length;

                AddDataToSecondBuffer();
                myDebugger.PrintLine("Bytes in buffer: " + posInBuffer);
            }
            catch (Exception e)
            {
                myDebugger.PrintLine("Exception doing copy: " + e);
                // On a copy failure the TCP connection is closed; posInBuffer keeps its value.
                tcpClient.Disconnect();
            }
        }

        void TX(Socket j_Socket, int numberOfBytes)
        {
            myDebugger.PrintLine("Sent: " + numberOfBytes + " bytes");
            // Passes the TCP client's sent-byte count on through Raise_TX.
            Raise_TX(this, numberOfBytes);
        }

        /// <summary>
        /// Builds a single final, masked text frame: opcode byte 0x81, a length byte with the mask
        /// bit set, an optional 16-bit length, a random 4-byte mask and the masked payload.
        /// </summary>
        byte[] ToWebSocketPacket(byte[] theData)
        {
            byte[] packet;
            byte[] extendedSizeAndMask;
            byte[] mask = new byte[4];

            if (theData.Length < 126)
            {
                extendedSizeAndMask = new byte[1];
            // Short form: the mask bit and the length share one byte, so a 5-byte payload gives
            // 0x85.
            extendedSizeAndMask[0] = (byte)(0x80 | theData.Length);
            }
            else if (theData.Length <= UInt16.MaxValue)
            {
                extendedSizeAndMask = new byte[3];
                // 0xFE is the mask bit plus 126, which says a 16-bit big-endian length follows; a
                // 300-byte payload gives FE 01 2C.
                extendedSizeAndMask[0] = 0xFE;
                extendedSizeAndMask[1] = (byte)(theData.Length >> 8);
                extendedSizeAndMask[2] = (byte)(theData.Length & 0x00FF);
            }
            else
            {
                // The 64-bit length form is never produced, so callers receive an empty array for
                // payloads over 65535 bytes.
                return new byte[0];
            }

            //generate masking key
            Random rnd = new Random();
            // Each frame gets a fresh 4-byte key from a new Random instance.
            for (int i = 0; i < 4; i++)
            {
                mask[i] = (byte)rnd.Next(0, 256);
            }

            //mask our data
            theData = (byte[])theData.Clone(); // a copy: the caller's bytes stay as they are
            for (int i = 0; i < theData.Length; i++)
            {
                // Byte i is XORed with mask byte i % 4, so the fifth payload byte reuses the first
                // mask byte.
                theData[i] = (byte)(theData[i] ^ mask[i % 4]);
            }

            // For the 4-byte payload "PING" this is 1 + 1 + 4 + 4 = 10 bytes.
            packet = new byte[1 + extendedSizeAndMask.Length + mask.Length + theData.Length];

            packet[0] = 0x81; //FIN = 1, opcode 0x01 UTF-8 Text

            int packPos = 1;
            for (int i = 0; i < extendedSizeAndMask.Length; i++, packPos++)
            {
                packet[packPos] = extendedSizeAndMask[i];
            }

            for (int i = 0; i < mask.Length; i++, packPos++)
            {
                packet[packPos] = mask[i];
            }

            for (int i = 0; i < theData.Length; i++, packPos++)
            {
                packet[packPos] = theData[i];
            }

            return packet;
        }

        /// <summary>
        /// Frame parser run after each receive: it reads the header at RXBuffer[0], and if the
        /// whole frame is buffered it handles it by opcode, shifts it out of RXBuffer and loops
        /// while bytes remain. A partial header or payload stays in place for the next RX call.
        /// </summary>
        void AddDataToSecondBuffer()
        {
            byte[] packetData = new byte[0];
            bool hasMask = false;
            bool tryAgain = false;
            // -1 means the length is not yet known because header bytes are still missing; nothing
            // is parsed on that pass.
            int packetSize = -1;
            int headerSize = 0;

            do
            {
                tryAgain = false;
                //at least one byte of header when posInBuffer > 0
                if (0 != posInBuffer)
                {
                    //test the header OK and the reserved bytes are good
                    if ((0 != RXBuffer[0] >> 4) && (8 != RXBuffer[0] >> 4))
                    {
                        // The top nibble of the first byte holds FIN and the three reserved bits,
                        // so only 0x0 (more fragments) or 0x8 (final) is accepted; anything else
                        // closes the connection.
                        tcpClient.Disconnect();
                    }
                    //x x x 0 0000 0 xxxxxxx maskstatus/payloadlength
                    if (2 <= posInBuffer)
                    {

                        //Mask Bit
                        if (0x80 == (RXBuffer[1] & 0x80))
                        {
                            hasMask = true;
                        }

                        // The low 7 bits give the payload length directly for 0 to 125, or select
                        // the 16-bit (126) or 64-bit (127) extended length form.
                        packetSize = RXBuffer[1] & 0x7F;

                        if (packetSize < 126)
                        {
                            // Two header bytes: the opcode byte and the length byte.
                            headerSize = 2;
                        }
                        else if (126 == packetSize)
                        {
                            //x x x 0 0000 0 01111110 payloadlength int(16)
                            if (4 <= posInBuffer)
                            {
                                // Big-endian: bytes 01 2C give 256 + 44 = 300.
                                packetSize = RXBuffer[2] << 8;
                                packetSize += RXBuffer[3];
                                headerSize = 4;
                            }
                        }
                        else if (127 == packetSize)
                        {
                            //x x x 0 0000 0 01111111 payloadlength int(64)
                            if (10 <= posInBuffer)
                            {
                                // Eight length bytes are folded big-endian into a long; a set top
                                // bit makes the value negative, which the check below rejects.
                                long extendedSize = 0;
                                for (int b = 2; b < 10; b++)
                                {
                                    extendedSize = (extendedSize << 8) | RXBuffer[b];
                                }
                                // A frame larger than RXBuffer can never be completed, so the
                                // connection is closed and the buffered bytes discarded instead of
                                // waiting for more.
                                if (extendedSize < 0 || extendedSize > RXBuffer.Length)
                                {
                                    myDebugger.PrintLine("Frame length exceeds buffer: " + extendedSize);
                                    tcpClient.Disconnect();
                                    posInBuffer = 0;
                                    return;
                                }
                                packetSize = (int)extendedSize;
                                headerSize = 10;
                            }
                        }

                        if (hasMask)
                        {
                            // The 4-byte masking key follows the length fields, so it fills the
                            // last four header bytes.
                            headerSize += 4;
                        }

                        // This check also counts the header, so a frame whose payload fits but
                        // whose payload plus header does not is rejected too.
                        if (-1 != packetSize && (packetSize < 0 || (long)packetSize + headerSize > RXBuffer.Length))
                        {
                            myDebugger.PrintLine("Frame length exceeds buffer: " + packetSize);
                            tcpClient.Disconnect();
                            posInBuffer = 0;
                            return;
                        }

                        if (-1 != packetSize)
                        {
                            //is there enough data for this packet?
                            if (posInBuffer >= (packetSize + headerSize))
                            {
                                // When the frame is unmasked the key stays all zeros, and XOR with
                                // zero leaves the payload unchanged.
                                byte[] mask = new byte[4];

                                if (hasMask)
                                {
                                    mask[0] = RXBuffer[headerSize - 4];
                                    mask[1] = RXBuffer[headerSize - 3];
                                    mask[2] = RXBuffer[headerSize - 2];
                                    mask[3] = RXBuffer[headerSize - 1];
                                }

                                //we have a packet, now to parse it
                                switch (RXBuffer[0] & 0x0F)
                                {
                                    case 0x00: //Continuation
                                    case 0x01: //UTF8 Text
                                    case 0x02: //Binary Data
                                        {
                                            long i = 0;
                                            // Final frame: buffered fragments come first, then
                                            // this frame's unmasked payload; 10 fragment bytes and
                                            // a 5-byte final frame give a 15-byte message.
                                            if (0x80 == (RXBuffer[0] & 0x80)) //FIN
                                            {
                                                //add from the second buffer and clear the buffer if
                                                //buffer data if there is data from a packetSize
                                                packetData = new byte[posInSecondaryBuffer + packetSize];
                                                if (0 != posInSecondaryBuffer)
                                                {
                                                    for (i = 0; i < posInSecondaryBuffer; i++)
                                                    {
                                                        packetData[i] = secondaryBuffer[i];
                                                    }
                                                }
                                                // j walks the payload in RXBuffer, k continues after
                                                // the copied fragments, and m indexes the masking
                                                // key from zero for this frame.
                                                for (ulong j = (ulong)headerSize, k = (ulong)i, m = 0; j < (ulong)(packetSize + headerSize); j++, k++, m++)
                                                {
                                                    packetData[k] = RXBuffer[j];
                                                    if (hasMask)
                                                        packetData[k] = (byte)(packetData[k] ^ mask[m % 4]);
                                                }
                                                // Resetting the fragment count starts the next
                                                // message with an empty secondaryBuffer.
                                                if (0 != posInSecondaryBuffer)
                                                    posInSecondaryBuffer = 0;
                                            }
                                            else
                                            {
                                                // Non-final frame: its payload is unmasked into
                                                // secondaryBuffer, and copying stops at the end of
                                                // secondaryBuffer, so bytes beyond its size are
                                                // dropped.
                                                for (ulong j = (ulong)headerSize, m = 0; j < (ulong)(packetSize + headerSize) && posInSecondaryBuffer < secondaryBuffer.Length; j++, posInSecondaryBuffer++, m++)
                                                {
                                                    secondaryBuffer[posInSecondaryBuffer] = RXBuffer[j];
                                                    if (hasMask)
                                                        secondaryBuffer[posInSecondaryBuffer] = (byte)(secondaryBuffer[posInSecondaryBuffer] ^ mask[m % 4]);
                                                }
                                            }
                                            break;
                                        }
                                    case 0x08: //Close
                                        {
                                            // A close frame closes the TCP connection and raises
                                            // no data.
                                            tcpClient.Disconnect();
                                            packetData = new byte[0];
                                            break;
                                        }
                                    case 0x09: //Ping
                                        {
                                            // The ping payload is unmasked and echoed back.
                                            packetData = new byte[packetSize];
                                            for (int m = 0; m < packetSize; m++)
                                                packetData[m] = (byte)(RXBuffer[headerSize + m] ^ mask[m % 4]);
                                            byte[] ret = ToWebSocketPacket(packetData);
                                            // ToWebSocketPacket always writes a text opcode, so
                                            // the first byte is overwritten with 0x8A (FIN plus
                                            // pong) before sending.
                                            ret[0] = 0x8A;
                                            tcpClient.SendDataASync(ret);
                                            packetData = new byte[0];
                                            break;
                                        }
                                    case 0x0A: //Pong
                                        {
                                            // Handlers run under the same lock used to add and
                                            // remove them.
                                            lock (J_WebSocketOnPongEventHandler_Lock)
                                            {
                                                if (null != _OnPong)
                                                {
                                                    _OnPong(this);
                                                }
                                            }
                                            packetData = new byte[0];
                                            break;
                                        }
                                }

                                //shift 
                                int bytesToCopy = packetSize + headerSize;
                                // Moves the unread bytes to the front; with 20 bytes buffered and
                                // a 7-byte frame, bytes 7 to 19 move to 0 to 12 and posInBuffer
                                // becomes 13.
                                Array.Copy(RXBuffer, bytesToCopy, RXBuffer, 0, posInBuffer - bytesToCopy);
                                posInBuffer -= bytesToCopy;

                                //test for another run
                                if (0 != posInBuffer)
                                    tryAgain = true;
                            }
                        }
                    }
                }
                // Only non-empty payloads from final data frames are raised; control frames,
                // non-final fragments and empty messages produce nothing.
                if (0 != packetData.Length)
                {
                    Raise_RX(this, packetData);
                    fullyParsedData = new byte[0];
                }

                // Reset so the next pass of the loop does not raise the same payload again.
                packetData = new byte[0];
            } while (tryAgain == true);
        }

        /// <summary>
        /// Allocates both receive buffers at bufferSize, which caps the largest frame and the
        /// largest fragmented message. It resets their positions and hooks the handshake handlers
        /// before opening the TCP connection.
        /// </summary>
        public void ConnectTo(string host, int port, int bufferSize, string path)
        {
            Path = path;
            myDebugger.PrintLine("Connect to: " + host + ":" + port + " with a buffer of: " + bufferSize + " bytes");
            RXBuffer = new byte[bufferSize];
            secondaryBuffer = new byte[bufferSize];
            posInSecondaryBuffer = posInBuffer = 0;
            // Each call creates a new TCPSocketClient, and the handlers are hooked on that new
            // client only.
            tcpClient = new TCPSocketClient();
            tcpClient.SocketStatusChange += pre_negotiated_ConnectionChange;
            tcpClient.DataRX += pre_negotiated_RX;
            tcpClient.DataTX += pre_negotiated_TX;
            tcpClient.ConnectTo(host, port, bufferSize);
        }

        public void ConnectTo(string host, int port, string path)
        {
            // Uses DEFAULT_BUFFERSIZE from the base Socket.
            ConnectTo(host, port, DEFAULT_BUFFERSIZE, path);
        }

        public override void ConnectTo(string host, int port)
        {
            // The base overloads are refused because the upgrade request needs a path.
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }

        public override void ConnectTo(string host, int port, int bufferSize)
        {
            throw new NotImplementedException("WebSocket requires you also provide a path to connect to on upgrade");
        }

        public override void Disconnect()
        {
            myDebugger.PrintLine("Disconnecting: " + RemoteAddress + ":" + Port);
            // Needs ConnectTo to have run first, since tcpClient is created there.
            tcpClient.Disconnect();
        }

        public override void SendData(byte[] theData)
        {
            // The payload is logged as ASCII before framing.
            myDebugger.PrintLine("To Send:" + System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length));
            // Data goes out as a single masked text frame; payloads over 65535 bytes become an
            // empty array.
            tcpClient.SendData(ToWebSocketPacket(theData));
        }

        public override void SendDataASync(byte[] theData)
        {
            tcpClient.SendDataASync(ToWebSocketPacket(theData));
        }

        public void SendPing()
        {
            // A ping carries "PING" as its payload, and the text opcode byte is replaced with 0x89
            // (FIN plus ping).
            byte[] ret = ToWebSocketPacket(Encoding.ASCII.GetBytes("PING"));
            ret[0] = 0x89;
            tcpClient.SendDataASync(ret);
        }

        public override string ToString()
        {
            if (IsConnected)
            {
                return LocalAddress + " is connected to " + RemoteAddress + ":" + Port;
            }
            else
            {
                return "Not Connected";
            }
        }
    }
}
