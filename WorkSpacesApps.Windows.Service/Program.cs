/*
 * Configures logging, then runs a Windows service host whose only hosted worker is
 * WindowsBackgroundService, which gets the singleton AutoUpdateService from the container.
 */
using System;
using System.IO;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using WorkSpacesApps.Windows.Service;

var exeLocation = AppContext.BaseDirectory;
var workSpacesAppsDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Amazon Web Services, Inc", "Amazon WorkSpaces Applications", "Data");
// Set in the process environment before log4net is configured and before the host is built, so
// anything read later in this process can resolve it.
Environment.SetEnvironmentVariable("WorkSpacesAppsDir", workSpacesAppsDataDir);
var l4nrepo = LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly());
log4net.Config.XmlConfigurator.Configure(l4nrepo, new FileInfo(Path.Combine(exeLocation, "Log4Net.config")));

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "Amazon WorkSpaces Applications Service";
});

LoggerProviderOptions.RegisterProviderOptions<
    EventLogSettings, EventLogLoggerProvider>(builder.Services);

builder.Services.AddSingleton<AutoUpdateService>();
builder.Services.AddHostedService<WindowsBackgroundService>();

var host = builder.Build();
// Blocks until the host shuts down.
host.Run();
