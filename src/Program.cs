/*
 * Looks for a USB network-class device whose hardware IDs contain "vid_1519" and, if one is
 * present, switches the first mobile broadband interface's software radio off and then back on.
 * Two delays in seconds are read from MiteVik.ini next to the executable: one before the device
 * scan and one between the off and on requests. The SetupAPI scan walks every device, and
 * GetStringPropertyForDevice reads each candidate's hardware IDs. The radio calls share the static
 * mbnRadio, which MbRadioState refreshes before each request. Each radio request is retried on
 * error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MbnApi;

namespace MiteVik
{

    class Program
    {
        public class Global
        {
            /// <summary>
            /// Callers cast these values to int: off is 0, on is 1 and error is 2. Main's retry
            /// loops repeat only while a call returns error.
            /// </summary>
            public enum DeviceState
            {
                off = 0,
                on,
                error
            }
        }

        /// <summary>
        /// Each enumerated device's classGuid is compared with this GUID before its hardware IDs
        /// are read.
        /// </summary>
        static private Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet,
                    uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid,
           [MarshalAs(UnmanagedType.LPWStr)] string Enumerator, IntPtr parent, uint flags);

        /// <summary>
        /// These are flags for SetupDiGetClassDevsW. Main passes DIGCF_ALLCLASSES with Guid.Empty
        /// as the class, so devices of every class are listed.
        /// </summary>
        private const uint DIGCF_DEFAULT = 0x00000001;
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// These are compared with Marshal.GetLastWin32Error. ERROR_NO_MORE_ITEMS ends enumeration,
        /// ERROR_INSUFFICIENT_BUFFER triggers a second property read, and ERROR_INVALID_DATA makes
        /// a property read return null.
        /// </summary>
        private const uint ERROR_INVALID_DATA = 13;
        private const uint ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint ERROR_NO_MORE_ITEMS = 259;
        private const uint ERROR_ELEMENT_NOT_FOUND = 1168;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
             IntPtr DeviceInfoSet,
             [In] ref SP_DEVINFO_DATA DeviceInfoData,
              uint Property,
             out uint PropertyRegDataType,
             IntPtr PropertyBuffer,
              uint PropertyBufferSize,
             [In, Out] ref uint RequiredSize
            );

        private const uint DIF_PROPERTYCHANGE = 0x00000012;
        private const int CR_SUCCESS = 0;

        private const int DeviceFailed = 0;
        private const int DeviceDisabled = 1;
        private const int DeviceStopping = 2;
        private const int DeviceRunning = 3;
        private const int DeviceProblem = 4;

        private const int DN_HAS_PROBLEM = 0x00000400;
        private const int CM_PROB_DISABLED = 0x00000016;
        private const int DN_PRIVATE_PROBLEM = 0x00008000;
        private const int DN_STARTED = 0x00000008;

        /// <summary>
        /// MbRadioState sets this on each call, and Cellular_On and Cellular_Off read it right
        /// afterwards, so MbRadioState must run first.
        /// </summary>
        private static MbnApi.IMbnRadio mbnRadio;
        private static MbnApi.IMbnInterfaceManager infMgr;

        private static MbnApi.IMbnInterface[] arrInterface;

        /// <summary>
        /// The Conditional attribute drops calls to this method outside DEBUG builds. In a DEBUG
        /// build, each call appends one line to the file and closes it.
        /// </summary>
        [Conditional("DEBUG")]
        static public void write_log(string str)
        {
            StreamWriter sw = new StreamWriter(@"C:\MiteVik_log.txt", true);
            sw.WriteLine(str);
            sw.Close();
        }

        static void Main(string[] args)
        {
            int state;
            int reset = 0;
            int startDelay = 0;
            int onOffDelay = 5;
            Guid guid = Guid.Empty;
            bool result = false;

            // The ini file is found beside the running executable, not in the current working
            // directory.
            IniFile ini = new IniFile(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "MiteVik.ini"));

            // A missing key is written with its default, so the file lists it afterwards. An
            // existing value is parsed with Convert.ToInt32, which throws on non-numeric text.
            if (!ini.KeyExists("StartDelay", "Setting"))
            {
                ini.Write("StartDelay", startDelay.ToString(), "Setting");
            }
            else
            {
                startDelay = Convert.ToInt32(ini.Read("StartDelay", "Setting"));
            }
            
            if (!ini.KeyExists("OnOffDelay", "Setting"))
            {
                ini.Write("OnOffDelay", onOffDelay.ToString(), "Setting");
            }
            else
            {
                onOffDelay = Convert.ToInt32(ini.Read("OnOffDelay", "Setting"));
            }

            // Both delays are in seconds. For example, StartDelay=3 sleeps 3000 ms before devices
            // are enumerated.
            Thread.Sleep(startDelay * 1000);

            SP_DEVINFO_DATA devInfo;
            IntPtr hDeviceInfo = IntPtr.Zero;
            try
            {
                hDeviceInfo = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                devInfo = new SP_DEVINFO_DATA();
                // cbSize must hold the structure's size, or the native enumeration rejects the
                // structure.
                devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);
                uint devIndex = 0;

                while (true)
                {
                    // The end of the list is detected by the last error being ERROR_NO_MORE_ITEMS.
                    // Any other nonzero error throws through CheckError.
                    SetupDiEnumDeviceInfo(hDeviceInfo, devIndex, out devInfo);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        break;

                    CheckError("SetupDiEnumDeviceInfo");

                    if (devInfo.classGuid == Net)
                    {
                        // The IDs are lower-cased so the test ignores case. A null property
                        // becomes an empty string, so that device never matches.
                        String hardwareIds = GetStringPropertyForDevice(hDeviceInfo, devInfo, 1 /* SPDRP_HARDWAREID */ )?.ToLower() ?? "";
                        // The first match ends the scan. If nothing matches, result stays false
                        // and Main exits without touching the radio.
                        if (hardwareIds.Contains("usb") && hardwareIds.Contains("vid_1519"))
                        {
                            result = true;
                            break;
                        }
                    }

                    devIndex++;
                }
            }
            finally
            {
                // Running this in finally releases the device list even when CheckError throws.
                if (hDeviceInfo != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(hDeviceInfo);
            }

            if (result)
            {
                // Each loop makes at most 11 calls. After the first call reset is 1, and the loop
                // continues while reset is 10 or less, with a one-second pause after each error.
                // The off loop ends before the OnOffDelay wait whether or not it succeeded.
                do
                {
                    state = Cellular_Off();
                    reset++;
                    if (state == (int)Global.DeviceState.error)
                        Thread.Sleep(1000);
                } while (state == (int)Global.DeviceState.error && reset <= 10);
                // The counter is cleared so the on loop gets its own 11 attempts.
                state = 0;
                reset = 0;

                Thread.Sleep(onOffDelay * 1000);

                do
                {
                    state = Cellular_On();
                    reset++;
                    if (state == (int)Global.DeviceState.error)
                    {
                        Thread.Sleep(1000);
                    }
                } while (state == (int)Global.DeviceState.error && reset <= 10);
            }
        }

        /// <summary>
        /// A new interface manager is built on each call, and its first interface is cast to
        /// IMbnRadio. Any exception, including when no interface exists, is reported as error. Any
        /// software state other than off counts as on.
        /// </summary>
        static int MbRadioState()
        {
            try
            {
                 infMgr = new MbnApi.MbnInterfaceManager();

                arrInterface = (MbnApi.IMbnInterface[])infMgr.GetInterfaces();

                mbnRadio = (MbnApi.IMbnRadio)arrInterface[0];

                if (mbnRadio.SoftwareRadioState == MbnApi.MBN_RADIO.MBN_RADIO_OFF)
                {
                    return ((int)Global.DeviceState.off);
                }
                else
                    return ((int)Global.DeviceState.on);
            }
            catch
            {
                return ((int)Global.DeviceState.error);
            }
        }

        /// <summary>
        /// This returns error only when MbRadioState fails. Otherwise it sends the request and
        /// returns off, and since that is not error, Main's retry loop ends.
        /// </summary>
        static int Cellular_On()
        {
            uint requestID = 0;

            if (MbRadioState() == (int)Global.DeviceState.error)
                return ((int)Global.DeviceState.error);

            mbnRadio.SetSoftwareRadioState(MbnApi.MBN_RADIO.MBN_RADIO_ON, out requestID);

            return ((int)Global.DeviceState.off);  // return off and wait for the task to set device on
        }

        /// <summary>
        /// This mirrors Cellular_On but requests the radio off.
        /// </summary>
        static int Cellular_Off()
        {
            uint requestID = 0;

            if (MbRadioState() == (int)Global.DeviceState.error)
                return ((int)Global.DeviceState.error);

            mbnRadio.SetSoftwareRadioState(MbnApi.MBN_RADIO.MBN_RADIO_OFF, out requestID);

            return ((int)Global.DeviceState.off);
        }

        /// <summary>
        /// The managed mirror of the native SetupAPI structure is passed by reference or out, so
        /// the field order must match the native layout.
        /// </summary>
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// A lasterror of -1 means the thread's last Win32 error is read instead. Any nonzero code
        /// throws ApplicationException, and since Main has no catch, the program stops.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
                throw new ApplicationException(String.Format("Error disabling hardware device (Code {0}): {1}", error, message));
        }

        /// <summary>
        /// Reads a device registry property and decodes it as a UTF-16 string. It returns null when
        /// the property read reports ERROR_INVALID_DATA.
        /// </summary>
        private static String GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                uint sizeRequired, dataType;
                // The property is read into a 512-byte buffer, and read again into one of
                // sizeRequired bytes when it needs more. Only sizeRequired bytes are copied back
                // and decoded as UTF-16.
                uint bufferSize = 512;
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                sizeRequired = 0;
                if (!SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out dataType, buffer,
                    bufferSize, ref sizeRequired) && Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    bufferSize = sizeRequired;
                    // The reallocated pointer is stored back in buffer, so the finally block frees
                    // the current allocation.
                    buffer = Marshal.ReAllocHGlobal(buffer, (IntPtr)bufferSize);
                    SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out dataType, buffer,
                        bufferSize, ref sizeRequired);
                }

                byte[] data = new byte[sizeRequired];
                Marshal.Copy(buffer, data, 0, (int)sizeRequired);
                int lasterror = Marshal.GetLastWin32Error();
                // ERROR_INVALID_DATA makes this return null, which the caller takes as no match.
                if (lasterror == ERROR_INVALID_DATA)
                    return null;    // INVALID_DATA is returned if this property is not supported
                CheckError("SetupDiGetDeviceProperty", lasterror);
                return System.Text.Encoding.Unicode.GetString(data);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }

    }
}
