// Stand-in for the agent's common plug-in library: the base plug-in with its process loop, the
// plug-in lookup, the inventory notifier (the inventory plug-in is the agent's: this one writes
// each notification to the log) and the policy manager's own interface. Only the members the
// policy manager calls are here.

using System;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// Base of an agent plug-in: starting calls <see cref="OnPluginStarting"/>, then runs
    /// <see cref="OnPluginProcess"/> on its own thread, pass after pass, waiting on
    /// <see cref="WakeUpEvent"/> or a short time-out between passes, until stopped.
    /// </summary>
    public abstract class BaseAgentPlugin : IAgentPlugin
    {
        private static readonly TimeSpan ProcessInterval = TimeSpan.FromSeconds(10);

        private Thread processThread;
        private volatile bool stopping;

        protected BaseAgentPlugin(IAgent agent, string logName)
        {
            Agent = agent;
            Log = new ConsoleLog(logName);
        }

        protected IAgent Agent { get; }

        protected ILog Log { get; }

        /// <summary>
        /// Set to run the next pass of the process loop at once.
        /// </summary>
        protected AutoResetEvent WakeUpEvent { get; } = new AutoResetEvent(false);

        protected string PluginFileVersion => FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion;

        protected abstract string PluginDescription { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        protected abstract void OnPluginStarting();

        protected abstract void OnPluginProcess();

        protected abstract void OnPluginStopping();

        public void Start()
        {
            stopping = false;
            OnPluginStarting();
            processThread = new Thread(() =>
            {
                while (!stopping)
                {
                    OnPluginProcess();
                    WakeUpEvent.WaitOne(ProcessInterval);
                }
            })
            { IsBackground = true };
            processThread.Start();
        }

        public void Stop()
        {
            stopping = true;
            WakeUpEvent.Set();
            processThread?.Join();
            OnPluginStopping();
        }
    }

    /// <summary>
    /// Ids and API versions of the agent's plug-ins.
    /// </summary>
    public static class PluginLookup
    {
        public static class PolicyManager
        {
            public static readonly Guid Guid = new Guid("{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}");
            public const string ApiVersion = "1.0";
        }
    }

    /// <summary>
    /// Tells the inventory plug-in of a plug-in's info and policy; this stand-in writes each
    /// notification to the plug-in's log.
    /// </summary>
    public class InventoryNotifier
    {
        private readonly string pluginId;
        private readonly Func<ILog> getLog;

        public InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginId, Func<ILog> getLog)
        {
            this.pluginId = pluginId;
            this.getLog = getLog;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification)
        {
            getLog()?.Info($"Inventory notified by {pluginId}: {notification.type} {JsonConvert.SerializeObject(notification.NotificationPayload)}");
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum InventoryNotificationType
    {
        PluginInfo,
        PolicyUpdate,
    }

    public class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }
        public object NotificationPayload { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IPolicyManager
    {
        /// <summary>The stored policy of the given plug-in.</summary>
        PluginPolicy FindPluginPolicyById(Guid id);
    }
}
