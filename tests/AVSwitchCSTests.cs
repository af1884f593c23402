/*
 * Exercises AVSwitchCS from the host's side through Host, which records each delegate call as a
 * short text line under a lock, so that delegates raised on another thread and the test can share
 * the list. Serial tests call the driver's methods, read the text handed to TheSerialTXDelegate,
 * and feed replies back with SetSerialRx. The TCP test uses a Switcher listening on a local port.
 * The expected strings fix the command wording per model, the number mappings, and when a queued
 * command waits for a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Devices;
using Drasafen.H2X;
using Xunit;

namespace Janus.Tests
{
    /// <summary>
    /// The host's side: one AVSwitchCS with the delegates the tests read, each call kept as a line.
    /// </summary>
    internal class Host
    {
        public readonly AVSwitchCS Driver = new AVSwitchCS();
        private readonly List<string> _calls = new List<string>();

        public Host()
        {
            Driver.ConnectionStatusDelegate = str => Record("Status " + str);
            Driver.ConnectionStateDelegate = value => Record("State " + value);
            Driver.VideoOutputToInputDelegate = (output, input) => Record("Video " + output + " " + input);
            Driver.AudioOutputToInputDelegate = (output, input) => Record("Audio " + output + " " + input);
            Driver.VolumeDelegate = (output, value) => Record("Volume " + output + " " + value);
            Driver.MuteMAudioDelegate = (output, value) => Record("MuteM " + output + " " + value);
            Driver.CECPowerHDMIDelegate = (output, power) => Record("CecHdmi " + output + " " + power);
            Driver.CECPowerHDBTDelegate = (output, power) => Record("CecHdbt " + output + " " + power);
            Driver.MuteSFDIFDelegate = (output, value) => Record("MuteSpdif " + output + " " + value);
            Driver.MuteAudioDelegate = (output, value) => Record("Mute " + output + " " + value);
            Driver.VolumeFixDelegate = (output, value) => Record("VolumeFix " + output + " " + value);
            Driver.EQDelegate = (output, value) => Record("EQ " + output + " " + value);
            Driver.TheSerialTXDelegate = str => Record("TX " + str);
            Driver.SerialRoutingOutputDelegate = (port, str) => Record("Out " + port + " " + str);
            Driver.SerialRoutingInputDelegate = (port, str) => Record("In " + port + " " + str);
        }

        public static Host Serial(string model)
        {
            Host host = new Host();
            // The model is chosen before the serial link is created; the tests then expect the
            // calls to start with Status CONNECTED and State 1.
            host.Driver.WhichModel(model);
            host.Driver.CreateSerialConnection();
            return host;
        }

        public List<string> Calls
        {
            // Returns a copy taken under the lock, so a test can enumerate it while delegates keep
            // adding from another thread.
            get { lock (_calls) return _calls.ToList(); }
        }

        public int Count(string call)
        {
            // Count(null) is 0, since no recorded call is null.
            return Calls.Count(c => c == call);
        }

        /// <summary>
        /// The last text sent out through TheSerialTXDelegate.
        /// </summary>
        public string Sent
        {
            // Strips the "TX " prefix; Last throws InvalidOperationException when nothing has been
            // sent yet.
            get { return Calls.Last(c => c.StartsWith("TX ")).Substring(3); }
        }

        private void Record(string call)
        {
            lock (_calls) _calls.Add(call);
        }
    }

    public class AVSwitchCSTests
    {
        [Fact]
        public void TcpLinkGivesFeedbackAndReportsTheDrop()
        {
            // The port this first Switcher reports is reused for the second one, which the driver
            // is expected to reach again on its own.
            Switcher switcher = new Switcher(0);
            switcher.Start();
            int port = switcher.Port;
            Host host = new Host();

            host.Driver.CreateTCPConnection("127.0.0.1", (ushort)port);
            // CreateTCPConnection is expected to report both calls before it returns, since they
            // are checked without waiting.
            Assert.Equal(new[] { "Status CONNECTED", "State 1" }, host.Calls);

            host.Driver.SetAudioOutputToInput(4, 23);
            // Feedback over TCP comes asynchronously, so the test polls for it for up to 5
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => host.Count("Audio 4 23") == 2, 5000));

            switcher.Stop();
            Assert.True(SpinWait.SpinUntil(() => host.Calls.Contains("State 0"), 5000));
            // Skip(4) passes the two connect calls and the two Audio 4 23 calls, leaving exactly
            // the two calls for the drop.
            Assert.Equal(new[] { "Status DISCONNECTED", "State 0" }, host.Calls.Skip(4));

            Switcher again = new Switcher(port);
            again.Start();
            // A second State 1 means the driver reconnected without being told to, within 10
            // seconds of the new Switcher starting.
            Assert.True(SpinWait.SpinUntil(() => host.Count("State 1") == 2, 10000));
            again.Stop();
        }

        [Fact]
        public void SerialLinkSendsThroughTheDelegateAndReadsReplies()
        {
            Host host = Host.Serial("H2X");
            Assert.Equal(new[] { "Status CONNECTED", "State 1" }, host.Calls);

            host.Driver.SetVideoOutputToInput(2, 1);
            Assert.Equal("SET SW in1 out2\r\n", host.Sent);

            host.Driver.SetSerialRx("SW in3 out2\r\n");
            Assert.Equal("Video 2 3", host.Calls.Last());

            host.Driver.SetSerialRx("OK\r\nSW in4 out2\r\n");
            Assert.Equal("Video 2 4", host.Calls.Last());
        }

        [Fact]
        public void Rs232RoutingIsAckedAndRoutedDataReachesItsDelegate()
        {
            Host host = Host.Serial("H2X");
            host.Driver.rs232Routing(3, "hello", 5, 0);
            host.Driver.SetVolume(1, 50);
            // Sent still being the routing frame after SetVolume shows that the volume command
            // waits; it goes out only after the second reply below.
            Assert.Equal("\u0005UUW\u0003\u0005\u0000\u0007hello\r\n", host.Sent);

            host.Driver.SetSerialRx("\u0005UUW\u0003");
            Assert.Equal("\u0005UUW\u0003\u0005\u0000\u0007hello\r\n", host.Sent);
            host.Driver.SetSerialRx("\u0001\u0000");
            Assert.Equal("SET VOLGAIN_DATA audioout1 -30\r\n", host.Sent);

            host.Driver.SetSerialRx("\u0005UUW\u0003\u0002hiVOLGAIN_DATA audioout1 -30\r\n");
            // Routed data and a volume reply in one received text both reach their delegates, and
            // -30 is read back as 50 by the +80 offset.
            Assert.Equal(new[] { "Out 3 hi", "Volume 1 50" }, host.Calls.Skip(host.Calls.Count - 2));

            host.Driver.SetSerialRx("SW in5 out2\r\n\u0005UUW\u0013\u0003abc");
            Assert.Equal(new[] { "In 3 abc", "Video 2 5" }, host.Calls.Skip(host.Calls.Count - 2));

            host.Driver.rs232Routing(4, "abc", 5, 0);
            host.Driver.SetVolume(2, 60);
            host.Driver.SetSerialRx("SW in4 out2\r\n\u0005UUW\u0004\u0001\u0000");
            // The pending SetVolume(2, 60) goes out here as -20 (60 - 80), within the same
            // SetSerialRx that carries the switch reply.
            Assert.Equal(new[] { "Video 2 4", "TX SET VOLGAIN_DATA audioout2 -20\r\n" }, host.Calls.Skip(host.Calls.Count - 2));

            host.Driver.OnSerialRoutingReceived(19, new string('x', 600));
            // Routed data of 600 characters is expected in three delegate calls of 256, 256 and 88
            // characters, measured after a five-character prefix such as "In 3 ".
            Assert.Equal(new[] { 256, 256, 88 }, host.Calls.Skip(host.Calls.Count - 3).Select(c => c.Length - "In 3 ".Length));
        }

        [Fact]
        public void DebugConsoleCommandLetsTheDriversLinesReachTheConsole()
        {
            AVSwitchCS driver = new AVSwitchCS();
            StringWriter console = new StringWriter();
            TextWriter standardOutput = System.Console.Out;
            System.Console.SetOut(console);
            try
            {
                driver.WhichModel("MXV");
                // With debug off, the driver's lines don't reach the console.
                Assert.DoesNotContain("Connected to a Drasafen MXV switch", console.ToString());

                driver.ConsoleCommand("debug -all -on");
                driver.WhichModel("MXV");
                Assert.Contains("Drasafen.H2X.AVSwitchCS (", console.ToString());
                Assert.Contains("Connected to a Drasafen MXV switch", console.ToString());
            }
            finally
            {
                // Console.SetOut swaps the writer for the whole process, so debug is turned off
                // and standard output restored even when an assertion fails.
                driver.ConsoleCommand("debug -all -off");
                System.Console.SetOut(standardOutput);
            }
        }

        [Fact]
        public void EachCommandIsWordedAndItsReplyGivesFeedback()
        {
            Host host = Host.Serial("H2X");
            (Action Call, string Sent, string Feedback)[] commands =
            {
                (() => host.Driver.SetCECPower(2, 1, 1), "SET CEC_PWR hdmiout2 on", "CecHdmi 2 1"),
                (() => host.Driver.SetCECPower(3, 0, 2), "SET CEC_PWR hdbtout3 off", "CecHdbt 3 0"),
                (() => host.Driver.SetMute(4, 1, 1), "SET MUTE spdifout4 on", "MuteSpdif 4 1"),
                (() => host.Driver.SetMute(5, 0, 0), "SET MUTE audioout5 off", "Mute 5 0"),
                (() => host.Driver.SetVolumeFix(6, 1), "SET VOLGAIN_FIX audioout6 on", "VolumeFix 6 1"),
                (() => host.Driver.EnableEQ(7, 1), "SET EQ_FN audioout7 on", "EQ 7 1"),
                (() => host.Driver.SetAudioSWMode(1), "SET AUDIOSW_M on", null),
                (() => host.Driver.SetPreset(1), "SAVE PRESET 1", null),
                (() => host.Driver.RecallPreset(2), "RESTORE PRESET 2", null),
                (() => host.Driver.SetPresetV(3), "SAVE PRESET_V 3", null),
                (() => host.Driver.RecallPresetV(4), "RESTORE PRESET_V 4", null),
                (() => host.Driver.SetPresetA(5), "SAVE PRESET_A 5", null),
                (() => host.Driver.RecallPresetA(20), "RESTORE PRESET_A 20", null),
            };

            foreach ((Action call, string sent, string feedback) in commands)
            {
                call();
                Assert.Equal(sent + "\r\n", host.Sent);
                // The reply is the command without "SET ", for example "CEC_PWR hdmiout2 on\r\n".
                // Afterwards each listed feedback is expected exactly twice, and the preset and
                // mode commands give none.
                host.Driver.SetSerialRx(sent.Replace("SET ", "") + "\r\n");
                Assert.Equal(feedback == null ? 0 : 2, host.Count(feedback));
            }
        }

        [Theory]
        [InlineData("H2XC", "SET SW in1 out2\r\n", "SET AUDIOSW hdmi1 audioout2\r\n")]
        [InlineData("H2A", "SET SW hdmiin1 hdmiout2\r\n", "SET AUDIOSW hdmiin1 audioout2\r\n")]
        [InlineData("MXV", "SET SW hdmiin1 out2\r\n", "SET AUDIOSW hdmiin1 audioout2\r\n")]
        public void CommandWordingFollowsTheModel(string model, string video, string audio)
        {
            Host host = Host.Serial(model);

            host.Driver.SetVideoOutputToInput(2, 1);
            Assert.Equal(video, host.Sent);

            // Answers the video command with its own text without "SET " before the audio command
            // is sent.
            host.Driver.SetSerialRx(video.Substring(4));
            host.Driver.SetAudioOutputToInput(2, 1);
            Assert.Equal(audio, host.Sent);
        }

        [Fact]
        public void ValuesOutOfRangeSendNothing()
        {
            Host host = Host.Serial("H2X");

            // Each call uses a value just outside what the driver accepts: output 17, video input
            // 0 or 17, volume 81, preset 0 or 21, and audio inputs 20, 37 and 60. None of them may
            // send or report anything.
            host.Driver.SetVideoOutputToInput(17, 1);
            host.Driver.SetVideoOutputToInput(1, 0);
            host.Driver.SetVideoOutputToInput(1, 17);
            host.Driver.SetAudioOutputToInput(17, 1);
            host.Driver.SetAudioOutputToInput(1, 20);
            host.Driver.SetAudioOutputToInput(1, 37);
            host.Driver.SetAudioOutputToInput(1, 60);
            host.Driver.SetCECPower(17, 1, 1);
            host.Driver.SetMuteMType(17, 1);
            host.Driver.SetVolumeFix(17, 1);
            host.Driver.SetVolume(17, 1);
            host.Driver.SetVolume(1, 81);
            host.Driver.SetMute(17, 1, 1);
            host.Driver.EnableEQ(17, 1);
            host.Driver.SetPreset(0);
            host.Driver.RecallPreset(21);
            host.Driver.SetPresetV(21);
            host.Driver.RecallPresetV(0);
            host.Driver.SetPresetA(0);
            host.Driver.RecallPresetA(21);

            Assert.Equal(new[] { "Status CONNECTED", "State 1" }, host.Calls);
        }

        [Fact]
        public void AudioInputNumberingIsSharedByCommandsAndFeedback()
        {
            Host host = Host.Serial("H2X");

            // Audio input 23 goes out as spdif3, and spdif5 comes back as 25, so spdif inputs
            // count from 21. Likewise, 41 goes out as arc1, and arc2 comes back as 42.
            host.Driver.SetAudioOutputToInput(4, 23);
            Assert.Equal("SET AUDIOSW spdif3 audioout4\r\n", host.Sent);
            host.Driver.SetSerialRx("AUDIOSW spdif5 audioout4\r\n");
            Assert.Equal("Audio 4 25", host.Calls.Last());

            host.Driver.SetAudioOutputToInput(5, 41);
            Assert.Equal("SET AUDIOSW arc1 audioout5\r\n", host.Sent);
            host.Driver.SetSerialRx("AUDIOSW arc2 audioout5\r\n");
            Assert.Equal("Audio 5 42", host.Calls.Last());
        }

        [Fact]
        public void VolumeIsOffsetBy80BothWays()
        {
            Host host = Host.Serial("H2X");

            // The driver sends value - 80 (50 gives -30) and reads replies back as value + 80 (-75
            // gives 5).
            host.Driver.SetVolume(3, 50);
            Assert.Equal("SET VOLGAIN_DATA audioout3 -30\r\n", host.Sent);

            host.Driver.SetSerialRx("VOLGAIN_DATA audioout3 -75\r\n");
            Assert.Equal("Volume 3 5", host.Calls.Last());
        }

        [Fact]
        public void MuteMSendsRampOrCutAndReadsThemBack()
        {
            Host host = Host.Serial("H2X");

            // 1 sends ramp and 0 sends cut; feedback maps cut to 0 and ramp to 1.
            host.Driver.SetMuteMType(2, 1);
            Assert.Equal("SET MUTE_M audioout2 ramp\r\n", host.Sent);
            host.Driver.SetSerialRx("MUTE_M audioout2 cut\r\n");
            Assert.Equal("MuteM 2 0", host.Calls.Last());

            host.Driver.SetMuteMType(2, 0);
            Assert.Equal("SET MUTE_M audioout2 cut\r\n", host.Sent);
            host.Driver.SetSerialRx("MUTE_M audioout2 ramp\r\n");
            Assert.Equal("MuteM 2 1", host.Calls.Last());
        }
    }
}
