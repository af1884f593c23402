/*
 * Drives an audio/video matrix switch by queuing text commands, or one binary packet for serial
 * pass-through, on a message handler and turning the switch's replies into feedback delegate
 * calls. The public Set, Save, Restore and routing methods check their arguments, build CR LF
 * terminated commands and queue each as a MessageItem tagged with what it changes; most Set
 * methods also raise their feedback delegate at once, except when output 0 addresses all outputs.
 * Replies come back through OnCompleteMessageReceived, which takes the command word and two
 * numbers from the reply and calls the delegate for that command. A connection is made by
 * CreateTCPConnection or CreateSerialConnection, each of which closes the current handler and
 * builds a new one wired to ConnectionStateChanged; in serial mode bytes leave through
 * TheSerialTXDelegate and enter through SetSerialRx. Routing command text depends on the stored
 * model, which stays h2x until WhichModel picks another.
 */
using Crestron.SimplSharp;                          			// For Basic SIMPL# Classes
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Comms;
using System;
using System.Linq;

using System.Text.RegularExpressions;               // For Tokenization

namespace Drasafen.H2X
{
    public class AVSwitchCS
    {

        /// <summary>
        /// Largest piece of routed serial data handed to one delegate call; OnSerialRoutingReceived
        /// cuts longer data into pieces of this size.
        /// </summary>
        private const int RS232BlockSize = 256;
        private Janus.Debug.Printer _debug;
        private DrasafenMsgHandler _msgHandler;
        private J_SerialPort _serialPort;
        /// <summary>
        /// Chooses the port names used in video and audio routing commands; it holds h2x, the
        /// enum's first member, until WhichModel sets another value.
        /// </summary>
        private enumModel _model;

        /// <summary>
        /// Null until the first connection state change, so the first OPERATIONAL report raises
        /// CONNECTED while a first non-operational report raises nothing.
        /// </summary>
        private bool? _connected;

        public string DebugSystem { get { return _debug.Name; } }
        public delegate void IntStringParamDelegate(ushort value1, SimplSharpString str);
        public delegate void IntParamDelegate(ushort value);
        public delegate void StringParamDelegate(SimplSharpString str);
        public delegate void TwoIntParamDelegate(ushort value1, ushort value2);

        /// <summary>
        /// Status text and state number are raised together by SendConnStatus, only when the
        /// connected flag changes.
        /// </summary>
        public StringParamDelegate ConnectionStatusDelegate { get; set; }
        public IntParamDelegate ConnectionStateDelegate { get; set; }
        public TwoIntParamDelegate AudioOutputToInputDelegate { get; set; }
        public TwoIntParamDelegate VideoOutputToInputDelegate { get; set; }
        public TwoIntParamDelegate CECPowerHDMIDelegate { get; set; }
        public TwoIntParamDelegate CECPowerHDBTDelegate { get; set; }
        public TwoIntParamDelegate VolumeDelegate { get; set; }
        public TwoIntParamDelegate MuteSFDIFDelegate { get; set; }
        public TwoIntParamDelegate MuteAudioDelegate { get; set; }
        public TwoIntParamDelegate VolumeFixDelegate { get; set; }
        public TwoIntParamDelegate MuteMAudioDelegate { get; set; }
        public TwoIntParamDelegate EQDelegate { get; set; }
        /// <summary>
        /// Outgoing serial data; the port built in CreateSerialConnection transmits through
        /// serialOut, which forwards here when a handler is set.
        /// </summary>
        public StringParamDelegate TheSerialTXDelegate { get; set; }
        /// <summary>
        /// The routing delegates get data in pieces of at most RS232BlockSize characters, with a
        /// port number from 1 to 16.
        /// </summary>
        public IntStringParamDelegate SerialRoutingOutputDelegate { get; set; }
        public IntStringParamDelegate SerialRoutingInputDelegate { get; set; }

        private enum enumModel { h2x, h2a, mxv, h2xc }


        public AVSwitchCS()
        {
            _debug = Janus.Debug.Manager.CreatePrinter(this);
            // Gives the Set methods a handler to queue on before any connection exists;
            // CreateTCPConnection or CreateSerialConnection replaces it.
            _msgHandler = new DrasafenMsgHandler(this);
        }

