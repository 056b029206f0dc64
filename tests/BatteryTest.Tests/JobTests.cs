/*
 * Runs the program end to end through ProgramRun: each test edits the machine file, calls the
 * program in-process with command-line arguments, and checks the exit code along with the console
 * output, battery.xml, the CDM log, the debug log or the registry. Call saves the machine file
 * before every invocation, so edits made with Set take effect at the next Run. Result(N, ...)
 * answers for battery N, whose data come from device instance N+1 as in the stub's Battery.Info,
 * so an edit to device instance 1 shows under battery 0. Main is called only by the signature and
 * single-instance tests; the rest call RunBatteryTest, single program methods or SMBIOSdata
 * directly.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BatteryTest.Tests
{
    public class JobTests : ProgramRun
    {
        [Fact]
        public void StartStopsAtTheSignatureCheck()
        {
            // Main, unlike Run, goes through the signature check; with the support DLLs in this
            // test directory it stops there, returns 1 and leaves the unsigned-DLL message as the
            // last line of the debug log. Text can read DebugLog because Path.Combine returns its
            // second argument as it stands whenever that argument is rooted.
            Assert.Equal(1, Call(null, "Main", (object)new string[0]));
            Assert.EndsWith("One or more support DLL is not signed." + Environment.NewLine, Text(DebugLog));
        }

        [Fact]
        public void StartRefusesASecondInstance()
        {
            using (ManualResetEvent Held = new ManualResetEvent(false), Done = new ManualResetEvent(false))
            {
                // The mutex is taken on a separate thread because a .NET mutex is owned per thread
                // and its owner can acquire it again, so holding it on the test thread would let
                // Main take it too. It must be released on the thread that took it, hence
                // ReleaseMutex inside the lambda.
                Thread Holder = new Thread(() =>
                {
                    using (Mutex Other = new Mutex(true, @"Global\{4e3053df-427c-47a4-b315-a3cd92d7faf7}"))
                    {
                        Held.Set();
                        Done.WaitOne();
                        Other.ReleaseMutex();
                    }
                });
                Holder.Start();
                // Waiting on Held makes sure the mutex is owned before Main looks for it; Done is
                // set only after Main has returned 2, so the holder keeps the mutex for the whole
                // call.
                Held.WaitOne();
                Assert.Equal(2, Call(null, "Main", (object)new string[0]));
                Done.Set();
                Holder.Join();
            }
            Assert.Contains("Battery test is already running. Exiting", Output);
        }

        [Fact]
        public void CtrlCCleansUpInCdmMode()
        {
            // BatteryTestCleanup is called directly on an instance whose options were parsed with
            // -cdm, without running any test, so this checks that cleanup alone writes to the CDM
            // log named by CDM_LOG and sets the percentage to 100.
            object BT = Activator.CreateInstance(ProgramType);
            Call(BT, "ParseCommandLineOptions", (object)new[] { "-cdm" });
            Call(BT, "BatteryTestCleanup");
            Assert.Contains("CDM_LogString: Battery Test Killed.  Cleaning Up and Exiting Test.", Text("cdm.log"));
            Assert.Contains("CDM_UpdatePercentage: 100", Text("cdm.log"));
        }

        [Fact]
        public void StateTestWritesBothResults()
        {
            // With ChargeControl at 0, the stub refuses every charge control Get and Set with its
            // not-supported code, yet the state test is expected to pass both batteries; result 0
            // holds values of device instance 1 and result 1 those of device instance 2.
            Set("//ChargeControl", 0);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Equal("0", Result(0, "r[@i='6']"));
            Assert.Equal("0", Result(1, "r[@i='6']"));
            Assert.Equal("41167", Result(0, "p[@i='15']"));
            Assert.Equal("LGC", Result(1, "p[@i='16']"));
            Assert.Equal("12", Result(0, "v[@i='2']"));
            Assert.Equal("2", Result(1, "v[@i='3']"));
            Assert.Equal("95", Result(0, "v[@i='11']"));
            Assert.Equal("True", Result(0, "v[@i='10']"));

            // No Reset comes first, so ChargeControl stays at 0; zeroing the second battery's last
            // full charge capacity shows up as p 2 of result 1 being 0 and its v 14 turning False.
            Set("//device[@instance='2']//LastFullChargeCapacity", 0);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Equal("0", Result(1, "p[@i='2']"));
            Assert.Equal("False", Result(1, "v[@i='14']"));

            // A log path whose folder does not exist makes writing the XML log throw, but the run
            // still returns 0 and only reports the exception on the console.
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/missing/battery.xml"));
            Assert.Contains("Writing XML Log threw an Exception", Output);
        }

        [Fact]
        public void TestInputFileGivesACStatusAndBatteries()
        {
            Set("//ACStatus", false);
            // RemoveChild on the document element needs the device to be a direct child of the
            // root, otherwise it throws; without instance 2 the stub's Battery.Info has nothing
            // for battery 1 and throws its battery-not-present code.
            Machine.DocumentElement.RemoveChild(Machine.SelectSingleNode("//device[@instance='2']"));
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Equal("False", Result(0, "v[@i='7']"));
            Assert.Equal("255", Result(0, "r[@i='9']"));
            Assert.Equal("147", Result(1, "r[@i='6']"));
        }

        [Fact]
        public void CdmModeReportsToTheCdmLibrary()
        {
            Set("//ChargeControl", 0);
            Assert.Equal(0, Run("-cdm", "-test=machine.xml"));
            string Log = Text("cdm.log");
            Assert.Contains("CDM_HandleCommandLineOptions: BatteryTest", Log);
            // Splitting on the marker gives one more piece than there are matches, so two
            // CDM_LogResult: 0 lines give three pieces and a count of 2.
            Assert.Equal(2, Log.Split(new[] { "CDM_LogResult: 0" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("CDM_LogString: <BatteryTest>", Log);
            Assert.Contains("CDM_LogString: <p i=\"15\">20913</p>", Log);
            Assert.Contains("CDM_LogString: </BatteryTest>", Log);
            // The last CDM log line is expected to end with a bare newline, not
            // Environment.NewLine.
            Assert.EndsWith("CDM_EndTest: 0\n", Log);

            // Changing the StatusWord of device instance 1 fails battery 0, so this second run
            // still exits 0 but logs the failure and ends the CDM test with 1.
            Set("//device[@instance='1']//StatusWord", 0x1000);
            Assert.Equal(0, Run("-cdm", "-test=machine.xml"));
            Assert.Contains("CDM_LogError: Battery State Test Failed.  Battery 0 - Result 0x30 (831012)", Text("cdm.log"));
            Assert.EndsWith("CDM_EndTest: 1\n", Text("cdm.log"));
        }

        [Fact]
        public void ACAdapterTestReportsTheSmartAdapterStatus()
        {
            string[] Messages = { "AC Adapter is not supported", "The Smart Adapter power rating meets system requirement.", "AC Adapter power rating below requirement.", "AC Adapter power rating too small.", "AC Adapter not functioning." };
            for (int Status = 0; Status < Messages.Length; Status++)
            {
                // The stub reads SmartAdapterStatus afresh and converts it to an unsigned number
                // at each SmartAdapter.Status Get, so status 0 expects the first message and
                // status 4 the last; each Run replaces Output, so every check sees only its own
                // run.
                Set("//SmartAdapterStatus", Status);
                Assert.Equal(0, Run("-test=machine.xml", "-subtest=acadapter", "-debug"));
                Assert.Contains("AC Power connected.", Output);
                Assert.Contains(Messages[Status], Output);
            }
        }

        [Fact]
        public void ChargeTestRunsToParkingAndResumes()
        {
            // With an upper charge level of 60 and a park level of 70, the charge test is expected
            // to go from the initial state through discharging to parking in one run and leave
            // State 3 in the current user's registry key.
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=chargetest", "-upperchargelevel=60", "-upperparklevel=70", "-debug"));
            Assert.Contains("ChargeTest - Park State.", Output);
            string Log = Text(@"C:\BatteryCharge.log");
            Assert.True(Log.IndexOf("<TestState>InitialState") < Log.IndexOf("<TestState>DischargingState"));
            Assert.True(Log.IndexOf("<TestState>DischargingState") < Log.IndexOf("<TestState>ParkingState"));
            Assert.Equal(3u, ChargeTestState());

            // Seeding State 2 and a cycle count of 0 before a run with -initcharge=false makes the
            // test resume from the stored state: no initial state is shown, discharging comes
            // before parking, and State again ends at 3.
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(@"Software\MellaDor\HPBatteryTest"))
            {
                Key.SetValue("State", 2);
                Key.SetValue("CycleCount", 0);
            }
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=chargetest", "-initcharge=false", "-upperparklevel=70", "-debug"));
            Assert.DoesNotContain("ChargeTest - Initial State.", Output);
            Assert.True(Output.IndexOf("ChargeTest - Discharge State.") < Output.IndexOf("ChargeTest - Park State."));
            Assert.Equal(3u, ChargeTestState());
        }

        /// <summary>
        /// Reads the stored charge test state; GetValue returns a DWORD such as the ones SetValue
        /// writes above as a boxed int, which Convert.ToUInt32 turns into the uint the asserts
        /// compare with.
        /// </summary>
        private static uint ChargeTestState()
        {
            using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\HPBatteryTest"))
            {
                return Convert.ToUInt32(Key.GetValue("State"));
            }
        }

        [Fact]
        public void CalibrationTestStopsAtABatteryAlarm()
        {
            // With this StatusWord on device instance 1 an alarm is expected; Ending starts at the
            // alarm message, so the next two checks require the charge control reset and the
            // failure to be printed after it, and if the message is absent IndexOf gives -1 and
            // Substring throws.
            Set("//device[@instance='1']//StatusWord", 0x8000);
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=calibration", "-debug"));
            // The separator after Type is a full-width colon, which has to match the program's
            // text exactly for Contains to find it.
            Assert.Contains("Battery Calibration Type ： 1.", Output);
            string Ending = Output.Substring(Output.IndexOf("Battery Alarm Detected. Ending Test."));
            Assert.Contains("Charge control change: 0 : Normal", Ending);
            Assert.Contains("Calibration Test Failed.", Ending);

            // Reset drops the alarm StatusWord; -1 is not 1 to the stub's ChargeControlSupported,
            // so its charge control Set throws, and the run is expected to report that forced
            // charging failed.
            Reset();
            Set("//ChargeControl", -1);
            Set("//device[@instance='1']//LastFullChargeCapacity", 0);
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=calibration", "-debug"));
            Assert.Contains("Failed Setting Battery to Forced Charge.", Output);
        }

        [Fact]
        public void PowerSourceTestRunsAllThreeTests()
        {
            Set("//ChargeControl", 0);
            Assert.Equal(0, Run("-powersource", "-test=machine.xml", "-log=" + Dir + "/battery.xml", "-debug"));
            // The three checks fix the order of the subtests in one -powersource run: the AC
            // adapter message, then the state test's result, then the charge test, which meets
            // ChargeControl 0.
            Assert.True(Output.IndexOf("The Smart Adapter power rating meets system requirement.") < Output.IndexOf("Battery Test 1 Returned 0x0"));
            Assert.True(Output.IndexOf("Battery Test 1 Returned 0x0") < Output.IndexOf("Running ChargeTest..."));
            Assert.Contains("Charge Control is not supported", Output);
        }

        [Fact]
        public void DumpXmlWritesEachBatteryThroughCasl()
        {
            Save();
            // With -x naming a folder, each battery gets its own RawDumpForBatteryN.xml holding
            // what the stub's Battery.Info returns for device instance N+1; battery 2 has no
            // device instance 3, so no file is written for it.
            Assert.Equal(0, Run("-dumpxml", "-x=" + Dir));
            Assert.Contains("<SerialNumber>41167</SerialNumber>", Text("RawDumpForBattery0.xml"));
            Assert.Contains("<SerialNumber>20913</SerialNumber>", Text("RawDumpForBattery1.xml"));
            Assert.False(File.Exists(Path.Combine(Dir, "RawDumpForBattery2.xml")));

            // When -x names a file instead, the dump goes into that file, which is expected to
            // hold battery 1's serial number.
            Assert.Equal(0, Run("-dumpxml", "-x=" + Dir + "/one.xml"));
            Assert.Contains("<SerialNumber>20913</SerialNumber>", Text("one.xml"));
        }

        [Fact]
        public void DebugLogGoesToTheNamedFile()
        {
            Set("//ChargeControl", 0);
            // -debuglog moves the debug log into the test directory, and the log is expected to
            // begin with the options the program was loaded with.
            Assert.Equal(0, Run("-debuglog=" + Dir + "/run.log", "-test=machine.xml"));
            Assert.Contains("Load options: BatteryTest.exe -debuglog=", Text("run.log"));
            Assert.Contains("Battery Test 1 Returned 0x0", Text("run.log"));
        }

        [Fact]
        public void SMBIOSdataReadsTheOemStrings()
        {
            // SMBIOSdata is used here without Call, the only other place the edited machine file
            // is saved, so Save writes it first; the same holds before the second object below.
            Save();
            SMBIOSdata Smbios = new SMBIOSdata();
            string Strings = "";
            Assert.True(Smbios.GetRawData());
            Assert.True(Smbios.GetTable11Strings(ref Strings));
            Assert.Equal("FBYTE#3X476JBUILDID#21WW", Strings);

            // With this byte string in SMBiosData, GetRawData is still expected to succeed while
            // GetTable11Strings returns false.
            Set("//SMBiosData", "00 04 00 00 48 50 00 00 7F 04 02 00 00 00");
            Save();
            Smbios = new SMBIOSdata();
            Assert.True(Smbios.GetRawData());
            Assert.False(Smbios.GetTable11Strings(ref Strings));
        }
    }
}
