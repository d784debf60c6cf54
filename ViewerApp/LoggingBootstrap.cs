using System;
using System.IO;
using System.Reflection;
using log4net.Config;

namespace ViewerApp
{
    // Runs once, before Main(), when appstreamclient.dll is first loaded.
    // Loads :ViewerApp's Log4Net.config
    //
    // On failure, the log4net will continue with whatever logging configuration is already in
    // place. Early-startup errors will not be logged but the application will still run.
    //
    // This exists because chained SplashWindows log before any startup code has been
    // executed, so in an application such as the Viewer, they would end up in :LegacyViewerApp's
    // log configuration instead of :ViewerApp.

    internal static class LoggingBootstrap
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            try
            {
                // Resolved against the application base directory, so the working directory does
                // not change which config file is found.
                string configPath = Path.Combine(AppContext.BaseDirectory, "Log4Net.config");
                // Configures only the repository of this assembly; other repositories keep their
                // own configuration.
                var logRepo = log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly());
                XmlConfigurator.Configure(logRepo, new FileInfo(configPath));
            }
            catch
            {
                // Swallow any exception to allow Main to continue
            }
        }
    }
}