        public void WhichModel(string model)
        {
            // String matching here is exact and case-sensitive, so "h2x" matches nothing and
            // leaves _model as it was; the debug line below is printed either way.
            switch (model)
            {
                case "H2XC":
                    _model = enumModel.h2xc;
                    break;

                case "H2X":
                    _model = enumModel.h2x;
                    break;
                case "H2A":
                    _model = enumModel.h2a;
                    break;
                case "MXV":
                    _model = enumModel.mxv;
                    break;
            }
            _debug.PrintLine("Connected to a Drasafen " + model + " switch");
        }

        

        public void SendRequest() { }

        private void serialOut(SimplSharpString strMessage)
        {
            if (TheSerialTXDelegate != null)
                TheSerialTXDelegate(strMessage);
        }


        private SimplSharpString _strMessage = "";

        /// <summary>
        /// Passes received serial text to the port created by CreateSerialConnection, so it needs
        /// that call to have run first.
        /// </summary>
        public void SetSerialRx(string msg) { _serialPort.SimplRxSerialMessage(msg); }


        private void MessageRetryMax() { }

        private void MessageSendHeartbeat() { }

        /// <summary>
        /// Each delegate is checked on its own, so a caller may attach just one of them.
        /// </summary>
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            if (ConnectionStatusDelegate != null)
                ConnectionStatusDelegate(connStatus);

            if (ConnectionStateDelegate != null)
                ConnectionStateDelegate(connState);
        }

