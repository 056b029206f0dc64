/*
 * Fetches the raw SMBIOS table blob from WMI into a byte buffer, then walks its structures one
 * after another to collect the strings of the first type-11 structure. GetRawData must run first,
 * because GetTable11Strings reads only the buffer it fills. Each structure is a formatted section
 * whose length is given in its second byte, followed by NUL-separated strings ended by a double
 * NUL.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BatteryTest
{
    public class SMBIOSdata
    {
        private byte MajorVersion;
        private byte MinorVersion;
        private byte[] SMBIOSData;
        public List<SMBIOStable> SMBIOStables;
        public class SMBIOStable
        {
            public byte TableType;
            public byte FormattedSectionLength;
            public Int16 m_wHandle;
            public byte[] FormattedSection;
            public byte[] UnformattedSection;
            public string[] TableStrings;
            public SMBIOStable()
            {
                FormattedSection = new byte[0];
                UnformattedSection = new byte[0];
                TableStrings = new string[0];
            }
        }

        public SMBIOSdata()
        {
            SMBIOSData = new byte[0];
            SMBIOStables = new List<SMBIOStable>();
        }

        /// <summary>
        /// Returns false if any WMI step throws. If several objects come back, the last non-null
        /// value of each property wins; with none, the buffer stays empty and true is still
        /// returned.
        /// </summary>
        public bool GetRawData()
        {
            try
            {
                ManagementScope my_scope = new ManagementScope(@"\\localhost\root\WMI");
                my_scope.Connect();
                ObjectQuery my_query = new ObjectQuery("SELECT * FROM MSSmBios_RawSMBiosTables");
                ManagementObjectSearcher my_searcher = new ManagementObjectSearcher(my_scope, my_query);
                ManagementObjectCollection my_collection = my_searcher.Get();
                foreach (ManagementObject managementObject in my_collection)
                {
                    if (managementObject["SMBiosData"] != null)
                    {
                        SMBIOSData = (byte[])managementObject["SMBiosData"];
                    }
                    if (managementObject["SmbiosMajorVersion"] != null)
                    {
                        MajorVersion = (byte)managementObject["SmbiosMajorVersion"];
                    }
                    if (managementObject["SmbiosMinorVersion"] != null)
                    {
                        MinorVersion = (byte)managementObject["SmbiosMinorVersion"];
                    }
                }
            }
            catch
            {
                Console.WriteLine("Failed to get data from SMBIOS.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends the first type-11 structure's non-empty strings to StringTable11 and returns
        /// true, or returns false if the buffer holds no such structure.
        /// </summary>
        public bool GetTable11Strings(ref string StringTable11)
        {
            int offset = 0;
            while (offset < SMBIOSData.Length)
            {
                SMBIOStable table = new SMBIOStable();
                table.TableType = SMBIOSData[offset];
                table.FormattedSectionLength = SMBIOSData[offset + 1];
                table.m_wHandle = System.BitConverter.ToInt16(SMBIOSData, offset + 2);
                // The formatted section starts at offset, so it includes the type, length and
                // handle bytes.
                table.FormattedSection = SMBIOSData.Skip(offset).Take(table.FormattedSectionLength).ToArray();
                int startIndexUnformattedSection = offset + table.FormattedSectionLength;
                // Scans for the double NUL that ends the string set. With no strings, the set is
                // 00 00 right after the formatted section, so the length is zero and offset
                // advances by 2.
                for (int i = startIndexUnformattedSection; ; i++)
                {
                    if (SMBIOSData[i] == 0x00 && SMBIOSData[i + 1] == 0x00)
                    {
                        table.UnformattedSection = SMBIOSData.Skip(offset + table.FormattedSectionLength).Take(i - offset - table.FormattedSectionLength).ToArray();
                        offset = i + 2;
                        break;
                    }
                }

                // With no strings, TableStrings stays the empty array set by the constructor.
                if (table.UnformattedSection.Length > 0)
                {
                    // For the bytes "A\0B" followed by 00 00, the section is "A\0B" and the split
                    // gives "A" and "B".
                    table.TableStrings = Encoding.ASCII.GetString(table.UnformattedSection).Split('\0');
                }

                if (table.TableType == 11)
                {
                    for (int i = 0; i < table.TableStrings.Length; i++)
                    {
                        if (!table.TableStrings[i].Equals(""))
                        {
                            // Strings are joined with no separator, so "A" and "B" become "AB".
                            StringTable11 += table.TableStrings[i];
                        }
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
