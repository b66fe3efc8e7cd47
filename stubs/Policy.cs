// Stand-in for the agent's common policy library: the policy request and response models, the
// policy manager's own policy and its validation, the plug-in data store (a folder of JSON files
// under the agent's data folder, standing in for the framework's secure store: not encrypted) and
// the schema validator. JSchema stands in for Json.NET Schema (AGPL or paid, not used here) and
// hands validation on to NJsonSchema. Only the members the policy manager calls are here.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;

namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    /// <summary>
    /// Asks the server for the policy of every plug-in in the agent that receives policies.
    /// </summary>
    public class PolicyRequest
    {
        public PolicyRequest(IAgent agent, ILog log)
        {
            PolicySpecs = agent.FindPluginsByType(typeof(IReceivesPolicy)).OfType<IAgentPlugin>()
                .Select(plugin => new PolicySpec { PluginId = plugin.GetAgentPluginInfo().PluginGuid.ToString("B").ToUpperInvariant() })
                .ToList();
            log?.Debug($"{nameof(PolicyRequest)}: Asking for the policies of {PolicySpecs.Count} plug-ins.");
        }

        public List<PolicySpec> PolicySpecs { get; }
    }

    public class PolicySpec
    {
        public string PluginId { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels
{
    /// <summary>
    /// One plug-in's policy: its own JSON in <see cref="Policy"/>.
    /// </summary>
    public class PluginPolicy
    {
        public string PluginId { get; set; }
        public string PolicyVersion { get; set; }
        public long PolicyIteration { get; set; }
        public string Policy { get; set; }
    }

    /// <summary>
    /// The server's answer to a policy request.
    /// </summary>
    public class PolicyResponse
    {
        public PolicyResponse()
        {
        }

        public PolicyResponse(List<PluginPolicy> pluginPolicies)
        {
            PluginPolicies = pluginPolicies;
        }

        public string Version { get; set; } = "1.0";
        public List<PluginPolicy> PluginPolicies { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Policy.PolicyManager
{
    /// <summary>
    /// The policy manager's own policy, version 1.0.
    /// </summary>
    public class PolicyManagerPolicy_V1
    {
        /// <summary>The back-end to talk to: a key into <see cref="PolicyManagerPolicyManagement.UrlMap"/>.</summary>
        public string BaseUri { get; set; }
    }

    /// <summary>
    /// Validates the policy manager's policy and maps its back-end names to base URIs.
    /// </summary>
    public sealed class PolicyManagerPolicyManagement
    {
        private static readonly object InstanceLock = new object();
        private static PolicyManagerPolicyManagement instance;
        private readonly ILog log;

        private PolicyManagerPolicyManagement(ILog log)
        {
            this.log = log;
        }

        /// <summary>
        /// Back-end names to base URIs; every entry points at this machine.
        /// </summary>
        public Dictionary<string, string> UrlMap { get; } = new Dictionary<string, string>
        {
            ["Production"] = "http://localhost:5000/",
            ["Staging"] = "http://localhost:5001/",
        };

        public static PolicyManagerPolicyManagement GetInstance(ILog log)
        {
            lock (InstanceLock)
            {
                return instance ??= new PolicyManagerPolicyManagement(log);
            }
        }

        /// <summary>
        /// The policy as the current policy version, or null when it is missing, of an unknown version or unreadable.
        /// </summary>
        public PolicyManagerPolicy_V1 ValidateAndMigrate(PluginPolicy policy)
        {
            if (string.IsNullOrWhiteSpace(policy?.Policy) || policy.PolicyVersion != "1.0")
            {
                log?.Error($"{nameof(ValidateAndMigrate)}: Policy is empty or of an unknown version '{policy?.PolicyVersion}'.");
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<PolicyManagerPolicy_V1>(policy.Policy);
            }
            catch (JsonException e)
            {
                log?.Error($"{nameof(ValidateAndMigrate)}: Policy is not readable: {e.Message}");
                return null;
            }
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public delegate bool PluginPolicyValidationCallback(PluginPolicy policy);

    /// <summary>
    /// Marks the cached data of a plug-in that receives policies.
    /// </summary>
    public interface IPolicyReceiverPluginData
    {
    }

    public interface IPluginDataUtility<T>
    {
        TResult ReadPluginData<TResult>(Func<T, TResult> read);
        void UpdatePluginData(Action<T> update);
        void SecureSavePluginCache();
    }

    /// <summary>
    /// Keeps a plug-in's cached data, loaded when constructed and saved under
    /// <see cref="PluginCacheIdentifier"/>, and any other data by name, one JSON file a name.
    /// </summary>
    public abstract class BasePluginDataUtility<T> : IPluginDataUtility<T> where T : class, new()
    {
        private readonly string storePath;
        private readonly T pluginData;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            Agent = agent;
            Log = log;
            storePath = Path.Combine(agent.AgentDataDirectory, "PluginData");
            pluginData = LoadData<T>(PluginCacheIdentifier) ?? new T();
        }

        protected IAgent Agent { get; }

        protected ILog Log { get; }

        protected object SyncObject { get; } = new object();

        protected abstract string PluginCacheIdentifier { get; }

        public TResult ReadPluginData<TResult>(Func<T, TResult> read)
        {
            lock (SyncObject)
            {
                return read(pluginData);
            }
        }

        public void UpdatePluginData(Action<T> update)
        {
            lock (SyncObject)
            {
                update(pluginData);
            }
        }

        public void SecureSavePluginCache()
        {
            lock (SyncObject)
            {
                SaveData(PluginCacheIdentifier, pluginData);
            }
        }

        protected void SaveData(string name, object data)
        {
            Directory.CreateDirectory(storePath);
            File.WriteAllText(DataPath(name), JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        /// <summary>
        /// The data saved under the name, or the default when there is none or it is unreadable.
        /// </summary>
        protected TData LoadData<TData>(string name)
        {
            try
            {
                return File.Exists(DataPath(name)) ? JsonConvert.DeserializeObject<TData>(File.ReadAllText(DataPath(name))) : default;
            }
            catch (JsonException e)
            {
                Log?.Error($"{nameof(LoadData)}: '{name}' is unreadable: {e.Message}");
                return default;
            }
        }

        protected void DeleteData(string name)
        {
            if (File.Exists(DataPath(name)))
            {
                File.Delete(DataPath(name));
            }
        }

        private string DataPath(string name) => Path.Combine(storePath, name + ".json");
    }

    public interface ISchemaValidator
    {
        /// <summary>Finds the schema of a type at a version; null when there is none.</summary>
        bool LookUpSchema(string name, string version, out JSchema schema);

        /// <summary>False, with the errors logged, for a missing schema or JSON that fails it.</summary>
        bool ValidateSchema(JObject json, JSchema schema, ILog log);
    }

    public class SchemaValidator : ISchemaValidator
    {
        private static readonly JSchema PolicyResponseSchema = JSchema.Parse(@"{
            ""type"": ""object"",
            ""required"": [""Version"", ""PluginPolicies""],
            ""properties"": {
                ""Version"": { ""type"": ""string"" },
                ""PluginPolicies"": {
                    ""type"": ""array"",
                    ""items"": {
                        ""type"": ""object"",
                        ""required"": [""PluginId"", ""PolicyVersion"", ""PolicyIteration"", ""Policy""],
                        ""properties"": {
                            ""PluginId"": { ""type"": ""string"" },
                            ""PolicyVersion"": { ""type"": ""string"" },
                            ""PolicyIteration"": { ""type"": ""integer"" },
                            ""Policy"": { ""type"": ""string"" }
                        }
                    }
                }
            }
        }");

        public bool LookUpSchema(string name, string version, out JSchema schema)
        {
            schema = name == nameof(PolicyResponse) && version == "1.0" ? PolicyResponseSchema : null;
            return schema != null;
        }

        public bool ValidateSchema(JObject json, JSchema schema, ILog log)
        {
            if (schema == null)
            {
                log?.Error($"{nameof(ValidateSchema)}: There is no schema to validate against.");
                return false;
            }

            IList<string> errors = schema.Validate(json);
            foreach (string error in errors)
            {
                log?.Error($"{nameof(ValidateSchema)}: {error}");
            }

            return errors.Count == 0;
        }
    }
}

namespace Newtonsoft.Json.Schema
{
    /// <summary>
    /// A JSON schema; validation is handed on to NJsonSchema.
    /// </summary>
    public class JSchema
    {
        private readonly NJsonSchema.JsonSchema schema;

        private JSchema(NJsonSchema.JsonSchema schema)
        {
            this.schema = schema;
        }

        public static JSchema Parse(string json) => new JSchema(NJsonSchema.JsonSchema.FromJsonAsync(json).GetAwaiter().GetResult());

        /// <summary>The errors of the JSON against this schema; none when it passes.</summary>
        public IList<string> Validate(JToken json) => schema.Validate(json).Select(error => error.ToString()).ToList();
    }
}
