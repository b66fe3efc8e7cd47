/*
 * Hosts the policy-manager plug-in in an AgentHost rooted at a fresh temporary folder or a given
 * one, next to a DeviceManager, an optional RestManager that answers from answer.json, and any
 * extra plug-ins, then starts the host. All console output goes into one shared synchronized
 * buffer set up once per process, and each harness keeps only the text written after its own start
 * mark. Tests drive the plug-in by writing answer files and raising registration and session
 * events. They then poll the log with WaitFor, or call Settle to block until a running pass ends.
 * Receiver, Server and Modifier are small plug-in types that tests pass in as extra plug-ins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.PolicyManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PolicyManager.Tests
{
    /// <summary>
    /// Joins the plug-in to the agent stand-in as example/ does and reads the console log.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        /// <summary>
        /// The plug-in Guid in braced, upper-case form, which is the PluginId text that Own puts on
        /// the plug-in's own policy.
        /// </summary>
        public static readonly string OwnId = PluginLookup.PolicyManager.Guid.ToString("B").ToUpperInvariant();

        private static readonly StringWriter Output = new StringWriter();
        /// <summary>
        /// The synchronized wrapper locks itself on each write, so code that locks SyncOutput reads
        /// the buffer with no write in between.
        /// </summary>
        private static readonly TextWriter SyncOutput = TextWriter.Synchronized(Output);

        public readonly string Folder;
        public readonly string AnswerFile;
        public readonly AgentHost Agent;
        public readonly DeviceManager Device = new DeviceManager();
        public readonly PolicyManagerPlugin Plugin;
        private readonly int mark;
        private bool stopped;

        static Harness()
        {
            // Set once for the whole process, so every harness, and every thread of the plug-in,
            // writes into the same Output.
            Console.SetOut(SyncOutput);
        }

        /// <summary>
        /// Plug-ins are added in a fixed order: the device, the REST manager unless restManager is
        /// false, the extra plugins, and the policy manager last. The registered flag is set before
        /// Start, so the first pass already sees the device state.
        /// </summary>
        public Harness(string folder = null, bool registered = false, bool restManager = true, params object[] plugins)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory().FullName;
            // Only a path: the file exists once Answer writes it, and the RestManager is given
            // this path to answer from.
            AnswerFile = Path.Combine(Folder, "answer.json");
            Agent = new AgentHost(Folder);
            Device.IsRegistered = registered;
            Agent.AddPlugin(Device);
            if (restManager)
            {
                Agent.AddPlugin(new RestManager(AnswerFile));
            }

            foreach (object plugin in plugins)
            {
                Agent.AddPlugin(plugin);
            }

            Plugin = new PolicyManagerPlugin(Agent);
            Agent.AddPlugin(Plugin);
            lock (SyncOutput)
            {
                // Taken after every plug-in is added but before Start, so Log holds everything
                // Start writes and nothing from earlier harnesses.
                mark = Output.GetStringBuilder().Length;
            }

            Agent.Start();
        }

        public string Log
        {
            get
            {
                lock (SyncOutput)
                {
                    return Output.ToString().Substring(mark);
                }
            }
        }

        /// <summary>
        /// For example, DataFile("ValidPolicyResponse") gives
        /// Folder/PluginData/ValidPolicyResponse.json.
        /// </summary>
        public string DataFile(string name) => Path.Combine(Folder, "PluginData", name + ".json");

        public static PluginPolicy Policy(object id, string policy, long iteration = 1, string version = "1.0")
        {
            // id goes through ToString, so a Guid gives its default lower-case form without
            // braces, unlike OwnId.
            return new PluginPolicy { PluginId = id.ToString(), PolicyVersion = version, PolicyIteration = iteration, Policy = policy };
        }

        public static string Response(params PluginPolicy[] policies) => JsonConvert.SerializeObject(new PolicyResponse(policies.ToList()));

        /// <summary>
        /// For example, Own("Staging", 5) gives PluginId OwnId, version 1.0, iteration 5 and policy
        /// {"BaseUri":"Staging"}; baseUri is inserted as is.
        /// </summary>
        public static PluginPolicy Own(string baseUri, long iteration = 1) => Policy(OwnId, $"{{\"BaseUri\":\"{baseUri}\"}}", iteration);

        /// <summary>
        /// Overwrites any earlier answer, so the next fetch sees only these policies.
        /// </summary>
        public void Answer(params PluginPolicy[] policies) => File.WriteAllText(AnswerFile, Response(policies));

        public void Register()
        {
            // Set before the event is raised, so handlers that check the device already find it
            // registered.
            Device.IsRegistered = true;
            Agent.RaiseEvent(AgentHost.DeviceRegisteredEventId, new EventManagerArgs());
        }

        public void Session(SessionChangeEventType reason)
        {
            Agent.RaiseEvent(AgentHost.SessionChangeEventId, new SessionChangeEventArgs { Description = (1, reason) });
        }

        /// <summary>
        /// Regex.Escape makes the text match literally; the count is of non-overlapping matches in
        /// this harness's log only.
        /// </summary>
        public int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

        public void WaitFor(Func<bool> condition, string what)
        {
            // Polls up to 200 times 50 ms, about ten seconds, then checks once more so that a
            // condition turning true at the last moment still passes; on failure the message
            // carries the whole log.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            Assert.True(condition(), $"Timed out waiting for {what}. Log:\n{Log}");
        }

        public void WaitForLog(string text, int count = 1) => WaitFor(() => Count(text) >= count, text);

        /// <summary>
        /// Waits until the process pass under way has ended: it holds the lock GetAgentPluginInfo takes.
        /// </summary>
        public void Settle() => Plugin.GetAgentPluginInfo();

        public void Stop()
        {
            // The flag makes Stop idempotent, so Dispose after an explicit Stop does not stop the
            // host twice.
            if (!stopped)
            {
                stopped = true;
                Agent.Stop();
            }
        }

        public void Dispose() => Stop();
    }

    /// <summary>
    /// A plug-in of the agent that receives policies.
    /// </summary>
    internal sealed class Receiver : IAgentPlugin, IReceivesPolicy
    {
        private readonly Func<PluginPolicy, bool> isValid;

        public Receiver(Guid id, Func<PluginPolicy, bool> isValid = null)
        {
            Id = id;
            // With no check given, every policy is reported valid.
            this.isValid = isValid ?? (policy => true);
        }

        public Guid Id { get; }

        public ConcurrentQueue<object> Received { get; } = new ConcurrentQueue<object>();

        public AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo { PluginGuid = Id };

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public bool IsValid(PluginPolicy policy) => isValid(policy);

        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            // Logs the Policy text for a PluginPolicy and the object itself for anything else,
            // then queues it for the test to inspect.
            Console.WriteLine($"Receiver {Id} got {(newPolicies as PluginPolicy)?.Policy ?? newPolicies}");
            Received.Enqueue(newPolicies);
        }
    }

    /// <summary>
    /// The agent's REST manager, for a test that needs the server to answer a status other than 200;
    /// with no content, the request fails.
    /// </summary>
    internal sealed class Server : IRestManager
    {
        public string Content { get; set; }

        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

        public bool QueueRequestSync(AgentRestRequest request)
        {
            // Each request gets the set status and content; a null Content makes the call return
            // false.
            request.StatusCode = Status;
            request.Content = Content;
            return Content != null;
        }
    }

    /// <summary>
    /// A plug-in of the agent that modifies policies.
    /// </summary>
    internal sealed class Modifier : IModifiesPolicy
    {
        private readonly Func<List<PluginPolicy>, bool> modify;

        public Modifier(Func<List<PluginPolicy>, bool> modify)
        {
            this.modify = modify;
        }

        public Action Callback { get; private set; }

        public bool ModifyPolicies(List<PluginPolicy> policies) => modify(policies);

        /// <summary>
        /// Keeps the plug-in's callback so a test can invoke it to signal that policies were
        /// modified.
        /// </summary>
        public void RegisterForPolicyModifications(Action policyModificationCallback) => Callback = policyModificationCallback;
    }
}
