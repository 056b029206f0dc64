// Stand-in for CASL, HP's BIOS interface (hputilsLib.CaslCommandClass in Interop.hputilsLib.dll).
// Serves the notebook of the machine file named by BATTERYTEST_MACHINE, read afresh at each call:
// SmartAdapterStatus, ChargeControl (1: charge control commands accepted) and <device instance="N"> battery data.
// A refusal is a COMException whose HResult is the BIOS or CASL return code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;

namespace hputilsLib
{
    public class CaslCommandClass
    {
        private const int BATTERY_NOT_PRESENT = 0x34;
        private const int NOT_SUPPORTED = 0x1013;

        private Dictionary<byte, byte> ChargeCommands = new Dictionary<byte, byte>();

        private static XmlDocument ReadMachine()
        {
            XmlDocument Machine = new XmlDocument();
            Machine.Load(Environment.GetEnvironmentVariable("BATTERYTEST_MACHINE"));
            return Machine;
        }

        private static bool ChargeControlSupported()
        {
            return ReadMachine().DocumentElement["ChargeControl"].InnerText.Trim() == "1";
        }

        public void Get(string bstrCommandName, out object pVarOut)
        {
            switch (bstrCommandName)
            {
                case "Casl.Version":
                    pVarOut = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    return;
                case "Casl.FileVersion":
                    pVarOut = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    return;
                case "SmartAdapter.Status":
                    pVarOut = Convert.ToUInt32(ReadMachine().DocumentElement["SmartAdapterStatus"].InnerText.Trim());
                    return;
                case "Diags.BatteryChargeControlOverride":
                case "Diags.BatteryChargeControl":
                    if (ChargeControlSupported())
                    {
                        uint Status = 0;
                        for (byte Battery = 0; Battery < 4; Battery++)
                        {
                            byte Command;
                            Status |= (uint)(ChargeCommands.TryGetValue(Battery, out Command) ? Command : 0xFF) << (8 * Battery);
                        }
                        pVarOut = Status;
                        return;
                    }
                    break;
            }
            throw new COMException(bstrCommandName + " is not supported", NOT_SUPPORTED);
        }

        public void Set(string bstrCommandName, object var)
        {
            if ((bstrCommandName == "Diags.BatteryChargeControlOverride" || bstrCommandName == "Diags.BatteryChargeControl") && ChargeControlSupported())
            {
                byte[] Input = BitConverter.GetBytes(Convert.ToUInt32(var));
                ChargeCommands[Input[0]] = Input[1];
                return;
            }
            throw new COMException(bstrCommandName + " is not supported", NOT_SUPPORTED);
        }

        public void Execute(string bstrCommandName, object var, out object pVarOut)
        {
            if (bstrCommandName != "Battery.Info")
            {
                throw new COMException(bstrCommandName + " is not supported", NOT_SUPPORTED);
            }
            string Instance = (Convert.ToInt32(var) + 1).ToString();
            foreach (XmlElement Device in ReadMachine().GetElementsByTagName("device"))
            {
                if (Device.GetAttribute("instance") == Instance)
                {
                    pVarOut = Device.InnerXml;
                    return;
                }
            }
            throw new COMException("Battery " + var + " is not present", BATTERY_NOT_PRESENT);
        }
    }
}
