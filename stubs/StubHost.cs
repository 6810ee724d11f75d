// Stand-in: starts the three registry stand-ins (registry, trust centre, article service) on the
// localhost addresses from the settings; they replace the registry's SOAP services, which can't be
// reached here.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using elrevio;

namespace Stubs
{
    public static class StubHost
    {
        public static string DataPath(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(StubHost).Assembly.Location), name);
        }

        /// <summary>Reads an XML document and decrypts its hybrid-encrypted content with the private key file.</summary>
        public static XmlDocument Decode(string xml, string privateKeyFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlFunctions.DecodeXmlContentHybrid(doc, ZenreBex.Helper.CipherHelper.AesIV, File.ReadAllText(DataPath(privateKeyFile)));
            return doc;
        }

        public static string Param<TParam>(IEnumerable<TParam> parameters, Func<TParam, string> name, Func<TParam, string> value, string paramName)
        {
            TParam param = (parameters ?? Enumerable.Empty<TParam>()).FirstOrDefault(p => name(p) == paramName);
            return param == null ? "" : value(param);
        }

        public static List<ServiceHost> StartHosts()
        {
            var hosts = new List<ServiceHost>();
            hosts.Add(Open(typeof(StubRegistryService), typeof(IEPRDService), "RegistryServiceUrl"));
            hosts.Add(Open(typeof(StubTrustCentreService), typeof(IEPRDVSService), "TrustCentreServiceUrl"));
            hosts.Add(Open(typeof(StubArticleService), typeof(IEPRDArtikelService), "ArticleServiceUrl"));
            return hosts;
        }

        private static ServiceHost Open(Type service, Type contract, string urlSetting)
        {
            ServiceHost host = new ServiceHost(service, new Uri(ConfigurationManager.AppSettings[urlSetting]));
            host.AddServiceEndpoint(contract, new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            List<ServiceHost> hosts = StartHosts();
            foreach (ServiceHost host in hosts)
                Console.WriteLine("Stand-in läuft unter " + host.BaseAddresses[0]);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            hosts.ForEach(h => h.Close());
        }
    }
}
