/*
 * Reads the assembly's embedded resources by file name. GetResource adds the "ZenreBex.Resources."
 * prefix, copies the manifest stream into memory and returns the bytes. The key properties pass
 * these bytes on unchanged, and the template properties decode them as UTF-8.
 */
using System.IO;
using System.Text;

namespace ZenreBex.Properties
{
    /// <summary>
    /// Eingebettete Ressourcen (src/Resources): die öffentlichen Transferschlüssel von
    /// Vertrauensstelle und Registerstelle (Test und Produktion) und die XML-Vorlagen.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Every property access reads the resource again; nothing is cached.
        /// </summary>
        private static byte[] GetResource(string name)
        {
            // An unknown name gives a null stream here, so the CopyTo below throws a
            // NullReferenceException.
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("ZenreBex.Resources." + name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static byte[] BraladorTestVsTransferPublicKey => GetResource("BraladorTestVsTransferPublicKey.xml");
        internal static byte[] BraladorVsTransferPublicKey => GetResource("BraladorVsTransferPublicKey.xml");
        internal static byte[] BraladorTestRstTransferPublicKey => GetResource("BraladorTestRstTransferPublicKey.xml");
        internal static byte[] BraladorRstTransferPublicKey => GetResource("BraladorRstTransferPublicKey.xml");

        /// <summary>
        /// Encoding.UTF8.GetString keeps a leading byte order mark as the character U+FEFF.
        /// </summary>
        internal static string XmlTemplateEprdWiderruf_3n1 => Encoding.UTF8.GetString(GetResource("XmlTemplateEprdWiderruf_3n1.xml"));
        internal static string XmlTemplateEprdSelbstauskunft_2n0 => Encoding.UTF8.GetString(GetResource("XmlTemplateEprdSelbstauskunft_2n0.xml"));
    }
}
