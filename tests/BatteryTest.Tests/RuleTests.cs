/*
 * Checks single rules of the battery tests: presence limits, boards that leave out a battery,
 * state test retries, the choice of a charge check, and the refusals of the charge and calibration
 * tests. Each case edits one or two fields of the machine file, runs the program in-process with
 * -test=machine.xml and reads the verdict from the exit code, the console output, battery.xml or
 * the fixed debug log. Where a test runs more than once, it either calls Reset, which drops every
 * earlier edit, or builds on the edits already made.
 */
using System;
using System.IO;
using Xunit;

namespace BatteryTest.Tests
{
    public class RuleTests : ProgramRun
    {
        [Fact]
        public void PresenceNeedsDesignVoltageCapacityAndTemperature()
        {
            Set("//ChargeControl", 0);
            // Either edit is enough to fail a battery's presence rule: for a wrong design voltage
            // on device instance 1 and a zero design capacity on device instance 2 alike, r 6 gets
            // 144 and p 1 is left out.
            Set("//device[@instance='1']//DesignVoltage", 5000);
            Set("//device[@instance='2']//DesignCapacity", 0);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Equal("144", Result(0, "r[@i='6']"));
            Assert.Equal("144", Result(1, "r[@i='6']"));
            Assert.Null(Result(0, "p[@i='1']"));
            Assert.Null(Result(1, "p[@i='1']"));

            // Reset reloads the shipped machine file and drops both earlier edits, so
            // ChargeControl has to be set to 0 again.
            Reset();
            Set("//ChargeControl", 0);
            // Temperature 201 fails the presence rule while 200 passes and is reported as p 6 of
            // result 1, so 200 is the highest temperature accepted.
            Set("//device[@instance='1']//Temperature", 201);
            Set("//device[@instance='2']//Temperature", 200);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Equal("144", Result(0, "r[@i='6']"));
            Assert.Null(Result(0, "p[@i='1']"));
            Assert.Equal("200", Result(1, "p[@i='6']"));
        }

        [Fact]
        public void Boards8375And8376LeaveOutBatteriesOneAndTwo()
        {
            Set("//ChargeControl", 0);
            // Product 8376 keeps battery 1 out of the state test, so result 1 has no r 6; later
            // runs keep this edit until Product becomes 8375, which is expected to refuse battery
            // 1 for the charge and calibration tests too.
            Set("//Product", 8376);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml", "-debug"));
            Assert.Contains("State test is not supported on Battery Index: 1", Output);
            Assert.Equal("0", Result(0, "r[@i='6']"));
            Assert.Null(Result(1, "r[@i='6']"));

            Set("//ChargeControl", -1);
            Set("//Product", 8375);
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=chargetest", "-batteryindex=1", "-debug"));
            Assert.Contains("Charge test is not supported on current battery.", Output);
            Assert.Equal(0, Run("-test=machine.xml", "-subtest=calibration", "-batteryindex=1", "-debug"));
            Assert.Contains("Calibration test is not supported on current battery.", Output);
        }

