// Stand-in for WMI (System.Management), which Mono does not implement.
// "SELECT * FROM <Class>" serves the instances of the machine file named by BATTERYTEST_MACHINE:
// one element per instance, named after its WMI class, one child element per property.
// type="uint8" gives a byte, type="uint8[]" bytes written in hex, otherwise a string.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace System.Management
{
    /// <summary>
    /// Imitates WMI by reloading the machine file on each Get and keeping the top-level elements
    /// named as the query's last word, ignoring case; properties are parsed only when indexed.
    /// Scopes are ignored, and Connect does nothing, unlike WMI's.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string Path)
        {
        }

        public void Connect()
        {
        }
    }

    public class ObjectQuery
    {
        public string QueryString;

        public ObjectQuery(string Query)
        {
            QueryString = Query;
        }
    }

    public class ManagementObjectSearcher
    {
        private ObjectQuery Query;

        public ManagementObjectSearcher(string Query)
        {
            this.Query = new ObjectQuery(Query);
        }

        public ManagementObjectSearcher(ManagementScope Scope, ObjectQuery Query)
        {
            this.Query = Query;
        }

        public ManagementObjectCollection Get()
        {
            string[] Words = Query.QueryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            XmlDocument Machine = new XmlDocument();
            Machine.Load(Environment.GetEnvironmentVariable("BATTERYTEST_MACHINE"));
            ManagementObjectCollection Collection = new ManagementObjectCollection();
            foreach (XmlNode Instance in Machine.DocumentElement.ChildNodes)
            {
                // Only the last word is matched, so a WHERE clause does not filter as in WMI.
                if (Instance.Name.Equals(Words[Words.Length - 1], StringComparison.OrdinalIgnoreCase))
                {
                    Collection.Objects.Add(new ManagementObject(Instance));
                }
            }
            return Collection;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal List<ManagementObject> Objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return Objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public PropertyDataCollection Properties;

        internal ManagementObject(XmlNode Instance)
        {
            Properties = new PropertyDataCollection(Instance);
        }

        public object this[string PropertyName]
        {
            get
            {
                return Properties[PropertyName].Value;
            }
        }
    }

    public class PropertyDataCollection
    {
        private XmlNode Instance;

        internal PropertyDataCollection(XmlNode Instance)
        {
            this.Instance = Instance;
        }

        public PropertyData this[string PropertyName]
        {
            get
            {
                XmlElement Property = Instance[PropertyName];
                if (Property == null)
                {
                    // A missing property gives null here, where WMI throws a ManagementException.
                    return new PropertyData(null);
                }
                string Text = Property.InnerText.Trim();
                switch (Property.GetAttribute("type"))
                {
                    case "uint8":
                        return new PropertyData(Convert.ToByte(Text));
                    case "uint8[]":
                        string Hex = string.Concat(Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        byte[] Bytes = new byte[Hex.Length / 2];
                        for (int i = 0; i < Bytes.Length; i++)
                        {
                            Bytes[i] = byte.Parse(Hex.Substring(2 * i, 2), NumberStyles.HexNumber);
                        }
                        return new PropertyData(Bytes);
                    default:
                        return new PropertyData(Property.InnerText);
                }
            }
        }
    }

    public class PropertyData
    {
        public object Value;

        internal PropertyData(object Value)
        {
            this.Value = Value;
        }
    }
}
