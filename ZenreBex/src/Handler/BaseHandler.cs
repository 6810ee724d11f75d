/*
 * Holds configuration shared by service handlers: proxy settings copied from the application's
 * appSettings at construction, plus licence data. ConfigureProxy applies these settings to a
 * BasicHttpBinding in one of three ways: through the system default proxy, through a process-wide
 * default proxy with credentials, or through the binding's own proxy address. The property getters
 * read only the ConfigSettings dictionary filled at construction, so an existing handler does not
 * see later changes to the app settings.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using elrevio;
using ZenreBex.Models;

namespace ZenreBex.Handler
{
    public class BaseHandler
    {
        /// <summary>
        /// This property is expression-bodied, so every read returns a new LicenceModel.
        /// </summary>
        public LicenceModel LicenceData => new LicenceModel();
        public bool ProxyEnabled
        {
            get
            {
                // GetConfigSettings stores every key even when the setting is absent, so this key
                // check passes and a null value yields false. The comparison ignores letter case,
                // so "True" also counts.
                if (ConfigSettings.ContainsKey("Proxy.Enabled"))
                    return ConfigSettings["Proxy.Enabled"]?.ToLower() == "true";
                return false;
            }
        }

        public bool UseDefaultProxy
        {
            get
            {
                if (ConfigSettings.ContainsKey("Proxy.UseDefaultProxy"))
                    return ConfigSettings["Proxy.UseDefaultProxy"]?.ToLower() == "true";
                return false;
            }
        }

        public string ProxyAdress
        {
            get
            {
                if (ConfigSettings.ContainsKey("Proxy.Host") && ConfigSettings.ContainsKey("Proxy.Port"))
                    return "http://" + ConfigSettings["Proxy.Host"] + ":" + ConfigSettings["Proxy.Port"];
                return null;
            }
        }

        public string ProxyUserName
        {
            get
            {
                if (ConfigSettings.ContainsKey("Proxy.UserName"))
                    return ConfigSettings["Proxy.UserName"];
                return null;
            }
        }

        public string ProxyUserPassword
        {
            get
            {
                if (ConfigSettings.ContainsKey("Proxy.Password"))
                    return ConfigSettings["Proxy.Password"];
                return null;
            }
        }

        public Dictionary<string, string> ConfigSettings { get; } = new Dictionary<string, string>();

        public BaseHandler()
        {
            GetConfigSettings();
        }

        public void ConfigureProxy(BasicHttpBinding binding)
        {
            if (binding != null)
            {
                // Local addresses bypass the proxy whichever branch follows.
                binding.BypassProxyOnLocal = true;

                if (UseDefaultProxy)
                {
                    binding.UseDefaultWebProxy = true;
                }
                else
                {
                    binding.UseDefaultWebProxy = false;

                    // With credentials, the proxy is installed as WebRequest.DefaultWebProxy,
                    // which is process-wide state shared by every user of the default proxy. The
                    // binding is then set to use it.
                    if (!string.IsNullOrEmpty(ProxyUserName) && !string.IsNullOrEmpty(ProxyUserPassword))
                    {
                        WebRequest.DefaultWebProxy = new WebProxy(ProxyAdress, true)
                        { Credentials = new NetworkCredential(ProxyUserName, ProxyUserPassword) };
                        binding.UseDefaultWebProxy = true;
                    }
                    else
                    {
                        // Host and Port must hold a valid host and port here, otherwise the Uri
                        // constructor throws.
                        binding.ProxyAddress = new Uri(ProxyAdress, UriKind.Absolute);
                    }
                }
            }
        }

        private void GetConfigSettings()
        {
            try
            {
                // Each proxy key is copied; AppSettings returns null for a missing key, and that
                // null is stored under the key.
                var settings = ConfigurationManager.AppSettings;

                ConfigSettings["Proxy.Enabled"] = settings["Proxy.Enabled"];
                ConfigSettings["Proxy.UseDefaultProxy"] = settings["Proxy.UseDefaultProxy"];
                ConfigSettings["Proxy.Host"] = settings["Proxy.Host"];
                ConfigSettings["Proxy.Port"] = settings["Proxy.Port"];
                ConfigSettings["Proxy.UserName"] = settings["Proxy.UserName"];
                ConfigSettings["Proxy.Password"] = settings["Proxy.Password"];
            }
            catch (Exception ex)
            {
                // Errors are traced and rethrown, so no handler can be constructed when the
                // configuration cannot be read.
                Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", "Fehler beim Lesen der Konfigurationsdaten:\r\n" + AppFunctions.GetExceptionText(ex)));
                throw;
            }
        }
    }
}
