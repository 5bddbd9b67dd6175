// Stand-in for the IO Manager program (outside program, not available): runs IOManagerServer on
// the port given as argument, else on the one the PellaRen settings file holds, else the
// IOSettings default.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using PellaRen.Common.Models;

namespace IOManager
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : LoadSettings().IOManPortNum;
            using (var server = new IOManagerServer())
            {
                server.Start(port);
                Console.WriteLine($"IO Manager stand-in on 127.0.0.1, ports {port} to {port + 2}; Enter stops it.");
                Console.ReadLine();
            }
        }

        private static IOSettings LoadSettings()
        {
            // The file App.SETTINGS_FILE_FULL_PATH names; the program keeps its IOSettings in it.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "EZMetrology", "PellaRen Office", "EnvironmentSettings.xml");
            if (!File.Exists(path))
                return new IOSettings();
            using (XmlReader reader = XmlReader.Create(path))
                return reader.ReadToDescendant("IOSettings") ? (IOSettings)new DataContractSerializer(typeof(IOSettings)).ReadObject(reader) : new IOSettings();
        }
    }
}
