using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Newtonsoft.Json;
using Torritix.Genoa.Agent.Plugin.PolicyManager.Interfaces;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    /// <summary>
    /// Provides methods to persistently store and retrieve JSON policies provided by the Torritix backend.
    /// </summary>
    public sealed class PolicyManagerDataUtility : BasePluginDataUtility<PolicyManagerData>, IPolicyManagerDataUtility, IPolicyDumpUtilities
    {
        #region Members

        /// <summary>
        /// Maps a plugin ID to a callback that is used to validate a given policy for that plugin.
        /// </summary>
        private readonly Dictionary<Guid, PluginPolicyValidationCallback> pluginPolicyValidators;

        /// <summary>
        /// Maps a plugin ID to a policy which has been validated and is to be vended out to the plugin it is intended for.
        /// </summary>
        private readonly Dictionary<Guid, PluginPolicy> pluginPolicies;

        /// <summary>
        /// Directory into which policy dump files are written.
        /// </summary>
        private readonly string policyDumpPath;
        #endregion

        #region Properties

        /// <summary>
        /// A <see cref="PolicyResponse"/> instance representing the last known good policy response received from the
        /// backend. If none have been received this value will be null.
        /// </summary>
        public PolicyResponse ValidPolicyResponse
        {
            // Builds a new response on every read, so callers get a snapshot rather than the live
            // dictionary; null stands for both "no policies" and "only null entries".
            get
            {
                // Provide thread protection: the dictionary is read while other threads update it
                lock (SyncObject)
                {
                    // Do we have any policies?
                    if (pluginPolicies.Any())
                    {
                        // We know we have some policies, but just make sure they are populated with valid policy objects first before we use them
                        var validPolicyEntries = pluginPolicies.Values.Where(policy => policy != null)?.ToList();
                        // Returning null instead of an empty response lets SecureSavePolicyStore skip
                        // writing an empty cache.
                        if (validPolicyEntries != null && validPolicyEntries.Any())
                        {
                            // Return the list
                            return new PolicyResponse(validPolicyEntries);
                        }
                    }
                }

                // If we got this far then there were no valids for us to use
                return null;
            }
        }

        /// <summary>
        /// Human readable identifier for the Policy Management Plugin to the extent possible.
        /// </summary>
        protected override string PluginCacheIdentifier => "Policy Management Plugin";

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new instance of the <see cref="PolicyManagerDataUtility"/> class.
        /// </summary>
        public PolicyManagerDataUtility(
            IAgent p_agent,
            ILog p_log) : base(p_agent, p_log)
        {
            // Initialize the policy dump path
            policyDumpPath = Path.Combine(Agent.AgentDataDirectory, @"Policy");

            // Make sure the target directory is really a directory and create if necessary
            if (!Directory.Exists(this.policyDumpPath))
            {
                // Created up front so DumpPolicyStoreToFile can write without checking; a failure
                // here fails construction.
                Directory.CreateDirectory(this.policyDumpPath);
            }

            // Initialize hash containers
            pluginPolicies = new Dictionary<Guid, PluginPolicy>();

            // Create a dictionary which maps a plugin ID to a callback which validates the policy for that plugin. 
            pluginPolicyValidators =
                Agent?.FindPluginsByType(typeof(IReceivesPolicy))?.OfType<IAgentPlugin>()
                    ?.Where(plugin => plugin?.GetAgentPluginInfo()?.PluginGuid is Guid)
                    ?.ToDictionary(
                        plugin => plugin.GetAgentPluginInfo().PluginGuid,
                        plugin => new PluginPolicyValidationCallback(((IReceivesPolicy)plugin).IsValid));

            // If we don't have any policy-receiving plugins then we are useless
            if (pluginPolicyValidators?.Any() != true)
            {
                // Every policy is checked against these validators, so with none the store could
                // never accept anything.
                throw new ApplicationException("Failed to discover any policy-receiving plugins.");
            }

            // Load previously stored policies if possible
            SecureLoadPolicyStore();
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Gets or sets the stored policy for the given plugin ID. Setting a policy causes it to be validated by the plugin it
        /// is intended for, and an <see cref="InvalidDataException"/> is thrown if the policy is null or invalid.
        /// </summary>
        public PluginPolicy this[Guid pluginId]
        {
            // A missing ID throws KeyNotFoundException; TryGetPolicy relies on that to report
            // false.
            get
            {
                // Provide thread protection
                lock (SyncObject)
                {
                    // The dictionary is not thread-safe, so reads take the same lock as writes.
                    return pluginPolicies[pluginId];
                }
            }
            // Validation runs outside the lock, so a slow plugin validator does not block readers.
            set
            {
                // Refuse to store a missing policy
                if (value == null)
                {
                    // Rejecting null here keeps null entries out of the store, although
                    // ValidPolicyResponse still filters them.
                    throw new InvalidDataException($"Plugin '{pluginId}' policy is null.");
                }

                // Let the owning plugin validate the policy
                if (!pluginPolicyValidators[pluginId].Invoke(value))
                {
                    // An unknown plugin ID throws KeyNotFoundException from the validator lookup
                    // instead of this exception.
                    throw new InvalidDataException($"Invalid policy for plugin '{pluginId}'");
                }

                // Provide thread protection
                lock (SyncObject)
                {
                    // Replaces any earlier policy for the plugin; only the latest accepted one is
                    // kept.
                    pluginPolicies[pluginId] = value;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tries to load a <see cref="PluginPolicy"/> for a given plugin ID. This method will return a non-null policy
        /// (assuming it is storing one) and will return true if it is stored. If this method returns false the policy
        /// will be null and the policy store is not storing a policy for the given plugin ID.
        /// </summary>
        public bool TryGetPolicy(Guid pluginId, out PluginPolicy policy)
        {
            // Initialize for safety
            policy = null;

            // Any failure, not just a missing entry, is reported as false with policy left null.
            try
            {
                // Actually retrieve the policy from the store
                policy = this[pluginId];

                // Something was found
                return true;
            }
            catch
            {
                // Nothing was found this is not neccessarily an error but is rare.
                Log?.Warning($"{nameof(TryGetPolicy)}: Policy store did not contain a policy for plugin '{pluginId}'");
                // Callers cannot tell a missing policy from another error; both return false.
                return false;
            }
        }

        /// <summary>
        /// Updates the currently stored policy for the given plugin ID. This method will cause the policy to be validated, and will return
        /// false if the policy does not pass validation. This method will return true if the policy is accepted as valid.
        /// </summary>
        public bool TryUpdatePolicyStore(Guid pluginId, PluginPolicy policy)
        {
            // Catches null, invalid, unknown-plugin and validator exceptions alike, so this never
            // throws.
            try
            {
                // Actually update the store
                this[pluginId] = policy;

                // If we get this far we accepted the update
                return true;
            }
            catch
            {
                // The policy store rejected the proposed policy
                Log?.Error($"{nameof(TryUpdatePolicyStore)}: Policy store refused to accept plugin '{pluginId}' policy.");
                // A rejected update leaves the previously stored policy for that plugin unchanged.
                return false;
            }
        }

        /// <summary>
        /// Saves the currently stored plugin policies to secure storage.
        /// </summary>
        public void SecureSavePolicyStore()
        {
            // Errors are logged and swallowed, so callers cannot tell whether the save succeeded.
            Log?.Info($"SecureSavePolicyStore: Saving plugin policies to secure storage...");

            // The lock keeps the check and the save on the same contents, since
            // ValidPolicyResponse is rebuilt on each read.
            try
            {
                // Provide thread protection
                lock (SyncObject)
                {
                    // Check if we have anything to save off
                    if (null == ValidPolicyResponse)
                    {
                        // Notify that we are skipping since there are no policies so we know why no file is saved off
                        Log?.Info($"{nameof(SecureSavePolicyStore)}: There are no policies to cache.");
                        // When nothing is valid, the earlier cached file is kept rather than
                        // overwritten.
                        return;
                    }

                    // Save this data off
                    SaveData(nameof(ValidPolicyResponse), ValidPolicyResponse);
                }
            }
            catch (Exception ex)
            {
                // Doesn't need an Event; caller has responsibility to self do it
                Log?.Error($"SecureSavePolicyStore: Failed to save plugin policies to secure storage: {ex.Message}");
                // The stack trace is logged at trace level only, to keep the error log short.
                Log?.Trace($"SecureSavePolicyStore: Stack Trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Loads plugin policy data from secure storage. Policies which are successfully restored will be inputted to the runtime policy hash.
        /// </summary>
        private void SecureLoadPolicyStore()
        {
            // Runs from the constructor; any failure leaves the store empty rather than failing
            // construction.
            try
            {
                // Entries are checked one by one, so one bad cached policy does not discard the
                // rest.
                Log?.Info($"SecureLoadPolicyStore: Loading plugin policies from secure storage...");

                // Provide thread protection
                lock (SyncObject)
                {
                    // Get the latest cached policy
                    var latestPolicyResponse = LoadData<PolicyResponse>(nameof(ValidPolicyResponse));

                    // If there is nothing, skip
                    if (latestPolicyResponse?.PluginPolicies?.Any() != true)
                    {
                        // A missing, empty or unreadable cache all end up here as nothing to
                        // restore.
                        Log?.Info($"{nameof(SecureLoadPolicyStore)}: There are no policies to restore from secure storage.");
                        return;
                    }

                    // Enumerate plugin policies loaded and select ones which are valid
                    foreach (var pluginPolicy in latestPolicyResponse.PluginPolicies)
                    {
                        // Make sure that the plugin ID is properly formatted as a Guid
                        if (Guid.TryParse(pluginPolicy?.PluginId, out var pluginId) != true)
                        {
                            // The ID must parse as a Guid before it can be used as a dictionary
                            // key.
                            Log?.Error($"SecureLoadPolicyStore: '{pluginPolicy?.PluginId}' is an invalid plugin ID. Discarding...");
                            continue;
                        }

                        // Make sure there is a plugin which exists that matches this ID
                        if (pluginPolicyValidators.ContainsKey(pluginId) != true)
                        {
                            // The cache can hold policies for plugins that are no longer loaded;
                            // these are dropped.
                            Log?.Error($"{nameof(SecureLoadPolicyStore)}: There was no plugin found with ID '{pluginId}' which was " +
                                             $"expecting policy. Discarding...");
                            // Checking first avoids a KeyNotFoundException in the indexer for
                            // unknown plugins.
                            continue;
                        }

                        // Validate the plugin policy data
                        Log?.Info($"{nameof(SecureLoadPolicyStore)}: Validating plugin '{pluginId}' cached policy...");

                        // Attempt to add this plugin policy
                        if (TryUpdatePolicyStore(pluginId, pluginPolicy) != true)
                        {
                            // The policy store refused this policy as invalid
                            Log?.Error($"{nameof(SecureLoadPolicyStore)}: The cached policy for plugin '{pluginId}' was invalid. Discarding...");
                            // Cached policies are revalidated, so a plugin whose rules changed
                            // rejects stale settings.
                            continue;
                        }

                        // Notify that this policy was successfully restored
                        Log?.Info($"{nameof(SecureLoadPolicyStore)}: Successfully loaded policy for plugin '{pluginId}'");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failing to load is not fatal; policies will come from the next back-end
                // response.
                Log?.Error($"SecureLoadPolicyStore: Failed to load plugin policies from secure storage: {ex.Message}");
                Log?.Trace($"SecureLoadPolicyStore: Stack Trace: " + ex.StackTrace);
            }

        }

        /// <summary>
        /// Resets the state of the policy manager and all plugin policy cache state.
        /// </summary>
        public bool ResetPolicyManagementState()
        {
            // Returns false on any failure, and steps already done before the failure are not
            // rolled back.
            try
            {
                Log?.Info($"ResetPolicyManagementState: Resetting...");

                // Remove the cached policy
                DeleteData(nameof(ValidPolicyResponse));

                // Remove the cached policy iteration
                DeleteData(PluginCacheIdentifier);

                // The iteration reset and the clearing of memory happen under one lock, so readers
                // never see a reset iteration alongside old policies.
                lock (SyncObject)
                {
                    // Clear the cached policy iteration and save this data off
                    UpdatePluginData(cache => cache.PolicyIteration = 0);
                    // Persists the zero iteration so the next back-end request is not treated as
                    // up to date.
                    SecureSavePluginCache();

                    // Clear any existing in memory policies
                    pluginPolicies.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log?.Error($"ResetPolicyManagementState: Failed to reset policy management state: {ex.Message}");
                Log?.Trace($"ResetPolicyManagementState: Stack Trace: " + ex.StackTrace);
                // Disk cache may already be deleted while memory still holds policies if the
                // failure came after DeleteData.
                return false;
            }
        }

        /// <summary>
        /// Read from the registry on every dump with a default of 10; the caller caps the value at
        /// 50.
        /// </summary>
        public int GetMaxPolicyDumpFiles()
        {
            return RegistryHelper.GetRegKeyInt(@"SOFTWARE\Torritix\Torritix Insights\PolicyMgr", @"MaxPolicyDumpFiles", 10);
        }

        /// <summary>
        /// The second argument is a search pattern with wildcards, not a format string.
        /// </summary>
        public List<string> FindOldPolicyDumpFiles(string path, string fileNameFormat)
        {
            return new List<string>(Directory.GetFiles(path, fileNameFormat));
        }

        /// <summary>
        /// Public so dump cleanup can be replaced, for example in tests.
        /// </summary>
        public void DeletePolicyDumpFile(string dumpFile)
        {
            File.Delete(dumpFile);
        }

        /// <summary>
        /// Also writes the file when ValidPolicyResponse is null; the content is then the JSON text
        /// null.
        /// </summary>
        public void DumpPolicyStoreToFile()
        {
            // Dump failures are only logged, so the policy flow is never interrupted.
            try
            {
                // An empty name means dumps are disabled by the configured limit.
                var policyFileName = EnforcePolicyDumpFileLimit();

                if ( !string.IsNullOrWhiteSpace( policyFileName ) )
                {
                    var policyPath = Path.Combine(policyDumpPath, policyFileName);

                    Log?.Trace("DumpPolicyStoreToFile: Writing policy file: " + policyFileName  );
                    // Overwrites a file of the same name if two dumps happen in the same second.
                    File.WriteAllText( policyPath, JsonConvert.SerializeObject(ValidPolicyResponse, Formatting.Indented));
                }
                else
                {
                    Log?.Trace("DumpPolicyStoreToFile: Skipping."  );
                }
            }
            catch (Exception ex)
            {
                // Doesn't need an Event; Logger handles this internally
                Log?.Error("DumpPolicyStoreToFile: Failed to dump policy to file: " + ex.Message);
                Log?.Trace("DumpPolicyStoreToFile: Stack Trace: "  + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the name for the next dump after making room for it, or empty when dumps are
        /// disabled.
        /// </summary>
        private string EnforcePolicyDumpFileLimit()
        {
            int maxFiles = GetMaxPolicyDumpFiles();
            // Caps the limit at 50 however high the registry value is.
            maxFiles = ( maxFiles > 50 ) ? 50 : maxFiles;

            // Zero or a negative value turns dumps off entirely.
            if ( maxFiles < 1 )
            {
                return String.Empty;
            }

            // Cleanup failures still return a file name, so a dump can briefly exceed the limit.
            try
            {
                // Must match the name built at the bottom, or old dumps will never be found or
                // deleted.
                string policyFileFormat = "Policy-*.json";

                // Full paths are returned; sorting them works only because every file sits in the
                // same directory.
                var files = FindOldPolicyDumpFiles(policyDumpPath, policyFileFormat);

                // Sort ascending (oldest first)
                files.Sort(StringComparer.InvariantCulture);

                // Delete oldest to guarantee space for a new file up to MaxFiles
                for (int i = 0; i < (files.Count - maxFiles) + 1; i++)
                {
                    // One locked file does not stop the other deletions.
                    try
                    {
                        // With 12 files and a limit of 10, three are deleted (indexes 0 to 2),
                        // leaving 9 plus the new one.
                        DeletePolicyDumpFile(files[i]);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is not retried, so that old file stays past the limit.
                        Log?.Error($"{nameof(EnforcePolicyDumpFileLimit)}: Failed to delete policy dump file ({Path.GetFileName(files[i])}): {ex.Message}");
                        Log?.Trace($"{nameof(EnforcePolicyDumpFileLimit)}: Stack Trace: " + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                // Doesn't need an Event; Logger handles this internally
                Log?.Error("EnforcePolicyDumpFileLimit: Failed to enforce policy dump file limit: " + ex.Message);
                Log?.Trace("EnforcePolicyDumpFileLimit: Stack Trace: "  + ex.StackTrace);
            }

            // The zero-padded, year-first timestamp makes sorting by name the same as sorting by
            // time, which the oldest-first deletion depends on.
            return "Policy-" + DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".json";
        }
        #endregion

    }
}
