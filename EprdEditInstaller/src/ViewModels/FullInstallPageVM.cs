/*
 * Drives the last wizard page, which performs a full install in one of two stages chosen by the
 * Step value passed at construction. Stage 1 prepares the database: it creates users, the database
 * and its structure, then either migrates data or initializes the new database, depending on the
 * Mode parameter. Stage 2 rewrites the service and client XML configuration files and the
 * service's install and uninstall batch files from values in MainVM.Instance.Params. Each stage
 * runs on a thread-pool task and posts progress entries to Steps through the application
 * dispatcher. Failures are recorded in LastError and traced rather than propagated.
 */
using EprdEditInstaller.Models;
using EPRDCommon.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml;
using elrevio;


namespace EprdEditInstaller.ViewModels
{
    public class FullinstallPageVM : ViewModelBase,IPageHandling
    {
        /// <summary>
        /// Status text for the current stage; the setter raises PropertyChanged only when the value
        /// actually changes.
        /// </summary>
        private string _info ="";
        /// <summary>
        /// Message of the exception that stopped the most recent stage; it stays empty on success.
        /// </summary>
        private string _lastError ="";
        /// <summary>
        /// One entry per completed or running sub-step, shown in order; it is cleared at the start
        /// of each stage.
        /// </summary>
        private ObservableCollection<StepVM> _steps= new ObservableCollection< StepVM>();


        public string Info
        {
            get => _info;
            set
            {
                if (value == _info) return;
                _info = value;
                RaisePropertyChanged(nameof(Info));
            }
        }

        public string LastError
        {
            get => _lastError;
            set
            {
                if (value == _lastError) return;
                _lastError = value; 
                RaisePropertyChanged(nameof(LastError));
            }
        }

        /// <summary>
        /// Selects which stage StartAction runs; it is fixed by the constructor.
        /// </summary>
        public int Step { get; private set; }

        public ObservableCollection<StepVM> Steps
        {
            get=> _steps; 
            set
            {
                if (_steps == value) return;
                _steps = value;
                RaisePropertyChanged(nameof(Steps));
            }
        }

        public string Title { get; } =  "Voll-Installation von EPRD-Edit 4.0 (.Net)";

        public FullinstallPageVM(int step)
        {
            Step = step;
        }


        public override string OnValidateProperty(string propertyName)
        {
            return "";
        }

        public override string OnValidateObject()
        {
            return "";
        }

        public bool PageIsValid()
        {
            return IsValid();
        }


        /// <summary>
        /// Adds no parameters; this page only consumes values gathered by earlier pages.
        /// </summary>
        public void GetParams(Dictionary<string, string> p)
        {
 
        }


        /// <summary>
        /// Any Step value other than 1 or 2 does nothing.
        /// </summary>
        public async void StartAction()
        {
            switch (Step)
            {
                case 1:
                    await StartActionStep1();
                    break;
                case 2:
                    await StartActionStep2();
                    break;
            }
        }


