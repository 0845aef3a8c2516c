/*
 * Replaces NLog's whole configuration in code with one file target in the add-in's data folder,
 * taking every logger at Debug level and above.
 */
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using BranoVio.Persistence;

namespace BranoVio.Infrastructure.Logging
{
    public static class NLogConfigurator
    {
        /// <summary>Logs into BranoVio.log in the add-in's data folder.</summary>
        public static void Configure()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget
            {
                FileName = Path.Combine(SettingsStore.DataFolder, "BranoVio.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}"
            };
            config.AddTarget("file", file);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, file));
            LogManager.Configuration = config;
            // Logged after the assignment, so this first line already goes to the new file.
            LogManager.GetCurrentClassLogger().Info("Logging configured");
        }
    }
}