        [Fact]
        public void StateTestRetriesAndReportsAFailingBattery()
        {
            Set("//ChargeControl", 0);
            Set("//device[@instance='2']//StatusWord", 0x1000);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml", "-debug"));
            // The retry message is expected four times for battery 1 before the failure is
            // reported; Split gives one more piece than there are matches, so five pieces count as
            // 4. Result 0x30 appears as 48 in r 6.
            Assert.Equal(4, Output.Split(new[] { "Battery Test 1 Returned 0x30 -- Retrying" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Battery State Test Failed.  Battery 1 - Result 0x30", Output);
            Assert.Equal("48", Result(1, "r[@i='6']"));
            Assert.Equal("True", Result(1, "v[@i='12']"));
        }

        [Fact]
        public void StateTestDecidesOnAChargeTest()
        {
            Set("//ChargeControl", 0);
            // Temperature 46 on device instance 1 stops the charge check through TempCharge, and
            // RemainingCapacity 2340 on device instance 2 stops it as over 90 percent; both
            // batteries are expected to keep r 9 at 255, and battery 0 has v 10 False.
            Set("//device[@instance='1']//Temperature", 46);
            Set("//device[@instance='2']//RemainingCapacity", 2340);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Contains("Will not check battery charging since the TempCharge variable is FALSE", Text(DebugLog));
            Assert.Contains("Will not check battery charging since the remaining capacity is bigger than 90%", Text(DebugLog));
            Assert.Equal("False", Result(0, "v[@i='10']"));
            Assert.Equal("255", Result(0, "r[@i='9']"));
            Assert.Equal("255", Result(1, "r[@i='9']"));

            // The second run lowers the remaining capacity by one and sets StatusWord 0x20, and
            // expects the refusal through FullChargeStatus for battery 1; no Reset runs, so device
            // instance 1 keeps Temperature 46.
            Set("//device[@instance='2']//RemainingCapacity", 2339);
            Set("//device[@instance='2']//StatusWord", 0x20);
            Assert.Equal(0, Run("-test=machine.xml", "-log=" + Dir + "/battery.xml"));
            Assert.Contains("Will not check battery charging since the FullChargeStatus variable is TRUE", Text(DebugLog));
            Assert.Equal("False", Result(1, "v[@i='10']"));
        }

        [Fact]
        public void ChargeAndCalibrationTestsRefuse()
        {
            // Each row gives the subtest, an XPath and a value to set, one extra argument and the
            // text expected in the output; rows that only need the extra argument set ACStatus to
            // true, and rows that need none repeat -debug. For example, -failcyclecount=84 expects
            // a cycle count of 85 to be reported over the limit.
            string[][] Cases =
            {
                new[] { "chargetest", "//ACStatus", "false", "-debug", "ChargeTest requires AC Power." },
                new[] { "chargetest", "//ChargeControl", "0", "-debug", "Charge Control is not supported, test only available with a single battery." },
                new[] { "chargetest", "//device[@instance='1']//StatusWord", "32768", "-debug", "Battery Alarm Detected. Ending Test." },
                new[] { "chargetest", "//ACStatus", "true", "-failcyclecount=84", "Battery Cycle Count Failure. Value:85 Limit:84" },
                new[] { "chargetest", "//ACStatus", "true", "-failfullchargecapacity=96", "Battery Full Charge Capacity Failure. Value:95 Limit:96" },
                new[] { "chargetest", "//ACStatus", "true", "-batteryindex=2", "Battery Specified for Charge Test is not Present." },
                new[] { "chargetest", "//ACStatus", "true", "-batteryindex=3", "Battery Specified for Charge Test is not Present." },
                new[] { "calibration", "//ACStatus", "false", "-debug", "CalibrationTest requires AC Power." },
                new[] { "calibration", "//ChargeControl", "0", "-debug", "Charge Control is not supported, test only available with a single battery." },
                new[] { "calibration", "//ACStatus", "true", "-batteryindex=2", "Battery Specified for Calibration Test is not Present." },
                new[] { "calibration", "//ACStatus", "true", "-batteryindex=3", "Battery Specified for Calibration Test is not Present." },
            };
            foreach (string[] Case in Cases)
            {
                // Reset at each row keeps one row's edit out of the next; ChargeControl -1 is set
                // before the row's own edit so that the ChargeControl rows can replace it with 0.
                Reset();
                Set("//ChargeControl", -1);
                Set(Case[1], Case[2]);
                Assert.Equal(0, Run("-test=machine.xml", "-subtest=" + Case[0], Case[3], "-debug"));
                Assert.Contains(Case[4], Output);
            }
        }

        [Fact]
        public void MissingCaslEndsTheRun()
        {
            // Path.Combine returns the rooted second argument as it stands, so this deletes the
            // copy the constructor made at that path on the current drive; the run is then
            // expected to return 3 and report the missing library.
            File.Delete(Path.Combine(Dir, @"\HP\Shared\Net4.5\Interop.hputilsLib.dll"));
            Assert.Equal(3, Run("-test=machine.xml", "-debug"));
            Assert.Contains("CASL not Found!", Output);
        }
    }
}
