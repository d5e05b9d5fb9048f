using System.IO;
using Telrevex.XmlPackageProcessor;
using Tvsu.Beans;

namespace Program.Tests.Engine
{
    /// <summary>An update of a descriptor the test writes into the package folder, loaded as the engine loads one.</summary>
    static class TestPackage
    {
        public static Update Load(string folder, string id, string title, string reboot, string install)
        {
            string file = Path.Combine(folder, id + ".xml");
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><?pcdDescriptor version=\"0230\"?><Package id=\"" + id + "\" name=\"TEST\" version=\"1.0\">"
                + "<Title default=\"EN\"><Desc id=\"EN\">" + title + "</Desc></Title><Severity type=\"Critical\"/><Reboot type=\"" + reboot + "\"/>" + install + "</Package>");
            PackageProcessor processor = new PackageProcessor { File = file };
            using (Stream stream = File.OpenRead(file))
            {
                processor.LoadFromFile(stream);
            }
            return new Update { Package = processor.Package, LocalPath = folder };
        }
    }
}
