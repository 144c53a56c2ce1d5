// Stand-in for the Solvorio application's Solvorio.Common assembly: only what the updater calls,
// the application's settings read from app.config in AppPath.
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Solvorio.Common
{
    public class AppConfig
    {
        static AppConfig instance;

        public static string AppPath { get; set; }

        public static AppConfig Instance(bool reload)
        {
            if (instance == null || reload)
                instance = new AppConfig(Path.Combine(AppPath, "app.config"));
            return instance;
        }

        AppConfig(string fileName)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(fileName);
            foreach (XmlElement node in xml.DocumentElement.SelectNodes("Assemblies/Assembly"))
                Assemblies.Add(new AssemblyConfig { Name = node.GetAttribute("name"), Class = node.GetAttribute("class") });
        }

        public List<AssemblyConfig> Assemblies { get; } = new List<AssemblyConfig>();
    }

    public class AssemblyConfig
    {
        public string Name { get; set; }
        public string Class { get; set; }
    }
}