        private void ConnectionStateChanged(int newState, int oldState)
        {
            // Only OPERATIONAL counts as connected; every other value is treated as disconnected.
            if (newState == DrasafenMsgHandler.OPERATIONAL)
            {
                _debug.PrintLine("CONNECTED");
                // True when the flag is false or still null, so CONNECTED is sent on the first
                // operational report and on each change back from disconnected, but not again
                // while already connected.
                if (!_connected.GetValueOrDefault() && _connected.HasValue || !_connected.HasValue)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                }
            }
            else
            {
                _debug.PrintLine("DISCONNECTED");
                // Only a flag that is true is cleared, so repeated non-operational reports, or one
                // before any connection, send nothing.
                if (_connected.GetValueOrDefault() && _connected.HasValue)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        /// <summary>
        /// Port numbers above 16 are input ports and are shifted down, so 17 becomes input 1 and
        /// goes to SerialRoutingInputDelegate; 1 to 16 go to SerialRoutingOutputDelegate.
        /// </summary>
        public void OnSerialRoutingReceived(int num, string data)
        {
            _debug.PrintLine("OnSerialRoutingReceived ");

            bool inputSerial = false;

            if (num > 16)
            {
                num -= 16;
                inputSerial = true;
            }

            // With 600 characters the loop sends two 256-character pieces and the call after it
            // sends the last 88; exactly 256 characters go out in one call, since the test is
            // strictly greater, and empty data still gives one call with an empty string.
            while (data.Length > RS232BlockSize)
            {
                string block = data.Substring(0, RS232BlockSize);
                data = data.Substring(RS232BlockSize);

                if (inputSerial)
                {
                    if (SerialRoutingInputDelegate != null)
                        SerialRoutingInputDelegate((ushort)num, block);
                }
                else
                {
                    if (SerialRoutingOutputDelegate != null)
                        SerialRoutingOutputDelegate((ushort)num, block);
                }

            }

            if (inputSerial)
            {
                if (SerialRoutingInputDelegate != null)
                    SerialRoutingInputDelegate((ushort)num, data);
            }
            else
            {
                if (SerialRoutingOutputDelegate != null)
                    SerialRoutingOutputDelegate((ushort)num, data);
            }
        }


        /// <summary>
        /// The command word is the text before the first space, or the whole reply when it has no
        /// space.
        /// </summary>
        internal void OnCompleteMessageReceived(string resp)
        {
            _debug.PrintLine("OnCompleteMessageReceived: " + resp);

        

			// Trimmed again in the switch, but a reply that starts with a space yields an empty
			// command word and lands in the default case.
			string command = resp.Split(' ')[0];

            int numberOne;
            int numberTwo;

            switch (command.Trim())
            {
                case "MP":
                case "SW":
                    // parseResponseForParams returns input first and output second, and the
                    // delegate is called as (output, input); e.g. "SW in3 out2" gives numberOne 3,
                    // numberTwo 2 and a call of (2, 3).
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    if (VideoOutputToInputDelegate != null)
                    {
                        VideoOutputToInputDelegate((ushort)numberTwo, (ushort)numberOne);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - VideoOutputToInputDelegate");
                    }
                    break;

                case "AUDIOMP":
                case "AUDIOSW":

                    // SPDIF and ARC inputs come back offset by 20 and 40, the same numbering
                    // SetAudioOutputToInput accepts; e.g. "AUDIOSW spdif3 audioout2" gives a call
                    // of (2, 23).
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    if (AudioOutputToInputDelegate != null)
                    {
                        AudioOutputToInputDelegate((ushort)numberTwo, (ushort)numberOne);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - AudioOutputToInputDelegate");
                    }
                    break;

                case "CEC_PWR":
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    // Any "hdmi" in the reply, matched case-sensitively, picks the HDMI delegate
                    // and anything else the HDBT one; e.g. "CEC_PWR hdmiout2 on" gives (2, 1) on
                    // CECPowerHDMIDelegate.
                    var cecPowDel = resp.Contains("hdmi") ? CECPowerHDMIDelegate : CECPowerHDBTDelegate;
                    if (cecPowDel != null)
                    {
                        cecPowDel((ushort)numberOne, (ushort)numberTwo);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - cecPowDel");
                    }

                    break;

                case "VOLGAIN_DATA":
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    if (VolumeDelegate != null)
                    {
                        // Adding 80 undoes the value - 80 applied by SetVolume; e.g. a level of
                        // -30 in the reply is reported as 50.
                        VolumeDelegate((ushort)numberOne, (ushort)(numberTwo + 80));
                        _debug.PrintLine("DrasaFen_H2x: called feedback - VolumeDelegate: in=" +numberOne+", out="+numberTwo);
                    }
                    break;

                case "VOLGAIN_FIX":
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    if (VolumeFixDelegate != null)
                    {
                        VolumeFixDelegate((ushort)numberOne, (ushort)numberTwo);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - VolumeFixDelegate");
                    }
                    break;

                case "MUTE":
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    // A reply naming "spdif" goes to the SPDIF mute delegate and any other to the
                    // audio mute delegate, matching the Type choice in SetMute.
                    var muteDel = resp.Contains("spdif") ? MuteSFDIFDelegate : MuteAudioDelegate;
                    if (muteDel != null)
                    {
                        muteDel((ushort)numberOne, (ushort)numberTwo);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - muteDel");
                    }

                    break;

                case "MUTE_M":
                    // Uses the MuteM parser so the words ramp and cut become 1 and 0.
                    parseResponseForParamsMuteM(resp, out numberOne, out numberTwo);
                    if (MuteMAudioDelegate != null)
                    {
                        MuteMAudioDelegate((ushort)numberOne, (ushort)numberTwo);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - muteMAudioDelegate");
                    }
                    break;

                case "EQ_FN":
                    parseResponseForParams(resp, out numberOne, out numberTwo);
                    if (EQDelegate != null)
                    {
                        EQDelegate((ushort)numberOne, (ushort)numberTwo);
                        _debug.PrintLine("DrasaFen_H2x: called feedback - EQDelegate");
                    }
                    break;
                // Replies with any other command word are ignored and raise no feedback.
                default:

                    break;
            }
        }
        /// <summary>
        /// SetMuteMType sends ramp for a nonzero value and cut for zero, so rewriting them as on
        /// and off lets extractParam map them back to 1 and 0; the rewrite applies to the whole
        /// reply.
        /// </summary>
        private void parseResponseForParamsMuteM(string response, out int input, out int output)
        {
            string correctedResponse = response.Replace("ramp", "on").Replace("cut", "off");
            parseResponseForParams(correctedResponse, out input, out output);
        }

        /// <summary>
        /// Needs at least three space-separated tokens, command, first parameter and second
        /// parameter; tokens past the third are ignored.
        /// </summary>
        private void parseResponseForParams(string response, out int input, out int output)
        {
            var responseSplit = response.Trim().Split(' ');
 
            input = extractParam(responseSplit[1]);
            output = extractParam(responseSplit[2]);
            // Offsets match the input numbering in SetAudioOutputToInput: spdif adds 20 and arc
            // adds 40, while hdmi inputs keep their number.
            if (responseSplit[0].Contains("AUDIOSW") || responseSplit[0].Contains("AUDIOMP"))
            {
                if (responseSplit[1].Contains("spdif"))
                {
                    input = input + 20;
                }
                else if (responseSplit[1].Contains("arc"))
                {
                    input = input + 40;
                }
            }

        }

        /// <summary>
        /// Tokens holding OFF or ON, in any case, give 0 or 1; otherwise the digits after the last
        /// letter are parsed, e.g. "hdmiout12" gives 12, and a token with no letters is parsed
        /// whole, e.g. "-35" gives -35. A token ending in a letter leaves an empty string, which
        /// Int32.Parse rejects with a FormatException.
        /// </summary>
        private int extractParam(string partOfResponse)
        {
            int numberOut = -1;
            if (partOfResponse.ToUpper().Contains("OFF"))
                return 0;
            if (partOfResponse.ToUpper().Contains("ON"))
                return 1;
            

            int i;
            for (i = partOfResponse.Length - 1; i >= 0; i--)
            {
                if (Char.IsLetter(partOfResponse[i]))
                {
                    return Int32.Parse(partOfResponse.Substring(i + 1));

                }
            }
            //have to check for stuff before first non-letter
            if (i < 0)
                return Int32.Parse(partOfResponse);



            return numberOut;
        }

        public void ConsoleCommand(SimplSharpString cmd)
        {
            // The command is split on single spaces and passed whole to the debug manager, so any
            // arguments after the first word reach it too.
            var commandWords = cmd.ToString().Split(' ');

            // Matches any first word containing "debug" in any case; other console commands are
            // ignored.
            if (commandWords[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Manager.ConsoleCommand(commandWords);
                _debug.PrintLine("Debugging has been enabled");
            }
        }

        #region SetMethods


        public void rs232Routing(ushort port, SimplSharpString msg, ushort baud, ushort parity)
        {

            string rs232Msg = msg.ToString();

            // An eight-byte header: a fixed four-byte prefix, then port, data rate, parity and
            // message length.
            byte[] sizeAndCommand =
            {
                0x05,
                0x55,
                0x55,
                0x57,
                0x00, // 0 based port num
                0x00, //data rate
                0x00, //parity
                0x00, // how long the data is
            };
            // The byte casts keep only the low eight bits, so port, baud or parity values above
            // 255 wrap around.
            sizeAndCommand[4] = (byte)port;
            sizeAndCommand[5] = (byte)baud;
            sizeAndCommand[6] = (byte)parity;
            // Length counts the message plus the trailing CR LF; e.g. a 10-character message gives
            // 12. A message over 253 characters does not fit this byte, so it is not sent.
            if (rs232Msg.Length > 253)
            {
                _debug.PrintLine("DrasaFen_H2x::rs232Routing: message too long - " + rs232Msg.Length);
                return;
            }
            sizeAndCommand[7] = (byte)(rs232Msg.Length + 2);

            // ASCII gives one byte per character, so msgBytes.Length equals rs232Msg.Length and
            // the length byte stays correct; characters outside ASCII become '?'.
            var msgBytes = System.Text.Encoding.ASCII.GetBytes(rs232Msg);
            var endOfPacket = new byte[] { 0x0D, 0x0A };



            // For "HELLO" on port 1 the packet is 8 + 5 + 2 = 15 bytes with length byte 7, queued
            // under the tag "SerialRouting HELLO_1".
            var packet = new byte[sizeAndCommand.Length + msgBytes.Length + endOfPacket.Length];
            Buffer.BlockCopy(sizeAndCommand, 0, packet, 0, sizeAndCommand.Length);
            Buffer.BlockCopy(msgBytes, 0, packet, sizeAndCommand.Length, msgBytes.Length);
            Buffer.BlockCopy(endOfPacket, 0, packet, sizeAndCommand.Length + msgBytes.Length, endOfPacket.Length);


            _msgHandler.AddMessage(new MessageItem(packet, "SerialRouting " + rs232Msg + "_" + port, 10000, 0));


        }

        /// <summary>
        /// Output 0 addresses all outputs and 1 to 16 a single one; input must be 1 to 16. With
        /// input 5 and output 3 the model gives "SET SW in5 out3" for h2x or h2xc, "SET SW hdmiin5
        /// hdmiout3" for h2a and "SET SW hdmiin5 out3" for mxv.
        /// </summary>
        public void SetVideoOutputToInput(ushort output, ushort input)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetVideoOutputToInput: bad output value - " + output);
                return;
            }
            if (input < 1 || input > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetVideoOutputToInput: bad input value - " + input);
                return;
            }

            string tag = "VIDEO_OUT" + output;
            string strCmd = string.Empty;
            string strOut = string.Empty;

            if (_model == enumModel.h2x || _model == enumModel.h2xc)
            {
                strCmd = "SET SW in" + input + " ";
                if (output == 0)
                {
                    strOut = strCmd + "all\r\n";
                }
                else
                {
                    strOut = strCmd + "out" + output + "\r\n";
                }
            }
            else if (_model == enumModel.h2a || _model == enumModel.mxv)
            {
                strCmd = "SET SW hdmiin" + input + " ";
                if (output == 0)
                {
                    strOut = strCmd + "all\r\n";
                }
                else
                {
                    if (_model == enumModel.h2a)
                        strOut = strCmd + "hdmiout" + output + "\r\n";
                    else
                        strOut = strCmd + "out" + output + "\r\n";
                }
            }

            // The tag carries the output number, so commands for different outputs get different
            // tags.
            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetVideoOutputToInput: queued - tag=" + tag + " : cmd=" + strOut);

            // Feedback is raised straight after queuing, in the same (output, input) order that
            // reply handling uses, and skipped for output 0.
            var handler = VideoOutputToInputDelegate;
            if (handler != null)
            {
                //stupid bug in h2a, wont report back the all command
                if (output != 0)
                    handler(output, input);
            }
        }

