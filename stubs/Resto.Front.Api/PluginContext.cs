// Stand-in for the host program's SDK: the plug-in's entry point to the front program, written from the plug-in's calls.
using System;

namespace Resto.Front.Api
{
    /// <summary>What the front hands the plug-in; the stand-in front or a test sets it up.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        public static void Setup(IOperationService operations, INotificationService notifications, ILog log, IIntegrationService integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
        }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
        string GetApplicationVersion();
    }

    /// <summary>The value of a notification that carries no data.</summary>
    public sealed class VoidValue
    {
    }
}
