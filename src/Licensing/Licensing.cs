/*
 * Decides whether a license string matches this controller and tracks the resulting status.
 * CheckLicense reads the controller's activation identifier from console output, decodes the
 * license into numbered fields, and compares identifier, type and version against the expected
 * values. A mismatch or an undecodable license grants one demo period per instance, whose timer
 * later clears the valid flag; any later failure reports UNLICENSED. IsValidLicense and
 * StatusLicense report the state left by the last check and by the timer.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Licensing
{
    using Janus.Debug;
    using Timer;
    using Crestron.SimplSharp;


    public class Licensing
    {
        public string MAC
        {
            get { return _LicenseMAC; }
        }

        private string _crestronMAC;

        private string _LicenseMAC = "";
        private string _status = "UNLICENSE";
        private string _LicenseType;
        private uint _LicenseVersion;

        private bool _isValid = false;
        private bool _HasUseDemoMode = false;
        private AsyncTimer _DemoTimer = null;


        private Printer _debug;
        public string DebugSystem
        {
            get { return _debug.Name; }
        }

        public Licensing()
        {
            this._debug = Manager.CreatePrinter(this);
        }

        public bool CheckLicense(string l, string expectedLicenceType, uint expectedLicenceVersion)
        {
            var allCrestronMAC = "";
            this._crestronMAC = "";
            // The console reply is captured into allCrestronMAC. Only the first "License
            // Activation is :" line is used, trimmed and uppercased; if no line matches, the
            // identifier stays empty and a licensed result cannot be reached.
            CrestronConsole.SendControlSystemCommand("getCode", ref allCrestronMAC);
            this._debug.PrintLine(allCrestronMAC);
            var activationMatches = Regex.Matches(allCrestronMAC, @"License Activation is :(.+)\r\n");
            foreach (Match activationMatch in activationMatches)
            {
                GroupCollection activationMatchGroup = activationMatch.Groups;
                this._crestronMAC = activationMatchGroup[1].ToString().Trim().ToUpper();
                break;
            }

            var kv = Janus.Licensing.LicenceScheme.JANUS_STANDARD_DRIVERS.Decode(l);

            // Fall back to demo mode once if the license cannot be decoded
            if (kv == null)
            {
                // _HasUseDemoMode is never reset, so a second failed check on the same instance
                // returns false instead of restarting the demo.
                if (!this._HasUseDemoMode)
                {
                    this._HasUseDemoMode = true;
                    this._DemoTimer = new AsyncTimer();
                    this._DemoTimer.Callback = TimerCalledBack;
                    // When the timer fires, TimerCalledBack clears _isValid while _status still
                    // reads DEMO.
                    this._DemoTimer.Start(300000);
                    this._status = "DEMO";
                    return this._isValid = true;
                }
                else
                {
                    return this._isValid = false;
                }
            }
            var mac = "";
            kv.TryGetValue(2, out mac);
            var deviceId = "";
            kv.TryGetValue(6, out deviceId);
            var demoMode = "";
            kv.TryGetValue(4, out demoMode);
            var licenseVersion = "";
            uint licenseVersionUInt = 0;
            if (kv.TryGetValue(1, out licenseVersion))
            {
                // Convert.ToUInt16 throws on a non-numeric value or one above 65535, and that
                // exception propagates out of CheckLicense.
                licenseVersionUInt = Convert.ToUInt16(licenseVersion);
            }
            // Field 6 takes precedence over field 2 as the license identifier; if both are empty,
            // the identifier from an earlier check is kept.
            if (!String.IsNullOrEmpty(deviceId))
            {
                this._LicenseMAC = deviceId.ToUpper();
            }
            else if (!String.IsNullOrEmpty(mac))
            {
                this._LicenseMAC = mac.ToUpper();
            }
            this._LicenseVersion = licenseVersionUInt;
            this._LicenseType = demoMode;
            // Example: with expectedLicenceVersion 2, a license version of 3 passes and 1 fails;
            // the identifier and type must match exactly, and the identifiers are compared after
            // uppercasing.
            if (!String.IsNullOrEmpty(this._crestronMAC)
                && this._LicenseMAC == this._crestronMAC
                && demoMode == expectedLicenceType
                && licenseVersionUInt >= expectedLicenceVersion)
            {
                // Stopping a running demo timer keeps it from clearing a licensed result later.
                if (null != this._DemoTimer)
                    this._DemoTimer.Stop();
                this._status = "LICENSED";
                return this._isValid = true;
            }
            else if (!this._HasUseDemoMode)
            {
                this._HasUseDemoMode = true;
                this._DemoTimer = new AsyncTimer();
                this._DemoTimer.Callback = TimerCalledBack;
                this._DemoTimer.Start(300000);
                this._status = "DEMO";
                return this._isValid = true;
            }
            else
            {
                this._status = "UNLICENSED";
                return this._isValid = false;
            }
        }

        /// <summary>
        /// The time out.
        /// </summary>
        /// <param name="from"></param>
        void TimerCalledBack(AsyncTimer from)
        {
            // Only validity is cleared; the status string is left unchanged.
            this._isValid = false;
        }

        /// <summary>
        /// Check the license
        /// </summary>
        /// <returns></returns>
        public bool IsValidLicense()
        {
            return this._isValid;
        }

        /// <summary>
        /// The string of the license status
        /// </summary>
        /// <returns></returns>
        public string StatusLicense()
        {
            this._debug.PrintLine(string.Concat("License mac: ", this._LicenseMAC, " crestron mac: ", this._crestronMAC, " licenseVersion: ", this._LicenseVersion, " licenceType ", this._LicenseType));
            return this._status;
        }
    }
}