        /// <summary>
        /// On h2a and mxv the input is sent as hdmiin plus its number. On other models it is read
        /// in tens: 0 to 19 is hdmi, 20 to 39 spdif less 20 and 40 to 59 arc less 40; e.g. input 23
        /// with output 2 sends "SET AUDIOSW spdif3 audioout2".
        /// </summary>
        public void SetAudioOutputToInput(ushort output, ushort input)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetAudioOutputToInput: bad output value - " + output);
                return;
            }

            string cmdStart = "SET AUDIOSW ";
            string tag = "AUDIO_OUT" + output;
            string lhsCmdPart = string.Empty;
            string rhsCmdPart = "audioout";
            int localInput = 0;
            string cmd = string.Empty;


            if (_model == enumModel.h2a || _model == enumModel.mxv)
            {
                lhsCmdPart = "hdmiin";
                localInput = input;
            }
            else
            {
                //0 is global, 1-10 = hdmi, 11-20=spdif
                switch (input / 10)
                {
                    case 0:
                    case 1:
                        lhsCmdPart = "hdmi";
                        localInput = input;
                        break;
                    case 2:
                    case 3:
                        lhsCmdPart = "spdif";
                        localInput = input - 20;
                        break;
                    case 4:
                    case 5:
                        lhsCmdPart = "arc";
                        localInput = input - 40;
                        break;
                    default:
                        //error
                        break;
                }

            }
            // Also rejects inputs the switch left at 0: input 0, 20 (spdif0), 17 (hdmi17) and
            // anything from 60 up all stop here.
            if (localInput < 1 || localInput > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetAudioOutputToInput: bad input value - " + input);

                return;
            }
            //set output if not 0
            rhsCmdPart = (output == 0) ? "all" : rhsCmdPart + output;
            //build input

            lhsCmdPart = lhsCmdPart + localInput;
            cmd = cmdStart + lhsCmdPart + " " + rhsCmdPart + "\r\n";
            //   send it
            _msgHandler.AddMessage(new MessageItem(cmd, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetAudioOutputToInput: queued - tag=" + tag + " : cmd=" + cmd);

            //do any fb now and hope for the best
            var handler = AudioOutputToInputDelegate;

            // Feedback passes the encoded input, e.g. 23 and not 3, the same number
            // OnCompleteMessageReceived produces from an spdif reply.
            if (output != 0 && null != handler)
            {
                //stupid bug in h2x and h2a, wont report back the all command
                handler(output, input);
            }


        }

        /// <summary>
        /// Type 1 gives an hdmi port name, Type 2 hdbt, and any other Type no prefix, just "out"
        /// and the number; output 0 sends "all" for every Type. Any nonzero power sends on, e.g.
        /// output 4, power 1, Type 2 gives "SET CEC_PWR hdbtout4 on".
        /// </summary>
        public void SetCECPower(ushort output, ushort power, ushort Type)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetCECPower: bad output value - " + output);
                return;
            }

            string cmdStart = "SET CEC_PWR ";

            string tag = "POWER_OUT" + output + "_" + Type;
            string powerPart = string.Empty;

            switch (Type)
            {
                case 1:
                    powerPart = "hdmi";
                    break;
                case 2:
                    powerPart = "hdbt";
                    break;
            }
            powerPart = powerPart + "out" + output;
            if (output == 0)
                powerPart = "all";

            string strOut = cmdStart + powerPart + " ";

            strOut = (power == 0) ? strOut + "off" : strOut + "on";
            strOut = strOut + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetCECPower: queued - tag=" + tag + " : cmd=" + strOut);

            // Any Type other than 1 raises the HDBT delegate, matching the "hdmi" test in reply
            // handling.
            var handler = (Type == 1) ? CECPowerHDMIDelegate : CECPowerHDBTDelegate;


            if (output != 0 && null != handler)
            {
                //stupid bug in h2x and h2a, wont report back the all command
                handler(output, power);
            }
        }

        /// <summary>
        /// Value 0 sends cut and any other value ramp; replies are turned back into 0 and 1 by
        /// parseResponseForParamsMuteM.
        /// </summary>
        public void SetMuteMType(ushort output, ushort value)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetMuteMType: bad output value - " + output);
                return;
            }
            string cmdStart = "SET MUTE_M ";

            string tag = "MUTE_M_" + output;
            string thePart = string.Empty;

            if (output == 0)
                thePart = "all";
            else
                thePart = "audioout" + output;

            string strOut = cmdStart + thePart + " ";
            strOut = (value == 0) ? strOut + "cut" : strOut + "ramp";
            strOut = strOut + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetMute_M: queued - tag=" + tag + " : cmd=" + strOut);

            if (output != 0 && null != MuteMAudioDelegate)
            {
                //stupid bug in h2x and h2a, wont report back the all command
                MuteMAudioDelegate(output, value);
            }

        }

        /// <summary>
        /// Value 0 sends off and any other value on, with output 0 meaning all outputs.
        /// </summary>
        public void SetVolumeFix(ushort output, ushort value)
        {
            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetVolumeFix: bad output value - " + output);
                return;
            }

            string cmdStart = "SET VOLGAIN_FIX ";

            string tag = "VOLGAIN_FIX_" + output;
            string thePart = string.Empty;

            if (output == 0)
                thePart = "all";
            else
                thePart = "audioout" + output;

            string strOut = cmdStart + thePart + " ";
            strOut = (value == 0) ? strOut + "off" : strOut + "on";
            strOut = strOut + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetVolumeFix: queued - tag=" + tag + " : cmd=" + strOut);

            if (output != 0 && null != (VolumeFixDelegate))
            {
                //stupid bug in h2x and h2a, wont report back the all command
                VolumeFixDelegate(output, value);
            }
        }

        /// <summary>
        /// Takes a level from 0 to 80 and sends value - 80, so 80 sends 0, 50 sends -30 and 0 sends
        /// -80; the subtraction is done as int, so the negative result is kept.
        /// </summary>
        public void SetVolume(ushort output, ushort value)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetVolume: bad output value - " + output);
                return;
            }
            if (value > 80)
            {
                _debug.PrintLine("DrasaFen_H2x::SetVolume: bad value - " + value);
                return;
            }
            string cmdStart = "SET VOLGAIN_DATA ";

            string tag = "VOL_" + output;
            string thePart = "all";

            if (output != 0) thePart = "audioout" + output;

            string strOut = cmdStart + thePart + " " + (value - 80) + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetVolume: queued - tag=" + tag + " : cmd=" + strOut);

            // Feedback gets the 0 to 80 value and not the sent level, matching the +80 applied to
            // VOLGAIN_DATA replies.
            var handler = VolumeDelegate;
            if (output != 0 && null != (VolumeDelegate))
            {
                //stupid bug in h2x and h2a, wont report back the all command
                handler(output, value);
            }
        }

        /// <summary>
        /// Type 1 addresses spdifout and any other Type audioout; output 0 sends "all" whatever the
        /// Type, though the tag still includes the Type.
        /// </summary>
        public void SetMute(ushort output, ushort value, ushort Type)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::SetMute: bad output value - " + output);
                return;
            }

            string cmdStart = "SET MUTE ";
            string tag = "MUTE_" + output + "_" + Type;
            string thePart = string.Empty;

            if (output == 0) thePart = "all";
            else thePart = (Type == 1) ? "spdifout" + output : "audioout" + output;

            string strOut = cmdStart + thePart + " ";
            strOut = (value == 0) ? strOut + "off" : strOut + "on";
            strOut = strOut + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetMute: queued - tag=" + tag + " : cmd=" + strOut);

            var handler = (Type == 1) ? MuteSFDIFDelegate : MuteAudioDelegate;
            if (output != 0 && null != handler)
            {
                //stupid bug in h2x and h2a, wont report back the all command
                handler(output, value);
            }
        }

        /// <summary>
        /// Only value 1 turns the equaliser on; every other value, 2 included, sends off, unlike
        /// the other switches here where any nonzero value means on.
        /// </summary>
        public void EnableEQ(ushort output, ushort value)
        {

            if (output > 16)
            {
                _debug.PrintLine("DrasaFen_H2x::EnableEQ: bad output value - " + output);
                return;
            }

            string cmdStart = "SET EQ_FN ";

            string tag = "EQ_" + output;
            string thePart = "all";

            if (output != 0) thePart = "audioout" + output;

            string strOut = cmdStart + thePart + " ";
            strOut = (value == 1) ? strOut + "on" : strOut + "off";
            strOut = strOut + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::EnableEQ: queued - tag=" + tag + " : cmd=" + strOut);

            var handler = EQDelegate;

            if (output != 0 && null != handler)
            {
                //stupid bug in h2x and h2a, wont report back the all command
                handler(output, value);
            }
        }


        /// <summary>
        /// Presets are numbered 1 to 20 and send "SAVE PRESET" with the number; the preset methods
        /// queue a command but raise no feedback.
        /// </summary>
        public void SetPreset(ushort value)
        {


            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::SetPreset: bad value - " + value);
                return;
            }

            string cmdStart = "SAVE PRESET ";

            string tag = "SAVE_PRESET" + value;


            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetPreset: queued - tag=" + tag + " : cmd=" + strOut);

        }

        /// <summary>
        /// Same 1 to 20 range as SetPreset; sends "RESTORE PRESET" with the number.
        /// </summary>
        public void RecallPreset(ushort value)
        {

            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::RecallPreset: bad value - " + value);
                return;
            }
            string cmdStart = "RESTORE PRESET ";

            string tag = "RECALL_PRESET" + value;

            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::RecallPreset: queued - tag=" + tag + " : cmd=" + strOut);
        }

        /// <summary>
        /// Video-only counterpart of SetPreset, using PRESET_V with the same 1 to 20 range.
        /// </summary>
        public void SetPresetV(ushort value)
        {


            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::SetPresetV: bad value - " + value);
                return;
            }

            string cmdStart = "SAVE PRESET_V ";

            string tag = "SAVE_PRESET_V" + value;


            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetPresetV: queued - tag=" + tag + " : cmd=" + strOut);

        }

        /// <summary>
        /// Restores a PRESET_V slot; same 1 to 20 check as SetPresetV.
        /// </summary>
        public void RecallPresetV(ushort value)
        {

            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::RecallPreset: bad value - " + value);
                return;
            }
            string cmdStart = "RESTORE PRESET_V ";

            string tag = "RECALL_PRESET_V" + value;

            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::RecallPresetV: queued - tag=" + tag + " : cmd=" + strOut);
        }


        /// <summary>
        /// Audio-only counterpart of SetPreset, using PRESET_A with the same 1 to 20 range.
        /// </summary>
        public void SetPresetA(ushort value)
        {


            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::SetPresetA: bad value - " + value);
                return;
            }

            string cmdStart = "SAVE PRESET_A ";

            string tag = "SAVE_PRESET_A" + value;


            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetPresetA: queued - tag=" + tag + " : cmd=" + strOut);

        }

        /// <summary>
        /// Restores a PRESET_A slot; same 1 to 20 check as SetPresetA.
        /// </summary>
        public void RecallPresetA(ushort value)
        {

            if (value < 1 || value > 20)
            {
                _debug.PrintLine("DrasaFen_H2x::RecallPresetA: bad value - " + value);
                return;
            }
            string cmdStart = "RESTORE PRESET_A ";

            string tag = "RECALL_PRESET_A" + value;

            string strOut = cmdStart + value + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::RecallPresetA: queued - tag=" + tag + " : cmd=" + strOut);
        }


        /// <summary>
        /// No range check: 1 sends on and any other value off, and the tag carries the raw value.
        /// </summary>
        public void SetAudioSWMode(ushort value)
        {

            string cmdStart = "SET AUDIOSW_M ";

            string tag = "AUDIO_MODE" + value;
            string onOrOff = value == 1 ? "on" : "off";

            string strOut = cmdStart + onOrOff + "\r\n";

            _msgHandler.AddMessage(new MessageItem(strOut, tag, 10000, 0));
            _debug.PrintLine("DrasaFen_H2x::SetAudioSWMode: queued - tag=" + tag + " : cmd=" + strOut);

        }


        public void CreateTCPConnection(string Ip_Address, ushort Port)
        {
            // Only the form of the address is checked, see validateIPv4Address; a rejected address
            // leaves the current handler and connection as they were.
            if (!validateIPv4Address(Ip_Address))
            {
                _debug.PrintLine("DrasaFen_H2x::CreateTCPConnection: Bad address passed as argument - " + Ip_Address);
                return;
            }




            var tcpConn = new TCPSocketClient();
            // The third argument is the link's buffer size.
            tcpConn.Initialise(Ip_Address, Port, TCPSocketClient.DEFAULT_BUFFERSIZE);
            // Replaces the handler built in the constructor, so commands queued before connecting
            // go to the old handler; a handler from an earlier connection is closed first.
            _msgHandler.CloseComms();
            _msgHandler = new DrasafenMsgHandler(this);
            // Subscribing before OpenComms means state changes raised while opening reach
            // ConnectionStateChanged.
            _msgHandler.onConnectStateChanged += ConnectionStateChanged;
            _msgHandler.Initialize(tcpConn);
            _msgHandler.OpenComms();

            CreateConnection();

        }


        /// <summary>
        /// The serial port sends through serialOut, which goes to TheSerialTXDelegate, and receives
        /// through SetSerialRx; the handler is replaced just as in CreateTCPConnection.
        /// </summary>
        public void CreateSerialConnection()
        {
            _serialPort = new J_SerialPort();
            _serialPort.SerialTxDelegate = serialOut;
            _debug.PrintLine("Serial connection created");

            // Closes the handler in place, whether the constructor's or one from an earlier TCP or
            // serial connection, before building the one bound to the serial port.
            _msgHandler.CloseComms();
            _msgHandler = new DrasafenMsgHandler(this);
            _msgHandler.onConnectStateChanged += ConnectionStateChanged;
            _msgHandler.Initialize(_serialPort);
            _msgHandler.OpenComms();

            CreateConnection();
        }


        private void CreateConnection()
        {
        }




        #endregion


        #region Utils

        bool validateIPv4Address(string address)
        {
            var rgx = new Regex(@"^\d{1,3}(\.\d{1,3}){3}$");
            return rgx.Match(address).Success;
        }


        #endregion

    }
}
