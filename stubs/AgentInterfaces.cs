// Stand-in for the agent's interfaces: the agent itself, the plug-in roles the policy manager looks
// for (policy receivers and modifiers, device manager, REST manager) and the REST request model.
// Only the members the policy manager calls are here.

using System;
using System.Collections.Generic;
using System.Net;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;

namespace Torritix.Genoa.Agent.Interfaces
{
    /// <summary>
    /// The agent a plug-in runs in.
    /// </summary>
    public interface IAgent
    {
        string AgentDataDirectory { get; }
        AgentState State { get; }
        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);
        /// <summary>The first plug-in of the given type, or null.</summary>
        object FindPluginByType(Type type);
        /// <summary>Every plug-in of the given type.</summary>
        IEnumerable<object> FindPluginsByType(Type type);
        /// <summary>The plug-in whose Guid matches the id, or null.</summary>
        object FindPluginById(string id);
        void NotifyPluginStateChanged();
    }

    /// <summary>
    /// A plug-in that receives its policy from the policy manager.
    /// </summary>
    public interface IReceivesPolicy
    {
        bool IsValid(PluginPolicy policy);
        void OnSetPolicies(object newPolicies, bool forceApply = false);
    }

    /// <summary>
    /// A plug-in that changes the policies before they are handed out.
    /// </summary>
    public interface IModifiesPolicy
    {
        bool ModifyPolicies(List<PluginPolicy> policies);
        void RegisterForPolicyModifications(Action policyModificationCallback);
    }

    public interface IDeviceManager
    {
        bool IsRegistered { get; }
        string BaseUri { get; set; }
    }

    public interface IRestManager
    {
        /// <summary>Sends the request and waits for the answer; false when it could not be sent.</summary>
        bool QueueRequestSync(AgentRestRequest request);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    /// <summary>
    /// A request to the back-end server and, once sent, its answer.
    /// </summary>
    public class AgentRestRequest
    {
        public string EventId { get; set; }
        public string Tag { get; set; }
        public RestSharp.Method RestMethod { get; set; }
        public string Payload { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Content { get; set; }
    }
}
