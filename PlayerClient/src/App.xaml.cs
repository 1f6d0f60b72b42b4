/*
 * Starts the Prism WPF application. CreateShell sets the UI culture from an INI file named after
 * the assembly product. InitializeShell builds a MEF container from the DLLs in the base directory
 * plus the entry assembly, and installs AllServiceLocator as the global ServiceLocator.
 * OnInitialized turns away a second instance, subscribes to the login, language and no-device
 * events, and shows the login window while the shell stays hidden. Closing either window, or
 * losing the playback device, ends the app through RestartHelper, and a language change rewrites
 * the INI file and restarts.
 */
using Authentication.ViewModels;
using Authentication.Views;
using Common;
using Common.Helpers;
using Common.Interfaces;
using IniParser;
using log4net;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using System;
using System.Windows;
using Header;
using PlayerClient.Views;
using System.Collections.Generic;
using System.Composition;
using System.Composition.Convention;
using System.Composition.Hosting;
using System.IO;
using CommonServiceLocator;
using Player;
using ParameterSelection;
using System.Diagnostics;
using System.Globalization;
using Prism.Unity;
using Prism.Events;
using Common.Properties;
using System.Windows.Interop;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace PlayerClient
{
    /// <summary>
    /// Read by ThemesResourceDictionary when its theme URIs are set; App.Skin holds the active
    /// value and starts as Default.
    /// </summary>
    public enum Skin {
        Default,
        Light
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        protected static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public static Skin Skin { get; set; } = Skin.Default;

        protected IRegionManager RegionManager { get; set; }
        protected IModuleManager ModuleManager { get; set; }
        /// <summary>
        /// Created by ConfigureConventions and passed to WithAssemblies in Init, so it must be
        /// non-null before that call.
        /// </summary>
        protected ConventionBuilder Builder { get; set; }
        protected ContainerConfiguration ContainerConfig { get; set; }
        protected LoginView loginWindow { get; set;  }
        /// <summary>
        /// The MEF container built in Init; the same instance becomes AllServiceLocator.Host, so it
        /// answers every ServiceLocator.Current lookup.
        /// </summary>
        [Export]
        public CompositionHost _Container { get; set; }

        protected Window window { get; set; }

        /// <summary>
        /// Runs before InitializeShell, so the culture is fixed before any window exists and Common
        /// resource strings appear in that language; MainWindow comes from Prism's container, not
        /// from the MEF one.
        /// </summary>
        protected override Window CreateShell()
        {
            string lang = GetLanguage();

            logger.Info("Language: " + lang);

            CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);


            return Container.Resolve<MainWindow>();
        }

        /// <summary>
        /// Reads [Language] language from &lt;product&gt;.ini, a path relative to the current
        /// working directory. A null value is written back as en-US and the file is read again. Any
        /// exception, including a missing product attribute, is logged and yields en-US without
        /// touching the file.
        /// </summary>
        private string GetLanguage()
        {
            try
            {
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();

                string appName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute))).Product;

                IniParser.Model.IniData data = parser.ReadFile(appName + ".ini");

                if (data["Language"]["language"] == null)
                {
                    data["Language"]["language"] = "en-US";
                    parser.WriteFile(appName + ".ini", data);
                }

                return parser.ReadFile(appName + ".ini")["Language"]["language"];

            } catch(Exception ex)
            {
                logger.Error(ex);
                return "en-US";
            }
        }

        /// <summary>
        /// The shell is only stored here; OpenMainWindow shows it later. Init has to finish before
        /// OnInitialized, which resolves everything through ServiceLocator.Current.
        /// </summary>
        protected override void InitializeShell(Window shell)
        {
            log4net.Config.XmlConfigurator.Configure();
            logger.Info("*-*-*-*-*-* App Version " + Assembly.GetEntryAssembly().GetName().Version + " loaded *-*-*-*-*-*");

            window = shell;
            
            Init();
        }

   
        //Close login window and show main window
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        private void OpenMainWindow()
        {
       
            AppDomain currentDomain = AppDomain.CurrentDomain;

            currentDomain.UnhandledException += ExceptionHandler;

            try
            {
                // Prism runs the LoginAuthorized handler on the publisher's thread by default, so
                // the calls are marshalled to the UI thread. The main window is shown before the
                // login closes, so LoginWindow_Closed finds it visible and does not shut down;
                // swapping the two calls would end the app right after a good login.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    Application.Current.MainWindow.Show();
                    this.loginWindow.Close();
                });
            }
            catch (Exception ex) { 
                Console.WriteLine("Catch clause caught : {0} \n", ex.Message);
            }


        }

        /// <summary>
        /// Only logs the exception; IsTerminating reports whether the runtime ends regardless.
        /// </summary>
        private static void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            var e = (Exception)args.ExceptionObject;

            logger.Error("Unhandled exception caught : " + e.Message + e.StackTrace + e.InnerException);
            logger.Error("Runtime terminating: " + args.IsTerminating);
        }

        /// <summary>
        /// True when the current Windows user is in the built-in Administrators role;
        /// OpenLoginWindow only logs the result and continues either way.
        /// </summary>
        private static bool IsAdministrator()
        {
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        private void OpenLoginWindow()
        {
            LoginViewModel loginViewModel = new LoginViewModel();

            if (!IsAdministrator())
            {
                logger.Error("Not run as administrator.");
            }
            else
            {
                logger.Info("App run as administrator");
            }

            loginWindow = new LoginView(loginViewModel);
         
            // Hooked before the window can be shown, so that closing the login without logging in
            // ends the app.
            loginWindow.Closed += LoginWindow_Closed;

            // When the error handler already holds an IPlayerService error, the no-device message
            // is shown and the app shuts down without ever showing the login window.
            if (ServiceLocator.Current.TryResolve<IErrorHandlerService>().HasServiceError(typeof(IPlayerService)))
            {
                ServiceLocator.Current.TryResolve<IErrorHandlerService>().DisplayMessage((Common.Properties.Resources.msg_error_occured, Common.Properties.Resources.msg_error_no_playback_device, Common.Properties.Resources.msg_connect_device));
                logger.Error("Shutting down due to no playback device.");
                RestartHelper.Shutdown(ShutdownReason.NO_DEVICE);
            }
            else
            {
                loginWindow.Show();
            }


        }

        private void LoginWindow_Closed(object sender, EventArgs e)
        {
            // After a good login the main window is already shown; else closing the login ends the app.
            if (Application.Current.MainWindow.IsVisible)
                return;
            logger.Info("Exiting app...");
            RestartHelper.Shutdown(ShutdownReason.WINDOW_CLOSED);
        }

        private void OnForceAppExit()
        {
        }

        /// <summary>
        /// Handles ForceAppExitNoPlaybackDevice, and OnInitialized also calls it when any service
        /// failed to load.
        /// </summary>
        private void OnNoDeviceDetected()
        {

            ServiceLocator.Current.TryResolve<IErrorHandlerService>().DisplayMessage((Common.Properties.Resources.msg_error_occured, Common.Properties.Resources.msg_error_no_playback_device, Common.Properties.Resources.msg_connect_device));

            logger.Info("Shutting down due to no playback device.");

            RestartHelper.Shutdown(ShutdownReason.NO_DEVICE);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        protected override void OnInitialized()
        {
            // The array includes this process, so with one earlier instance open it holds 2 and
            // this instance shuts down with MULTI_PROCESS.
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);

            if (processes.Length > 1)
            {
                logger.Info("Process already running. Shutting down...");

                ServiceLocator.Current.TryResolve<IErrorHandlerService>().DisplayMessage((Common.Properties.Resources.msg_attention, Common.Properties.Resources.msg_app_already_running, Common.Properties.Resources.msg_confirm_single_instance));


                RestartHelper.Shutdown(ShutdownReason.MULTI_PROCESS);
            }
            else
            {

                ServiceLocator.Current.TryResolve<IEventAggregator>()
                .GetEvent<LoginAuthorized>()
                .Subscribe(OpenMainWindow);

                ServiceLocator.Current.TryResolve<IEventAggregator>()
                .GetEvent<LanguageChanged>()
                .Subscribe(OnLanguageChanged);

                ServiceLocator.Current.TryResolve<IEventAggregator>()
                .GetEvent<ForceAppExitNoPlaybackDevice>()
                .Subscribe(OnNoDeviceDetected);

                IErrorHandlerService errorHandlerService = ServiceLocator.Current.TryResolve<IErrorHandlerService>();
                IReadOnlyList < Type > errors = errorHandlerService.GetErrors();

                // Each service that failed to resolve is logged by type and treated as a missing
                // playback device.
                if (errors.Count > 0)
                {
                    logger.Info("Listing services which failed to load: ");
                    foreach (Type error in errors)
                    {
                        logger.Error("Service: " + error + " failed to be resolved");
                    }
                    OnNoDeviceDetected();
                }

                Application.Current.MainWindow.Closed += MainWindow_Closed;

                OpenLoginWindow();
            }
        }

        /// <summary>
        /// The language takes effect only in CreateShell at startup, so a new value is saved and
        /// the app restarts. Choosing the stored value again, e.g. en-US while the file holds
        /// en-US, returns with no restart; after any error the app still restarts with whatever the
        /// file then holds.
        /// </summary>
        private void OnLanguageChanged(string lang) 
        {
            try
            {
                IniParser.FileIniDataParser parser = new IniParser.FileIniDataParser();

                string appName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute))).Product;

                IniParser.Model.IniData data = parser.ReadFile(appName + ".ini");

                if (data["Language"]["language"] == lang)
                {
                    return;
                }

                //Update ini file
            
                data["Language"]["language"] = lang;
                parser.WriteFile(appName + ".ini", data);

                logger.Info("Language changed.");

                ServiceLocator.Current.TryResolve<IEventAggregator>().GetEvent<WindowClosed>().Publish();
                RestartHelper.Restart(RestartReason.LANGUAGE_CHANGE);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                ServiceLocator.Current.TryResolve<IEventAggregator>().GetEvent<WindowClosed>().Publish();
                RestartHelper.Restart(RestartReason.LANGUAGE_CHANGE);
            }

        }

        /// <summary>
        /// Also reached through the window's Close button; WindowClosed subscribers run before
        /// RestartHelper.Shutdown.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            logger.Info("Exiting app...");

            ServiceLocator.Current.TryResolve<IEventAggregator>()
                .GetEvent<WindowClosed>()
                .Publish();

            RestartHelper.Shutdown(ShutdownReason.WINDOW_CLOSED);

            
        }

        /// <summary>
        /// Closes the login on the UI thread; LoginWindow_Closed then shuts the app down unless the
        /// main window is already visible.
        /// </summary>
        private void CloseLoginWindow(FailReason reason)
        {

            logger.Info("Exiting app...");

            Application.Current.Dispatcher.Invoke(delegate {
                this.loginWindow.Close();
          
  
            });
        }

        /// <summary>
        /// Host is assigned before the locator is exported and installed, because every lookup
        /// AllServiceLocator makes goes through Host.
        /// </summary>
        private void Init()
        {
            ContainerConfig = new ContainerConfiguration();

            ConfigureConventions();

            ContainerConfig.WithAssemblies(GetAssemblies(), Builder);

            _Container = ContainerConfig.CreateContainer();

            AllServiceLocator.Host = _Container;

            IServiceLocator serviceLocator = this._Container.GetExport<IServiceLocator>();

            ServiceLocator.SetLocatorProvider(() => serviceLocator);

            RegisterViews();

            LoadModules();
        }

        /// <summary>
        /// Virtual, so a subclass may replace these rules but must still assign Builder. Shared
        /// gives one instance per container. Modules and RegionManager are exported under their own
        /// type and their interfaces; the other Prism types are exported under their interfaces
        /// only.
        /// </summary>
        protected virtual void ConfigureConventions()
        {
            Builder = new ConventionBuilder();
            Builder.ForTypesDerivedFrom<IModule>().Export().ExportInterfaces().Shared();
            Builder.ForType<AllServiceLocator>().ExportInterfaces().Shared();
            Builder.ForType<RegionManager>().Export().ExportInterfaces().Shared();
            Builder.ForType<Prism.Events.EventAggregator>().ExportInterfaces().Shared();
            Builder.ForType<ModuleCatalog>().ExportInterfaces().Shared();
            Builder.ForType<ModuleManager>().ExportInterfaces().Shared();
            Builder.ForType<IContainerExtension>().ExportInterfaces().Shared();
            Builder.ForType<ModuleInitializer>().ExportInterfaces().Shared();
            Builder.ForType<RegionNavigationJournalEntry>().ExportInterfaces().Shared();
            Builder.ForType<RegionViewRegistry>().ExportInterfaces().Shared();
            Builder.ForType<RegionNavigationJournal>().ExportInterfaces().Shared();
            Builder.ForType<RegionNavigationContentLoader>().ExportInterfaces().Shared();
            Builder.ForType<RegionBehaviorFactory>().ExportInterfaces().Shared();
        }

        /// <summary>
        /// Nothing is registered with Prism's container; CreateShell resolves the concrete
        /// MainWindow from it without a registration.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
        }

        /// <summary>
        /// Each module is named by its type name and found by its assembly-qualified name;
        /// WhenAvailable initializes it at startup rather than on demand.
        /// </summary>
        protected override void ConfigureModuleCatalog(IModuleCatalog moduleCatalog)
        {

            Type parameterSelection = typeof(ParameterSelectionModule);
            moduleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = parameterSelection.Name,
                ModuleType = parameterSelection.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable
            });

            Type playerModule = typeof(PlayerModule);
            moduleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = playerModule.Name,
                ModuleType = playerModule.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable
            });

            Type headerModule = typeof(HeaderModule);
            moduleCatalog.AddModule(new ModuleInfo
            {
                ModuleName = headerModule.Name,
                ModuleType = headerModule.AssemblyQualifiedName,
                InitializationMode = InitializationMode.WhenAvailable
            });

        }

        private void RegisterViews()
        {
        }

        private void LoadModules()
        {
        }

        /// <summary>
        /// Lazily yields each DLL in the base directory that loads as a managed assembly, then the
        /// entry assembly last. A file that throws on load, such as a native library, is skipped
        /// with a console note and does not stop composition.
        /// </summary>
        private IEnumerable<Assembly> GetAssemblies()
        {

            string[] dlls = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll");

            foreach (string dll in dlls)
            {

                Assembly assembly = null;
                try
                {
                    assembly = Assembly.LoadFile(dll);
                }
                catch
                {
                    Console.WriteLine("assembly failed (Expected For Now)");
                }

                if (assembly != null)
                {
                    yield return assembly;
                }

                assembly = null;

            }

            yield return Assembly.GetEntryAssembly();
        }
    }


}
