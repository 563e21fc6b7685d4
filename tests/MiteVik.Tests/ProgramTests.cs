/*
 * Each test starts the built program as a child process in its own temporary folder and gives it a
 * device list and a radio file through environment variables. It then checks the exit code, the
 * error output, the time taken, the settings file left behind and the radio file. Each radio state
 * change appends a line to that file, so "on\noff\non\n" records the starting state, a switch off
 * and a switch back on. The last test uses IniFile directly on the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace MiteVik.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Net = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        // Another vendor's network adapter, a vendor-1519 USB device of another setup class and a
        // network device without hardware IDs.
        const string NoModem = Net + @" PCI\VEN_8086&DEV_15B8" + "\n{36FC9E60-C465-11CF-8056-444553540000} USB\\VID_1519&PID_0443\n" + Net + "\n";
        const string Modem = Net + @" USB\VID_1519&PID_0443&MI_06" + "\n";

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("MiteVik").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs the program as built from its own copy of the program's folder, with the device
        /// list and the radio file there (null: no such file), and gives its exit code, its errors
        /// and how long it took.
        /// </summary>
        private (int code, string errors, TimeSpan took) Run(string devices, string radio)
        {
            // The program's files are copied here so the settings file it writes lands in this
            // folder and not in the shared build folder.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            if (devices != null)
                File.WriteAllText(Path.Combine(dir, "devices"), devices);
            if (radio != null)
                File.WriteAllText(Path.Combine(dir, "radio"), radio);
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(dir, "MiteVik")) { RedirectStandardError = true };
            start.Environment["SETUPAPI_DEVICES"] = Path.Combine(dir, "devices");
            // This is set even when radio is null; the file is then missing, so GetInterfaces
            // returns no interface.
            start.Environment["MBN_RADIO"] = Path.Combine(dir, "radio");
            Stopwatch watch = Stopwatch.StartNew();
            using (Process process = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // stall the child process.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, errors, watch.Elapsed);
            }
        }

        private string Ini
        {
            get { return File.ReadAllText(Path.Combine(dir, "MiteVik.ini")); }
            set { File.WriteAllText(Path.Combine(dir, "MiteVik.ini"), value); }
        }

        [Fact]
        public void SettingsAreReadAndMissingOnesWrittenBack()
        {
            Assert.Equal(0, Run("", null).code);
            // With no settings file, both keys are written with their defaults.
            Assert.Equal("[Setting]\nStartDelay=0\nOnOffDelay=5\n", Ini);

            Ini = "[Setting]\nStartDelay=2\nOnOffDelay=\n";
            // StartDelay=2 must delay the run by at least two seconds. The empty OnOffDelay counts
            // as missing, so it is filled with 5 on its own line.
            Assert.True(Run("", null).took >= TimeSpan.FromSeconds(2));
            Assert.Equal("[Setting]\nStartDelay=2\nOnOffDelay=5\n", Ini);
        }

        [Fact]
        public void ModemRadioIsSwitchedOffThenOn()
        {
            Ini = "[Setting]\nOnOffDelay=1\n";
            var run = Run(NoModem + Modem, "on\n");
            Assert.Equal(0, run.code);
            // The run takes at least the one-second OnOffDelay.
            Assert.True(run.took >= TimeSpan.FromSeconds(1));
            // Only the Modem line matches; the NoModem lines cause no other switch.
            Assert.Equal("on\noff\non\n", File.ReadAllText(Path.Combine(dir, "radio")));

            // A modem whose hardware IDs need more than 512 bytes.
            run = Run(Net + @" USB\VID_1519&PID_0443&REV_0300&MI_00 USB\VID_1519&PID_0443&REV_0300&MI_01 USB\VID_1519&PID_0443&REV_0300&MI_02 USB\VID_1519&PID_0443&REV_0300&MI_03 USB\VID_1519&PID_0443&REV_0300&MI_04 USB\VID_1519&PID_0443&REV_0300&MI_05 USB\VID_1519&PID_0443&REV_0300&MI_06" + "\n", "on\n");
            // The same switch off and on must happen when the hardware ID list is longer than 512
            // bytes.
            Assert.Equal(0, run.code);
            Assert.Equal("on\noff\non\n", File.ReadAllText(Path.Combine(dir, "radio")));
        }

        [Fact]
        public void NoModemLeavesRadioUntouched()
        {
            Assert.Equal(0, Run(NoModem, "on\n").code);
            Assert.Equal("on\n", File.ReadAllText(Path.Combine(dir, "radio")));
        }

        [Fact]
        public void MissingDeviceListStopsWithError()
        {
            var run = Run(null, "on\n");
            Assert.NotEqual(0, run.code);
            // With no device file, the program stops with a nonzero code and names
            // SetupDiGetClassDevs with code 2.
            Assert.Contains("Error disabling hardware device (Code 2): SetupDiGetClassDevs", run.errors);
        }

        [Fact]
        public void IniFileKeepsSectionsApartIgnoresCaseAndKeepsOtherLines()
        {
            IniFile ini = new IniFile(Path.Combine(dir, "MiteVik.ini"));
            Assert.Equal("", ini.Read("StartDelay", "Setting"));
            // The same key in [Other] must be ignored, [setting] must match despite its case, and
            // the spaces around the key and value must be trimmed.
            Ini = "; settings\n[Other]\nStartDelay=9\n\n[setting]\n startdelay = 3 \nEmpty=\n\n[Last]\nKey=1\n";

            Assert.Equal("3", ini.Read("StartDelay", "Setting"));
            Assert.False(ini.KeyExists("Empty", "Setting"));
            Assert.False(ini.KeyExists("Missing", "Setting"));

            ini.Write("StartDelay", "4", "SETTING");
            ini.Write("OnOffDelay", "5", "Setting");
            ini.Write("Key", "2", "New");
            // StartDelay's line is rewritten without its spaces. OnOffDelay goes after Empty= and
            // before the blank line, because end points just past the section's last non-blank
            // line. [New] is appended at the end of the file.
            Assert.Equal("; settings\n[Other]\nStartDelay=9\n\n[setting]\nStartDelay=4\nEmpty=\nOnOffDelay=5\n\n[Last]\nKey=1\n[New]\nKey=2\n", Ini);
        }
    }
}
