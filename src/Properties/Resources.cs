/*
 * Exposes three embedded assembly images as byte arrays; each property access reads its manifest
 * resource again into a new array.
 */
using System.IO;

namespace Solvorio.Updater.Properties
{
    /// <summary>
    /// The assemblies that the build embeds (see Updater.csproj), loaded on demand.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Newtonsoft_Json => load("Newtonsoft_Json");
        internal static byte[] DotNetZip => load("DotNetZip");
        internal static byte[] Dropbox_Api => load("Dropbox_Api");

        static byte[] load(string name)
        {
            // A name with no matching resource yields a null stream, so CopyTo throws.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
