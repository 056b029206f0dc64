using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace BatteryTest.Tests
{
    // Runs BatteryTest in-process, behind the signature check, from its own temporary lowercase working
    // directory holding the CASL stand-in, with its own machine file: the shipped one, edited by the test.
    public class ProgramRun : IDisposable
    {
        /// <summary>
        /// Program is not public, so it is reached through the assembly that holds SMBIOSdata.
        /// </summary>
        protected static readonly Type ProgramType = typeof(SMBIOSdata).Assembly.GetType("BatteryTest.Program");
        protected const string DebugLog = @"C:\ProgramData\MellaDor\HP Support Framework\Resources\Temp\Debug.log";
        private readonly string StartDirectory = Directory.GetCurrentDirectory();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "batterytest-" + Guid.NewGuid().ToString("N"));
        protected readonly XmlDocument Machine = new XmlDocument();
        protected string Output;

        public ProgramRun()
        {
            Directory.CreateDirectory(Dir);
            // The working directory must be set first, because the root-relative copy target below
            // resolves on its drive.
            Directory.SetCurrentDirectory(Dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Interop.hputilsLib.dll"), @"\HP\Shared\Net4.5\Interop.hputilsLib.dll");
            Reset();
            Environment.SetEnvironmentVariable("BATTERYTEST_MACHINE", Path.Combine(Dir, "machine.xml"));
            Environment.SetEnvironmentVariable("CDM_LOG", Path.Combine(Dir, "cdm.log"));
        }

        public void Dispose()
        {
            // A directory that is the current directory cannot be deleted on Windows, so the
            // working directory is restored first.
            Directory.SetCurrentDirectory(StartDirectory);
            Directory.Delete(Dir, true);
        }

        // Takes the shipped machine file afresh.
        protected void Reset()
        {
            Machine.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.xml"));
        }

        // Sets the text of every machine file element that the XPath selects.
        protected void Set(string XPath, object Value)
        {
            foreach (XmlNode Node in Machine.SelectNodes(XPath))
            {
                // Values are written with ToString. For example, 0x1000 is stored as "4096" and
                // true as "True".
                Node.InnerText = Value.ToString();
            }
        }

        protected object Call(object Target, string Method, params object[] Args)
        {
            TextWriter StartOut = Console.Out;
            StringWriter Out = new StringWriter();
            Save();
            Console.SetOut(Out);
            try
            {
                // Only non-public methods are found. A throw inside one reaches the caller wrapped
                // in a TargetInvocationException.
                return ProgramType.GetMethod(Method, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(Target, Args);
            }
            finally
            {
                // Console output is restored and Output captured even when the call throws.
                Console.SetOut(StartOut);
                Output = Out.ToString();
            }
        }

        protected void Save()
        {
            Machine.Save(Path.Combine(Dir, "machine.xml"));
        }

        protected int Run(params string[] Args)
        {
            return (int)Call(null, "RunBatteryTest", Activator.CreateInstance(ProgramType), Args);
        }

        protected string Text(string File)
        {
            // Path.Combine returns a rooted File unchanged, so absolute paths such as DebugLog are
            // read as given.
            return System.IO.File.ReadAllText(Path.Combine(Dir, File));
        }

        // The text of the element of result N in Battery.xml, or null where it has none.
        protected string Result(int Instance, string Element)
        {
            XmlDocument BatteryXml = new XmlDocument();
            BatteryXml.Load(Path.Combine(Dir, "battery.xml"));
            XmlNode Node = BatteryXml.SelectSingleNode("/BatteryTest/result[@instance='" + Instance + "']/" + Element);
            return Node == null ? null : Node.InnerText;
        }
    }
}