        private System.Threading.Tasks.Task StartActionStep1()
        {
            var app = Application.Current;
            // Checked before the task is created, so a missing dispatcher throws here and no work
            // starts.
            if (app?.Dispatcher == null)
                throw new Exception("Error: Can't call dispatcher.");

            // The work runs off the UI thread, so every change to the bound Steps collection and
            // Info is marshalled through Dispatcher.Invoke.
            var task = new System.Threading.Tasks.Task(() =>
            {
                try
                {
                    // Navigation is locked while the stage runs and is unlocked in the finally
                    // block, whether the stage succeeds or fails.
                    MainVM.Instance.NavEnabled = false;

                    app.Dispatcher.Invoke(() =>
                    {
                        Info = "Bereite neue Datenbank vor...";
                        Steps.Clear();
                    });

                    var dbm = new DatabaseModel();

                    // Each sub-step follows the same pattern: add an entry, run the operation, and
                    // mark State true only if it returns. A failed sub-step therefore stays
                    // visible in an unfinished state, and later sub-steps are never added.
                    var step0 = new StepVM("Erstelle Benutzer");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step0);
                    });
                    try
                    {
                        dbm.CreateInitialDBUsers();
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        // Rethrowing skips all remaining sub-steps and goes to the outer catch,
                        // which writes the trace.
                        throw;
                    }
                    step0.State = true;


                    var step1 = new StepVM("Erstelle neue Datenbank");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step1);
                    });
                    try
                    {
                        dbm.CreateNewDatabase();
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        throw;
                    }
                    step1.State = true;


                    var step2 = new StepVM("Erstelle neue Struktur");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step2);
                    });
                    try
                    {
                        dbm.CreateNewDBStructure();
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        throw;
                    }
                    step2.State = true;

                    var step3 = new StepVM("Initialisiere neue Datenbank");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step3);
                    });
                    try
                    {
                        // Mode is written by the type-selection page: "1" means migration, and any
                        // other value initializes an empty database.
                        if (MainVM.Instance.Params[@"Mode"] == @"1")
                            dbm.MigrateData();
                        else
                            dbm.InitNewDatabase();
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        throw;
                    }
                    step3.State = true;

                    // Hides the back button only after all four sub-steps succeed, so a finished
                    // database stage cannot be re-entered from this page.
                    MainVM.Instance.PriorVisibility =  Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    var msg = "Fehler bei der Einrichtung der Datenbank.";
                    Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
                }
                finally
                {
                    MainVM.Instance.NavEnabled = true;
                }
            });
            // The task is created unstarted and then started here on the default scheduler, so the
            // caller receives a task that is already running.
            task.Start();
            return task;
        }


        /// <summary>
        /// Changes the loaded service configuration in memory; the caller saves it. Each setting is
        /// changed only if its node exists, and missing keys are skipped silently.
        /// </summary>
        private void UpdateServiceConfigXml(XmlDocument doc)
        {
            if (doc.DocumentElement == null)
                throw new Exception("Ungültiges Xml.");
            // The database, proxy and service-name keys are looked up under appSettings directly
            // below the document element.
            var root = doc.DocumentElement.SelectSingleNode(@"appSettings");

            // Database
            var node = root.SelectSingleNode(@"add[@key='server']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"dbserver.ip"];
            node = root.SelectSingleNode(@"add[@key='port']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"dbserver.port"];
            node = root.SelectSingleNode(@"add[@key='database']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"NewDatabaseName"];
            node = root.SelectSingleNode(@"add[@key='TestMode']");
            if (node != null)
                node.Attributes[@"value"].Value = @"false";
            node = root.SelectSingleNode(@"add[@key='PrimaryArticleService']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"service.soap.article"];
            node = root.SelectSingleNode(@"add[@key='FailoverArticleService']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"service.soap.article.fallback"];

            // Proxy
            node = root.SelectSingleNode(@"add[@key='Proxy.Enabled']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.enabled"];
            node = root.SelectSingleNode(@"add[@key='Proxy.UseDefaultProxy']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.usesystemsettings"];
            node = root.SelectSingleNode(@"add[@key='Proxy.Host']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.host"];
            node = root.SelectSingleNode(@"add[@key='Proxy.Port']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.port"];
            node = root.SelectSingleNode(@"add[@key='Proxy.UserName']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.username"];
            node = root.SelectSingleNode(@"add[@key='Proxy.Password']");
            if (node != null)
                node.Attributes[@"value"].Value = MainVM.Instance.Params[@"settings.proxy.password"];

            // Mandant
            node = root.SelectSingleNode(@"add[@key='ServiceName']");
            // The client id becomes a suffix of the service name, so several clients can each have
            // their own service. For example, MandantId "3" gives "EprdEditService_M3".
            if (node != null)
                node.Attributes[@"value"].Value = @"EprdEditService_M" + MainVM.Instance.Params[@"MandantId"];

            // Mandantenport
            node = doc.DocumentElement.SelectSingleNode(
                @"system.serviceModel/services/service[@name='ZenreBex.EprdEditService']/host/baseAddresses/add");
            if (node != null)
                node.Attributes[@"baseAddress"].Value = @"http://localhost:" + MainVM.Instance.Params[@"EprdEditServicePort"] + @"/EprdEditService";

            // EPRD-Systemstellen
            node = doc.DocumentElement.SelectSingleNode(
                @"//client/endpoint[@name='BasicHttpBinding_IEPRDArtikelService']");
            if (node != null)
                node.Attributes[@"address"].Value =
                    node.Attributes[@"address"].Value.Replace(@"testserver", @"artikelservice1");
            node = doc.DocumentElement.SelectSingleNode(
                @"//client/endpoint[@name='BasicHttpBinding_IEPRDVSService']");
            if (node != null)
                node.Attributes[@"address"].Value =
                    node.Attributes[@"address"].Value.Replace(@"testserver", @"vertrauensstelle");
            node = doc.DocumentElement.SelectSingleNode(
                @"//client/endpoint[@name='BasicHttpBinding_IEPRDService']");
            if (node != null)
                node.Attributes[@"address"].Value =
                    node.Attributes[@"address"].Value.Replace(@"testserver", @"registerstelle");
        }


        /// <summary>
        /// Overwrites both batch files under rootPath\EPRDEditService with ASCII text. The net
        /// start and net stop commands use the same MandantId suffix as the ServiceName setting.
        /// </summary>
        private void UpdateBatches(string rootPath)
        {
            // Install
            var content =
                @"%0\..\installutil.exe %0\..\EPRDEditService.exe" + "\r\nnet start EPRDEditService_M" + MainVM.Instance.Params[@"MandantId"];
            File.WriteAllText(Path.Combine(rootPath, @"EPRDEditService\Installer.bat"), content, Encoding.ASCII);
            // Uninstall
            content = @"net stop EPRDEditService_M" + MainVM.Instance.Params[@"MandantId"] + "\r\n" +
                      @"%0\..\installutil.exe /u %0\..\EPRDEditService.exe";
            File.WriteAllText(Path.Combine(rootPath, @"EPRDEditService\Uninstaller.bat"), content, Encoding.ASCII);
        }


        /// <summary>
        /// Points the client at the service endpoint; the //add search matches the key anywhere in
        /// the document.
        /// </summary>
        private void UpdateClientConfigXml(XmlDocument doc)
        {
            if (doc.DocumentElement == null)
                throw new Exception("Ungültiges Xml.");
            var node = doc.DocumentElement.SelectSingleNode(@"//add[@key='EprdEditServiceEndpoint']");
            if (node != null)
                node.Attributes[@"value"].Value =
                    MainVM.Instance.Params[@"ClientBackendUrl"].TrimEnd('/') + @"/EprdEditService";
        }


        /// <summary>
        /// Uses the same task, dispatcher and error pattern as StartActionStep1, and reads
        /// MainInstallPath to locate the installed files.
        /// </summary>
        private System.Threading.Tasks.Task StartActionStep2()
        {
            var app = Application.Current;
            if (app?.Dispatcher == null)
                throw new Exception("Error: Can't call dispatcher.");

            var task = new System.Threading.Tasks.Task(() =>
            {
                try
                {
                    MainVM.Instance.NavEnabled = false;

                    app.Dispatcher.Invoke(() =>
                    {
                        Info = "Anpassung der Konfiguration...";
                        Steps.Clear();
                    });

                    var step1 = new StepVM(@"Service-Einstellungen anpassen");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step1);
                    });
                    try
                    {
                        var configFile = Path.Combine(MainVM.Instance.Params[@"MainInstallPath"],
                            @"EprdEditService\EprdEditService.exe.config");
                        // The file is checked up front so that a missing install gives a readable
                        // message in LastError.
                        if (!File.Exists(configFile))
                            throw new Exception("Die Konfigurationsdatei des EprdEditService wurde nicht gefunden.");
                        var doc = new XmlDocument();
                        doc.Load(configFile);
                        // The XML is saved only after every change has been applied; the batch
                        // files are rewritten only if the save succeeds.
                        UpdateServiceConfigXml(doc);
                        doc.Save(configFile);
                        UpdateBatches(MainVM.Instance.Params[@"MainInstallPath"]);
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        throw;
                    }
                    step1.State = true;


                    var step2 = new StepVM(@"Client-Einstellungen anpassen");
                    app.Dispatcher.Invoke(() =>
                    {
                        Steps.Add(step2);
                    });
                    try
                    {
                        var configFile = Path.Combine(MainVM.Instance.Params[@"MainInstallPath"],
                            @"EprdEditNet\Eprd-Edit.exe.config");
                        if (!File.Exists(configFile))
                            throw new Exception("Die Konfigurationsdatei von EprdEdit wurde nicht gefunden.");
                        var doc = new XmlDocument();
                        doc.Load(configFile);
                        UpdateClientConfigXml(doc);
                        doc.Save(configFile);
                    }
                    catch (Exception ex)
                    {
                        LastError = ex.Message;
                        throw;
                    }
                    step2.State = true;

                    // Hides all navigation buttons except on success, which leaves the wizard at
                    // its final state.
                    MainVM.Instance.AbortVisibility =   Visibility.Collapsed ;
                    MainVM.Instance.PriorVisibility=    Visibility.Collapsed;
                    MainVM.Instance.NextVisibility =    Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    var msg = "Fehler bei der Konfigurationsanpassung.";
                    Trace.WriteLine(AppFunctions.GetTraceMessage("ERROR", msg + "\r\n" + AppFunctions.GetExceptionText(ex)));
                }
                finally
                {
                    MainVM.Instance.NavEnabled = true;
                }
            });
            task.Start();
            return task;
        }
    }
}
