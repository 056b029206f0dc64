/*
 * Runs battery and AC adapter diagnostics from the command line. Main holds a machine-wide mutex
 * and checks the native DLL signatures. RunBatteryTest then parses options, loads the CASL interop
 * assembly by reflection, reads each battery slot's XML record through the Get, Set and Execute
 * wrappers, and marks which batteries are present. The chosen tests run in this order: AC adapter,
 * calibration, state, charge. Calibration and charge force charge or discharge through
 * SetBatteryChargeState and poll capacity. Options, charge-control support and charge-test state
 * live in fields of the single Program instance, and the charge test saves its state to the
 * registry so a paused run can resume.
 */
using System;
using System.IO;
using System.Reflection;
using System.Management;
using System.Xml;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace BatteryTest
{
    /// <summary>
    /// Holds every option, flag and reflected CASL handle for one run. Main builds one instance and
    /// passes it to the static RunBatteryTest, so instance fields set during option parsing are
    /// visible to every test method that follows.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Written to the debug log once the options are parsed, at the top of each run's log
        /// block.
        /// </summary>
        private string BatteryTestVersion = "1.16.3.0";
        /// <summary>
        /// Fallback folder for Debug.log and raw XML dumps when no path option is given. It ends in
        /// a backslash, so callers append a bare file name to it.
        /// </summary>
        private string DefaultXMLPath = "C:\\ProgramData\\MellaDor\\HP Support Framework\\Resources\\Temp\\";

        #region External Dll Functions
        /// <summary>
        /// Returns a small calibration type code for a battery, chosen from its Manufacturer string
        /// and the board product ID from GetSystemID. BatteryCalibrationTest switches on this code
        /// to pick its phases.
        /// </summary>
        [DllImport("HpBwcDecode.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetCalibrationType([MarshalAs(UnmanagedType.LPWStr)] string Manufacturer, [MarshalAs(UnmanagedType.LPWStr)] string SystemID);

        /// <summary>
        /// Looked up by the Manufacturer string during the state test; the value is only carried
        /// into the result logs as item v2.
        /// </summary>
        [DllImport("HpBwcDecode.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetWarrantyLength([MarshalAs(UnmanagedType.LPWStr)] string Manufacturer);

        /// <summary>
        /// Also keyed by Manufacturer; the state test stores the value and the logs report it as
        /// item v18.
        /// </summary>
        [DllImport("HpBwcDecode.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        public static extern ushort SysDiagsBatteryGetDesignCycleCount([MarshalAs(UnmanagedType.LPWStr)] string Manufacturer);

        /// <summary>
        /// Native pass/fail logic for one battery. BatteryInfo is marshaled by value in its
        /// declared field order, and each bool goes across as a 4-byte Win32 BOOL. The returned
        /// code becomes BatteryData.TestResult or one of the per-stage results in BatteryStateTest.
        /// </summary>
        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryFunctionalTestLogic(BatteryInfo BattInfo, [MarshalAs(UnmanagedType.Bool)]bool ACPowerOn, ushort ChargeCapacity, [MarshalAs(UnmanagedType.Bool)]bool ChargeTest, [MarshalAs(UnmanagedType.Bool)]bool BatteryCharge, [MarshalAs(UnmanagedType.Bool)]bool TempCharge, [MarshalAs(UnmanagedType.Bool)]bool DeepDischarge, [MarshalAs(UnmanagedType.Bool)]bool FullCharge, [MarshalAs(UnmanagedType.Bool)]bool LowVoltageDisable, ushort BatteryCount);

        /// <summary>
        /// Takes the same inputs as the functional logic except LowVoltageDisable. BatteryStateTest
        /// calls it only when the charge-check flag is set and stores its code as the charge-state
        /// result.
        /// </summary>
        [DllImport("HpBLogic.dll", CharSet = CharSet.Unicode)]
        public static extern ushort HpBatteryChargeTestLogic(BatteryInfo BattInfo, [MarshalAs(UnmanagedType.Bool)]bool ACPowerOn, ushort ChargeCapacity, [MarshalAs(UnmanagedType.Bool)]bool ChargeTest, [MarshalAs(UnmanagedType.Bool)]bool BatteryCharge, [MarshalAs(UnmanagedType.Bool)]bool TempCharge, [MarshalAs(UnmanagedType.Bool)]bool DeepDischarge, [MarshalAs(UnmanagedType.Bool)]bool FullCharge, ushort BatteryCount);

        /// <summary>
        /// CharSet is Unicode, but the explicit LPStr marshaling sends the text as an ANSI string.
        /// The result-file markup and progress messages all reach CDM through this one entry.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_LogString([MarshalAs(UnmanagedType.LPStr)] string ResultString);

        /// <summary>
        /// The error code is passed as a decimal string built by HandleTestError, not as a number.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_LogError([MarshalAs(UnmanagedType.LPStr)] string ErrorMessage, [MarshalAs(UnmanagedType.LPStr)] string ErrorCode);

        /// <summary>
        /// Takes one raw result code per battery slot. GenerateCdmLogFile sends all of these before
        /// the XML lines.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_LogResult(uint ResultCode);

        /// <summary>
        /// Declared with no parameters. No call site appears in this code.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_LogStringDebug();

        /// <summary>
        /// Reports test progress in percent. In CDM mode every progress update in this program goes
        /// through this entry.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_UpdatePercentage(uint percent);

        /// <summary>
        /// Uses Cdecl with ANSI strings. The caller builds an argv whose first entry names the
        /// test, the way a C main receives its program name first.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CDM_HandleCommandLineOptions(int argc, string[] argv);

        /// <summary>
        /// Every call here passes 0 for a pass and 1 for a failure.
        /// </summary>
        [DllImport("HpBatteryCdm.dll", CharSet = CharSet.Unicode)]
        public static extern void CDM_EndTest(int Status);

        /// <summary>
        /// Returns 0 when the file's signature and certificate chain verify under the given action.
        /// FileSignatureIsTrusted treats any other value as untrusted.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        #endregion

        #region Data Structures

        /// <summary>
        /// Raw readings for each battery, parsed from the CASL XML. C# structs default to
        /// sequential layout, so the field order and UInt16 types make up the layout sent by value
        /// to the native logic. Reordering or retyping a field changes what the native side
        /// receives.
        /// </summary>
        public struct BatteryInfo
        {
            public UInt16 CellVoltage1;
            public UInt16 CellVoltage2;
            public UInt16 CellVoltage3;
            public UInt16 CellVoltage4;
            public UInt16 Current;
            public UInt16 CycleCount;
            public UInt16 DesignCapacity;
            public UInt16 DesignVoltage;
            public UInt16 FullChargeCapacity;
            public UInt16 MaxError;
            /// <summary>
            /// A bit field. CheckBatteryAlarms tests it with the BATT_STATUS_* masks, and the state
            /// test tests it with 0x20 for its full-charge flag.
            /// </summary>
            public UInt16 StatusWord;
            /// <summary>
            /// Used as a raw value with no unit conversion. It is compared against 200 for presence
            /// and against 45 for the charge check.
            /// </summary>
            public UInt16 Temperature;
            public UInt16 Voltage;
        }

        /// <summary>
        /// Per-battery results and derived flags that stay in managed code. There is one element
        /// per slot, 0 to 2. RunBatteryTest creates the array; GetBatteryTestData and the test
        /// methods fill it in.
        /// </summary>
        private struct BatteryData
        {
            /// <summary>
            /// Set to true only in RunBatteryTest, when design voltage, design capacity and
            /// temperature all pass the sanity checks. Later rereads never change it.
            /// </summary>
            public bool Present;
            public ushort WarrantyLength;
            public ushort CalibrationType;
            public bool ChargeTempOk;
            public bool ChargeTest;
            /// <summary>
            /// Health percent, computed as 100 * FullChargeCapacity / DesignCapacity and capped at
            /// 100. It is filled in by the state test.
            /// </summary>
            public ushort ChargeCapacity;
            public bool TempAlarm;
            public bool DeepDischarge;
            public bool FullCharge;
            /// <summary>
            /// Set from StatusWord bit 0x20. When true, the state test skips its charge check.
            /// </summary>
            public bool FullChargeStatus;
            public bool BatteryCharge;
            public ushort DesignCycleCount;
            /// <summary>
            /// True when any cell reads from 1 to 1499. When true, the state test skips its charge
            /// check.
            /// </summary>
            public bool LowVoltageDisable;
            public string Manufacturer;
            public string SerialNumber;
            public string CTLabel;
            /// <summary>
            /// Kept here rather than in BatteryInfo, so it is not part of the struct sent to the
            /// native logic. GetBatteryCapacity divides it by FullChargeCapacity.
            /// </summary>
            public ushort RemainingCapacity;
            /// <summary>
            /// Possible values: 0 after a good read; 0xFF before any test; 0x60 when there is no
            /// battery; 0x90 to 0x93 for sanity or read failures; 0x95 when charge control failed
            /// during the state test; otherwise the native logic's code.
            /// </summary>
            public uint TestResult;
            /// <summary>
            /// The logic-stage result from BatteryStateTest. When the charge check is skipped, it
            /// copies the full result.
            /// </summary>
            public uint BatteryIndividualLogicStateResult;
            /// <summary>
            /// The charge-stage result. It is 0xFF when the charge stage was not run.
            /// </summary>
            public uint BatteryIndividualChargeStateResult;
        }

        /// <summary>
        /// Input overlays the three byte fields, so one 32-bit value can go to CASL Set. On
        /// little-endian Windows, SelectedBattery is the low byte and Command the next one. For
        /// example, battery 1 with ForcedCharge (1) gives Input 0x00000101. Reserved covers bytes 2
        /// and 3.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct ChargeCommand
        {
            [FieldOffset(0)] public byte SelectedBattery;
            [FieldOffset(1)] public byte Command;
            [FieldOffset(2)] public Int16 Reserved;
            [FieldOffset(0)] public UInt32 Input;
        }

        /// <summary>
        /// Mirrors the native file-info record. StructureToPtr copies the path out as a Unicode
        /// string pointer; hFile and pgKnownSubject stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data record field by field. Only cbStruct, dwUIChoice,
        /// dwUnionChoice and pFile are set; every other field stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        #endregion

        #region Variable Initialization
        /// <summary>
        /// Set by -debug. It gates only the console output from DebugPrint; file logging runs
        /// regardless.
        /// </summary>
        private bool DebugMode = false;
        /// <summary>
        /// Set once a -test file has been parsed. From then on, AC status, charge control, battery
        /// count and battery XML come from that file instead of the system.
        /// </summary>
        private bool TestMode = false;
        /// <summary>
        /// True restarts the charge test from its initial state. False, set by -initcharge=false or
        /// by a resume word in the control file, reloads the state and cycle count from the
        /// registry.
        /// </summary>
        private bool ChargeTest_Init = true;
        /// <summary>
        /// Number of charge and discharge cycles. BatteryChargeTest uses one up each time a charge
        /// climb finishes, or when the battery already starts at the upper level.
        /// </summary>
        private uint ChargeTest_CycleCount = 1;
        /// <summary>
        /// Seconds the charge-test capacity may stay unchanged while charging before the test
        /// fails.
        /// </summary>
        private uint ChargeTest_ChargeTimeout = 300;
        /// <summary>
        /// Percent of full charge at which a charge climb stops and the next discharge begins.
        /// </summary>
        private uint ChargeTest_UpperChargeLevel = 100;
        /// <summary>
        /// Percent that each cycle's discharge runs down to before charging again.
        /// </summary>
        private uint ChargeTest_LowerChargeLevel = 5;
        /// <summary>
        /// Percent the final discharge stops at before the battery is parked.
        /// </summary>
        private uint ChargeTest_UpperParkValue = 60;
        private uint ChargeTest_LowerParkValue = 40;
        /// <summary>
        /// In the initial state, a battery at or above this percent but below UpperChargeLevel is
        /// first discharged down to it. A battery below it starts charging at once.
        /// </summary>
        private uint ChargeTest_FullChargeReset = 93;
        /// <summary>
        /// Counts loop passes, not seconds, between charge-log entries. Each pass sleeps 10 s plus
        /// the pauses of its charge-control calls, so the default of 60 means well over ten minutes
        /// between entries.
        /// </summary>
        private uint ChargeTest_LogFrequency = 60;
        /// <summary>
        /// Minimum health percent, FullChargeCapacity * 100 / DesignCapacity, required before the
        /// charge test starts. The default of 1 passes nearly any battery.
        /// </summary>
        private uint ChargeTest_FailFullChargeCapacity = 1;
        /// <summary>
        /// The charge test refuses a battery whose raw CycleCount is above this limit.
        /// </summary>
        private uint ChargeTest_FailCycleCount = 1000;
        /// <summary>
        /// Written as the instance attribute of each charge-log entry, and incremented after each
        /// successful write.
        /// </summary>
        private uint ChargeTest_LogInstance = 1;
        private uint CalibrationTest_FullChargeValue = 100;
        private uint CalibrationTest_LowerChargeLevel = 5;
        /// <summary>
        /// Seconds of unchanged capacity allowed in the calibration charge loops before they fail.
        /// </summary>
        private uint CalibrationTest_ChargeTimeout = 180;
        /// <summary>
        /// Sends progress, strings and errors to the CDM DLL instead of the console. It also
        /// selects the CDM result log over the XML file.
        /// </summary>
        private bool CDM_Mode = false;
        /// <summary>
        /// Set by -dumpxml. RunBatteryTest then saves each battery's raw XML and returns without
        /// running any test.
        /// </summary>
        private bool DumpXML = false;
        private bool ChargeTest = false;
        private bool StateTest = false;
        private bool ACAdapterTest = false;
        private bool CalibrationTest = false;
        private bool PowerSourceTest = false;
        /// <summary>
        /// Shared state. RunBatteryTest sets it to NotSupported and probes it only on AC power.
        /// GetBatteryTestData lowers it to Failed when a forced charge is not confirmed, and
        /// BatteryStateTest raises Failed back to Supported before each retry read.
        /// </summary>
        private ChargeControlSupport ChargeControlSupported = new ChargeControlSupport();
        /// <summary>
        /// Battery XML taken from the -test file. Slots 0 to 2 correspond to device instances 1 to
        /// 3.
        /// </summary>
        private XmlDocument[] TestBatteryXmlData = new XmlDocument[3];
        /// <summary>
        /// Number of battery slots the system reports. It is the loop bound for the per-battery
        /// loops over the three-element arrays.
        /// </summary>
        private uint SystemBatterySupport;
        /// <summary>
        /// Starts at 0xFF, a value above 100, so the first UpdatePercentageComplete call always
        /// sees a change.
        /// </summary>
        private uint LastPercentComplete = 0xFF;
        /// <summary>
        /// Null means -x= was not given; an empty string means it was given with no value. Both
        /// cases end up at the default folder.
        /// </summary>
        private string XMLDirectory = null;
        private string BatteryXMLDirectory = null;
        private string DebugLogDirectory = null;
        /// <summary>
        /// Latched to true after the first failed debug-log write, so later writes return at once.
        /// </summary>
        private bool AccessDenied = false;
        /// <summary>
        /// Recomputed on every WriteDebugLogs call from the current DebugLogDirectory.
        /// </summary>
        private string DebuglogFileName = null;
        #endregion

        #region Test File Variables
        private string TestInputFile = null;
        private bool TestACStatus = false;
        /// <summary>
        /// Holds -1, 0 or 1 from the test file's ChargeControl element. In test mode it is reused
        /// as the charge-control result.
        /// </summary>
        private ChargeControlSupport TestChargeControl = new ChargeControlSupport();
        #endregion

        #region Helper Functions
        /// <summary>
        /// Console-only trace, silent unless -debug is set. Lines that must reach the file are
        /// paired with a WriteDebugLogs call.
        /// </summary>
        private void DebugPrint(string Message)
        {
            if (DebugMode)
            {
                Console.WriteLine(Message);
            }
        }

        /// <summary>
        /// Appends one timestamped line to Debug.log. The path is resolved on every call: no option
        /// or an empty value uses the default folder; a value containing .log is taken as the file
        /// itself; any other value is a folder that gets created. Errors are printed, never thrown.
        /// </summary>
        private void WriteDebugLogs(string Message)
        {
            // Once a write has failed, every later call skips the attempt instead of failing and
            // printing again.
            if (AccessDenied)
            {
                return;
            }

            try
            {
                // The path is resolved on each call because -test logs while the options are still
                // being parsed, before a later -debuglog= value has been seen.
                if (DebugLogDirectory != null) //Input Directory.
                {
                    string TempString = DebugLogDirectory;
                    // -debuglog= with nothing after it yields an empty string, which falls back to
                    // the default folder.
                    if (DebugLogDirectory.Length == 0) //No Output Directory.
                    {
                        Directory.CreateDirectory(DefaultXMLPath);
                        DebuglogFileName = DefaultXMLPath + "Debug.log";
                    }
                    else if (TempString.ToLower().Contains(".log")) //Output File.
                    {
                        // Any value that contains .log anywhere, not only at the end, is used as
                        // the log file path.
                        DebuglogFileName = DebugLogDirectory;
                    }
                    else
                    {
                        Directory.CreateDirectory(DebugLogDirectory);

                        // A separator is appended only when the folder path lacks one. For
                        // example, c:\logs becomes c:\logs/ and the file becomes
                        // c:\logs/Debug.log; Windows accepts the mixed separators.
                        if (!(DebugLogDirectory.Substring(DebugLogDirectory.Length - 1, 1).Equals("/")) && !(DebugLogDirectory.Substring(DebugLogDirectory.Length - 1, 1).Equals("\\")))
                        {
                            TempString += '/';
                        }

                        DebuglogFileName = TempString + "Debug.log";
                    }//Not end with .log and no out file(with directory)
                }
                else
                {
                    Directory.CreateDirectory(DefaultXMLPath);
                    DebuglogFileName = DefaultXMLPath + "Debug.log";
                }
            }
            catch (System.Exception e)
            {
                // A folder-creation failure is only printed. The write below still runs with the
                // file name set on an earlier call, or null on the first.
                Console.WriteLine(e.Message);
            }

            // Each call opens, appends one line and closes, so the file holds only whole lines
            // even if the process is killed between calls.
            try
            {
                FileStream textFile;

                if (File.Exists(DebuglogFileName))
                {
                    textFile = new FileStream(DebuglogFileName, FileMode.Append, FileAccess.Write);
                }
                else
                {
                    textFile = new FileStream(DebuglogFileName, FileMode.Create, FileAccess.Write);

                }
                StreamWriter textWriter = new StreamWriter(textFile);

                // Each line starts with the date and then a time that uses dashes instead of
                // colons, followed by the message.
                textWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Message);
                textWriter.Close();
                textFile.Close();

            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                // Any failure to open or write latches AccessDenied and turns off file logging for
                // the rest of the run.
                AccessDenied = true;
            }
        }

        /// <summary>
        /// Codes returned by CASL calls. The wrappers map a thrown inner HResult to this enum with
        /// the sign bit cleared. Members without a value count up from the one before, so
        /// e_INVALID_PARAMETER is 0x1006 and e_NOT_SUPPORTED is 0x1013. Inserting a member inside
        /// that run shifts every later value.
        /// </summary>
        private enum enReturnCode
        {
            e_OK = 0,
            e_BIOS_DATA_PENDING = 0x01,
            e_BIOS_INVALID_SIGNATURE = 0x02,
            e_BIOS_INVALID_COMMAND_VALUE = 0x03,
            e_BIOS_INVALID_COMMAND_TYPE = 0x04,
            e_BIOS_INVALID_DATA_SIZE = 0x05,
            e_BIOS_INVALID_COMMAND_PARAM = 0x06,
            e_BIOS_SECURE_ENCRYPTED_REQUIRED = 0x07,
            e_BIOS_NO_SECURE_SESSION_ESTABLISHED = 0x08,
            e_BIOS_SECURE_SESSION_ALREADY_ESTABLISHED = 0x09,
            e_BIOS_SECURE_SESSION_FAILED = 0x0a,
            e_BIOS_AUTH_FAILED = 0x0b,
            e_BIOS_INVALID_USER_NAME = 0x0c,
            e_BIOS_HARDWARE_ERROR = 0x0d,
            e_BIOS_INVALID_ADMIN_PASSWORD = 0x0e,
            e_BIOS_INVALID_NUMBER_BYTES_TO_OR_FROM_FLASH = 0x0f,
            e_BIOS_FLASH_INVALID_OFFSET_READ_OR_WRITE = 0x10,
            e_BIOS_FLASH_INVALID_INTERFACE_VERSION = 0x11,
            e_BIOS_FLASH_INVALID_CHECKSUM = 0x12,
            e_BIOS_FLASH_IN_PROGRESS = 0x13,
            e_BIOS_FLASH_IN_PROGRESS_NOT_SET = 0x14,
            e_BIOS_OTHER_ERROR = 0x1c,
            e_BIOS_THEFT_RECOVERY_KEY_ACTIVATED = 0x20,
            e_BIOS_THEFT_RECOVERY_KEY_INVALID = 0x21,
            e_BIOS_THEFT_RECOVERY_RETRY_COUNT_EXCEEDED = 0x22,
            e_BIOS_THEFT_RECOVERY_KEY_DOES_NOT_MATCH = 0x23,
            e_BIOS_USER_EXIST = 0x24,
            e_BIOS_USER_NOT_PRESENT = 0x25,
            e_BIOS_AUTH_NEXT_DOMAIN_POLICY_NOT_SET = 0x26,
            e_BIOS_DOMAIN_NOT_ENABLED = 0x27,
            e_BIOS_ADMIN_PASSWORD_VIOLATES_POLICY = 0x28,
            e_BIOS_PASSWORD_NOT_VALID = 0x29,
            e_BIOS_AUTH_NEXT_TOKEN_POLICY_NOT_SET = 0x30,
            e_BIOS_HP_SPAREKEY_OVERRIDE_NOT_SET = 0x31,
            e_BIOS_USER_COUNT_EXCEEDED = 0x32,
            e_BIOS_KEYBOARD_LAYOUT_NOT_SUPPORTED = 0x33,
            e_BIOS_BATTERY_NOT_PRESENT = 0x34,
            e_BIOS_BATTERY_CONTROLLER_UNABLE_TO_PERFORM_COMMAND = 0x35,
            e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS = 0x36,
            e_BIOS_BATTERY_NOT_COMMUNICATING = 0x37,
            e_BIOS_ADMIN_PASSWORD_NOT_SET = 0x38,
            e_BIOS_PEAK_POWER_PERIOD_OVERLAP = 0x39,
            e_BIOS_EC_ALREADY_ACTIVE = 0x40,
            e_BIOS_EC_TIMEOUT = 0x41,
            e_BIOS_RSE_KEY_NOT_EXIST = 0x42,
            e_BIOS_RSE_PERM_DISABLE = 0x43,
            e_BIOS_RSE_INFO_MISSING = 0x44,
            e_BIOS_RSE_LOG_NOT_EXIST = 0x45,
            e_BIOS_WMI_NOT_SUPPORTED = 0xfe,
            /// <summary>
            /// Members from here on use the internal range. e_GENERAL_EXCEPTION becomes 0x1001 by
            /// counting up from this base.
            /// </summary>
            e_INTERNAL_ERROR_BASE = 0x1000,
            e_GENERAL_EXCEPTION,
            e_INVALID_COMMAND,
            e_INVALID_XML,
            /// <summary>
            /// 0x1004 is skipped. This explicit value restarts the count, so the members that
            /// follow begin at 0x1006.
            /// </summary>
            e_INVALID_HP_SIGNATURE = 0x1005,
            e_INVALID_PARAMETER,
            e_NODE_NOT_FOUND,
            e_ACCESS_DENIED,
            e_VALUE_OUT_OF_RANGE,
            e_PROCESS_MUST_BE_ELEVATED,
            e_NULL_VALUE,
            e_MISSING_COMPONENT,
            e_EVENT_REGISTERED_AS_SHARED,
            e_EVENT_REGISTERED_AS_EXCLUSIVE,
            e_EVENT_ALREADY_REGISTERED,
            e_EVENT_NOT_REGISTERED,
            e_NOTIFICATION_FAILED,
            e_DATA_NOT_AVAILABLE,
            e_NOT_SUPPORTED,
            e_OUT_OF_MEMORY,
            e_CALLER_NOT_CASL,
            e_INSUFFICIENT_SPACE_FOR_HP_TOOLS,
            e_TOO_MANY_PARTITIONS_FOR_HP_TOOLS,
            e_ONLY_MBR_PARTITIONS_SUPPORTED_FOR_HP_TOOLS,
            e_MOUNT_SUCCESSFUL_BUT_NO_DRIVE_LETTER,
            e_NO_HP_TOOLS_PARTITION_EXISTS,
            e_READ_FAILURE,
            e_WRITE_FAILURE,
            e_NO_DEVICE,
            e_INVALID_PAGE,
            e_PAGE_LOCKED,
            /// <summary>
            /// Given an explicit value, so it stays fixed even if members are added above it.
            /// </summary>
            e_UNKNOWN = 0x10FF
        };

        /// <summary>
        /// Masks for StatusWord. Either bit set makes CheckBatteryAlarms report an alarm, and the
        /// charge test checks both before it starts.
        /// </summary>
        private const ushort BATT_STATUS_OVER_CHARGED_ALARM = 0x8000;
        private const ushort BATT_STATUS_OVER_TEMP_ALARM = 0x1000;

        /// <summary>
        /// The standard WinVerifyTrust action for Authenticode policy verification.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Verification runs with no user interface.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Selects the file member of the union, reached through pFile.
        /// </summary>
        private const uint WTD_CHOICE_FILE = 1;

        //
        // Manufacture Data Signature definitions
        //
        public const int BAT_MANUF_SIGNATURE_BYTE1 = 45;
        public const int BAT_MANUF_SIGNATURE_BYTE2 = 65;
        public const byte BAT_CTLABEL_SIGNATURE_BYTE1 = 0x00;
        public const byte BAT_CTLABEL_SIGNATURE_BYTE2 = 0x01;

        public const string ANTI_COUNTERFEIT_BATTERY_STRING_1 = "HRDWFEATS=NONHPBATDET:1";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_2 = "HRDWFEATS";
        public const string ANTI_COUNTERFEIT_BATTERY_STRING_3 = "NONHPBATDET:1";
        #endregion

        #region State Functions
        /// <summary>
        /// States of the charge-test state machine. Values are saved to the registry as uint and
        /// cast back on resume, so renumbering them would misread a saved state.
        /// </summary>
        private enum ChargeTestStates : byte
        {
            InitialState = 0,
            ChargingState,
            DischargingState,
            ParkingState
        }

        /// <summary>
        /// The command byte sent by SetBatteryChargeState, and the per-slot byte read back through
        /// GetChargeControlStatus. When checking a forced charge, NotPresent (0xFF) is accepted in
        /// place of ForcedCharge.
        /// </summary>
        private enum ChargeControl : byte
        {
            Normal = 0,
            ForcedCharge,
            ForcedDischarge,
            TrickleCharge,
            IdleState,
            NotPresent = 0xFF
        }

        /// <summary>
        /// Failed differs from NotSupported: the calibration and charge tests refuse only
        /// NotSupported, while the state test turns a Failed check into result 0x95.
        /// </summary>
        private enum ChargeControlSupport
        {
            Failed = -1,
            NotSupported = 0,
            Supported = 1,
        }

        /// <summary>
        /// Error codes sent as decimal strings to CDM_LogError. Each member is one higher than the
        /// previous, so ERROR_CHARGETEST_AC_REQUIRED is 831001 and ERROR_STATETEST_FAILURE is
        /// 831012. Appending a member keeps existing numbers; inserting one shifts them.
        /// </summary>
        private enum BatteryTestErrorCodes
        {
            ERROR_DLL_SIGNING = 831000,
            ERROR_CHARGETEST_AC_REQUIRED,
            ERROR_CHARGETEST_MULTICHARGE_REQUIRED,
            ERROR_CHARGETEST_BATTERY_ALARM,
            ERROR_CHARGETEST_CYCLE_COUNT_FAILURE,
            ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE,
            ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE,
            ERROR_CHARGETEST_FORCED_CHARGE_FAILURE,
            ERROR_CHARGETEST_NORMAL_OPERATION_FAILURE,
            ERROR_CHARGETEST_CHARGE_TIMEOUT,
            ERROR_CHARGETEST_AC_NORMAL_FAILURE,
            ERROR_CHARGETEST_AC_DISABLE_FAILURE,
            ERROR_STATETEST_FAILURE,
            ERROR_CHARGETEST_INVALID_BATTERY_INDEX,
            ERROR_ACADAPTERTEST_AC_REQUIRED,
            ERROR_ACADAPTERTEST_UNSUPPORTED,
            ERROR_ACADAPTERTEST_NOT_FUNCTIONING,
            ERROR_ACADAPTERTEST_LOW_POWER_RATING,
            ERROR_ACADAPTERTEST_POWER_RATING_TOO_SMALL,
            ERROR_CHARGETEST_NOT_SUPPORTED,
            ERROR_CALIBRATIONTEST_AC_REQUIRED,
            ERROR_CALIBRATIONTEST_MULTICHARGE_REQUIRED,
            ERROR_CALIBRATIONTEST_INVALID_BATTERY_INDEX,
            ERROR_CALIBRATIONTEST_NOT_SUPPORTED,
            ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE,
            ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE,
            ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE,
            ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT,
            ERROR_CALIBRATIONTEST_BATTERY_ALARM,
            ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE,
            ERROR_CALIBRATIONTEST_FORCED_DISCHARGE_FAILURE
        }

        /// <summary>
        /// A field rather than a local, because VisionControlFileCheck and BatteryTestCleanup read
        /// it to decide whether to reset charge control. It stays at its default, InitialState,
        /// unless the charge test runs.
        /// </summary>
        private ChargeTestStates CurrentState;
        /// <summary>
        /// Set by -batteryindex= and defaults to 0. Only the calibration and charge tests use it.
        /// </summary>
        private byte User_Select_BatteryIndex = 0;
        /// <summary>
        /// Total percent-points of work measured when the current charge-test phase began.
        /// UpdatePercentageComplete measures progress against it.
        /// </summary>
        private uint ChargeTest_PercentTotal;

        #region Reflection Variables and Functions
        /// <summary>
        /// These are filled in by RunBatteryTest from the loaded interop assembly. The three
        /// wrappers below invoke them, so no wrapper may run before that setup.
        /// </summary>
        private object CASL_ClassObject = null;
        private MethodInfo CASL_Get = null;
        private MethodInfo CASL_Set = null;
        private MethodInfo CASL_Execute = null;

        /// <summary>
        /// Calls Get(name, out value) by reflection. Invoke copies by-ref results back into the
        /// argument array, so the value is read from parms[1]. A CASL failure arrives as a
        /// TargetInvocationException; its inner HResult with bit 31 cleared becomes the code. For
        /// example, 0x80000034 gives 0x34, e_BIOS_BATTERY_NOT_PRESENT. Other exceptions map to
        /// e_OUT_OF_MEMORY or e_GENERAL_EXCEPTION.
        /// </summary>
        private enReturnCode CaslCommandGetWrapper(string bstrCommandName, out object pVarOut)
        {
            object[] parms;

            try
            {
                parms = new object[] { bstrCommandName, null };
                CASL_Get.Invoke(CASL_ClassObject, parms);
                pVarOut = parms[1];
                return enReturnCode.e_OK;
            }
            catch (Exception e)
            {
                pVarOut = null;
                if (e is TargetInvocationException)
                {
                    // Casting any int to the enum succeeds even when no member has that value.
                    // Callers compare against specific members and log any other value by its
                    // number.
                    return (enReturnCode)((e.InnerException.HResult) & 0x7FFFFFFF);
                }
                DebugPrint("CaslCommandGetWrapper threw an Exception: " + e.Message);
                if (e is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }

        /// <summary>
        /// Same error mapping as the Get wrapper. Only the status comes back; this wrapper also
        /// writes failures other than CASL errors to the file log.
        /// </summary>
        private enReturnCode CaslCommandSetWrapper(string bstrCommandName, object var)
        {
            try
            {
                object[] parms = new object[] { bstrCommandName, var };
                CASL_Set.Invoke(CASL_ClassObject, parms);
                return enReturnCode.e_OK;
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException)
                {
                    return (enReturnCode)((e.InnerException.HResult) & 0x7FFFFFFF);
                }
                DebugPrint("CaslCommandSetWrapper threw an Exception: " + e.Message);
                WriteDebugLogs("CaslCommandSetWrapper threw an Exception: " + e.Message);
                if (e is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }

        /// <summary>
        /// Execute takes an input and returns its output through the third argument, which is read
        /// back from parms[2] after Invoke. Errors map the same way as in the other wrappers.
        /// </summary>
        private enReturnCode CaslCommandExecuteWrapper(string CommandName, object var, out object pVar)
        {
            object[] parms;

            try
            {
                parms = new object[] { CommandName, var, null };
                CASL_Execute.Invoke(CASL_ClassObject, parms);
                pVar = parms[2];
                return enReturnCode.e_OK;
            }
            catch (Exception e)
            {
                pVar = null;
                if (e is TargetInvocationException)
                {
                    return (enReturnCode)((e.InnerException.HResult) & 0x7FFFFFFF);
                }
                DebugPrint("CaslCommandExecuteWrapper threw an Exception: " + e.Message);
                WriteDebugLogs("CaslCommandExecuteWrapper threw an Exception: " + e.Message);
                if (e is OutOfMemoryException)
                {
                    return enReturnCode.e_OUT_OF_MEMORY;
                }
                else
                {
                    return enReturnCode.e_GENERAL_EXCEPTION;
                }
            }
        }

        #endregion

        /// <summary>
        /// Tests each argument against every option with separate ifs, so a later duplicate
        /// overrides an earlier one. Matching is case-insensitive, and path values are kept in
        /// lowercase. After the loop it logs the options, falls back to the state test when no
        /// other subtest was chosen, and in CDM mode passes the arguments to the CDM DLL.
        /// </summary>
        private void ParseCommandLineOptions(string[] args)
        {
            string OptionsString = null;

            foreach (string para in args)
            {
                // -? prints the help text and exits with code 0 before any logging or test runs.
                if (para.ToLower().Equals("-?"))
                {
                    Console.WriteLine("Usage: BatteryTest [options]");
                    Console.WriteLine("   -cdm                Enable CDM Mode");
                    Console.WriteLine("   -debug              Enable debug output");
                    Console.WriteLine("   -dumpXML            Dump raw XML data for batteries");
                    Console.WriteLine("   -x=<directory>      Specify the directory to dump raw XML data");
                    Console.WriteLine("   -log=<directory>    Specify the directory to save Battery.xml");
                    Console.WriteLine("   -subtest=<test>     Select \"StateTest\" (default), \"ChargeTest\" , \"ACAdapter\" or \"Calibration\"");
                    Console.WriteLine("   -powersource        Enable Power Source test, which contains StateTest, ChargeTest and ACAdapter test");
                    Console.WriteLine("   -debuglog=<directory> Specify the directory to save test log");
                    Console.WriteLine("   -test=<testfile>    Enable Battery Data Test File");
                    Console.WriteLine("   -batteryindex=<#>   Select Battery Index to test (0-based)");
                    Console.WriteLine("   ");
                    Console.WriteLine("  Charge Test Options");
                    Console.WriteLine("   -initcharge=<true/false>     Restart from beginning True (default) or False");
                    Console.WriteLine("   -cycles=<#>                  Number of charge cycles to execute");
                    Console.WriteLine("   -chargetimeout=<#>           Charge Timeout Failure in seconds");
                    Console.WriteLine("   -upperchargelevel=<#>        Upper Charge Level Percentage");
                    Console.WriteLine("   -lowerchargelevel=<#>        Lower Charge Level Percentage");
                    Console.WriteLine("   -upperparklevel=<#>          Upper Park Level Percentage");
                    Console.WriteLine("   -fullchargereset=<#>         Full Charge Reset Percentage");
                    Console.WriteLine("   -logfrequency=<#>            Battery Charge Data Log Frequency in seconds");
                    Console.WriteLine("   -failfullchargecapacity=<#>  Fail Full Charge Capacity Level");
                    Console.WriteLine("   -failcyclecount=<#>          Fail Cycle Count Level");
                    Environment.Exit(0);
                }

                // A prefix match, so any argument that starts with -cdm turns on CDM mode.
                if (para.ToLower().StartsWith("-cdm"))
                {
                    CDM_Mode = true;
                }

                if (para.ToLower().StartsWith("-dumpxml"))
                {
                    DumpXML = true;
                }

                if (para.ToLower().StartsWith("-x="))
                {
                    // Substring(3) drops the '-x=' prefix. The folder or file name keeps its
                    // lowercased form.
                    XMLDirectory = para.ToLower().Substring(3);
                }

                if (para.ToLower().StartsWith("-log="))
                {
                    BatteryXMLDirectory = para.ToLower().Substring(5);
                }

                // Both the bare and the double-quoted form are accepted for each subtest name.
                if (para.ToLower().Equals("-subtest=chargetest") || para.ToLower().Equals("-subtest=\"chargetest\""))
                {
                    ChargeTest = true;
                }

                if (para.ToLower().Equals("-subtest=statetest") || para.ToLower().Equals("-subtest=\"statetest\""))
                {
                    StateTest = true;
                }

                if (para.ToLower().Equals("-subtest=acadapter") || para.ToLower().Equals("-subtest=\"acadapter\""))
                {
                    ACAdapterTest = true;
                }

                if (para.ToLower().Equals("-subtest=calibration") || para.ToLower().Equals("-subtest=\"calibration\""))
                {
                    CalibrationTest = true;
                }

                // Turns on the AC adapter, state and charge tests in sequence in RunBatteryTest.
                // It does not clear the other subtest flags.
                if (para.ToLower().Equals("-powersource") || para.ToLower().Equals("-subtest=\"powersource\""))
                {
                    PowerSourceTest = true;
                }

                if (para.ToLower().StartsWith("-debuglog="))
                {
                    // -debug needs an exact match, so a -debuglog=... argument never turns on
                    // console debug output.
                    DebugLogDirectory = para.ToLower().Substring(10);
                }

                if (para.ToLower().Equals("-debug"))
                {
                    DebugMode = true;
                }

                // The file is loaded as soon as this argument is seen, so its log lines use
                // whatever -debuglog value has been parsed up to this point.
                if (para.ToLower().StartsWith("-test="))
                {
                    TestInputFile = para.ToLower().Substring(6);
                    ParseTestInputFile();
                }

                if (para.ToLower().Equals("-initcharge=true") || para.ToLower().Equals("-initcharge=\"true\""))
                {
                    ChargeTest_Init = true;
                    DebugPrint("Charge Test: Init");
                }

                if (para.ToLower().Equals("-initcharge=false") || para.ToLower().Equals("-initcharge=\"false\""))
                {
                    ChargeTest_Init = false;
                    DebugPrint("Charge Test: Resuming Test");
                }

                // The value starts after the 14-character prefix. A double quote at that position
                // is skipped before Convert.ToByte, which throws on anything that is not a number
                // from 0 to 255.
                if (para.ToLower().StartsWith("-batteryindex="))
                {
                    if (para.Substring(14, 1) == "\"")
                    {
                        User_Select_BatteryIndex = Convert.ToByte(para.Substring(15));
                    }
                    else
                    {
                        User_Select_BatteryIndex = Convert.ToByte(para.Substring(14));
                    }
                    DebugPrint("Battery Test Battery Index: " + User_Select_BatteryIndex);
                }

                // Same offset pattern as -batteryindex: each Substring offset equals the option's
                // length including '=', and '-cycles=' is 8 characters long.
                if (para.ToLower().StartsWith("-cycles="))
                {
                    if (para.Substring(8, 1) == "\"")
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(para.Substring(9));
                    }
                    else
                    {
                        ChargeTest_CycleCount = Convert.ToUInt32(para.Substring(8));
                    }
                    DebugPrint("Charge Test Cycle Count: " + ChargeTest_CycleCount);
                }
                // '-chargetimeout=' is 15 characters, so a quoted value starts at offset 16.
                if (para.ToLower().StartsWith("-chargetimeout="))
                {
                    if (para.Substring(15, 1) == "\"")
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(para.Substring(16));
                    }
                    else
                    {
                        ChargeTest_ChargeTimeout = Convert.ToUInt32(para.Substring(15));
                    }

                    DebugPrint("Charge Test Charge Timeout: " + ChargeTest_ChargeTimeout);
                }
                // '-upperchargelevel=' and '-lowerchargelevel=' are both 18 characters.
                if (para.ToLower().StartsWith("-upperchargelevel="))
                {
                    if (para.Substring(18, 1) == "\"")
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(para.Substring(19));
                    }
                    else
                    {
                        ChargeTest_UpperChargeLevel = Convert.ToUInt32(para.Substring(18));
                    }

                    DebugPrint("Charge Test Upper Charge Level: " + ChargeTest_UpperChargeLevel);
                }
                if (para.ToLower().StartsWith("-lowerchargelevel="))
                {
                    if (para.Substring(18, 1) == "\"")
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(para.Substring(19));
                    }
                    else
                    {
                        ChargeTest_LowerChargeLevel = Convert.ToUInt32(para.Substring(18));
                    }

                    DebugPrint("Charge Test Lower Charge Level: " + ChargeTest_LowerChargeLevel);
                }
                // '-upperparklevel=' and '-lowerparklevel=' are both 16 characters.
                if (para.ToLower().StartsWith("-upperparklevel="))
                {
                    if (para.Substring(16, 1) == "\"")
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(para.Substring(17));
                    }
                    else
                    {
                        ChargeTest_UpperParkValue = Convert.ToUInt32(para.Substring(16));
                    }

                    DebugPrint("Charge Test Upper Park Level: " + ChargeTest_UpperParkValue);
                }
                if (para.ToLower().StartsWith("-lowerparklevel="))
                {
                    if (para.Substring(16, 1) == "\"")
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(para.Substring(17));
                    }
                    else
                    {
                        ChargeTest_LowerParkValue = Convert.ToUInt32(para.Substring(16));
                    }

                    DebugPrint("Charge Test Lower Park Level: " + ChargeTest_LowerParkValue);
                }
                // '-fullchargereset=' is 17 characters.
                if (para.ToLower().StartsWith("-fullchargereset="))
                {
                    if (para.Substring(17, 1) == "\"")
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(para.Substring(18));
                    }
                    else
                    {
                        ChargeTest_FullChargeReset = Convert.ToUInt32(para.Substring(17));
                    }

                    DebugPrint("Charge Test Full Charge Reset: " + ChargeTest_FullChargeReset);
                }
                // '-logfrequency=' is 14 characters, the same length as '-batteryindex='.
                if (para.ToLower().StartsWith("-logfrequency="))
                {
                    if (para.Substring(14, 1) == "\"")
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(para.Substring(15));
                    }
                    else
                    {
                        ChargeTest_LogFrequency = Convert.ToUInt32(para.Substring(14));
                    }

                    DebugPrint("Charge Test Log Frequency: " + ChargeTest_LogFrequency);
                }

                // '-failfullchargecapacity=' is 24 characters, so a quoted value starts at offset
                // 25.
                if (para.ToLower().StartsWith("-failfullchargecapacity="))
                {
                    if (para.Substring(24, 1) == "\"")
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(para.Substring(25));
                    }
                    else
                    {
                        ChargeTest_FailFullChargeCapacity = Convert.ToUInt32(para.Substring(24));
                    }

                    DebugPrint("Charge Test Fail Full Charge Capacity: " + ChargeTest_FailFullChargeCapacity);
                }

                if (para.ToLower().StartsWith("-failcyclecount="))
                {
                    if (para.Substring(16, 1) == "\"")
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(para.Substring(17));
                    }
                    else
                    {
                        ChargeTest_FailCycleCount = Convert.ToUInt32(para.Substring(16));
                    }

                    DebugPrint("Charge Test Fail Cycle Count: " + ChargeTest_FailCycleCount);
                }

                // Collects the original, not lowercased, arguments for the options line in the
                // log.
                OptionsString = OptionsString + para + " ";
            }

            // These are the first file-log lines of a normal run, unless a -test argument logged
            // earlier.
            WriteDebugLogs("--------------------------------------");
            WriteDebugLogs("BatteryTest： " + BatteryTestVersion);
            WriteDebugLogs("Load options: BatteryTest.exe " + OptionsString);
            // The state test is the default. Giving -powersource alone also leaves StateTest set.
            if (!ChargeTest && !ACAdapterTest && !CalibrationTest)
            {
                StateTest = true;
            }

            // In CDM mode the DLL receives a copy of argv with one extra leading entry naming the
            // test. Because of the else-if order, PowerSourceTest takes precedence over
            // ACAdapterTest and CalibrationTest.
            if (CDM_Mode)
            {
                string[] CDMargs;
                // args.Length + 1 slots: index 0 holds the test name and the rest are copied from
                // args.
                CDMargs = new string[args.Length + 1];
                if (PowerSourceTest)
                {
                    CDMargs.SetValue("PowerSourceTest", 0);
                }
                else if (ACAdapterTest)
                {
                    CDMargs.SetValue("ACAdapterTest", 0);
                }
                else if (CalibrationTest)
                {
                    CDMargs.SetValue("CalibrationTest", 0);
                }
                else
                {
                    CDMargs.SetValue("BatteryTest", 0);
                }
                Array.Copy(args, 0, CDMargs, 1, args.Length);
                CDM_HandleCommandLineOptions(CDMargs.Length, CDMargs);

                if (PowerSourceTest)
                {
                    DebugPrint("CDM Mode Power Source Test Started");
                }
                else if (ACAdapterTest)
                {
                    DebugPrint("CDM Mode AC Adapter Test Started");
                }
                else if (CalibrationTest)
                {
                    DebugPrint("CDM Mode CalibrationTest Test Started");
                }
                else
                {
                    DebugPrint("CDM Mode Battery Test Started");
                }
            }
            else
            {
                if (PowerSourceTest)
                {
                    DebugPrint("Power Source Test Started");
                    WriteDebugLogs("Power Source Test Started");
                }
                else if (ACAdapterTest)
                {
                    DebugPrint("AC Adapter Test Started");
                    WriteDebugLogs("AC Adapter Test Started");
                }
                else if (CalibrationTest)
                {
                    DebugPrint("Battery Calibration Test Started");
                    WriteDebugLogs("Battery Calibration Test Started");
                }
                else
                {
                    DebugPrint("Battery Test Started");
                    WriteDebugLogs("Battery Test Started");
                }
            }
        }

        /// <summary>
        /// Loads the -test XML and switches to test mode. ACStatus must parse as a bool, and
        /// ChargeControl as an int where -1, 0 and 1 mean Failed, NotSupported and Supported. Each
        /// device element with instance 1, 2 or 3 fills slot 0, 1 or 2 with its inner XML, so that
        /// XML must have a single root element. If the file cannot be loaded, test mode stays off.
        /// </summary>
        private void ParseTestInputFile()
        {
            XmlDocument TempXmlData;
            XmlNodeList xmlItems;

            DebugPrint("Using Test Input File: " + TestInputFile);
            WriteDebugLogs("Using Test Input File: " + TestInputFile);

            try
            {
                TempXmlData = new XmlDocument();
                // With no resolver, external entities or DTDs referenced by the file are not
                // fetched.
                TempXmlData.XmlResolver = null;
                TempXmlData.Load(TestInputFile);
            }
            catch (System.Exception e)
            {
                DebugPrint("Reading Test Input File threw an Exception: " + e.Message);
                WriteDebugLogs("Reading Test Input File threw an Exception: " + e.Message);
                return;
            }

            xmlItems = TempXmlData.GetElementsByTagName("ACStatus");
            // These two elements are required: the indexer returns null when an element is
            // missing, and the InnerText read then throws.
            TestACStatus = System.Convert.ToBoolean(xmlItems[0].InnerText);
            xmlItems = TempXmlData.GetElementsByTagName("ChargeControl");
            TestChargeControl = (ChargeControlSupport)Convert.ToInt32(xmlItems[0].InnerText);

            // Devices without an instance attribute, or with any value other than 1 to 3, are
            // ignored.
            xmlItems = TempXmlData.GetElementsByTagName("device");
            foreach (XmlNode xmlNode in xmlItems)
            {
                if (xmlNode.Attributes["instance"] != null)
                {
                    if (xmlNode.Attributes["instance"].Value.Equals("1"))
                    {
                        DebugPrint("Found Battery 0 test data");
                        WriteDebugLogs("Found Battery 0 test data");
                        TestBatteryXmlData[0] = new XmlDocument();
                        // A later device with the same instance replaces the earlier one in that
                        // slot.
                        TestBatteryXmlData[0].LoadXml(xmlNode.InnerXml);
                    }
                    else if (xmlNode.Attributes["instance"].Value.Equals("2"))
                    {
                        DebugPrint("Found Battery 1 test data");
                        WriteDebugLogs("Found Battery 1 test data");
                        TestBatteryXmlData[1] = new XmlDocument();
                        TestBatteryXmlData[1].LoadXml(xmlNode.InnerXml);
                    }
                    else if (xmlNode.Attributes["instance"].Value.Equals("3"))
                    {
                        DebugPrint("Found Battery 2 test data");
                        WriteDebugLogs("Found Battery 2 test data");
                        TestBatteryXmlData[2] = new XmlDocument();
                        TestBatteryXmlData[2].LoadXml(xmlNode.InnerXml);
                    }
                }
            }
            // Reached only when every step above has succeeded.
            TestMode = true;
        }

        /// <summary>
        /// Returns the Product value of the first WMI baseboard object that has one, or null.
        /// Callers compare it with two fixed IDs, on which battery slots 1 and 2 are skipped.
        /// </summary>
        private string GetSystemID()
        {
            ManagementObjectSearcher mSearcher = new ManagementObjectSearcher("Select * from Win32_BaseBoard");
            ManagementObjectCollection collection = mSearcher.Get();
            PropertyDataCollection props;
            foreach (ManagementObject oReturn in collection)
            {
                props = oReturn.Properties;
                if (props["Product"].Value != null)
                {
                    return props["Product"].Value.ToString();
                }

            }

            return null;
        }

        /// <summary>
        /// Both checks must hold: the signing certificate's subject contains the vendor name, and
        /// WinVerifyTrust accepts the file. CreateFromSignedFile throws for a missing file or one
        /// with no embedded signature, and the catch turns that into false.
        /// </summary>
        private bool ValidateFileIsSignedByHP(string SignedFile) //File with full path.
        {
            try
            {
                X509Certificate SignerCertificate = X509Certificate.CreateFromSignedFile(SignedFile);
                if (SignerCertificate != null)
                {
                    // The subject match is evaluated first; the trust check runs only when it
                    // passes.
                    if (SignerCertificate.Subject.Contains("HP Inc.") && FileSignatureIsTrusted(SignedFile))
                    {
                        DebugPrint("File " + SignedFile + " is signed by HP!");
                        return true;
                    }
                    else
                    {
                        DebugPrint("File " + SignedFile + " is NOT signed by HP!");
                    }
                }
                else
                {
                    DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                }
            }
            catch
            {
                DebugPrint("File " + SignedFile + " is NOT digitally signed!");
                WriteDebugLogs("File " + SignedFile + " is NOT digitally signed!");
            }

            return false;
        }

        /// <summary>
        /// Builds the two WinVerifyTrust records with no UI and the file union member. The file
        /// record is copied to unmanaged memory because pFile is a raw pointer. The finally block
        /// frees the marshaled path string with DestroyStructure before freeing the block, on every
        /// return path.
        /// </summary>
        private bool FileSignatureIsTrusted(string SignedFile) //WinVerifyTrust checks the file's signature, its chain and trust.
        {
            WINTRUST_FILE_INFO FileInfo = new WINTRUST_FILE_INFO();
            FileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            FileInfo.pcwszFilePath = SignedFile;

            WINTRUST_DATA TrustData = new WINTRUST_DATA();
            TrustData.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            TrustData.dwUIChoice = WTD_UI_NONE;
            TrustData.dwUnionChoice = WTD_CHOICE_FILE;
            TrustData.pFile = Marshal.AllocHGlobal((int)FileInfo.cbStruct);
            Marshal.StructureToPtr(FileInfo, TrustData.pFile, false);
            try
            {
                // Zero is the only success value; any error result counts as untrusted.
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref TrustData) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(TrustData.pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(TrustData.pFile);
            }
        }

        /// <summary>
        /// Checks the three native DLLs in the executable's own folder, in the order listed, and
        /// stops at the first one that fails. Main runs this before any other call into them.
        /// </summary>
        private bool ValidateSupportDlls()
        {
            string CurrentExePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string FileToValidate;
            bool ValidationResult;

            FileToValidate = CurrentExePath + "\\HpBwcDecode.dll";
            ValidationResult = ValidateFileIsSignedByHP(FileToValidate);
            if (!ValidationResult)
            {
                return false;
            }


            FileToValidate = CurrentExePath + "\\HpBLogic.dll";
            ValidationResult = ValidateFileIsSignedByHP(FileToValidate);
            if (!ValidationResult)
            {
                return false;
            }


            FileToValidate = CurrentExePath + "\\HpBatteryCdm.dll";
            ValidationResult = ValidateFileIsSignedByHP(FileToValidate);
            if (!ValidationResult)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// In test mode, returns the file's ACStatus. Otherwise only Offline counts as no AC, so
        /// both Online and Unknown report true.
        /// </summary>
        private bool GetACPowerStatus()
        {
            if (TestMode)
            {
                return TestACStatus;
            }
            else
            {
                PowerLineStatus BatteryPowerStatus;
                BatteryPowerStatus = SystemInformation.PowerStatus.PowerLineStatus;
                if (BatteryPowerStatus == PowerLineStatus.Offline)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Logs the CASL version and file version strings. RunBatteryTest ignores the return value,
        /// so a failure here shows up only in the logs.
        /// </summary>
        private bool GetCASLVersionInfo()
        {
            enReturnCode Status;
            object VarOut;
            string CASLVersion;
            string CASLFileVersion;


            Status = CaslCommandGetWrapper("Casl.Version", out VarOut);
            if (Status != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.Version) Failed with code " + Status);
                WriteDebugLogs("Get(Casl.Version) Failed with code " + Status);
                return false;
            }
            CASLVersion = VarOut.ToString();
            DebugPrint("CASL Version: " + CASLVersion);
            WriteDebugLogs("CASL Version: " + CASLVersion);

            Status = CaslCommandGetWrapper("Casl.FileVersion", out VarOut);
            if (Status != enReturnCode.e_OK)
            {
                DebugPrint("Get(Casl.FileVersion) Failed with code " + Status);
                WriteDebugLogs("Get(Casl.FileVersion) Failed with code " + Status);
                return false;
            }
            CASLFileVersion = VarOut.ToString();
            DebugPrint("CASL File Version: " + CASLFileVersion);
            WriteDebugLogs("CASL File Version: " + CASLFileVersion);

            return true;
        }

        /// <summary>
        /// Fills ACAdapterStatus only when the Get call succeeds; otherwise the caller's value is
        /// left as it was. The returned bool is false only for status 2 and 3, while 0, 1 and
        /// unlisted values count as OK. RunBatteryTest feeds the bool into the state test;
        /// AC_AdapterTest ignores it and switches on the raw value.
        /// </summary>
        private bool GetSmartAdapterStatus(ref UInt32 ACAdapterStatus)
        {
            enReturnCode Status;
            object VarOut;


            Status = CaslCommandGetWrapper("SmartAdapter.Status", out VarOut);
            if (Status != enReturnCode.e_OK)
            {
                DebugPrint("Get(SmartAdapter.Status) Failed with code " + Status);
                WriteDebugLogs("Get(SmartAdapter.Status) Failed with code " + Status);
                return false;
            }
            ACAdapterStatus = Convert.ToUInt32(VarOut);
            DebugPrint("Smart Adapter Status : " + ACAdapterStatus);
            WriteDebugLogs("Smart Adapter Status : " + ACAdapterStatus);
            switch (ACAdapterStatus)
            {
                case 0://SA disabled.
                    return true;
                case 1://SA OK.
                    return true;
                case 2://SA power rating below requirement.
                    return false;
                case 3://SA too small.
                    return false;

                default://Treat this as SA disabled for now.
                    return true;
            }
        }

        /// <summary>
        /// Counts WMI Plug and Play devices whose DeviceID contains PNP0C0A, the ACPI ID for
        /// control-method batteries. Test mode always returns 2, even when the test file holds a
        /// third battery.
        /// </summary>
        private UInt32 GetSupportedBatteryCount()
        {
            UInt32 SystemBattCount = 0;
            ManagementObjectSearcher pnpSearcher = new ManagementObjectSearcher("Select * from Win32_PnPEntity");
            ManagementObjectCollection pnpCollection = pnpSearcher.Get();

            if (TestMode)
            {
                return 2;
            }
            PropertyDataCollection props;
            foreach (ManagementObject oReturn in pnpCollection)
            {
                props = oReturn.Properties;
                if ((props["DeviceID"].Value != null) && (props["DeviceID"].Value.ToString().Contains("PNP0C0A")))
                {
                    SystemBattCount++;
                }
            }

            return SystemBattCount;
        }

        /// <summary>
        /// On success, returns 0 and the battery's XML string. Otherwise returns a TestResult-style
        /// code: 0x60 when CASL reports an invalid parameter or no battery, 0x92 when the
        /// controller is busy, 0x91 when the battery is not communicating, and 0x93 for a bad
        /// signature or any other failure. In test mode it serves the test file's XML, or 0x93 for
        /// an empty slot.
        /// </summary>
        private UInt32 GetBatteryInfo(byte BatteryIndex, out object DataOut)
        {
            enReturnCode Status;

            DataOut = null;

            if (TestMode)
            {
                // Only slots 0 to 2 can be served; any other index falls through to 0x93.
                if ((BatteryIndex == 0) && (TestBatteryXmlData[0] != null))
                {
                    DataOut = TestBatteryXmlData[0].InnerXml;
                    return 0;
                }
                else if ((BatteryIndex == 1) && (TestBatteryXmlData[1] != null))
                {
                    DataOut = TestBatteryXmlData[1].InnerXml;
                    return 0;
                }
                else if ((BatteryIndex == 2) && (TestBatteryXmlData[2] != null))
                {
                    DataOut = TestBatteryXmlData[2].InnerXml;
                    return 0;
                }
                else
                {
                    return 0x93;
                }
            }

            // The battery index is boxed as a byte and passed as the Execute input; the XML string
            // comes back through DataOut.
            Status = CaslCommandExecuteWrapper("Battery.Info", BatteryIndex, out DataOut);
            if (Status != enReturnCode.e_OK)
            {
                if (Status == enReturnCode.e_INVALID_HP_SIGNATURE)
                {
                    DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed due to Invalid HP Signature.");
                    WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed due to Invalid HP Signature.");
                    return 0x93;
                }
                // An invalid-parameter reply is treated like no battery present, so the slot gets
                // 0x60 and is left out of presence checks and state retries.
                if (Status == enReturnCode.e_BIOS_INVALID_COMMAND_PARAM)
                {
                    DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x6) - No Battery Present.");
                    WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x6) - No Battery Present.");
                    return 0x60;
                }
                if (Status == enReturnCode.e_BIOS_BATTERY_NOT_PRESENT)
                {
                    DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x34) - No Battery Present.");
                    WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x34) - No Battery Present.");
                    return 0x60;
                }
                // A busy controller and a non-communicating battery get separate codes, 0x92 and
                // 0x91. Both count as failures in the state test's final check.
                if (Status == enReturnCode.e_BIOS_BATTERY_CONTROLLER_OPERATION_IN_PROGRESS)
                {
                    DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x36) - Battery Busy.");
                    WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x36) - Battery Busy.");
                    return 0x92;
                }
                if (Status == enReturnCode.e_BIOS_BATTERY_NOT_COMMUNICATING)
                {
                    DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x37) - Battery Not Communicating.");
                    WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Failed (0x37) - Battery Not Communicating.");
                    return 0x91;
                }

                DebugPrint("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Call Failed: " + Status);
                WriteDebugLogs("Execute(Battery.Info) Index " + BatteryIndex.ToString() + " Call Failed: " + Status);
                return 0x93;
            }

            return 0;
        }

        /// <summary>
        /// Copies the first element of each tag into the two struct arrays. A null slot is skipped,
        /// and its previous values stay. The LastFullChargeCapacity tag fills FullChargeCapacity.
        /// Every listed tag must exist and hold a number from 0 to 65535, or the read throws.
        /// </summary>
        private void ParseBatteryData(byte BatteryIndex, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if (BatteryXmlData[BatteryIndex] == null)
            {
                return;
            }

            XmlNodeList xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("Manufacturer");
            BatteryData[BatteryIndex].Manufacturer = xmlItems[0].InnerText;
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("SerialNumber");
            BatteryData[BatteryIndex].SerialNumber = xmlItems[0].InnerText;
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CTLabel");
            BatteryData[BatteryIndex].CTLabel = xmlItems[0].InnerText;

            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("RemainingCapacity");
            BatteryData[BatteryIndex].RemainingCapacity = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage1");
            BatteryInfo[BatteryIndex].CellVoltage1 = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage2");
            BatteryInfo[BatteryIndex].CellVoltage2 = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage3");
            BatteryInfo[BatteryIndex].CellVoltage3 = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CellVoltage4");
            BatteryInfo[BatteryIndex].CellVoltage4 = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("Current");
            BatteryInfo[BatteryIndex].Current = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("CycleCount");
            BatteryInfo[BatteryIndex].CycleCount = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignCapacity");
            BatteryInfo[BatteryIndex].DesignCapacity = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("DesignVoltage");
            BatteryInfo[BatteryIndex].DesignVoltage = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("LastFullChargeCapacity");
            BatteryInfo[BatteryIndex].FullChargeCapacity = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("MaxError");
            BatteryInfo[BatteryIndex].MaxError = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("StatusWord");
            BatteryInfo[BatteryIndex].StatusWord = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("Temperature");
            BatteryInfo[BatteryIndex].Temperature = Convert.ToUInt16(xmlItems[0].InnerText);
            xmlItems = BatteryXmlData[BatteryIndex].GetElementsByTagName("Voltage");
            BatteryInfo[BatteryIndex].Voltage = Convert.ToUInt16(xmlItems[0].InnerText);
        }

        /// <summary>
        /// Tries the override key first, then the plain key. Success on either returns Supported
        /// and a packed status with one byte per slot: byte 0 for battery 0, byte 1 for battery 1,
        /// byte 2 for battery 2, as GetBatteryTestData decodes it. Outside test mode it never
        /// returns Failed; Status stays 0 when neither key answers.
        /// </summary>
        private ChargeControlSupport GetChargeControlStatus(out uint Status)
        {
            enReturnCode CaslStatus = enReturnCode.e_NOT_SUPPORTED;
            object VarOut;

            Status = 0;
            if (TestMode)
            {
                return TestChargeControl;
            }

            // The boxed result is unboxed straight to uint, so this relies on CASL returning
            // exactly that type.
            CaslStatus = CaslCommandGetWrapper("Diags.BatteryChargeControlOverride", out VarOut);
            if (CaslStatus == enReturnCode.e_OK)
            {
                Status = (uint)VarOut;
                return ChargeControlSupport.Supported;
            }
            else
            {
                DebugPrint("Get(Diags.BatteryChargeControlOverride) Failed with code " + CaslStatus);
                WriteDebugLogs("Get(Diags.BatteryChargeControlOverride) Failed with code " + CaslStatus);
            }
            // Reached after any failure of the override key; its result decides between Supported
            // and NotSupported.
            CaslStatus = CaslCommandGetWrapper("Diags.BatteryChargeControl", out VarOut);
            if (CaslStatus == enReturnCode.e_OK)
            {
                Status = (uint)VarOut;
                return ChargeControlSupport.Supported;
            }
            else
            {
                DebugPrint("Get(Diags.BatteryChargeControl) Failed with code " + CaslStatus);
                WriteDebugLogs("Get(Diags.BatteryChargeControl) Failed with code " + CaslStatus);
                return ChargeControlSupport.NotSupported;
            }
        }

        /// <summary>
        /// Sends one ChargeCommand through CASL. The override key is tried first, with index 99
        /// sent as 0. If that key returns e_NOT_SUPPORTED or e_INVALID_PARAMETER, the command is
        /// resent on the plain key with the index unchanged, so 99 goes through as is. Any other
        /// error on the override key is returned without trying the fallback. Each success sleeps 3
        /// seconds before returning.
        /// </summary>
        private enReturnCode SetBatteryChargeState(byte BatteryIndex, ChargeControl ChargeState)
        {
            ChargeCommand CaslChargeCommand = new ChargeCommand();
            enReturnCode Status;
            // Clearing Input first zeroes Reserved, which is otherwise only reachable through
            // Input.
            CaslChargeCommand.Input = 0;
            // For example, index 99 with Normal gives Input 0 on this key, the same bytes as
            // battery 0 with Normal.
            CaslChargeCommand.SelectedBattery = (BatteryIndex == 99) ? (byte)0 : BatteryIndex;
            CaslChargeCommand.Command = (byte)ChargeState;

            Status = CaslCommandSetWrapper("Diags.BatteryChargeControlOverride", CaslChargeCommand.Input);
            // These three codes mean "stop here or try the other key"; any other code is returned
            // as a failure.
            if ((Status == enReturnCode.e_OK) || (Status == enReturnCode.e_NOT_SUPPORTED) || (Status == enReturnCode.e_INVALID_PARAMETER))
            {
                //Work Around for arbitrary sequence number received in "Params" look at CR0000321704
                if (Status == enReturnCode.e_OK)
                {
                    DebugPrint("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
                    WriteDebugLogs("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
                    // Pauses for 3 seconds after a successful change, before anything reads the
                    // state back. Loops that reissue a command pay this delay on every pass.
                    Thread.Sleep(3000);
                    return Status;
                }
            }
            else
            {
                DebugPrint("Set(Diags.BatteryChargeControlOverride) - Battery " + CaslChargeCommand.SelectedBattery + " State " + ChargeState + " Failed with code " + Status);
                WriteDebugLogs("Set(Diags.BatteryChargeControlOverride) - Battery " + CaslChargeCommand.SelectedBattery + " State " + ChargeState + " Failed with code " + Status);
                return Status;
            }

            // Resets the index byte to the caller's value, so the plain key can receive 99.
            CaslChargeCommand.SelectedBattery = BatteryIndex;
            CaslChargeCommand.Command = (byte)ChargeState;
            // The same packed command goes to the plain key. Its status is the final result, with
            // the same 3-second pause on success.
            Status = CaslCommandSetWrapper("Diags.BatteryChargeControl", CaslChargeCommand.Input);
            if (Status == enReturnCode.e_OK)
            {
                //Work Around for arbitrary sequence number received in "Params" look at CR0000321704
                DebugPrint("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
                WriteDebugLogs("Sleeping 3 seconds - Charge control change: " + BatteryIndex + " : " + ChargeState);
                Thread.Sleep(3000);
                return Status;
            }
            else
            {
                DebugPrint("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Status);
                WriteDebugLogs("Set(Diags.BatteryChargeControl) - Battery " + BatteryIndex + " State " + ChargeState + " Failed with code " + Status);

                return Status;
            }
        }

        /// <summary>
        /// Refreshes the XML, BatteryData and BatteryInfo for one slot (0 to 2) or for all (0xFF).
        /// With charge control supported, each slot is put into forced charge, its byte in the
        /// packed status is checked, its info is read, and the slot goes back to Normal. A mismatch
        /// lowers ChargeControlSupported to Failed for later calls. A failed read stores its code
        /// in TestResult and keeps the old parsed values.
        /// </summary>
        private void GetBatteryTestData(UInt16 SelectedBattery, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            uint ChargeControlStatus, BatteryDataTestResult;
            object BatteryDataXmlString;

            if (ChargeControlSupported == ChargeControlSupport.Supported)
            {
                if ((SelectedBattery == 0) || (SelectedBattery == 0xFF))
                {
                    SetBatteryChargeState(0, ChargeControl.ForcedCharge);
                    // Byte 0 of the packed status must read ForcedCharge (1) or NotPresent (0xFF).
                    // A status of 0x0001 passes; 0x0004 (IdleState) does not and marks charge
                    // control Failed. The read and the reset to Normal still follow either way.
                    if (GetChargeControlStatus(out ChargeControlStatus) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if (((ChargeControlStatus & 0xFF) != (uint)ChargeControl.ForcedCharge) && ((ChargeControlStatus & 0xFF) != (uint)ChargeControl.NotPresent))
                    {
                        DebugPrint("Forced Charge Primary Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        WriteDebugLogs("Forced Charge Primary Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    BatteryDataTestResult = GetBatteryInfo(0, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[0] = new XmlDocument();
                        BatteryXmlData[0].LoadXml((string)BatteryDataXmlString);
                        ParseBatteryData(0, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[0].TestResult = BatteryDataTestResult;
                    }
                    SetBatteryChargeState(0, ChargeControl.Normal);
                }
                if ((SelectedBattery == 1) || (SelectedBattery == 0xFF))
                {
                    SetBatteryChargeState(1, ChargeControl.ForcedCharge);
                    // Byte 1 is (status & 0xFF00) >> 8, so a status of 0x0201 gives 2,
                    // ForcedDischarge, and fails the check.
                    if (GetChargeControlStatus(out ChargeControlStatus) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if ((((ChargeControlStatus & 0xFF00) >> 8) != (uint)ChargeControl.ForcedCharge) && (((ChargeControlStatus & 0xFF00) >> 8) != (uint)ChargeControl.NotPresent))
                    {
                        DebugPrint("Forced Charge Secondary Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        WriteDebugLogs("Forced Charge Secondary Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    BatteryDataTestResult = GetBatteryInfo(1, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[1] = new XmlDocument();
                        BatteryXmlData[1].LoadXml((string)BatteryDataXmlString);
                        ParseBatteryData(1, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[1].TestResult = BatteryDataTestResult;
                    }
                    SetBatteryChargeState(1, ChargeControl.Normal);
                }
                if ((SelectedBattery == 2) || (SelectedBattery == 0xFF))
                {
                    SetBatteryChargeState(2, ChargeControl.ForcedCharge);
                    // Byte 2 is (status & 0xFF0000) >> 16. For example, 0xFF0101 gives 0xFF,
                    // NotPresent, which is accepted.
                    if (GetChargeControlStatus(out ChargeControlStatus) == ChargeControlSupport.NotSupported)
                    {
                        DebugPrint("GetChargeControlStatus Failed.");
                        WriteDebugLogs("GetChargeControlStatus Failed.");
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    else if ((((ChargeControlStatus & 0xFF0000) >> 16) != (uint)ChargeControl.ForcedCharge) && (((ChargeControlStatus & 0xFF0000) >> 16) != (uint)ChargeControl.NotPresent))
                    {
                        DebugPrint("Forced Charge Third Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        WriteDebugLogs("Forced Charge Third Battery Failed. Status " + ChargeControlStatus.ToString("X"));
                        ChargeControlSupported = ChargeControlSupport.Failed;
                    }
                    BatteryDataTestResult = GetBatteryInfo(2, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[2] = new XmlDocument();
                        BatteryXmlData[2].LoadXml((string)BatteryDataXmlString);
                        ParseBatteryData(2, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[2].TestResult = BatteryDataTestResult;
                    }
                    SetBatteryChargeState(2, ChargeControl.Normal);
                }
            }
            else
            {
                // Without working charge control, every slot up to SystemBatterySupport is read
                // whatever SelectedBattery asked for, and charge state is not changed.
                for (byte BatteryIndex = 0; BatteryIndex < SystemBatterySupport; BatteryIndex++)
                {
                    BatteryDataTestResult = GetBatteryInfo(BatteryIndex, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[BatteryIndex] = new XmlDocument();
                        BatteryXmlData[BatteryIndex].LoadXml((string)BatteryDataXmlString);
                        ParseBatteryData(BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[BatteryIndex].TestResult = BatteryDataTestResult;
                    }
                }
            }

            // Test mode restores the file's charge-control value, undoing any Failed set above.
            if (TestMode)
            {
                ChargeControlSupported = TestChargeControl;
            }
        }

        /// <summary>
        /// Returns the charge level in whole percent, truncated. For example, 2500 remaining of
        /// 5000 full gives 50, and 4999 of 5000 gives 99. A full-charge capacity of zero returns 0
        /// instead of dividing. Values above 100 occur when remaining exceeds full charge.
        /// </summary>
        private uint GetBatteryCapacity(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if (BatteryInfo[ChargeIndex].FullChargeCapacity == 0)
            {
                return 0;
            }
            return ((uint)(BatteryData[ChargeIndex].RemainingCapacity * 100 / BatteryInfo[ChargeIndex].FullChargeCapacity));
        }

        /// <summary>
        /// Returns true when neither alarm bit is set in the last parsed StatusWord. It does not
        /// reread the battery, so callers see the previous poll's bits.
        /// </summary>
        private bool CheckBatteryAlarms(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            if ((BatteryInfo[ChargeIndex].StatusWord & BATT_STATUS_OVER_CHARGED_ALARM) != 0)
            {
                return false;
            }
            if ((BatteryInfo[ChargeIndex].StatusWord & BATT_STATUS_OVER_TEMP_ALARM) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes &lt;Element AttributeName="AttributeValue"&gt;Data&lt;/Element&gt;. Every r, p
        /// and v item in the result file is written this way.
        /// </summary>
        private void WriteElementWithAttribute(XmlWriter textWriter, string Element, string AttributeName, string AttributeValue, string Data)
        {
            textWriter.WriteStartElement(Element);
            textWriter.WriteAttributeString(AttributeName, AttributeValue);
            textWriter.WriteString(Data);
            textWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the result file with one result element per battery slot. Each has r items with
        /// run facts and test codes; present batteries also get p items with raw readings and v
        /// items with the inputs given to the native logic (no v9 is written). Output goes to the
        /// default folder, a given .xml file, or Battery.xml in a given folder. Exceptions are
        /// printed and logged, not thrown.
        /// </summary>
        private void GenerateXmlLogFile(UInt16 BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestCompleted, bool ACPowerOn, bool ACadapterOK)
        {
            byte i;
            string SystemID = GetSystemID();
            XmlWriter textWriter = null;

            try
            {
                string OutXmlfile;
                bool OutFileSpecified = false;
                if (BatteryXMLDirectory != null) //Input Directory.
                {
                    if (BatteryXMLDirectory.Length == 0) //No Output Directory.
                    {
                        // -log= with no value falls back to the same folder used when the option
                        // is absent.
                        OutXmlfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Resources\\Temp";
                    }
                    else if (BatteryXMLDirectory.ToLower().Contains(".xml")) //Output File.
                    {
                        // A value containing .xml anywhere is used as the output file itself, and
                        // no folder is created.
                        OutFileSpecified = true;
                        OutXmlfile = BatteryXMLDirectory;
                    }
                    else
                    {
                        Directory.CreateDirectory(BatteryXMLDirectory);

                        if (!(BatteryXMLDirectory.Substring(BatteryXMLDirectory.Length - 1, 1).Equals("/")) && !(BatteryXMLDirectory.Substring(BatteryXMLDirectory.Length - 1, 1).Equals("\\")))
                        {
                            // Updates the field itself, so a second call in the same run finds the
                            // separator already present.
                            BatteryXMLDirectory += '/';
                        }

                        OutXmlfile = BatteryXMLDirectory;
                    }//Not end with .xml and no out file(with directory)
                }
                else
                {
                    OutXmlfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MellaDor\\HP Support Framework\\Resources\\Temp";
                }

                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.Indent = true;

                if (OutFileSpecified)
                {
                    // A given file path is opened as is; its folder must already exist.
                    textWriter = XmlWriter.Create(OutXmlfile, writerSettings);
                }
                else
                {
                    Directory.CreateDirectory(OutXmlfile);
                    DebugPrint("Writing Log file: " + OutXmlfile);
                    // For folder outputs the file name is always Battery.xml, so each run
                    // overwrites the previous result.
                    textWriter = XmlWriter.Create(OutXmlfile + "\\Battery.xml", writerSettings);
                }
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("BatteryTest");

                for (i = 0; i < SystemBatterySupport; i++)
                {
                    // On the two listed boards, slots 1 and 2 are left out entirely, matching the
                    // state and charge tests, which refuse those slots there.
                    if ((SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0) && (i == 1 || i == 2))
                    {
                        //skip because these batteries are not available.
                    }
                    else
                    {
                        textWriter.WriteStartElement("result");
                        textWriter.WriteAttributeString("instance", i.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "1", TestStartTime.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "2", "Battery");
                        WriteElementWithAttribute(textWriter, "r", "i", "3", SystemBatterySupport.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "4", BatteryCount.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "5", i.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "6", BatteryData[i].TestResult.ToString());
                        // Elapsed test time in seconds, in the double's default text form.
                        WriteElementWithAttribute(textWriter, "r", "i", "7", TestCompleted.Subtract(TestStartTime).TotalSeconds.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "8", BatteryData[i].BatteryIndividualLogicStateResult.ToString());
                        WriteElementWithAttribute(textWriter, "r", "i", "9", BatteryData[i].BatteryIndividualChargeStateResult.ToString());

                        // Absent batteries get only the nine r items; their p and v items are not
                        // written.
                        if (BatteryData[i].Present)
                        {
                            WriteElementWithAttribute(textWriter, "p", "i", "1", BatteryInfo[i].DesignCapacity.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "2", BatteryInfo[i].FullChargeCapacity.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "3", BatteryData[i].RemainingCapacity.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "4", BatteryInfo[i].MaxError.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "5", BatteryInfo[i].CycleCount.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "6", BatteryInfo[i].Temperature.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "7", BatteryInfo[i].Voltage.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "8", BatteryInfo[i].Current.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "9", BatteryInfo[i].DesignVoltage.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "10", BatteryInfo[i].StatusWord.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "11", BatteryInfo[i].CellVoltage1.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "12", BatteryInfo[i].CellVoltage2.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "13", BatteryInfo[i].CellVoltage3.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "14", BatteryInfo[i].CellVoltage4.ToString());
                            WriteElementWithAttribute(textWriter, "p", "i", "15", BatteryData[i].SerialNumber);
                            WriteElementWithAttribute(textWriter, "p", "i", "16", BatteryData[i].Manufacturer);
                            WriteElementWithAttribute(textWriter, "p", "i", "17", BatteryData[i].CTLabel);

                            // The v items repeat the inputs the state test gave the native logic,
                            // plus run-wide facts such as AC power and charge-control support.
                            WriteElementWithAttribute(textWriter, "v", "i", "1", i.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "2", BatteryData[i].WarrantyLength.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "3", BatteryData[i].CalibrationType.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "4", SystemBatterySupport.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "5", BatteryCount.ToString());
                            // The enum's name (Supported, NotSupported or Failed) is written, not
                            // its number.
                            WriteElementWithAttribute(textWriter, "v", "i", "6", ChargeControlSupported.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "7", ACPowerOn.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "8", BatteryData[i].ChargeTempOk.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "10", BatteryData[i].ChargeTest.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "11", BatteryData[i].ChargeCapacity.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "12", BatteryData[i].TempAlarm.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "13", BatteryData[i].DeepDischarge.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "14", BatteryData[i].FullCharge.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "15", BatteryData[i].FullChargeStatus.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "16", ACadapterOK.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "17", BatteryData[i].BatteryCharge.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "18", BatteryData[i].DesignCycleCount.ToString());
                            WriteElementWithAttribute(textWriter, "v", "i", "19", BatteryData[i].LowVoltageDisable.ToString());
                        }
                        textWriter.WriteEndElement();
                    }
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                // Closing here flushes the output. The finally block also closes the writer, which
                // covers a write that threw before this line.
                textWriter.Close();
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Writing XML Log threw an Exception: " + e.Message);
                WriteDebugLogs("Writing XML Log threw an Exception: " + e.Message);
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Close();
                }
            }
        }

        /// <summary>
        /// Sends each slot's result code to CDM, then the same result document that
        /// GenerateXmlLogFile writes, one line per CDM_LogString call. Any change to the item
        /// layout must be made in both methods.
        /// </summary>
        private void GenerateCdmLogFile(UInt16 BatteryCount, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, DateTime TestStartTime, DateTime TestCompleted, bool ACPowerOn, bool ACadapterOK)
        {
            byte i;
            string SystemID = GetSystemID();

            // The result codes go first for every slot, including slots that the markup below
            // skips.
            for (i = 0; i < SystemBatterySupport; i++)
            {
                CDM_LogResult(BatteryData[i].TestResult);
            }

            // The opening and closing lines wrap every result element, as the root element does in
            // the XML file.
            CDM_LogString("<BatteryTest>");
            for (i = 0; i < SystemBatterySupport; i++)
            {
                if ((SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0) && (i == 1 || i == 2))
                {
                    //skip because these batteries are not available.
                }
                else
                {
                    CDM_LogString("<result instance=\"" + i.ToString() + "\">");

                    CDM_LogString("<r i=\"1\">" + TestStartTime.ToString() + "</r>");
                    CDM_LogString("<r i=\"2\">Battery</r>");
                    CDM_LogString("<r i=\"3\">" + SystemBatterySupport.ToString() + "</r>");
                    CDM_LogString("<r i=\"4\">" + BatteryCount.ToString() + "</r>");
                    CDM_LogString("<r i=\"5\">" + i.ToString() + "</r>");
                    CDM_LogString("<r i=\"6\">" + BatteryData[i].TestResult.ToString() + "</r>");
                    CDM_LogString("<r i=\"7\">" + TestCompleted.Subtract(TestStartTime).TotalSeconds.ToString() + "</r>");

                    CDM_LogString("<r i=\"8\">" + BatteryData[i].BatteryIndividualLogicStateResult.ToString() + "</r>");
                    CDM_LogString("<r i=\"9\">" + BatteryData[i].BatteryIndividualChargeStateResult.ToString() + "</r>");

                    // Same presence rule as the XML file: absent batteries send only their r
                    // items.
                    if (BatteryData[i].Present)
                    {
                        CDM_LogString("<p i=\"1\">" + BatteryInfo[i].DesignCapacity.ToString() + "</p>");
                        CDM_LogString("<p i=\"2\">" + BatteryInfo[i].FullChargeCapacity.ToString() + "</p>");
                        CDM_LogString("<p i=\"3\">" + BatteryData[i].RemainingCapacity.ToString() + "</p>");
                        CDM_LogString("<p i=\"4\">" + BatteryInfo[i].MaxError.ToString() + "</p>");
                        CDM_LogString("<p i=\"5\">" + BatteryInfo[i].CycleCount.ToString() + "</p>");
                        CDM_LogString("<p i=\"6\">" + BatteryInfo[i].Temperature.ToString() + "</p>");
                        CDM_LogString("<p i=\"7\">" + BatteryInfo[i].Voltage.ToString() + "</p>");
                        CDM_LogString("<p i=\"8\">" + BatteryInfo[i].Current.ToString() + "</p>");
                        CDM_LogString("<p i=\"9\">" + BatteryInfo[i].DesignVoltage.ToString() + "</p>");
                        CDM_LogString("<p i=\"10\">" + BatteryInfo[i].StatusWord.ToString() + "</p>");
                        CDM_LogString("<p i=\"11\">" + BatteryInfo[i].CellVoltage1.ToString() + "</p>");
                        CDM_LogString("<p i=\"12\">" + BatteryInfo[i].CellVoltage2.ToString() + "</p>");
                        CDM_LogString("<p i=\"13\">" + BatteryInfo[i].CellVoltage3.ToString() + "</p>");
                        CDM_LogString("<p i=\"14\">" + BatteryInfo[i].CellVoltage4.ToString() + "</p>");
                        CDM_LogString("<p i=\"15\">" + BatteryData[i].SerialNumber + "</p>");
                        CDM_LogString("<p i=\"16\">" + BatteryData[i].Manufacturer + "</p>");
                        CDM_LogString("<p i=\"17\">" + BatteryData[i].CTLabel + "</p>");

                        CDM_LogString("<v i=\"1\">" + i.ToString() + "</v>");
                        CDM_LogString("<v i=\"2\">" + BatteryData[i].WarrantyLength.ToString() + "</v>");
                        CDM_LogString("<v i=\"3\">" + BatteryData[i].CalibrationType.ToString() + "</v>");
                        CDM_LogString("<v i=\"4\">" + SystemBatterySupport.ToString() + "</v>");
                        CDM_LogString("<v i=\"5\">" + BatteryCount.ToString() + "</v>");
                        CDM_LogString("<v i=\"6\">" + ChargeControlSupported.ToString() + "</v>");
                        CDM_LogString("<v i=\"7\">" + ACPowerOn.ToString() + "</v>");
                        CDM_LogString("<v i=\"8\">" + BatteryData[i].ChargeTempOk.ToString() + "</v>");
                        CDM_LogString("<v i=\"10\">" + BatteryData[i].ChargeTest.ToString() + "</v>");
                        CDM_LogString("<v i=\"11\">" + BatteryData[i].ChargeCapacity.ToString() + "</v>");
                        CDM_LogString("<v i=\"12\">" + BatteryData[i].TempAlarm.ToString() + "</v>");
                        CDM_LogString("<v i=\"13\">" + BatteryData[i].DeepDischarge.ToString() + "</v>");
                        CDM_LogString("<v i=\"14\">" + BatteryData[i].FullCharge.ToString() + "</v>");
                        CDM_LogString("<v i=\"15\">" + BatteryData[i].FullChargeStatus.ToString() + "</v>");
                        CDM_LogString("<v i=\"16\">" + ACadapterOK + "</v>");
                        CDM_LogString("<v i=\"17\">" + BatteryData[i].BatteryCharge.ToString() + "</v>");
                        CDM_LogString("<v i=\"18\">" + BatteryData[i].DesignCycleCount.ToString() + "</v>");
                        CDM_LogString("<v i=\"19\">" + BatteryData[i].LowVoltageDisable.ToString() + "</v>");
                    }

                    CDM_LogString("</result>");
                }
            }

            CDM_LogString("</BatteryTest>");
        }

        /// <summary>
        /// Reads one value from the current user's vendor key plus szKeyPath. KeyValue is null when
        /// the key or the value does not exist.
        /// </summary>
        private void ReadRegistryKey(string szKeyPath, string szKey, out object KeyValue)
        {
            RegistryKey Key;

            Key = Registry.CurrentUser.OpenSubKey("Software\\MellaDor\\" + szKeyPath);
            if (Key == null)
            {
                KeyValue = null;
                return;
            }
            KeyValue = Key.GetValue(szKey);
            Key.Close();

            return;
        }

        /// <summary>
        /// Creates the key path if it is missing, and returns false only when CreateSubKey yields
        /// null. BatteryChargeTest and VisionControlFileCheck use it to save State and CycleCount;
        /// ReadRegistryKey reads them back through Convert.ToUInt32.
        /// </summary>
        private bool WriteRegistryKey(string szKeyPath, string szKey, object KeyValue)
        {
            RegistryKey Key;

            Key = Registry.CurrentUser.CreateSubKey("Software\\MellaDor\\" + szKeyPath);
            if (Key == null)
            {
                return false;
            }
            Key.SetValue(szKey, KeyValue);
            Key.Close();

            return true;
        }

        /// <summary>
        /// Appends one Log fragment per call to a fixed file at the root of drive C, numbered by
        /// ChargeTest_LogInstance. Successive calls add sibling elements with no enclosing root.
        /// BatteryChargeTest deletes the file when it starts. Failures are only traced to the
        /// console.
        /// </summary>
        private void GenerateBatteryChargeLog(byte ChargeIndex, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, ChargeTestStates CurrentState, uint CurrentChargeLevel)
        {
            string LogFile = "C:\\BatteryCharge.log";
            try
            {
                // FileShare.Read lets other processes read the log while this append is in
                // progress.
                using (FileStream stream = System.IO.File.Open(LogFile, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // Uses ASCII encoding, so characters outside that range are written as '?'.
                    XmlTextWriter textWriter = new XmlTextWriter(stream, System.Text.Encoding.ASCII);

                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartElement("Log");
                    textWriter.WriteAttributeString("instance", ChargeTest_LogInstance.ToString());
                    textWriter.WriteElementString("Time", DateTime.Now.ToString());
                    textWriter.WriteElementString("TestState", CurrentState.ToString());

                    textWriter.WriteElementString("ChargeIndex", ChargeIndex.ToString());
                    textWriter.WriteElementString("ChargeLevel", CurrentChargeLevel.ToString());

                    textWriter.WriteElementString("DesignCapacity", BatteryInfo[ChargeIndex].DesignCapacity.ToString());
                    textWriter.WriteElementString("FullChargeCapacity", BatteryInfo[ChargeIndex].FullChargeCapacity.ToString());
                    textWriter.WriteElementString("RemainingCapacity", BatteryData[ChargeIndex].RemainingCapacity.ToString());
                    textWriter.WriteElementString("MaxError", BatteryInfo[ChargeIndex].MaxError.ToString());
                    textWriter.WriteElementString("CycleCount", BatteryInfo[ChargeIndex].CycleCount.ToString());
                    textWriter.WriteElementString("Temperature", BatteryInfo[ChargeIndex].Temperature.ToString());
                    textWriter.WriteElementString("Voltage", BatteryInfo[ChargeIndex].Voltage.ToString());
                    textWriter.WriteElementString("Current", BatteryInfo[ChargeIndex].Current.ToString());
                    textWriter.WriteElementString("DesignVoltage", BatteryInfo[ChargeIndex].DesignVoltage.ToString());
                    textWriter.WriteElementString("CellVoltage1", BatteryInfo[ChargeIndex].CellVoltage1.ToString());
                    textWriter.WriteElementString("CellVoltage2", BatteryInfo[ChargeIndex].CellVoltage2.ToString());
                    textWriter.WriteElementString("CellVoltage3", BatteryInfo[ChargeIndex].CellVoltage3.ToString());
                    textWriter.WriteElementString("CellVoltage4", BatteryInfo[ChargeIndex].CellVoltage4.ToString());
                    textWriter.WriteElementString("SerialNumber", BatteryData[ChargeIndex].SerialNumber.ToString());
                    textWriter.WriteElementString("Manufacturer", BatteryData[ChargeIndex].Manufacturer.ToString());
                    textWriter.WriteElementString("CTLabel", BatteryData[ChargeIndex].CTLabel.ToString());

                    textWriter.WriteEndElement();
                    textWriter.Close();

                    // Incremented only after a fragment is written, so the instance numbers in the
                    // file stay consecutive.
                    ChargeTest_LogInstance++;
                }


            }
            catch (System.Exception e)
            {
                DebugPrint("Writing XML Log threw an Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Estimates the percent-points of charge or discharge left from the given state to
        /// parking, using the configured levels; each remaining cycle counts one climb and one
        /// fall. For example, ChargingState at 50% with 2 cycles and the defaults gives 100-50 =
        /// 50, plus 2*(1*(100-5)) = 190, plus 100-60 = 40, for 280.
        /// </summary>
        private uint CalculatePercentageCount(ChargeTestStates CurrentState, uint CurrentChargeLevel, uint CyclesRemaining)
        {
            uint TotalPercent = 0;

            switch (CurrentState)
            {
                case ChargeTestStates.InitialState:
                    {
                        // Initial state: the drop from the current level to FullChargeReset, the
                        // climb back to UpperChargeLevel, then the fall to park. For example, 95%
                        // with one cycle gives 2 + 7 + 40 = 49.
                        TotalPercent = CurrentChargeLevel - ChargeTest_FullChargeReset;
                        if (CyclesRemaining > 1)
                        {
                            TotalPercent = TotalPercent + (2 * ((CyclesRemaining - 1) * (ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel)));
                        }

                        TotalPercent = TotalPercent + (ChargeTest_UpperChargeLevel - ChargeTest_FullChargeReset);
                        TotalPercent = TotalPercent + (ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue);
                        break;
                    }

                case ChargeTestStates.DischargingState:
                    {
                        // With cycles left: the fall to LowerChargeLevel, one full climb per
                        // remaining cycle, then the fall to park, so 100% with one cycle gives 95
                        // + 95 + 40 = 230. With none, only the fall to park counts, so 100% gives
                        // 40.
                        if (CyclesRemaining > 0)
                        {
                            TotalPercent = CurrentChargeLevel - ChargeTest_LowerChargeLevel;
                            TotalPercent = TotalPercent + (CyclesRemaining * (ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel));
                            TotalPercent = TotalPercent + (ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue);
                        }
                        else
                        {
                            TotalPercent = CurrentChargeLevel - ChargeTest_UpperParkValue;
                        }
                        break;
                    }

                case ChargeTestStates.ChargingState:
                    {
                        TotalPercent = ChargeTest_UpperChargeLevel - CurrentChargeLevel;
                        // Each remaining cycle beyond the current climb adds one more climb and
                        // one more fall.
                        if (CyclesRemaining > 1)
                        {
                            TotalPercent = TotalPercent + (2 * ((CyclesRemaining - 1) * (ChargeTest_UpperChargeLevel - ChargeTest_LowerChargeLevel)));
                        }

                        TotalPercent = TotalPercent + (ChargeTest_UpperChargeLevel - ChargeTest_UpperParkValue);
                        break;
                    }

                case ChargeTestStates.ParkingState:
                    {
                        // Parking has no measured work left.
                        TotalPercent = 0;
                        break;
                    }
            }

            return TotalPercent;
        }

        /// <summary>
        /// Converts the work left into percent done against ChargeTest_PercentTotal. For example,
        /// with a total of 280 and 270 left, 10*100/280 gives 3. It reports only when the value
        /// changes; a value above 100 is remembered but not reported.
        /// </summary>
        private void UpdatePercentageComplete(ChargeTestStates CurrentState, uint CurrentChargeLevel, uint CyclesRemaining)
        {
            uint CurrentPercentageCount;
            uint PercentageComplete;

            CurrentPercentageCount = ChargeTest_PercentTotal - CalculatePercentageCount(CurrentState, CurrentChargeLevel, CyclesRemaining);
            PercentageComplete = (CurrentPercentageCount * 100) / ChargeTest_PercentTotal;

            if (PercentageComplete != LastPercentComplete)
            {
                if (PercentageComplete <= 100)
                {
                    if (CDM_Mode)
                    {
                        CDM_UpdatePercentage(PercentageComplete);
                    }
                    else
                    {
                        DebugPrint("Update Percentage " + PercentageComplete);
                    }
                }
                LastPercentComplete = PercentageComplete;
            }
        }

        /// <summary>
        /// In CDM mode, sends the message and the numeric code in decimal, so
        /// ERROR_CHARGETEST_AC_REQUIRED becomes "831001"; otherwise traces the message to the
        /// console. Either way the message also goes to the debug log.
        /// </summary>
        private void HandleTestError(string ErrorMessage, BatteryTestErrorCodes ErrorCode)
        {
            if (CDM_Mode)
            {
                CDM_LogError(ErrorMessage, Convert.ToUInt32(ErrorCode).ToString());
            }
            else
            {
                DebugPrint(ErrorMessage);
            }

            WriteDebugLogs(ErrorMessage);
        }

        /// <summary>
        /// Polls a control file at the root of drive C for one of three words, matched as
        /// substrings in priority order: terminate, pause, resume. Terminate and pause reset charge
        /// control unless parked, end the CDM test as failed, save registry state and exit with
        /// code 0. Terminate saves the initial state and one cycle; pause saves CurrentState and
        /// CyclesRemaining so that -initcharge=false resumes there.
        /// </summary>
        private void VisionControlFileCheck(bool CheckResume, uint CyclesRemaining)
        {
            if (System.IO.File.Exists("C:\\vision.ctl"))
            {
                string FileCommands = System.IO.File.ReadAllText("C:\\vision.ctl");

                // Terminate wins when the file holds more than one word.
                if (FileCommands.Contains("terminate"))
                {
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Test Detected Terminate command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    }
                    else
                    {
                        DebugPrint("Battery Test Detected Terminate command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    }
                    WriteDebugLogs("Battery Test Detected Terminate command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    if (CurrentState != ChargeTestStates.ParkingState)
                    {
                        SetBatteryChargeState(0, ChargeControl.Normal);
                        SetBatteryChargeState(1, ChargeControl.Normal);
                        SetBatteryChargeState(2, ChargeControl.Normal);
                        // Index 99 addresses the AC side, the same index every test uses to enable
                        // or disable AC charging.
                        SetBatteryChargeState(99, ChargeControl.Normal);
                    }
                    if (CDM_Mode)
                    {
                        CDM_EndTest(1);
                    }
                    WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(ChargeTestStates.InitialState));
                    WriteRegistryKey("HPBatteryTest", "CycleCount", 1);
                    Environment.Exit(0);
                }
                else if (FileCommands.Contains("pause"))
                {
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Test Detected Pause command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    }
                    else
                    {
                        DebugPrint("Battery Test Detected Pause command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    }
                    WriteDebugLogs("Battery Test Detected Pause command in C:\\vision.ctl.  Cleaning Up and Exiting Test.");
                    if (CurrentState != ChargeTestStates.ParkingState)
                    {
                        SetBatteryChargeState(0, ChargeControl.Normal);
                        SetBatteryChargeState(1, ChargeControl.Normal);
                        SetBatteryChargeState(2, ChargeControl.Normal);
                        SetBatteryChargeState(99, ChargeControl.Normal);
                    }
                    if (CDM_Mode)
                    {
                        CDM_EndTest(1);
                    }
                    WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                    WriteRegistryKey("HPBatteryTest", "CycleCount", CyclesRemaining);
                    Environment.Exit(0);
                }
                else if (CheckResume && FileCommands.Contains("resume"))
                {
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Test Detected Resume command in C:\\vision.ctl.  Restarting Test.");
                    }
                    else
                    {
                        DebugPrint("Battery Test Detected Resume command in C:\\vision.ctl.  Restarting Test.");
                    }
                    WriteDebugLogs("Battery Test Detected Resume command in C:\\vision.ctl.  Restarting Test.");
                    // Only clears ChargeTest_Init. This works because BatteryChargeTest calls this
                    // method before it reads that flag.
                    ChargeTest_Init = false;
                }
            }
        }
        #endregion
        #region Test Functions
        /// <summary>
        /// Counts down Seconds, printing each number, and returns true as soon as AC power is seen.
        /// Each second is at most 20 sleeps of 50 ms, measured against the start time, so a slow
        /// poll does not stretch the total much beyond Seconds. Returns false once the countdown
        /// ends.
        /// </summary>
        private bool ACAdapterIdle(uint Seconds)
        {
            uint Sleep1SecUnits = 0;
            uint CurrentSecond = 0;
            DateTime TimerStart = DateTime.Now;
            DateTime TimerCheck;

            while (Seconds > 0)
            {
                Console.WriteLine(Seconds);
                if (GetACPowerStatus())
                {
                    return true;
                }

                for (Sleep1SecUnits = 0; Sleep1SecUnits < 20; Sleep1SecUnits++)
                {
                    TimerCheck = DateTime.Now;
                    // The targets are measured from TimerStart: the fourth pass ends once 4 s have
                    // passed since the start, not 1 s after the previous check.
                    if ((TimerCheck - TimerStart).TotalSeconds >= (CurrentSecond + 1))
                    {
                        break;
                    }
                    Thread.Sleep(50);
                }
                CurrentSecond++;
                Seconds--;
            }
            Console.WriteLine("0");

            Thread.Sleep(100);

            return false;
        }

        /// <summary>
        /// Requires AC first. If it is missing, the user is asked to connect the adapter, then
        /// guided up to three times through an unplug and replug while ACAdapterIdle watches a
        /// 10-second window. With AC present, the smart adapter status decides: 1 or an unlisted
        /// value passes, while 0, 2, 3 and 4 fail with their own codes.
        /// </summary>
        private bool AC_AdapterTest()
        {
            bool ACPowerOn;
            ushort RetryCount = 3;
            bool ACIdleResult;
            uint ACAdapterStatus = 99;

            ACPowerOn = GetACPowerStatus();

            if (ACPowerOn)
            {
                if (CDM_Mode)
                {
                    CDM_LogString("AC Power connected.");
                }
                else
                {
                    DebugPrint("AC Power connected.");
                }
                WriteDebugLogs("AC Power connected.");
            }
            else
            {
                Console.WriteLine("Please connect the AC adapter that you wish to test, and then press Enter to continue.");
                // Any key continues, not only Enter.
                Console.ReadKey();
                ACPowerOn = GetACPowerStatus();
                if (ACPowerOn)
                {
                    if (CDM_Mode)
                    {
                        CDM_LogString("AC Power connected.");
                    }
                    else
                    {
                        DebugPrint("AC Power connected.");
                    }
                    WriteDebugLogs("AC Power connected.");
                }
                else
                {
                    // Each retry first waits out a 10-second unplugged window, then asks for a
                    // replug and reads AC status again; RetryCount drops only when both steps find
                    // no AC.
                    while ((RetryCount > 0) && (ACPowerOn == false))
                    {
                        Console.WriteLine("An AC adapter might shut down and remain without output due to conditions that can trigger overcurrent, over temperature, and short circuit.");
                        Console.WriteLine("To recover the adapter output, unplug the adapter from the power cord for approximately 10 seconds, and then reconnect them.");
                        Console.WriteLine("Please verify that you have unplugged the AC adapter from the power cord, and then press Enter to continue.");
                        Console.ReadKey();
                        // AC coming back during the 10-second window counts as connected and ends
                        // the retries.
                        ACIdleResult = ACAdapterIdle(10);
                        if (ACIdleResult)
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("AC Power connected during idle phase.");
                            }
                            else
                            {
                                DebugPrint("AC Power connected during idle phase.");
                            }
                            WriteDebugLogs("AC Power connected during idle phase.");
                            ACPowerOn = true;
                            break;
                        }
                        else
                        {
                            Console.WriteLine("Please reconnect the AC adapter to the power cord, and then press Enter to continue.");
                            Console.ReadKey();
                        }
                        ACPowerOn = GetACPowerStatus();
                        if (ACPowerOn)
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("AC Power connected.");
                            }
                            else
                            {
                                DebugPrint("AC Power connected.");
                            }
                            WriteDebugLogs("AC Power connected.");

                            break;
                        }
                        RetryCount--;
                    }
                }
            }
            // After three unsuccessful retries this reports the AC-required error and fails.
            if (!ACPowerOn)
            {
                HandleTestError("AC Power is not connected.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_AC_REQUIRED);
                return false;
            }

            // The returned bool is ignored here. The sentinel 99 shows whether the Get call
            // succeeded; if it failed, the value stays 99 and the test returns false with no error
            // code.
            GetSmartAdapterStatus(ref ACAdapterStatus);
            if (ACAdapterStatus != 99)
            {
                // The raw status is read differently here than in GetSmartAdapterStatus: 0 fails
                // as unsupported, and 4 has its own not-functioning code.
                switch (ACAdapterStatus)
                {
                    case 0://Smart Adapter not supported.
                        if (CDM_Mode)
                        {
                            CDM_LogString("The Smart Adapter feature is not supported on this product.");
                        }
                        else
                        {
                            DebugPrint("The Smart Adapter feature is not supported on this product.");
                        }
                        WriteDebugLogs("The Smart Adapter feature is not supported on this product.");
                        HandleTestError("AC Adapter is not supported", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_UNSUPPORTED);
                        return false;
                    case 1://AC Adapter detected.
                        if (CDM_Mode)
                        {
                            CDM_LogString("The Smart Adapter power rating meets system requirement.");
                        }
                        else
                        {
                            DebugPrint("The Smart Adapter power rating meets system requirement.");
                        }
                        WriteDebugLogs("The Smart Adapter power rating meets system requirement.");
                        return true;
                    case 2://Small Adapter.
                        if (CDM_Mode)
                        {
                            CDM_LogString("The Smart Adapter power rating is below requirement.");
                        }
                        else
                        {
                            DebugPrint("The Smart Adapter power rating is below requirement.");
                        }
                        WriteDebugLogs("The Smart Adapter power rating is below requirement.");
                        HandleTestError("AC Adapter power rating below requirement.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_LOW_POWER_RATING);
                        return false;
                    case 3://too small
                        if (CDM_Mode)
                        {
                            CDM_LogString("The Smart Adapter power rating is too small for the system.");
                        }
                        else
                        {
                            DebugPrint("The Smart Adapter power rating is too small for the system.");
                        }
                        WriteDebugLogs("The Smart Adapter power rating is too small for the system.");
                        HandleTestError("AC Adapter power rating too small.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_POWER_RATING_TOO_SMALL);
                        return false;
                    case 4://not functioning.
                        if (CDM_Mode)
                        {
                            CDM_LogString("The Smart Adapter is not functioning correctly.");
                        }
                        else
                        {
                            DebugPrint("The Smart Adapter is not functioning correctly.");
                        }
                        WriteDebugLogs("The Smart Adapter is not functioning correctly.");
                        HandleTestError("AC Adapter not functioning.", BatteryTestErrorCodes.ERROR_ACADAPTERTEST_NOT_FUNCTIONING);
                        return false;

                    // Any value beyond the listed ones passes.
                    default:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calibrates one battery, with AC present and charge control available. It resets every
        /// slot to Normal, confirms the battery is present, then asks the native DLL for a type
        /// that picks the phases. Type 1 charges to full and then discharges. Type 2 adds a
        /// recharge. Type 3 charges, then idles 2.5 hours with AC charging off. Type 4 and any
        /// unknown type charge, discharge, recharge and idle. PercentRange times the number of
        /// phases comes to about 100.
        /// </summary>
        private bool BatteryCalibrationTest(byte SelectedBatteryIndex, bool ACPowerOn, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            uint BatteryCapacity, LastBatteryCapacity;
            uint IdleIndex;
            DateTime BatteryChargeTimerStart;
            DateTime BatteryChargeTimerCheck;
            enReturnCode Status;
            bool CalibrationTypeTwo, CalibrationTypeThree, CalibrationTypeFour;
            uint PercentComplete;
            uint PercentRange;
            string SystemID;
            uint BatteryDataTestResult;
            object BatteryDataXmlString;
            ConsoleKeyInfo KeyInfo;

            // The success exit: reports 100% in CDM mode and sets the battery and the AC side back
            // to Normal. Pressing Escape during a later loop also leaves through here, so an early
            // stop counts as a pass.
            Func<bool> CompleteBatteryCalibrationTest = () =>
            {
                if (CDM_Mode)
                {
                    CDM_UpdatePercentage(100);
                }

                SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
                SetBatteryChargeState(99, ChargeControl.Normal);

                return true;
            };

            // The failure exit: the same reset to Normal, then a failure message. It always
            // returns false.
            Func<bool> EndBatteryCalibrationTest = () =>
            {
                SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
                SetBatteryChargeState(99, ChargeControl.Normal);
                if (CDM_Mode)
                {
                    CDM_LogString("Calibration Test Failed.");
                }
                else
                {
                    DebugPrint("Calibration Test Failed.");
                }
                WriteDebugLogs("Calibration Test Failed.");

                return false;
            };

            if (ACPowerOn == false)
            {
                HandleTestError("CalibrationTest requires AC Power.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_REQUIRED);
                return false;
            }

            // Only NotSupported is refused; a Failed forced-charge check from an earlier read
            // still lets calibration start.
            if (ChargeControlSupported == ChargeControlSupport.NotSupported)
            {
                HandleTestError("Charge Control is not supported, test only available with a single battery.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_MULTICHARGE_REQUIRED);
                return false;
            }

            SystemID = GetSystemID();
            // On the two listed boards, only slot 0 may be calibrated.
            if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0)
            {
                if (SelectedBatteryIndex == 1 || SelectedBatteryIndex == 2)
                {
                    HandleTestError("Calibration test is not supported on current battery.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NOT_SUPPORTED);
                    return false;
                }
            }

            // Starts from a known state, with every slot and the AC side at Normal before the data
            // is read. Slot 2 is reset only when the system reports more than two slots.
            SetBatteryChargeState(0, ChargeControl.Normal);
            SetBatteryChargeState(1, ChargeControl.Normal);
            if (SystemBatterySupport > 2)
            {
                SetBatteryChargeState(2, ChargeControl.Normal);
            }
            SetBatteryChargeState(99, ChargeControl.Normal);


            GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            // The index is checked first, so an index of 3 or more fails here instead of reaching
            // past the three-element array.
            if ((SelectedBatteryIndex >= BatteryData.Length) || (BatteryData[SelectedBatteryIndex].Present == false))
            {
                HandleTestError("Battery Specified for Calibration Test is not Present.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_INVALID_BATTERY_INDEX);
                return false;
            }

            CalibrationTypeTwo = false;
            CalibrationTypeThree = false;
            CalibrationTypeFour = false;
            // The type is computed again here and written into BatteryData.
            BatteryData[SelectedBatteryIndex].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[SelectedBatteryIndex].Manufacturer, SystemID);
            // Each case sets a flag for the branches below and a PercentRange: 50 for two phases
            // (types 1 and 3), 30 for three (type 2), 25 for four (type 4 and unknown).
            switch (BatteryData[SelectedBatteryIndex].CalibrationType)
            {
                case 1:
                    PercentRange = 50;
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Calibration Type ： 1.");
                    }
                    else
                    {
                        DebugPrint("Battery Calibration Type ： 1.");
                    }
                    WriteDebugLogs("Battery Calibration Type ： 1.");
                    break;
                case 2:
                    CalibrationTypeTwo = true;
                    PercentRange = 30;
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Calibration Type ： 2.");
                    }
                    else
                    {
                        DebugPrint("Battery Calibration Type ： 2.");
                    }
                    WriteDebugLogs("Battery Calibration Type ： 2.");
                    break;
                case 3:
                    CalibrationTypeThree = true;
                    PercentRange = 50;
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Calibration Type ： 3.");
                    }
                    else
                    {
                        DebugPrint("Battery Calibration Type ： 3.");
                    }
                    WriteDebugLogs("Battery Calibration Type ： 3.");
                    break;
                case 4:
                    CalibrationTypeFour = true;
                    PercentRange = 25;
                    if (CDM_Mode)
                    {
                        CDM_LogString("Battery Calibration Type ： 4.");
                    }
                    else
                    {
                        DebugPrint("Battery Calibration Type ： 4.");
                    }
                    WriteDebugLogs("Battery Calibration Type ： 4.");
                    break;
                default:
                    CalibrationTypeFour = true;
                    PercentRange = 25;
                    if (CDM_Mode)
                    {
                        CDM_LogString("Unknown Type Treated as Type 4.");
                    }
                    else
                    {
                        DebugPrint("Unknown Type Treated as Type 4.");
                    }
                    WriteDebugLogs("Unknown Type Treated as Type 4.");
                    break;
            }

            // In CDM mode, progress starts at 1% before the first read.
            if (CDM_Mode)
            {
                CDM_LogString("Calibration: Charging Battery[" + SelectedBatteryIndex.ToString() + "] to Full.");

                PercentComplete = 1;
                CDM_UpdatePercentage(PercentComplete);
            }
            else
            {
                DebugPrint("Calibration: Charging Battery[" + SelectedBatteryIndex.ToString() + "] to Full.");
            }
            WriteDebugLogs("Calibration: Charging Battery[" + SelectedBatteryIndex.ToString() + "] to Full.");

            GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
            BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

            // Phase 1, charging to full, is skipped if the battery already reads 100%. Each pass
            // checks alarms, waits 30 s, rereads the battery, and fails if capacity has not moved
            // for over 180 s or AC is lost. This loop has no Escape check.
            if (BatteryCapacity < CalibrationTest_FullChargeValue)
            {
                // Only this first forced charge is sent; the loop relies on it staying in effect.
                Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge);
                if (Status != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                    return EndBatteryCalibrationTest();
                }

                // The stall timer starts from the capacity read before the loop.
                LastBatteryCapacity = BatteryCapacity;
                BatteryChargeTimerStart = DateTime.Now;
                if (CDM_Mode)
                {
                    CDM_LogString("Calibration Test: Charging Battery to UpperChargeValue.");
                }
                else
                {
                    DebugPrint("Calibration Test: Charging Battery to UpperChargeValue.");
                }
                WriteDebugLogs("Calibration Test: Charging Battery to UpperChargeValue.");
                while (BatteryCapacity < CalibrationTest_FullChargeValue)
                {
                    if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                    {
                        HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                        return EndBatteryCalibrationTest();
                    }

                    Thread.Sleep(30000);

                    BatteryDataTestResult = GetBatteryInfo(SelectedBatteryIndex, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                        BatteryXmlData[SelectedBatteryIndex].LoadXml((string)BatteryDataXmlString);
                        ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    }
                    else
                    {
                        BatteryData[SelectedBatteryIndex].TestResult = BatteryDataTestResult;
                    }
                    BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                    // Scales 0 to 100% capacity into 0 to PercentRange. With a range of 25 and 80%
                    // capacity, 80*25/100 gives 20. It divides by the charge test's
                    // UpperChargeLevel, which is 100 by default.
                    PercentComplete = BatteryCapacity * PercentRange / ChargeTest_UpperChargeLevel;
                    if (CDM_Mode)
                    {
                        CDM_UpdatePercentage(PercentComplete);
                    }
                    else
                    {
                        DebugPrint("Update Percentage : " + PercentComplete.ToString());
                    }
                    WriteDebugLogs("Update Percentage : " + PercentComplete.ToString());


                    if (BatteryCapacity == LastBatteryCapacity)
                    {
                        BatteryChargeTimerCheck = DateTime.Now;
                        // The timer restarts on every change in capacity, so only a reading that
                        // stays flat for longer than CalibrationTest_ChargeTimeout fails. At 30 s
                        // per pass, that is the seventh unchanged reading with the defaults.
                        if (((BatteryChargeTimerCheck - BatteryChargeTimerStart).TotalSeconds > CalibrationTest_ChargeTimeout) && (BatteryCapacity == LastBatteryCapacity))
                        {
                            HandleTestError("Battery Calibration Charge Timeout.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT);
                            return EndBatteryCalibrationTest();
                        }
                    }
                    else
                    {
                        LastBatteryCapacity = BatteryCapacity;
                        BatteryChargeTimerStart = DateTime.Now;
                    }
                    // AC loss ends calibration at once, since the charge phase needs the adapter.
                    ACPowerOn = GetACPowerStatus();
                    if (ACPowerOn == false)
                    {
                        HandleTestError("Battery Calibration No AC Adapter", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_REQUIRED);
                        return EndBatteryCalibrationTest();
                    }
                }
            }

            // Type 3 idle: the battery goes to Normal and then Idle, and the AC side goes to
            // Normal and then ForcedDischarge, which the failure messages call disabling AC
            // charging. The result of the Idle command is not checked.
            if (CalibrationTypeThree)
            {
                if (CDM_Mode)
                {
                    CDM_LogString("Calibration: Setting Battery Idle for 2.5 Hours.");
                }
                else
                {
                    DebugPrint("Calibration: Setting Battery Idle for 2.5 Hours.");
                }
                WriteDebugLogs("Calibration: Setting Battery Idle for 2.5 Hours.");

                GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
                if (Status != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE);
                    return EndBatteryCalibrationTest();
                }
                Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.IdleState);
                Status = SetBatteryChargeState(99, ChargeControl.Normal);
                if (Status != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE);
                    return EndBatteryCalibrationTest();
                }
                Status = SetBatteryChargeState(99, ChargeControl.ForcedDischarge);
                if (Status != enReturnCode.e_OK)
                {
                    HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE);
                    return EndBatteryCalibrationTest();
                }

                if (CDM_Mode)
                {
                    CDM_LogString("Calibration: Start Battery Idle.");
                }
                else
                {
                    DebugPrint("Calibration: Start Battery Idle.");
                }
                WriteDebugLogs("Calibration: Start Battery Idle.");

                // 900 passes of 10 s make the 2.5 hours in the message. Progress runs from
                // PercentRange up to nearly twice that; with a range of 50, pass 450 gives 50 +
                // 450*50/900 = 75.
                for (IdleIndex = 0; IdleIndex < (15 * 60); IdleIndex++)
                {
                    if ((IdleIndex % 10) == 0)
                    {
                        PercentComplete = PercentRange + ((IdleIndex * PercentRange) / (15 * 60));
                        if (CDM_Mode)
                        {
                            CDM_UpdatePercentage(PercentComplete);
                        }
                        else
                        {
                            DebugPrint("Update Percentage : " + PercentComplete.ToString());
                        }
                        WriteDebugLogs("Update Percentage : " + PercentComplete.ToString());
                    }

                    // A waiting key is read instead of that pass's sleep, so pressing keys other
                    // than Escape shortens the idle.
                    if (Console.KeyAvailable)
                    {
                        KeyInfo = Console.ReadKey(true);
                        if (KeyInfo.Key == ConsoleKey.Escape)
                        {
                            return CompleteBatteryCalibrationTest();
                        }
                    }
                    else
                    {
                        Thread.Sleep(10000);
                    }
                }
            }
            else
            {
                if (CDM_Mode)
                {
                    CDM_LogString("Calibration: Starting Discharge of Battery - " + SelectedBatteryIndex.ToString());
                }
                else
                {
                    DebugPrint("Calibration: Starting Discharge of Battery - " + SelectedBatteryIndex.ToString());
                }

                WriteDebugLogs("Calibration: Starting Discharge of Battery - " + SelectedBatteryIndex.ToString());

                if (!(BatteryData[SelectedBatteryIndex].CalibrationType == 3))
                {
                    if (CDM_Mode)
                    {
                        CDM_LogString("ChargeTest - Discharge State.");
                    }
                    else
                    {
                        DebugPrint("ChargeTest - Discharge State.");
                    }
                    WriteDebugLogs("ChargeTest - Discharge State.");

                    // Fresh reading before discharging, so the loop condition starts from current
                    // data.
                    GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                    BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                    // Sent once; unlike the charge test, this loop does not reissue the forced
                    // discharge each pass.
                    Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedDischarge);
                    if (Status != enReturnCode.e_OK)
                    {
                        HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_DISCHARGE_FAILURE);
                        return EndBatteryCalibrationTest();
                    }

                    if (CDM_Mode)
                    {
                        CDM_LogString("Discharge State: Discharging Battery to LowerChargeLevel.");
                    }
                    else
                    {
                        DebugPrint("Discharge State: Discharging Battery to LowerChargeLevel.");
                    }
                    WriteDebugLogs("Discharge State: Discharging Battery to LowerChargeLevel.");

                    // Phase 2, discharge, runs until capacity is at or below
                    // CalibrationTest_LowerChargeLevel (5%).
                    while (BatteryCapacity > CalibrationTest_LowerChargeLevel)
                    {
                        if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                        {
                            HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                            return EndBatteryCalibrationTest();
                        }

                        // Escape ends the discharge early through the success exit.
                        if (Console.KeyAvailable)
                        {
                            KeyInfo = Console.ReadKey(true);
                            if (KeyInfo.Key == ConsoleKey.Escape)
                            {
                                return CompleteBatteryCalibrationTest();
                            }
                        }
                        else
                        {
                            Thread.Sleep(30000);
                        }

                        BatteryDataTestResult = GetBatteryInfo(SelectedBatteryIndex, out BatteryDataXmlString);
                        if (BatteryDataTestResult == 0)
                        {
                            BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                            BatteryXmlData[SelectedBatteryIndex].LoadXml((string)BatteryDataXmlString);
                            ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        }
                        else
                        {
                            BatteryData[SelectedBatteryIndex].TestResult = BatteryDataTestResult;
                        }
                        BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                        // Progress starts at PercentRange and grows with the capacity lost. With a
                        // range of 25 at 40%, it is 25 + 60*25/100 = 40.
                        PercentComplete = PercentRange + ((100 - BatteryCapacity) * PercentRange) / 100;
                        if (CDM_Mode)
                        {
                            CDM_UpdatePercentage(PercentComplete);
                        }
                        else
                        {
                            DebugPrint("Update Percentage : " + PercentComplete.ToString());
                        }
                        WriteDebugLogs("Update Percentage : " + PercentComplete.ToString());
                    }

                    // Leaves the battery charging. For type 1 this is the last phase, and the
                    // success exit resets to Normal without waiting for the charge to finish.
                    Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge);
                    if (Status != enReturnCode.e_OK)
                    {
                        HandleTestError("Failed Setting Battery to Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                        return EndBatteryCalibrationTest();
                    }

                    if (CDM_Mode)
                    {
                        BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                        // A fixed 60% checkpoint is reported between discharge and recharge.
                        PercentComplete = 60;
                        CDM_UpdatePercentage(PercentComplete);
                    }
                }

                // Phase 3, for types 2 and 4: recharge to full with the same stall timeout as
                // phase 1, but without the AC check.
                if (CalibrationTypeTwo || CalibrationTypeFour)
                {
                    if (!((BatteryData[SelectedBatteryIndex].CalibrationType == 1) || (BatteryData[SelectedBatteryIndex].CalibrationType == 3)))
                    {
                        if (CDM_Mode)
                        {
                            CDM_LogString("Calibration: Waiting for Charge to complete");
                        }
                        else
                        {
                            DebugPrint("Calibration: Waiting for Charge to complete");
                        }
                        WriteDebugLogs("Calibration: Waiting for Charge to complete");

                        GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                        // The forced charge is set again here even though phase 2 already set it.
                        Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.ForcedCharge);
                        if (Status != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_FORCED_CHARGE_FAILURE);
                            return EndBatteryCalibrationTest();
                        }

                        LastBatteryCapacity = BatteryCapacity;
                        BatteryChargeTimerStart = DateTime.Now;
                        if (CDM_Mode)
                        {
                            CDM_LogString("Calibration Test: Charging Battery to UpperChargeValue.");
                        }
                        else
                        {
                            DebugPrint("Calibration Test: Charging Battery to UpperChargeValue.");
                        }
                        WriteDebugLogs("Calibration Test: Charging Battery to UpperChargeValue.");
                        while (BatteryCapacity < CalibrationTest_FullChargeValue)
                        {
                            if (!CheckBatteryAlarms(SelectedBatteryIndex, BatteryData, BatteryInfo))
                            {
                                HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_BATTERY_ALARM);
                                return EndBatteryCalibrationTest();
                            }

                            if (Console.KeyAvailable)
                            {
                                KeyInfo = Console.ReadKey(true);
                                if (KeyInfo.Key == ConsoleKey.Escape)
                                {
                                    return CompleteBatteryCalibrationTest();
                                }
                            }
                            else
                            {
                                Thread.Sleep(30000);
                            }

                            BatteryDataTestResult = GetBatteryInfo(SelectedBatteryIndex, out BatteryDataXmlString);
                            if (BatteryDataTestResult == 0)
                            {
                                BatteryXmlData[SelectedBatteryIndex] = new XmlDocument();
                                BatteryXmlData[SelectedBatteryIndex].LoadXml((string)BatteryDataXmlString);
                                ParseBatteryData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            }
                            else
                            {
                                BatteryData[SelectedBatteryIndex].TestResult = BatteryDataTestResult;
                            }
                            BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);

                            // Progress is 2*PercentRange plus the capacity share. With a range of
                            // 30 at 50%, it is 60 + 15 = 75.
                            PercentComplete = (2 * PercentRange) + (BatteryCapacity * PercentRange) / CalibrationTest_FullChargeValue;
                            if (CDM_Mode)
                            {
                                CDM_UpdatePercentage(PercentComplete);
                            }
                            else
                            {
                                DebugPrint("Update Percentage : " + PercentComplete.ToString());
                            }
                            WriteDebugLogs("Update Percentage : " + PercentComplete.ToString());


                            if (BatteryCapacity == LastBatteryCapacity)
                            {
                                BatteryChargeTimerCheck = DateTime.Now;
                                if (((BatteryChargeTimerCheck - BatteryChargeTimerStart).TotalSeconds > CalibrationTest_ChargeTimeout) && (BatteryCapacity == LastBatteryCapacity))
                                {
                                    HandleTestError("Battery Charge Timeout.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_CHARGE_TIMEOUT);
                                    return EndBatteryCalibrationTest();
                                }
                            }
                            else
                            {
                                LastBatteryCapacity = BatteryCapacity;
                                BatteryChargeTimerStart = DateTime.Now;
                            }
                        }
                    }

                    if (CDM_Mode)
                    {
                        CDM_LogString("Calibration: Battery Charge Completed.");
                    }
                    else
                    {
                        DebugPrint("Calibration: Battery Charge Completed.");
                    }
                    WriteDebugLogs("Calibration: Battery Charge Completed.");

                    // Phase 4, for type 4: the same 2.5-hour idle with AC charging off as type 3,
                    // with progress rising from 3*PercentRange.
                    if (CalibrationTypeFour)
                    {
                        if (CDM_Mode)
                        {
                            CDM_LogString("Calibration: Setting Battery Idle for 2.5 Hours.");
                        }
                        else
                        {
                            DebugPrint("Calibration: Setting Battery Idle for 2.5 Hours.");
                        }
                        WriteDebugLogs("Calibration: Setting Battery Idle for 2.5 Hours.");

                        GetBatteryTestData(SelectedBatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);
                        BatteryCapacity = GetBatteryCapacity(SelectedBatteryIndex, BatteryData, BatteryInfo);
                        Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.Normal);
                        if (Status != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_NORMAL_OPERATION_FAILURE);
                            return EndBatteryCalibrationTest();
                        }
                        Status = SetBatteryChargeState(SelectedBatteryIndex, ChargeControl.IdleState);
                        Status = SetBatteryChargeState(99, ChargeControl.Normal);
                        if (Status != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_NORMAL_FAILURE);
                            return EndBatteryCalibrationTest();
                        }
                        Status = SetBatteryChargeState(99, ChargeControl.ForcedDischarge);
                        if (Status != enReturnCode.e_OK)
                        {
                            HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CALIBRATIONTEST_AC_DISABLE_FAILURE);
                            return EndBatteryCalibrationTest();
                        }

                        // Unlike the type 3 idle, progress is reported after every 10-second pass,
                        // not every tenth pass.
                        for (IdleIndex = 0; IdleIndex < (15 * 60); IdleIndex++)
                        {
                            if (Console.KeyAvailable)
                            {
                                KeyInfo = Console.ReadKey(true);
                                if (KeyInfo.Key == ConsoleKey.Escape)
                                {
                                    return CompleteBatteryCalibrationTest();
                                }
                            }
                            else
                            {
                                Thread.Sleep(10000);
                            }

                            PercentComplete = (3 * PercentRange) + ((IdleIndex * PercentRange) / (15 * 60));
                            if (CDM_Mode)
                            {
                                CDM_UpdatePercentage(PercentComplete);
                            }
                            else
                            {
                                DebugPrint("Update Percentage : " + PercentComplete.ToString());
                            }
                            WriteDebugLogs("Update Percentage : " + PercentComplete.ToString());
                        }
                    }
                }
            }


            // The success message is reached only when every phase for the type has finished
            // without Escape.
            if (CDM_Mode)
            {
                CDM_LogString("Calibration: Battery" + SelectedBatteryIndex.ToString() + "Calibration Completed");
            }
            else
            {
                DebugPrint("Calibration: Battery" + SelectedBatteryIndex.ToString() + "Calibration Completed");
            }
            WriteDebugLogs("Calibration: Battery" + SelectedBatteryIndex.ToString() + "Calibration Completed");

            return CompleteBatteryCalibrationTest();
        }

        /// <summary>
        /// Runs one battery through charge and discharge cycles as a state machine, then parks it.
        /// Preconditions: AC power, charge control, a supported slot, a present battery with no
        /// alarm bit, a cycle count within the limit, and enough health. State and remaining cycles
        /// are saved to the registry at each transition. For example, one cycle from 50%: Initial
        /// (below 93) goes to Charging up to 100, then Discharging with no cycles left down to 60,
        /// then Parking.
        /// </summary>
        private bool BatteryChargeTest(byte ChargeIndex, bool ACPowerOn, UInt16 BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo)
        {
            uint ChargeCapacity, LastChargeCapacity;
            object ChargeTest_CycleCountString, ChargeTest_StateString;
            uint CyclesRemaining;
            uint LogInterval;
            DateTime ChargeTimerStart;
            DateTime ChargeTimerCheck;
            enReturnCode Status;
            bool ParkingStateComplete;
            uint PercentHealth;
            string SystemID = GetSystemID();

            // The charge phases need the adapter, so no AC fails the test at once.
            if (ACPowerOn == false)
            {
                HandleTestError("ChargeTest requires AC Power.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_REQUIRED);
                return false;
            }

            // Only NotSupported is refused here; a Failed check is caught later when a forced
            // command fails.
            if (ChargeControlSupported == ChargeControlSupport.NotSupported)
            {
                HandleTestError("Charge Control is not supported, test only available with a single battery.", BatteryTestErrorCodes.ERROR_CHARGETEST_MULTICHARGE_REQUIRED);
                return false;
            }

            // On the two listed boards, only slot 0 may run the charge test.
            if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0)
            {
                if (ChargeIndex == 1 || ChargeIndex == 2)
                {
                    HandleTestError("Charge test is not supported on current battery.", BatteryTestErrorCodes.ERROR_CHARGETEST_NOT_SUPPORTED);
                    return false;
                }
            }

            // Each run starts a fresh charge log.
            if (File.Exists("C:\\BatteryCharge.log"))
            {
                File.Delete("C:\\BatteryCharge.log");
            }

            // Resets every slot and the AC side to Normal before the first reading.
            SetBatteryChargeState(0, ChargeControl.Normal);
            SetBatteryChargeState(1, ChargeControl.Normal);
            if (SystemBatterySupport > 2)
            {
                SetBatteryChargeState(2, ChargeControl.Normal);
            }
            SetBatteryChargeState(99, ChargeControl.Normal);

            // Reads only the chosen slot when charge control works; otherwise every slot is read.
            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
            // Checked before the presence test, so these two index guards keep an out-of-range
            // slot from being read.
            if ((ChargeIndex < BatteryInfo.Length) && ((BatteryInfo[ChargeIndex].StatusWord & (BATT_STATUS_OVER_CHARGED_ALARM | BATT_STATUS_OVER_TEMP_ALARM)) != 0))
            {
                HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                return false;
            }

            if ((ChargeIndex < BatteryInfo.Length) && (BatteryInfo[ChargeIndex].CycleCount > ChargeTest_FailCycleCount))
            {
                HandleTestError("Battery Cycle Count Failure. Value:" + BatteryInfo[ChargeIndex].CycleCount + " Limit:" + ChargeTest_FailCycleCount, BatteryTestErrorCodes.ERROR_CHARGETEST_CYCLE_COUNT_FAILURE);
                return false;
            }

            // Covers both an index of 3 or more and a slot that failed RunBatteryTest's sanity
            // checks.
            if ((ChargeIndex >= BatteryData.Length) || (BatteryData[ChargeIndex].Present == false))
            {
                HandleTestError("Battery Specified for Charge Test is not Present.", BatteryTestErrorCodes.ERROR_CHARGETEST_INVALID_BATTERY_INDEX);
                return false;
            }
            
            // A design capacity of zero would make the health division below fail, so it is
            // reported as a capacity failure.
            if (BatteryInfo[ChargeIndex].DesignCapacity == 0)
            {
                HandleTestError("Battery DesignCapacity reports zero!", BatteryTestErrorCodes.ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE);
                return false;
            }
            
            // Health in percent, truncated. For example, a FullChargeCapacity of 4200 against a
            // DesignCapacity of 5000 gives 84.
            PercentHealth = (uint)((BatteryInfo[ChargeIndex].FullChargeCapacity * 100) / BatteryInfo[ChargeIndex].DesignCapacity);
            if (PercentHealth < ChargeTest_FailFullChargeCapacity)
            {
                HandleTestError("Battery Full Charge Capacity Failure. Value:" + PercentHealth + " Limit:" + ChargeTest_FailFullChargeCapacity, BatteryTestErrorCodes.ERROR_CHARGETEST_FULL_CHARGE_CAPACITY_FAILURE);
                return false;
            }
            
            // Set before the control-file check, which reads CurrentState when handling terminate
            // or pause.
            CurrentState = ChargeTestStates.InitialState;
            // A resume word in the control file clears ChargeTest_Init here, before the branch
            // below reads it.
            VisionControlFileCheck(true, 1);
            // A fresh start overwrites any saved state with InitialState and the full cycle count.
            if (ChargeTest_Init)
            {
                CurrentState = ChargeTestStates.InitialState;
                CyclesRemaining = ChargeTest_CycleCount;
                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(ChargeTestStates.InitialState));
                WriteRegistryKey("HPBatteryTest", "CycleCount", CyclesRemaining);
            }
            else
            {
                // Resume path: a saved State selects where to continue. Without one, the test
                // starts over with the full cycle count.
                ReadRegistryKey("HPBatteryTest", "State", out ChargeTest_StateString);

                if (ChargeTest_StateString != null)
                {
                    CurrentState = (ChargeTestStates)Convert.ToUInt32(ChargeTest_StateString);
                    ReadRegistryKey("HPBatteryTest", "CycleCount", out ChargeTest_CycleCountString);
                    CyclesRemaining = Convert.ToUInt32(ChargeTest_CycleCountString);
                }
                else
                {
                    CurrentState = ChargeTestStates.InitialState;
                    CyclesRemaining = ChargeTest_CycleCount;
                }
            }

            ParkingStateComplete = false;
            // A resumed run skips the initial state, so its percent total is computed here from
            // the current level.
            if (CurrentState != ChargeTestStates.InitialState)
            {
                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeCapacity, CyclesRemaining);
            }

            // Each switch arm runs one phase to its end and sets the next state; only Parking ends
            // the loop.
            while (!ParkingStateComplete)
            {
                switch (CurrentState)
                {
                    case ChargeTestStates.InitialState:
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("ChargeTest - Initial State.");
                            }
                            else
                            {
                                DebugPrint("ChargeTest - Initial State.");
                            }
                            WriteDebugLogs("ChargeTest - Initial State.");

                            // Sets the AC side back to Normal before deciding; a failure ends the
                            // test.
                            Status = SetBatteryChargeState(99, ChargeControl.Normal);
                            if (Status != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_NORMAL_FAILURE);
                                return false;
                            }

                            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                            GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);

                            // At or above UpperChargeLevel, the battery already counts as charged,
                            // so discharging starts and one cycle is used.
                            if (ChargeCapacity >= ChargeTest_UpperChargeLevel)
                            {
                                CurrentState = ChargeTestStates.DischargingState;
                                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                                // Keeps the unsigned count from wrapping below zero when -cycles=0
                                // was given.
                                if (CyclesRemaining > 0)
                                {
                                    CyclesRemaining--;
                                }
                                WriteRegistryKey("HPBatteryTest", "CycleCount", CyclesRemaining);
                                ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeCapacity, CyclesRemaining);
                            }
                            else if (ChargeCapacity < ChargeTest_FullChargeReset)
                            {
                                CurrentState = ChargeTestStates.ChargingState;
                                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                                ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeCapacity, CyclesRemaining);
                            }
                            else
                            {
                                // Between FullChargeReset and UpperChargeLevel, the battery is
                                // first discharged down to FullChargeReset.
                                ChargeTest_PercentTotal = CalculatePercentageCount(CurrentState, ChargeCapacity, CyclesRemaining);
                                Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                if (Status != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return false;
                                }
                                LogInterval = 0;
                                if (CDM_Mode)
                                {
                                    CDM_LogString("Initial State: Discharging Battery to FullChargeReset.");
                                }
                                else
                                {
                                    DebugPrint("Initial State: Discharging Battery to FullChargeReset.");
                                }
                                WriteDebugLogs("Initial State: Discharging Battery to FullChargeReset.");

                                while (ChargeCapacity > ChargeTest_FullChargeReset)
                                {
                                    // Reissued on every pass because GetBatteryTestData ends each
                                    // reading by setting the slot back to Normal. Counting the
                                    // 3-second pauses of each command, every pass takes well over
                                    // 10 s.
                                    Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                    if (Status != enReturnCode.e_OK)
                                    {
                                        HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                        return false;
                                    }

                                    // With CheckResume false, a resume word is ignored once the
                                    // test is under way.
                                    VisionControlFileCheck(false, CyclesRemaining);

                                    // The alarm bits come from the previous pass's reading.
                                    if (!CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo))
                                    {
                                        HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                        SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                        SetBatteryChargeState(99, ChargeControl.Normal);
                                        return false;
                                    }

                                    Thread.Sleep(10000);
                                    LogInterval++;

                                    GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                    ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                    UpdatePercentageComplete(CurrentState, ChargeCapacity, CyclesRemaining);

                                    // Logs a snapshot every ChargeTest_LogFrequency passes. The
                                    // counter resets at each phase start.
                                    if (LogInterval >= ChargeTest_LogFrequency)
                                    {
                                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);
                                        LogInterval = 0;
                                    }
                                }

                                // Reaching FullChargeReset leads straight to charging; no cycle is
                                // used up.
                                CurrentState = ChargeTestStates.ChargingState;
                                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                            }
                            break;
                        }

                    case ChargeTestStates.DischargingState:
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("ChargeTest - Discharge State.");
                            }
                            else
                            {
                                DebugPrint("ChargeTest - Discharge State.");
                            }
                            WriteDebugLogs("ChargeTest - Discharge State.");

                            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                            GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);

                            // With cycles left, the battery discharges to LowerChargeLevel and
                            // charges again. With none, it discharges only to UpperParkValue and
                            // then parks.
                            if (CyclesRemaining > 0)
                            {
                                Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                if (Status != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return false;
                                }
                                LogInterval = 0;
                                if (CDM_Mode)
                                {
                                    CDM_LogString("Discharge State: Discharging Battery to LowerChargeLevel.");
                                }
                                else
                                {
                                    DebugPrint("Discharge State: Discharging Battery to LowerChargeLevel.");
                                }
                                WriteDebugLogs("Discharge State: Discharging Battery to LowerChargeLevel.");

                                // Same pass structure as the initial discharge: reissue the
                                // discharge, check the control file and alarms, sleep, reread,
                                // report progress.
                                while (ChargeCapacity > ChargeTest_LowerChargeLevel)
                                {
                                    Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                    if (Status != enReturnCode.e_OK)
                                    {
                                        HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                        return false;
                                    }

                                    VisionControlFileCheck(false, CyclesRemaining);

                                    if (!CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo))
                                    {
                                        HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                        SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                        SetBatteryChargeState(99, ChargeControl.Normal);
                                        return false;
                                    }

                                    Thread.Sleep(10000);
                                    LogInterval++;

                                    GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                    ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                    UpdatePercentageComplete(CurrentState, ChargeCapacity, CyclesRemaining);

                                    if (LogInterval >= ChargeTest_LogFrequency)
                                    {
                                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);
                                        LogInterval = 0;
                                    }
                                }

                                // The cycle count was already lowered when the preceding climb
                                // finished, so it is not changed here.
                                CurrentState = ChargeTestStates.ChargingState;
                                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                            }
                            else
                            {
                                // The last discharge of the test stops at the park level instead
                                // of the lower level.
                                Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                if (Status != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                    return false;
                                }

                                LogInterval = 0;
                                if (CDM_Mode)
                                {
                                    CDM_LogString("Discharge State: Discharging Battery to UpperParkValue.");
                                }
                                else
                                {
                                    DebugPrint("Discharge State: Discharging Battery to UpperParkValue.");
                                }
                                WriteDebugLogs("Discharge State: Discharging Battery to UpperParkValue.");

                                while (ChargeCapacity > ChargeTest_UpperParkValue)
                                {
                                    Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedDischarge);
                                    if (Status != enReturnCode.e_OK)
                                    {
                                        HandleTestError("Failed Setting Battery to Forced Discharge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_DISCHARGE_FAILURE);
                                        return false;
                                    }

                                    VisionControlFileCheck(false, CyclesRemaining);

                                    if (!CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo))
                                    {
                                        HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                        SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                        SetBatteryChargeState(99, ChargeControl.Normal);
                                        return false;
                                    }

                                    Thread.Sleep(10000);
                                    LogInterval++;

                                    GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                    ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                    UpdatePercentageComplete(CurrentState, ChargeCapacity, CyclesRemaining);

                                    if (LogInterval >= ChargeTest_LogFrequency)
                                    {
                                        GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);
                                        LogInterval = 0;
                                    }
                                }

                                // Saved as Parking, so a resumed run goes straight to the final
                                // settings.
                                CurrentState = ChargeTestStates.ParkingState;
                                WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                            }
                            break;
                        }

                    case ChargeTestStates.ChargingState:
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("ChargeTest - Charge State.");
                            }
                            else
                            {
                                DebugPrint("ChargeTest - Charge State.");
                            }
                            WriteDebugLogs("ChargeTest - Charge State.");
                            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                            GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);
                            // Forced charge is set before the loop and reissued on each pass,
                            // since every reading resets the slot to Normal.
                            Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedCharge);
                            if (Status != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_CHARGE_FAILURE);
                                return false;
                            }

                            // The stall timer and the log counter start fresh for this climb.
                            LastChargeCapacity = ChargeCapacity;
                            ChargeTimerStart = DateTime.Now;
                            LogInterval = 0;
                            if (CDM_Mode)
                            {
                                CDM_LogString("Charge State: Charging Battery to UpperChargeValue.");
                            }
                            else
                            {
                                DebugPrint("Charge State: Charging Battery to UpperChargeValue.");
                            }
                            WriteDebugLogs("Charge State: Charging Battery to UpperChargeValue.");

                            // Runs until capacity reaches UpperChargeLevel. A stall longer than
                            // ChargeTest_ChargeTimeout seconds with no change in capacity fails
                            // the test.
                            while (ChargeCapacity < ChargeTest_UpperChargeLevel)
                            {
                                Status = SetBatteryChargeState(ChargeIndex, ChargeControl.ForcedCharge);
                                if (Status != enReturnCode.e_OK)
                                {
                                    HandleTestError("Failed Setting Battery to Forced Charge.", BatteryTestErrorCodes.ERROR_CHARGETEST_FORCED_CHARGE_FAILURE);
                                    return false;
                                }

                                VisionControlFileCheck(false, CyclesRemaining);

                                if (!CheckBatteryAlarms(ChargeIndex, BatteryData, BatteryInfo))
                                {
                                    HandleTestError("Battery Alarm Detected. Ending Test.", BatteryTestErrorCodes.ERROR_CHARGETEST_BATTERY_ALARM);
                                    SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                                    SetBatteryChargeState(99, ChargeControl.Normal);
                                    return false;
                                }

                                Thread.Sleep(10000);
                                LogInterval++;

                                GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                                ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                                UpdatePercentageComplete(CurrentState, ChargeCapacity, CyclesRemaining);

                                if (LogInterval >= ChargeTest_LogFrequency)
                                {
                                    GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);
                                    LogInterval = 0;
                                }

                                // The timer restarts on every change. Only a flat reading held
                                // longer than the timeout, 300 s by default, ends the test.
                                if (ChargeCapacity == LastChargeCapacity)
                                {
                                    ChargeTimerCheck = DateTime.Now;
                                    if (((ChargeTimerCheck - ChargeTimerStart).TotalSeconds > ChargeTest_ChargeTimeout) && (ChargeCapacity == LastChargeCapacity))
                                    {
                                        HandleTestError("Battery Charge Timeout.", BatteryTestErrorCodes.ERROR_CHARGETEST_CHARGE_TIMEOUT);
                                        return false;
                                    }
                                }
                                else
                                {
                                    LastChargeCapacity = ChargeCapacity;
                                    ChargeTimerStart = DateTime.Now;
                                }
                            }

                            // A finished climb completes a cycle and lowers the count here. With
                            // -cycles=2, the second climb leaves 0, and the next discharge goes to
                            // the park level.
                            CurrentState = ChargeTestStates.DischargingState;
                            WriteRegistryKey("HPBatteryTest", "State", Convert.ToUInt32(CurrentState));
                            if (CyclesRemaining > 0)
                            {
                                CyclesRemaining--;
                            }
                            WriteRegistryKey("HPBatteryTest", "CycleCount", CyclesRemaining);

                            break;
                        }

                    case ChargeTestStates.ParkingState:
                        {
                            if (CDM_Mode)
                            {
                                CDM_LogString("ChargeTest - Park State.");
                            }
                            else
                            {
                                DebugPrint("ChargeTest - Park State.");
                            }
                            WriteDebugLogs("ChargeTest - Park State.");

                            GetBatteryTestData(ChargeIndex, BatteryXmlData, BatteryData, BatteryInfo);
                            ChargeCapacity = GetBatteryCapacity(ChargeIndex, BatteryData, BatteryInfo);
                            GenerateBatteryChargeLog(ChargeIndex, BatteryData, BatteryInfo, CurrentState, ChargeCapacity);

                            // Parking: the battery goes to Normal and then Idle, and the AC side
                            // to Normal and then ForcedDischarge.
                            Status = SetBatteryChargeState(ChargeIndex, ChargeControl.Normal);
                            if (Status != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting Battery to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_NORMAL_OPERATION_FAILURE);
                                return false;
                            }
                            // The Idle result is overwritten by the next call without being
                            // checked.
                            Status = SetBatteryChargeState(ChargeIndex, ChargeControl.IdleState);
                            Status = SetBatteryChargeState(99, ChargeControl.Normal);
                            if (Status != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting AC to Normal Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_NORMAL_FAILURE);
                                return false;
                            }
                            Status = SetBatteryChargeState(99, ChargeControl.ForcedDischarge);
                            if (Status != enReturnCode.e_OK)
                            {
                                HandleTestError("Failed Setting AC to Disabled Charge Operation.", BatteryTestErrorCodes.ERROR_CHARGETEST_AC_DISABLE_FAILURE);
                                return false;
                            }

                            // CurrentState stays ParkingState, which tells BatteryTestCleanup and
                            // the control-file handler to leave these settings alone.
                            ParkingStateComplete = true;
                            break;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the native logic on every slot that still needs a result, for up to four passes.
        /// Each pass rereads the battery, derives the flags passed to the logic, and stores its
        /// code. A result with a nonzero high nibble, or a slot not marked present, forces another
        /// pass. Afterwards it writes the XML or CDM log, then fails if battery 0, 1 or 2 holds one
        /// of the listed failure codes.
        /// </summary>
        private bool BatteryStateTest(UInt16 BatteryCount, XmlDocument[] BatteryXmlData, BatteryData[] BatteryData, BatteryInfo[] BatteryInfo, bool ACPowerOn, bool ACadapterOK)
        {
            uint StateTestRetries;
            byte i;
            string SystemID;
            bool StateTestFailure;
            DateTime TestStartTime = DateTime.Now;
            DateTime TestCompleted;
            uint PercentComplete;

            SystemID = GetSystemID();
            // Four passes at most: the first try plus three retries.
            StateTestRetries = 4;

            // Every slot and the AC side go back to Normal before the passes begin.
            SetBatteryChargeState(0, ChargeControl.Normal);
            SetBatteryChargeState(1, ChargeControl.Normal);
            if (SystemBatterySupport > 2)
            {
                SetBatteryChargeState(2, ChargeControl.Normal);
            }
            SetBatteryChargeState(99, ChargeControl.Normal);

            // The loop repeats only while some slot failed and passes remain.
            do
            {
                StateTestFailure = false;

                if (CDM_Mode)
                {
                    // CDM progress for each pass: with 4 passes left it is 100-3*33 = 1, then 34,
                    // 67 and 100.
                    PercentComplete = 100 - ((StateTestRetries - 1) * 33);
                    CDM_UpdatePercentage(PercentComplete);
                }

                // Terminate or pause in the control file is honored between passes; resume is not
                // checked here.
                VisionControlFileCheck(false, 1);

                for (i = 0; i < SystemBatterySupport; i++)
                {
                    // Slots 1 and 2 are skipped on the two listed boards.
                    if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0)
                    {
                        if (i == 1 || i == 2)
                        {
                            DebugPrint("State test is not supported on Battery Index: " + i);
                            WriteDebugLogs("State test is not supported on Battery Index: " + i);
                            continue;
                        }
                    }

                    // Retests when the high nibble is set. That includes the 0xFF start value and
                    // read failures 0x90 to 0x93, but not 0x60 (no battery). A result of 0x05 has
                    // a zero high nibble and is not retested.
                    if (((BatteryData[i].TestResult & 0xF0) != 0) && (BatteryData[i].TestResult != 0x60)) //Not Okay, or invalid preview???
                    {
                        // Each retry gives charge control another chance after an earlier
                        // forced-charge check failed.
                        if (ChargeControlSupported == ChargeControlSupport.Failed)
                        {
                            ChargeControlSupported = ChargeControlSupport.Supported;
                        }

                        // With charge control Supported, this forces the slot to charge briefly
                        // while reading, which checks charge control again before the 0x95
                        // decision below.
                        GetBatteryTestData(i, BatteryXmlData, BatteryData, BatteryInfo);

                        // Presence comes from RunBatteryTest and is not recomputed by the reread.
                        if (BatteryData[i].Present)
                        {
                            // Looked up from the native DLL by manufacturer and carried into the
                            // result logs as v2, v3 and v18.
                            BatteryData[i].WarrantyLength = SysDiagsBatteryGetWarrantyLength(BatteryData[i].Manufacturer);
                            BatteryData[i].CalibrationType = SysDiagsBatteryGetCalibrationType(BatteryData[i].Manufacturer, SystemID);
                            BatteryData[i].DesignCycleCount = SysDiagsBatteryGetDesignCycleCount(BatteryData[i].Manufacturer);

                            BatteryData[i].TempAlarm = false;
                            if ((BatteryInfo[i].StatusWord & BATT_STATUS_OVER_TEMP_ALARM) == BATT_STATUS_OVER_TEMP_ALARM)
                            {
                                BatteryData[i].TempAlarm = true;
                            }

                            BatteryData[i].ChargeTempOk = true;
                            // A raw Temperature above 45, or the over-temperature bit, blocks the
                            // charge check.
                            if ((BatteryInfo[i].Temperature > 45) || BatteryData[i].TempAlarm == true)
                            {
                                BatteryData[i].ChargeTempOk = false;
                            }

                            BatteryData[i].BatteryCharge = false;
                            // The battery counts as able to charge when charge control works, or,
                            // without charge control, when the raw Current is above zero. Failed
                            // gives false.
                            if ((ChargeControlSupported == ChargeControlSupport.Supported) || ((ChargeControlSupported == ChargeControlSupport.NotSupported) && (BatteryInfo[i].Current > 0x00)))
                            {
                                BatteryData[i].BatteryCharge = true;
                            }

                            BatteryData[i].FullChargeStatus = false;
                            // StatusWord bit 0x20 sets the full-charge status flag.
                            if ((BatteryInfo[i].StatusWord & 0x20) == 0x20)
                            {
                                BatteryData[i].FullChargeStatus = true;
                            }

                            // Health percent capped at 100: 5200 full against 5000 design gives
                            // 104, stored as 100. Presence already required a design capacity
                            // above zero.
                            BatteryData[i].ChargeCapacity = (ushort)((100 * BatteryInfo[i].FullChargeCapacity) / BatteryInfo[i].DesignCapacity);
                            if (BatteryData[i].ChargeCapacity > 100)
                            {
                                BatteryData[i].ChargeCapacity = 100;
                            }

                            BatteryData[i].FullCharge = false;
                            // Above 99 means 100% or more, as computed by GetBatteryCapacity.
                            if (GetBatteryCapacity(i, BatteryData, BatteryInfo) > 99)
                            {
                                BatteryData[i].FullCharge = true;
                            }

                            BatteryData[i].DeepDischarge = false;
                            // Any cell reading from 1500 up to 2999 marks deep discharge. Cells
                            // reading 0 are ignored here and in the next block.
                            if (BatteryInfo[i].CellVoltage1 >= 1500 && BatteryInfo[i].CellVoltage1 < 3000)
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if (BatteryInfo[i].CellVoltage2 >= 1500 && BatteryInfo[i].CellVoltage2 < 3000)
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if (BatteryInfo[i].CellVoltage3 >= 1500 && BatteryInfo[i].CellVoltage3 < 3000)
                            {
                                BatteryData[i].DeepDischarge = true;
                            }
                            if (BatteryInfo[i].CellVoltage4 >= 1500 && BatteryInfo[i].CellVoltage4 < 3000)
                            {
                                BatteryData[i].DeepDischarge = true;
                            }

                            BatteryData[i].LowVoltageDisable = false;
                            // Any cell reading from 1 to 1499 marks low-voltage disable.
                            if (BatteryInfo[i].CellVoltage1 > 0 && BatteryInfo[i].CellVoltage1 < 1500)
                            {
                                BatteryData[i].LowVoltageDisable = true;
                            }
                            if (BatteryInfo[i].CellVoltage2 > 0 && BatteryInfo[i].CellVoltage2 < 1500)
                            {
                                BatteryData[i].LowVoltageDisable = true;
                            }
                            if (BatteryInfo[i].CellVoltage3 > 0 && BatteryInfo[i].CellVoltage3 < 1500)
                            {
                                BatteryData[i].LowVoltageDisable = true;
                            }
                            if (BatteryInfo[i].CellVoltage4 > 0 && BatteryInfo[i].CellVoltage4 < 1500)
                            {
                                BatteryData[i].LowVoltageDisable = true;
                            }

                            BatteryData[i].ChargeTest = false;
                            // The charge check runs only when every condition listed holds. The
                            // else-if chain below logs only the first condition that failed, in
                            // the same order.
                            if ((ACPowerOn == true) &&
                                (BatteryData[i].BatteryCharge == true) &&
                                (BatteryData[i].ChargeTempOk == true) &&
                                (BatteryData[i].FullChargeStatus == false) &&
                                (GetBatteryCapacity(i, BatteryData, BatteryInfo) < 90) &&
                                (ACadapterOK != false) &&
                                (BatteryData[i].DeepDischarge == false) &&
                                (BatteryData[i].LowVoltageDisable == false))
                            {
                                BatteryData[i].ChargeTest = true;
                                if ((SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0) && (i == 1 || i == 2))
                                {
                                    BatteryData[i].ChargeTest = false;
                                }
                            }
                            else if (ACPowerOn == false)
                            {
                                WriteDebugLogs("Will not check battery charging since AC Power is not ON");

                            }
                            else if (BatteryData[i].BatteryCharge == false)
                            {
                                WriteDebugLogs("Will not check battery charging since the BatteryCharge variable is FALSE");

                            }
                            else if (BatteryData[i].ChargeTempOk == false)
                            {
                                WriteDebugLogs("Will not check battery charging since the TempCharge variable is FALSE");

                            }
                            else if (BatteryData[i].FullChargeStatus == true)
                            {
                                WriteDebugLogs("Will not check battery charging since the FullChargeStatus variable is TRUE");

                            }
                            else if (GetBatteryCapacity(i, BatteryData, BatteryInfo) >= 90)
                            {
                                WriteDebugLogs("Will not check battery charging since the remaining capacity is bigger than 90%");

                            }
                            else if (ACadapterOK == false)
                            {
                                WriteDebugLogs("Will not check battery charging since AC Adapter is not OK");

                            }
                            else if (BatteryData[i].DeepDischarge == true)
                            {
                                WriteDebugLogs("Will not check battery charging since the DeepDischarge variable is TRUE");

                            }
                            else if (BatteryData[i].LowVoltageDisable == true)
                            {
                                WriteDebugLogs("Will not check battery charging since the LowVoltageDisable variable is TRUE");

                            }
                            // A charge check was wanted but forced charge failed verification, so
                            // the result is 0x95 and the logic does not run.
                            if ((BatteryData[i].ChargeTest == true) && (ChargeControlSupported == ChargeControlSupport.Failed))
                            {
                                BatteryData[i].TestResult = 0x95;

                            }
                            else
                            {
                                if (BatteryData[i].ChargeTest == true)
                                {
                                    WriteDebugLogs("Battery" + i + ": Executing Battery Logical State Test.");
                                    // Three native passes: the logic state with ChargeTest false,
                                    // the charge state, then the full test, whose code becomes the
                                    // battery's result.
                                    BatteryData[i].BatteryIndividualLogicStateResult = HpBatteryFunctionalTestLogic(BatteryInfo[i], ACPowerOn, BatteryData[i].ChargeCapacity, false, BatteryData[i].BatteryCharge, BatteryData[i].ChargeTempOk, BatteryData[i].DeepDischarge, BatteryData[i].FullCharge, BatteryData[i].LowVoltageDisable, BatteryCount);

                                    WriteDebugLogs("Battery" + i + ": Executing Battery Charge State Test.");
                                    BatteryData[i].BatteryIndividualChargeStateResult = HpBatteryChargeTestLogic(BatteryInfo[i], ACPowerOn, BatteryData[i].ChargeCapacity, BatteryData[i].ChargeTest, BatteryData[i].BatteryCharge, BatteryData[i].ChargeTempOk, BatteryData[i].DeepDischarge, BatteryData[i].FullCharge, BatteryCount);

                                    WriteDebugLogs("Battery" + i + ": Executing Battery Full Test.");
                                    BatteryData[i].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[i], ACPowerOn, BatteryData[i].ChargeCapacity, BatteryData[i].ChargeTest, BatteryData[i].BatteryCharge, BatteryData[i].ChargeTempOk, BatteryData[i].DeepDischarge, BatteryData[i].FullCharge, BatteryData[i].LowVoltageDisable, BatteryCount);
                                }
                                else
                                {
                                    WriteDebugLogs("Battery" + i + ": Charge not detected, Executing Battery Full Test");
                                    BatteryData[i].TestResult = HpBatteryFunctionalTestLogic(BatteryInfo[i], ACPowerOn, BatteryData[i].ChargeCapacity, BatteryData[i].ChargeTest, BatteryData[i].BatteryCharge, BatteryData[i].ChargeTempOk, BatteryData[i].DeepDischarge, BatteryData[i].FullCharge, BatteryData[i].LowVoltageDisable, BatteryCount);
                                    BatteryData[i].BatteryIndividualLogicStateResult = BatteryData[i].TestResult;
                                    // 0xFF marks the charge-state stage as not run.
                                    BatteryData[i].BatteryIndividualChargeStateResult = 0xFF;
                                }
                            }

                            // Any result with a high nibble set triggers another pass over this
                            // slot.
                            if ((BatteryData[i].TestResult & 0xF0) != 0)
                            {
                                DebugPrint("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult, 16) + " -- Retrying");
                                WriteDebugLogs("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult, 16) + " -- Retrying");
                                StateTestFailure = true;
                            }
                        }
                        else //Battery lost connection??? - Retry.
                        {
                            // Present is never set after RunBatteryTest, so a slot marked absent
                            // there, for example with 0x90 from the sanity checks, comes here on
                            // every pass and keeps the retries going until none remain.
                            StateTestFailure = true;
                        }

                    }
                }

                // Counts down once per pass, whether or not any slot was retested.
                StateTestRetries--;
            }
            while ((StateTestFailure == true) && (StateTestRetries > 0));

            TestCompleted = DateTime.Now;

            // Logs each supported slot's final code in hex.
            for (i = 0; i < SystemBatterySupport; i++)
            {
                if ((SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0) && (i == 1 || i == 2))
                {
                    //Skip for not support batteries
                }
                else
                {

                    DebugPrint("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult, 16));
                    WriteDebugLogs("Battery Test " + i + " Returned 0x" + Convert.ToString(BatteryData[i].TestResult, 16));
                }
            }

            // Result log: the XML file normally, CDM strings in CDM mode.
            if (!CDM_Mode)
            {
                GenerateXmlLogFile(BatteryCount, BatteryData, BatteryInfo, TestStartTime, TestCompleted, ACPowerOn, ACadapterOK);
            }
            else
            {
                GenerateCdmLogFile(BatteryCount, BatteryData, BatteryInfo, TestStartTime, TestCompleted, ACPowerOn, ACadapterOK);
            }

            // Battery 0 is checked first, and any listed code fails the test; then battery 1, then
            // battery 2. Unlisted codes, such as 0, 0x60, 0x95 or the 0xFF left on unused slots,
            // pass.
            switch (BatteryData[0].TestResult)//Battery 0, because Battery 0 is required
            {
                case 0x30:
                case 0x31:
                case 0x32:
                case 0x33:
                case 0x34:
                case 0x40:
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x44:
                case 0x45:
                case 0x46:
                case 0x47:
                case 0x48:
                case 0x49:
                case 0x70:
                case 0x71:
                case 0x72:
                case 0x73:
                case 0x74:
                case 0x90:
                case 0x91:
                case 0x92:
                case 0x93:
                    HandleTestError("Battery State Test Failed.  Battery 0 - Result 0x" + Convert.ToString(BatteryData[0].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                    return false;

                default:
                    {
                        if (SystemID.CompareTo("8375") == 0 || SystemID.CompareTo("8376") == 0)
                        {
                            if (i == 1 || i == 2)
                            {
                                //Skip for not supported batteries.
                                return true;
                            }
                        }

                        // Same failure list as battery 0; this is reached only when battery 0
                        // passed.
                        switch (BatteryData[1].TestResult)//Battery 1, because Battery 1 is not necessary
                        {
                            case 0x30:
                            case 0x31:
                            case 0x32:
                            case 0x33:
                            case 0x34:
                            case 0x40:
                            case 0x41:
                            case 0x42:
                            case 0x43:
                            case 0x44:
                            case 0x45:
                            case 0x46:
                            case 0x47:
                            case 0x48:
                            case 0x49:
                            case 0x70:
                            case 0x71:
                            case 0x72:
                            case 0x73:
                            case 0x74:
                            case 0x90:
                            case 0x91:
                            case 0x92:
                            case 0x93:
                                HandleTestError("Battery State Test Failed.  Battery 1 - Result 0x" + Convert.ToString(BatteryData[1].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                                return false;

                            default:
                                // Same list once more; the test passes only when all three slots
                                // avoid it.
                                switch (BatteryData[2].TestResult)//Battery 2, because Battery 2 is not necessary
                                {
                                    case 0x30:
                                    case 0x31:
                                    case 0x32:
                                    case 0x33:
                                    case 0x34:
                                    case 0x40:
                                    case 0x41:
                                    case 0x42:
                                    case 0x43:
                                    case 0x44:
                                    case 0x45:
                                    case 0x46:
                                    case 0x47:
                                    case 0x48:
                                    case 0x49:
                                    case 0x70:
                                    case 0x71:
                                    case 0x72:
                                    case 0x73:
                                    case 0x74:
                                    case 0x90:
                                    case 0x91:
                                    case 0x92:
                                    case 0x93:
                                        HandleTestError("Battery State Test Failed.  Battery 2 - Result 0x" + Convert.ToString(BatteryData[2].TestResult, 16), BatteryTestErrorCodes.ERROR_STATETEST_FAILURE);
                                        return false;

                                    default:
                                        return true;
                                }
                        }
                    }
            }



        }

        /// <summary>
        /// Runs from the Ctrl+C and session-ending handlers. Unless the charge test parked the
        /// battery, all three slots and the AC side go back to Normal; then it reports 100% and a
        /// killed message. The Ctrl+C handler does not set Cancel, so the process still ends after
        /// this returns.
        /// </summary>
        private void BatteryTestCleanup()
        {
            if (CurrentState != ChargeTestStates.ParkingState)
            {
                SetBatteryChargeState(0, ChargeControl.Normal);
                SetBatteryChargeState(1, ChargeControl.Normal);
                SetBatteryChargeState(2, ChargeControl.Normal);
                SetBatteryChargeState(99, ChargeControl.Normal);
            }

            if (CDM_Mode)
            {
                CDM_LogString("Battery Test Killed.  Cleaning Up and Exiting Test.");
                CDM_UpdatePercentage(100);
            }
            else
            {
                DebugPrint("Battery Test Killed.  Cleaning Up and Exiting Test");
                DebugPrint("Update Percentage 100");
            }

            WriteDebugLogs("Battery Test Killed.  Cleaning Up and Exiting Test");
            WriteDebugLogs("Update Percentage 100");
        }

        /// <summary>
        /// True only for the ASCII characters '0' to '9'.
        /// </summary>
        private bool isdigit(char c)
        {
            if ((c >= '0') && (c <= '9'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 7 for '7'; any other character gives 0, the same as '0'.
        /// </summary>
        private uint AsciiDecimalDigit2Value(char DecDigitChar)
        {
            if ((DecDigitChar >= '0') && (DecDigitChar <= '9'))
            {
                return (uint)(DecDigitChar - '0');
            }

            return 0;
        }

        #endregion

        /// <summary>
        /// Drives one run: parse options, find and load CASL, then either dump raw XML or run the
        /// selected tests in order: AC adapter, calibration, state, charge. Returns 3 only when the
        /// CASL interop DLL is missing; every other path returns 0, and in CDM mode the pass or
        /// fail outcome goes through CDM_EndTest.
        /// </summary>
        private static int RunBatteryTest(Program BT, string[] args)
        {
            bool ACPowerOn;
            uint ChargeControlStatus = 0xFF;
            bool Result;
            bool ACadapterOK;
            XmlDocument[] BatteryXmlData = new XmlDocument[3];
            BatteryData[] BatteryData = new BatteryData[3];
            BatteryInfo[] BatteryInfo = new BatteryInfo[3];
            object BatteryDataXmlString;
            uint BatteryDataTestResult;
            ushort SystemBatteryCount;
            byte BatteryIndex;

            // Options must be parsed first: CDM mode, test mode and every test flag used below
            // come from here.
            BT.ParseCommandLineOptions(args);

            //CASL Path Setup
            string CASLDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // On a 64-bit OS, the interop DLL is looked for under the 32-bit Program Files folder.
            if (Environment.Is64BitOperatingSystem)
            {
                CASLDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            // Two vendor folders are tried in turn, and the first match wins.
            if (File.Exists(CASLDir + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
            {
                BT.DebugPrint("CASL Found in HP Folder");
                BT.WriteDebugLogs("CASL Found in HP Folder");
                CASLDir = CASLDir + "\\HP\\Shared\\Net4.5\\Interop.hputilsLib.dll";
            }
            else if (File.Exists(CASLDir + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll"))
            {
                BT.DebugPrint("CASL Found in MellaDor Folder");
                BT.WriteDebugLogs("CASL Found in MellaDor Folder");
                CASLDir = CASLDir + "\\MellaDor\\Shared\\Net4.5\\Interop.hputilsLib.dll";
            }
            else
            {
                BT.DebugPrint("CASL not Found!");
                BT.WriteDebugLogs("CASL not Found!");
                return (3);
            }
            //CASL Initialization
            Assembly CASLAssembly = Assembly.LoadFrom(CASLDir);
            // One class instance is created here and used for the whole run. Get, Set and Execute
            // are cached as MethodInfo objects for the wrappers.
            Type CaslCommandType = CASLAssembly.GetType("hputilsLib.CaslCommandClass", false);
            BT.CASL_ClassObject = Activator.CreateInstance(CaslCommandType);
            BT.CASL_Get = CaslCommandType.GetMethod("Get");
            BT.CASL_Set = CaslCommandType.GetMethod("Set");
            BT.CASL_Execute = CaslCommandType.GetMethod("Execute");

            //CASL Version Info
            BT.GetCASLVersionInfo();

            // Dump mode: read each slot's XML, trace it and save it as RawDumpForBattery<n>.xml,
            // then return without running any test. With an .xml file path, every slot is saved to
            // the same file, so only the last slot read remains.
            if (BT.DumpXML)
            {
                BT.SystemBatterySupport = BT.GetSupportedBatteryCount();

                SystemBatteryCount = 0;
                BatteryData[0].Present = false;
                BatteryData[1].Present = false;
                BatteryData[2].Present = false;
                BatteryData[0].TestResult = 0xFF;
                BatteryData[1].TestResult = 0xFF;
                BatteryData[2].TestResult = 0xFF;

                // Reads the slots directly, without charge control, since charge control has not
                // been probed yet.
                for (BatteryIndex = 0; BatteryIndex < BT.SystemBatterySupport; BatteryIndex++)
                {
                    BatteryDataTestResult = BT.GetBatteryInfo(BatteryIndex, out BatteryDataXmlString);
                    if (BatteryDataTestResult == 0)
                    {
                        BatteryXmlData[BatteryIndex] = new XmlDocument();
                        BatteryXmlData[BatteryIndex].LoadXml((string)BatteryDataXmlString);
                        BT.DebugPrint("Raw dump of XML Data for Battery " + BatteryIndex);
                        BT.WriteDebugLogs("Raw dump of XML Data for Battery " + BatteryIndex);
                        BT.DebugPrint(BatteryXmlData[BatteryIndex].InnerXml);
                        BT.WriteDebugLogs(BatteryXmlData[BatteryIndex].InnerXml);

                        try
                        {
                            if (BT.XMLDirectory != null) //Input Directory.
                            {
                                if (BT.XMLDirectory.Length == 0) //No Output Directory.
                                {
                                    Directory.CreateDirectory(BT.DefaultXMLPath);
                                    BatteryXmlData[BatteryIndex].Save(BT.DefaultXMLPath + "RawDumpForBattery" + BatteryIndex + ".xml");
                                }
                                else if (BT.XMLDirectory.ToLower().Contains(".xml")) //Output File.
                                {
                                    // A file path given with -x= is reused as is for each slot.
                                    BatteryXmlData[BatteryIndex].Save(BT.XMLDirectory);
                                }
                                else
                                {
                                    Directory.CreateDirectory(BT.XMLDirectory);

                                    if (!(BT.XMLDirectory.Substring(BT.XMLDirectory.Length - 1, 1).Equals("/")) && !(BT.XMLDirectory.Substring(BT.XMLDirectory.Length - 1, 1).Equals("\\")))
                                    {
                                        BT.XMLDirectory += '/';
                                    }

                                    BatteryXmlData[BatteryIndex].Save(BT.XMLDirectory + "RawDumpForBattery" + BatteryIndex + ".xml");
                                }//Not end with .xml and no out file(with directory)
                            }
                            else
                            {
                                Directory.CreateDirectory(BT.DefaultXMLPath);
                                BatteryXmlData[BatteryIndex].Save(BT.DefaultXMLPath + "RawDumpForBattery" + BatteryIndex + ".xml");
                            }
                        }
                        catch (System.Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }

                    }
                    else
                    {
                        BT.DebugPrint("Failed to get Raw Data for Battery " + BatteryIndex);
                        BT.WriteDebugLogs("Failed to get Raw Data for Battery " + BatteryIndex);
                    }
                }
                return (0);
            }

            // The AC adapter test runs first. A pass continues only under -powersource; a failure
            // ends the run with exit code 0 and CDM status 1.
            if (BT.ACAdapterTest || BT.PowerSourceTest)
            {
                BT.DebugPrint("Running ACAdapterTest...");
                BT.WriteDebugLogs("Running ACAdapterTest...");

                if (BT.CDM_Mode)
                {
                    CDM_LogString("AC Adapter Test Started");
                    CDM_UpdatePercentage(0);
                }

                BT.WriteDebugLogs("AC Adapter Test Started");

                Result = BT.AC_AdapterTest();
                if (BT.CDM_Mode)
                {
                    CDM_UpdatePercentage(100);
                    CDM_LogString("AC Adapter Test Finished");
                }
                BT.DebugPrint("AC Adapter Test Complete");
                BT.WriteDebugLogs("AC Adapter Test Complete");

                // Under -powersource a pass falls through to the remaining tests.
                if (Result)
                {
                    if (!BT.PowerSourceTest)
                    {
                        if (BT.CDM_Mode)
                        {
                            CDM_EndTest(0);
                        }
                        return (0);
                    }
                }
                else
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(1);
                    }
                    return (0);
                }
            }

            // Read once here and passed down; only the calibration loop rereads it.
            ACPowerOn = BT.GetACPowerStatus();
            BT.DebugPrint("AC Power            : " + ACPowerOn);
            BT.WriteDebugLogs("AC Power            : " + ACPowerOn);

            UInt32 ACStatus = 0x00;
            // The smart adapter bool feeds the state test's charge-check condition.
            ACadapterOK = BT.GetSmartAdapterStatus(ref ACStatus);

            //Test Number of Batteries
            BT.SystemBatterySupport = BT.GetSupportedBatteryCount();
            BT.DebugPrint("Batteries Supported : " + BT.SystemBatterySupport);
            BT.WriteDebugLogs("Batteries Supported : " + BT.SystemBatterySupport);

            SystemBatteryCount = 0;
            BatteryData[0].Present = false;
            BatteryData[1].Present = false;
            BatteryData[2].Present = false;
            // The 0xFF start values make every slot eligible for the first state-test pass, and
            // they count as a pass in its final check.
            BatteryData[0].TestResult = 0xFF;
            BatteryData[1].TestResult = 0xFF;
            BatteryData[2].TestResult = 0xFF;

            // First read loop: a failed read stores its code, and a success keeps the XML for
            // parsing in the next loop.
            for (BatteryIndex = 0; BatteryIndex < BT.SystemBatterySupport; BatteryIndex++)
            {
                BatteryDataTestResult = BT.GetBatteryInfo(BatteryIndex, out BatteryDataXmlString);
                if (BatteryDataTestResult == 0)
                {
                    BatteryXmlData[BatteryIndex] = new XmlDocument();
                    BatteryXmlData[BatteryIndex].LoadXml((string)BatteryDataXmlString);
                    BT.DebugPrint("Raw dump of XML Data for Battery " + BatteryIndex);
                    BT.DebugPrint(BatteryXmlData[BatteryIndex].InnerXml);
                    BT.DebugPrint("...");
                    BT.WriteDebugLogs("Raw dump of XML Data for Battery " + BatteryIndex);
                    BT.WriteDebugLogs(BatteryXmlData[BatteryIndex].InnerXml);
                    BT.WriteDebugLogs("...");
                }
                else
                {
                    BatteryData[BatteryIndex].TestResult = BatteryDataTestResult;
                }

            }
            // Slots whose read failed are skipped by ParseBatteryData and keep zeroed readings.
            // Slots with 0x60 skip the sanity checks and stay absent; any other failed read fails
            // the voltage windows with zero readings and its code becomes 0x90.
            for (BatteryIndex = 0; BatteryIndex < BT.SystemBatterySupport; BatteryIndex++)
            {
                //Parse Battery Info
                BT.ParseBatteryData(BatteryIndex, BatteryXmlData, BatteryData, BatteryInfo);

                // Check Design Voltage, Design Capacity and Temperature - Not Present if this fails.
                if (BatteryData[BatteryIndex].TestResult != 0x60)
                {
                    // Voltage windows by cell count: 3560 to 3850 for one cell, 7120 to 7700 for
                    // two, 10680 to 11550 for three, 14240 to 15400 for four. For example, 11100
                    // falls in the three-cell window and passes, while 12000 falls in none and
                    // gives 0x90.
                    if ((BatteryInfo[BatteryIndex].DesignVoltage < (3560 * 4) || BatteryInfo[BatteryIndex].DesignVoltage > (3850 * 4))// Design voltage must match 1 to 4 cells of 3.56V - 3.85V.
                     && (BatteryInfo[BatteryIndex].DesignVoltage < (3560 * 3) || BatteryInfo[BatteryIndex].DesignVoltage > (3850 * 3))
                     && (BatteryInfo[BatteryIndex].DesignVoltage < (3560 * 2) || BatteryInfo[BatteryIndex].DesignVoltage > (3850 * 2))
                     && (BatteryInfo[BatteryIndex].DesignVoltage < 3560 || BatteryInfo[BatteryIndex].DesignVoltage > 3850))
                    {
                        // 0x90 marks the slot not present. The state test treats it as a failure
                        // and retries it.
                        BatteryData[BatteryIndex].TestResult = 0x90;
                    }
                    else if (BatteryInfo[BatteryIndex].DesignCapacity == 0) //As some error can end up return 0 for voltage.. check capacity too..
                    {
                        BatteryData[BatteryIndex].TestResult = 0x90;
                    }
                    else if (BatteryInfo[BatteryIndex].Temperature > 200)
                    {
                        // A raw temperature above 200 also marks the slot not present.
                        BatteryData[BatteryIndex].TestResult = 0x90;
                    }
                    else
                    {
                        BatteryData[BatteryIndex].Present = true;
                        SystemBatteryCount++;
                    }
                }
            }

            BT.DebugPrint("Batteries Present   : " + SystemBatteryCount);
            BT.WriteDebugLogs("Batteries Present   : " + SystemBatteryCount);

            // Charge control is probed only on AC power. On battery power it stays NotSupported,
            // which the calibration and charge tests refuse.
            BT.ChargeControlSupported = ChargeControlSupport.NotSupported; //Assume Not Supported
                                                                           //Test for Charge Control
            if (ACPowerOn == true)
            {
                BT.ChargeControlSupported = BT.GetChargeControlStatus(out ChargeControlStatus);
            }

            BT.DebugPrint("Charge Control      : " + BT.ChargeControlSupported);
            BT.WriteDebugLogs("Charge Control      : " + BT.ChargeControlSupported);

            // Calibration runs alone and always returns afterwards; the state and charge tests are
            // not reached.
            if (BT.CalibrationTest)
            {
                BT.DebugPrint("Running Battery Calibration Test...");
                BT.WriteDebugLogs("Running Battery Calibration Test...");

                if (BT.CDM_Mode)
                {
                    CDM_LogString("Battery Calibration Test Started");
                    CDM_UpdatePercentage(0);
                }

                BT.WriteDebugLogs("Battery Calibration Test Started");

                Result = BT.BatteryCalibrationTest(BT.User_Select_BatteryIndex, ACPowerOn, BatteryXmlData, BatteryData, BatteryInfo);
                if (BT.CDM_Mode)
                {
                    CDM_UpdatePercentage(100);
                    CDM_LogString("Battery Calibration Test Finished");
                }

                BT.WriteDebugLogs("Battery Calibration Test Finished");

                if (Result)
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(0);
                    }
                    return (0);
                }
                else
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(1);

                        BT.DebugPrint("Battery Calibration Test Complete");
                        BT.WriteDebugLogs("Battery Calibration Test Complete");
                    }
                    return (0);
                }
            }

            // The state test runs when chosen or by default. A pass ends the run unless
            // -powersource also asks for the charge test. A failure ends the run only in CDM mode;
            // otherwise execution falls through to the charge-test check.
            if (BT.StateTest || BT.PowerSourceTest)
            {
                BT.DebugPrint("Running StateTest...");
                BT.WriteDebugLogs("Running StateTest...");

                if (BT.CDM_Mode)
                {
                    CDM_LogString("Battery State Test Started");
                    CDM_UpdatePercentage(0);
                }

                BT.WriteDebugLogs("Battery State Test Started");

                // SystemBatteryCount is the number of slots marked present, passed to the native
                // logic as its battery count.
                Result = BT.BatteryStateTest(SystemBatteryCount, BatteryXmlData, BatteryData, BatteryInfo, ACPowerOn, ACadapterOK);
                        
                if (BT.CDM_Mode)
                {
                    CDM_UpdatePercentage(100);
                    CDM_LogString("Battery State Test Finished");
                }
                        
                BT.WriteDebugLogs("Battery State Test Finished");

                if (Result)
                {
                    if (!BT.PowerSourceTest)
                    {
                        if (BT.CDM_Mode)
                        {
                            CDM_EndTest(0);
                        }

                        BT.DebugPrint("Battery Test Complete");
                        BT.WriteDebugLogs("Battery Test Complete");
                        return (0);
                    }
                }
                else
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(1);

                        BT.DebugPrint("Battery Test Complete");
                        BT.WriteDebugLogs("Battery Test Complete");
                        return (0);
                    }
                }
            }

            // The charge test runs last. Its pass or fail changes only the CDM end status; the
            // exit code stays 0.
            if (BT.ChargeTest || BT.PowerSourceTest)
            {
                BT.DebugPrint("Running ChargeTest...");
                BT.WriteDebugLogs("Running ChargeTest...");

                if (BT.CDM_Mode)
                {
                    CDM_LogString("Battery Charge Test Started");
                    CDM_UpdatePercentage(0);
                }

                BT.WriteDebugLogs("Battery Charge Test Started");

                Result = BT.BatteryChargeTest(BT.User_Select_BatteryIndex, ACPowerOn, SystemBatteryCount, BatteryXmlData, BatteryData, BatteryInfo);

                if (BT.CDM_Mode)
                {
                    CDM_UpdatePercentage(100);
                    CDM_LogString("Battery Charge Test Finished");
                }

                BT.WriteDebugLogs("Battery Charge Test Finished");

                if (Result)
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(0);
                    }
                }
                else
                {
                    if (BT.CDM_Mode)
                    {
                        CDM_EndTest(1);
                    }
                }

                BT.DebugPrint("Battery Test Complete");
                BT.WriteDebugLogs("Battery Test Complete");
            }

            return (0);
        }

        /// <summary>
        /// Allows one instance machine-wide through a named global mutex, registers the cleanup
        /// handlers, checks the DLL signatures, then runs the test. Exit codes: 2 when another
        /// instance holds the mutex, 1 when a DLL fails validation, 3 when CASL is missing,
        /// otherwise 0.
        /// </summary>
        static int Main(string[] args)
        {
            String MutexName = "4e3053df-427c-47a4-b315-a3cd92d7faf7";
            // Global\ places the mutex in the machine-wide namespace, so instances in other
            // sessions see it. The doubled braces put the name inside literal braces.
            String GlobalMutexName = string.Format(@"Global\{{{0}}}", MutexName);
            // Everyone gets full control, so a copy started under another account can open the
            // mutex and wait on it instead of failing.
            MutexAccessRule AllowEveryoneRule = new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(AllowEveryoneRule);
            bool doesNotExist;
            // doesNotExist reports whether this call created the mutex; ownership is decided by
            // the wait below.
            using (Mutex BatteryTestMutex = new Mutex(false, GlobalMutexName, out doesNotExist, mSec))
            {
                bool hasHandle = false;
                try
                {
                    try
                    {
                        // Waits up to one second for a running copy to release the mutex.
                        hasHandle = BatteryTestMutex.WaitOne(1000, false);
                        if (hasHandle == false)
                        {
                            Console.WriteLine("Battery test is already running. Exiting");
                            return (2);
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // A previous owner exited without releasing the mutex. The wait still
                        // grants ownership, so this run proceeds.
                        hasHandle = true;
                    }

                    // Created only after the mutex is held, so two runs never drive charge control
                    // at once.
                    Program BT = new Program();

                    //CTRL-C and exit event handler
                    Console.CancelKeyPress += (_, __) => BT.BatteryTestCleanup();
                    // Both handlers reset charge control, so an interrupted charge or calibration
                    // does not leave the battery forced.
                    SystemEvents.SessionEnding += (_, __) => BT.BatteryTestCleanup();

                    if (!BT.ValidateSupportDlls())
                    {
                        // Options are not parsed yet, so CDM_Mode and DebugMode are both false.
                        // The error goes only to the default debug log, and no call reaches the
                        // unverified CDM DLL.
                        BT.HandleTestError("One or more support DLL is not signed.", BatteryTestErrorCodes.ERROR_DLL_SIGNING);
                        return (1);
                    }

                    // Returns RunBatteryTest's exit code; the finally block still releases the
                    // mutex.
                    return RunBatteryTest(BT, args);
                }
                finally
                {
                    // Releases only when owned, because releasing a mutex the thread does not own
                    // throws.
                    if (hasHandle)
                        BatteryTestMutex.ReleaseMutex();
                }
            }
        }
    };
}
