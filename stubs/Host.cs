// Stand-ins for the host program and the agent's own plug-ins that the policy manager talks to:
// the agent (holds plug-ins over a data folder, starts and stops them and raises its events), the
// device manager (registration and base URI) and the REST manager, which answers for the back-end
// server with the text of a JSON file that the host names.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Torritix.Genoa.Agent.Host
{
    /// <summary>
    /// The agent: holds plug-ins, starts and stops them and raises events to the handlers registered for them.
    /// </summary>
    public sealed class AgentHost : IAgent
    {
        public const string SessionChangeEventId = "{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}";
        public const string DeviceRegisteredEventId = "{3FA57730-79B2-4BDB-9A3A-F986625C2EAB}";
        public const string PowerBroadcastEventId = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";

        private readonly List<object> plugins = new List<object>();
        private readonly Dictionary<string, List<EventHandler<EventManagerArgs>>> handlers = new Dictionary<string, List<EventHandler<EventManagerArgs>>>();
        private readonly ILog log = new ConsoleLog("AGENT");

        public AgentHost(string dataDirectory)
        {
            AgentDataDirectory = dataDirectory;
        }

        public string AgentDataDirectory { get; }

        public AgentState State { get; private set; } = AgentState.Offline;

        public void AddPlugin(object plugin)
        {
            plugins.Add(plugin);
        }

        public void Start()
        {
            log.Info($"Starting, data folder {AgentDataDirectory}");
            State = AgentState.Online;
            foreach (IAgentPlugin plugin in plugins.OfType<IAgentPlugin>())
            {
                plugin.Start();
            }
        }

        public void Stop()
        {
            log.Info("Stopping");
            foreach (IAgentPlugin plugin in plugins.OfType<IAgentPlugin>())
            {
                plugin.Stop();
            }

            State = AgentState.Offline;
        }

        public void RaiseEvent(string eventId, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs>[] registered;
            lock (handlers)
            {
                registered = handlers.TryGetValue(eventId, out var list) ? list.ToArray() : Array.Empty<EventHandler<EventManagerArgs>>();
            }

            log.Info($"Event {eventId} ({args.GetType().Name}) to {registered.Length} handler(s)");
            foreach (var handler in registered)
            {
                handler(this, args);
            }
        }

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventId, out var list))
                {
                    handlers[eventId] = list = new List<EventHandler<EventManagerArgs>>();
                }

                list.Add(handler);
            }
        }

        public void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (handlers)
            {
                if (handlers.TryGetValue(eventId, out var list))
                {
                    list.Remove(handler);
                }
            }
        }

        public object FindPluginByType(Type type) => FindPluginsByType(type).FirstOrDefault();

        public IEnumerable<object> FindPluginsByType(Type type) => plugins.Where(type.IsInstanceOfType).ToList();

        public object FindPluginById(string id)
        {
            return Guid.TryParse(id, out Guid guid)
                ? plugins.OfType<IAgentPlugin>().FirstOrDefault(plugin => plugin.GetAgentPluginInfo().PluginGuid == guid)
                : null;
        }

        public void NotifyPluginStateChanged()
        {
            log.Debug("A plug-in's state changed");
        }
    }

    /// <summary>
    /// The device manager: not registered until the host registers the device.
    /// </summary>
    public sealed class DeviceManager : IDeviceManager
    {
        private readonly ILog log = new ConsoleLog("DEVICE");
        private string baseUri;

        public bool IsRegistered { get; set; }

        public string BaseUri
        {
            get => baseUri;
            set
            {
                baseUri = value;
                log.Info($"BaseUri set to {value}");
            }
        }
    }

    /// <summary>
    /// The REST manager: the back-end server's answer to every request is status 200 with the text
    /// of the answer file; when that file is missing, the request fails.
    /// </summary>
    public sealed class RestManager : IRestManager
    {
        private readonly string answerFile;
        private readonly ILog log = new ConsoleLog("REST");

        public RestManager(string answerFile)
        {
            this.answerFile = answerFile;
        }

        public bool QueueRequestSync(AgentRestRequest request)
        {
            log.Info($"{request.RestMethod} {request.EventId} {request.Tag}: {request.Payload}");
            if (!File.Exists(answerFile))
            {
                log.Warning($"No answer: {answerFile} is missing");
                return false;
            }

            request.StatusCode = HttpStatusCode.OK;
            request.Content = File.ReadAllText(answerFile);
            return true;
        }
    }
}
