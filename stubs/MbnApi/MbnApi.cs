// Stand-in for the Windows Mobile Broadband API (MbnApi), which this machine lacks, with only
// what Program.cs calls. The modem's radio is the text file named by the environment variable
// MBN_RADIO: its last line is the radio's state ("on", else off). With no variable or no file
// there is no mobile broadband interface.
using System;
using System.IO;
using System.Linq;

namespace MbnApi
{
    public enum MBN_RADIO
    {
        MBN_RADIO_OFF = 0,
        MBN_RADIO_ON
    }

    public interface IMbnInterface
    {
    }

    public interface IMbnRadio
    {
        MBN_RADIO SoftwareRadioState { get; }

        void SetSoftwareRadioState(MBN_RADIO radioState, out uint requestID);
    }

    public interface IMbnInterfaceManager
    {
        Array GetInterfaces();
    }

    public class MbnInterfaceManager : IMbnInterfaceManager
    {
        public Array GetInterfaces()
        {
            string path = Environment.GetEnvironmentVariable("MBN_RADIO");
            if (path == null || !File.Exists(path))
                return new IMbnInterface[0];
            return new IMbnInterface[] { new RadioFile(path) };
        }
    }

    class RadioFile : IMbnInterface, IMbnRadio
    {
        private static uint requests;
        private readonly string path;

        public RadioFile(string path)
        {
            this.path = path;
        }

        public MBN_RADIO SoftwareRadioState
        {
            get
            {
                return File.ReadLines(path).LastOrDefault() == "on" ? MBN_RADIO.MBN_RADIO_ON : MBN_RADIO.MBN_RADIO_OFF;
            }
        }

        public void SetSoftwareRadioState(MBN_RADIO radioState, out uint requestID)
        {
            File.WriteAllLines(path, File.ReadAllLines(path).Append(radioState == MBN_RADIO.MBN_RADIO_ON ? "on" : "off"));
            requestID = ++requests;
        }
    }
}
