using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.WebSocket;
using Xunit;
using Entry = Resto.Front.Api.ZenbeNo.ZenbeNo;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>
    /// The plug-in's services as ZenbeNo.InitServices creates and joins them, on the stand-in front.
    /// The entry class's constructor needs WPF, so the harness runs its InitServices on an instance
    /// made without it and disposes the services the way ZenbeNo.Dispose does.
    /// </summary>
    internal sealed class PluginHarness : IDisposable
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly Entry entry;

        public StandInFront Front { get; }

        /// <summary>
        /// Starts from the default settings, pointed at the cloud stand-in; configure may change
        /// them before the services start. The payment types are registered as the constructor does.
        /// </summary>
        public PluginHarness(CloudServerFixture cloud, bool mainTerminal = true, Action<PluginSettings> configure = null)
        {
            PluginSettings.Default.Reset();
            cloud.PointPluginSettings();
            configure?.Invoke(PluginSettings.Default);
            Front = StandInFront.Seed(PluginSettings.Default.pin);
            if (!mainTerminal)
                Front.Use(Front.SecondTerminal);
            entry = InitServices();
            var subscriptions = (Stack<IDisposable>)typeof(Entry).GetField("subscriptions", Private).GetValue(entry);
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new ObdatecPaymentProcessor()));
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new ObdatecDiscountPaymentProcessor()));
        }

        /// <summary>ZenbeNo's own InitServices, on an instance made without the constructor.</summary>
        private static Entry InitServices()
        {
            var entry = (Entry)FormatterServices.GetUninitializedObject(typeof(Entry));
            typeof(Entry).GetField("subscriptions", Private).SetValue(entry, new Stack<IDisposable>());
            typeof(Entry).GetMethod("InitServices", Private).Invoke(entry, null);
            return entry;
        }

        /// <summary>A service that InitServices created, by its field name in ZenbeNo.</summary>
        public T Service<T>(string field) => (T)typeof(Entry).GetField(field, Private).GetValue(entry);

        public CommandHandlerFactory Commands => Service<CommandHandlerFactory>("commandHandlerFactory");

        /// <summary>Runs one websocket command through its handler and returns the result as JSON.</summary>
        public JObject Run(string pluginMethod, object data) => Run(pluginMethod, data, Guid.NewGuid());

        public void Dispose()
        {
            var subscriptions = (Stack<IDisposable>)typeof(Entry).GetField("subscriptions", Private).GetValue(entry);
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// The services of another terminal of main's front, as InitServices creates them there, with
        /// the settings as they stand; PluginContext goes back to the main terminal afterwards.
        /// </summary>
        public PluginHarness(PluginHarness main, Terminal terminal)
        {
            Front = main.Front;
            Front.Use(terminal);
            try
            {
                entry = InitServices();
            }
            finally
            {
                Front.Use(Front.MainTerminal);
            }
        }

        /// <summary>Runs one websocket command under the given request id: the key by which a repeated request is known.</summary>
        public JObject Run(string pluginMethod, object data, Guid id)
        {
            var request = new WebSocketRequest { id = id, pluginMethod = pluginMethod, data = JObject.FromObject(data) };
            var result = Commands.GetHandler(request).Handle(request).GetAwaiter().GetResult();
            return JObject.Parse(JsonConvert.SerializeObject(result, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }
}
