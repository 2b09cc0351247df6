// Stand-in for the host program's SDK: the in-memory front's log and integration folders, written from the plug-in's calls.
using System;
using System.IO;

namespace Resto.Front.Api.StandIn
{
    /// <summary>Appends "[yyyy-MM-dd HH:mm:ss,fff] LEVEL message" lines to the plug-in's log, in the folder where the plug-in looks for it.</summary>
    public class Log : ILog
    {
        private static readonly object sync = new object();
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Logs");
        public static readonly string FilePath = Path.Combine(Folder, "plugin-ObdatecQrPayment.log");

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            lock (sync)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}] {level,-5} {message}{Environment.NewLine}");
            }
        }
    }

    /// <summary>Configs and data folders under a root folder (by default a new one in the temporary folder).</summary>
    public class Integration : IIntegrationService
    {
        public readonly string Root;

        public Integration(string root = null)
        {
            Root = root ?? Path.Combine(Path.GetTempPath(), "front-stand-in", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GetConfigsDirectoryPath());
            Directory.CreateDirectory(GetDataStorageDirectoryPath());
        }

        public string GetConfigsDirectoryPath() => Path.Combine(Root, "Configs");
        public string GetDataStorageDirectoryPath() => Path.Combine(Root, "Data");
        public string ApplicationVersion { get; set; }
        public string GetApplicationVersion() => ApplicationVersion;
    }
}
