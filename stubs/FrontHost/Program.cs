// The example host: it stands in for the point-of-sale front program that loads the plug-in, and does
// the host's part and no more. It sets up the stand-in front (stubs/Resto.Front.Api) from its seed,
// points the plug-in's settings at the cloud stand-in (stubs/CloudServer), creates the plug-in as the
// host does, waits for Enter and disposes it.
// Run: mono stubs/FrontHost/bin/Debug/net48/FrontHost.exe [cloud stand-in URL, default http://cloud.test:5080]
using System;
using System.Configuration;
using Resto.Front.Api.StandIn;
using Plugin = Resto.Front.Api.ZenbeNo.ZenbeNo;

namespace FrontHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var cloud = args.Length > 0 ? args[0].TrimEnd('/') : "http://cloud.test:5080";
            var settings = (ApplicationSettingsBase)typeof(Plugin).Assembly.GetType("Resto.Front.Api.ZenbeNo.Properties.Settings")
                .GetProperty("Default").GetValue(null);
            settings["websocket_server"] = settings["saved_websocket_server"] = "ws" + cloud.Substring(4);
            settings["cloudSettings_Url"] = settings["telegram_api_url"] = cloud;
            StandInFront.Seed((string)settings["pin"]);

            Plugin plugin;
            try
            {
                plugin = new Plugin();
            }
            catch (Exception e) when (Type.GetType("Mono.Runtime") != null)
            {
                Console.WriteLine("Under Mono the plug-in's constructor stops at its first line, InitializeUiDispatcher: " +
                                  $"WPF's Application is needed and Mono has no PresentationFramework ({e.GetType().Name}: {e.Message}).");
                Console.WriteLine("Here the jobs are run by the tests: dotnet test ZenbeNo.sln");
                return 1;
            }

            Console.WriteLine("The plug-in is loaded. Press Enter to unload it.");
            Console.ReadLine();
            plugin.Dispose();
            return 0;
        }
    }
}
