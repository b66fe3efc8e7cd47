/*
 * Fetches policy bundles from a server through a REST manager plugin, checks them against a JSON
 * schema, records them in a policy store, and hands them to a distribution utility that delivers
 * them to other plugins. Event handlers (session change, device registration, the update timer,
 * the distributor's callback and OnSetPolicies) only enqueue work or set flags and then signal
 * WakeUpEvent. OnPluginProcess consumes that work under syncObject in a fixed order: it applies a
 * pending own policy, drains session events, fetches when the flags allow, then distributes. A
 * failed fetch falls back to the cached response and reschedules the timer with a doubling
 * backoff; a successful one schedules the next fetch 24 hours later. SetupUtilities must run
 * before the data utility is used, which is why both OnPluginStarting and OnDeviceRegistered call
 * it.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.PolicyManager;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager
{
    /// <summary>
    /// Defines the <see cref="PolicyManagerPlugin" />
    /// </summary>
    [Plugin("{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}", "Policy Management Plugin", Version = "1.0")]
    [PluginRequires(Id = "{04CCC81C-8B54-4133-9312-C8B2E02CB3C2}", Version = "1.0")]
    [PluginRequires(Id = "{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", Version = "1.0")]
    [PluginRequires(Id = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}", Version = "1.0")]
    public sealed class PolicyManagerPlugin : BaseAgentPlugin, IPolicyManager, IReceivesPolicy
    {
        #region member variables

        /// <summary>
        /// Current lifecycle state. It is changed only through SetManagerState and reported as text
        /// by GetAgentPluginInfo; until OnPluginStarting runs it holds the enum default, Stopped.
        /// </summary>
        private ManagerState _managerState;

        /// <summary>
        /// Validated and migrated form of this plugin's own policy, assigned in ProcessPolicy;
        /// SetDeviceManagerBaseUri reads its BaseUri.
        /// </summary>
        private PolicyManagerPolicy_V1 _policyManagerPolicy;
        /// <summary>
        /// Created lazily in SetupUtilities and null until then; OnPluginProcess hands it each
        /// response to deliver.
        /// </summary>
        private IPolicyDistributionUtility _policyDistributor;
        /// <summary>
        /// Owns the policy store and plugin cache. It is null until SetupUtilities runs, so
        /// handlers that fire before start reach their catch blocks instead of doing work.
        /// </summary>
        private IPolicyManagerDataUtility _policyMgrDataUtility;

        /// <summary>
        /// Looks up the schema that matches a response's Version and validates the response against
        /// it in GetUpdatedPolicies.
        /// </summary>
        private readonly ISchemaValidator schemaValidator;

        /// <summary>
        /// Cached by IsRegistered once found, so the agent lookup is not repeated on every pass.
        /// </summary>
        private IDeviceManager _deviceManager;
        /// <summary>
        /// Set once at start. GetUpdatedPolicies calls it without a null check, so when it is null
        /// the call throws and that method's catch schedules a retry.
        /// </summary>
        private IRestManager _restManager;
        /// <summary>
        /// Filled by OnSessionChangeEvent on the event thread and drained by the process loop. It
        /// is guarded by sessionChangeLock rather than syncObject, so enqueuing never waits for a
        /// process pass, which can hold syncObject through a whole network fetch.
        /// </summary>
        private readonly Queue<EventManagerArgs> sessionChangeEvents;
        private readonly object sessionChangeLock = new object();

        /// <summary>
        /// Requests a fetch. The timer and qualifying session events set it, and outside debug it
        /// is honoured only when the last successful fetch was on an earlier UTC date.
        /// </summary>
        private bool _triggerPolicyUpdate;
        /// <summary>
        /// Forces a fetch on the next registered pass regardless of the date check.
        /// </summary>
        private bool _deviceJustRegistered;
        /// <summary>
        /// Set through the distributor's callback; the next pass redistributes even when no new
        /// response was fetched.
        /// </summary>
        private bool _policyModificationsRequired;
        /// <summary>
        /// Created by the first ResetPolicyUpdateTimer call and disposed in OnPluginStopping.
        /// </summary>
        private Timer _policyUpdateTimer;
        /// <summary>
        /// Starts as DateTime.MinValue, so the first date comparison always differs. Only a
        /// successful fetch updates it, which means failed fetches never block a later retry.
        /// </summary>
        private DateTime _lastPolicyUpdate;

        /// <summary>
        /// Own policy handed in by OnSetPolicies. The next registered pass applies it and clears
        /// it; a newer call before that pass replaces it.
        /// </summary>
        private PluginPolicy _newPluginPolicy;
        private bool _forceApplyPolicies;

        /// <summary>
        /// Guards the flags, the pending policy, the manager state and utility creation. Monitor
        /// locks are reentrant, so nested use on one thread (SetupUtilities calling
        /// GetAgentPluginInfo) does not deadlock.
        /// </summary>
        private readonly object syncObject = new object();

        /// <summary>
        /// Null until SetupUtilities runs, so earlier NotifyInventory calls do nothing because of
        /// the null-conditional call.
        /// </summary>
        private InventoryNotifier _notifier;

        private readonly string strCachedPolicies = "{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}_cachedPolicies";

        #endregion member variables

        #region member constants

        /// <summary>
        /// Base of the backoff: each retry waits DefaultRetry raised to _staggerExp minutes.
        /// </summary>
        private const int DefaultRetry = 2;
        /// <summary>
        /// Upper bound of the backoff in minutes (720).
        /// </summary>
        private const int MaxRetryMinutes = 60 * 12; // twelve hours
        /// <summary>
        /// Backoff exponent. Each read of StaggeredRetry advances it, and ResetStaggeredRetry
        /// returns it to 1.
        /// </summary>
        private int _staggerExp = 1;

        #endregion member constants

        #region member properties

        /// <summary>
        /// Reading this property has a side effect, so read it once per retry. It returns 2^exp
        /// minutes capped at 720 and advances the exponent while the result is still under the cap.
        /// Successive reads give 2, 4, 8, …, 512. At exp 10 the value is 1024, which is not below
        /// 720, so the property returns 720 and the exponent stops growing; every later read also
        /// returns 720.
        /// </summary>
        private int StaggeredRetry
        {
            get
            {
                int delta = (int)Math.Pow(DefaultRetry, _staggerExp);
                if (delta < MaxRetryMinutes) { _staggerExp++; }
                return Math.Min(delta, MaxRetryMinutes);
            }
        }

        /// <summary>
        /// Constant false, so the 6-minute interval and the relaxed fetch condition are never
        /// taken.
        /// </summary>
        private bool RunningInDebugContext => false;

        #endregion

        #region constructors

        /// <summary>
        /// Handlers are registered here, before OnPluginStarting, so they can fire before the
        /// utilities exist.
        /// </summary>
        public PolicyManagerPlugin(IAgent agent) : base(agent, "POLICY")
        {
            schemaValidator = new SchemaValidator();
            // Starts true so that the first registered pass fetches, because _lastPolicyUpdate's
            // date also differs at that point.
            _triggerPolicyUpdate = true;
            _policyModificationsRequired = false;
            sessionChangeEvents = new Queue<EventManagerArgs>();
            base.Agent.RegisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
            base.Agent.RegisterForEvent("{3FA57730-79B2-4BDB-9A3A-F986625C2EAB}", OnDeviceRegistered);
            base.Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        }

        #endregion constructors

        #region IAgentPlugin implementation

        /// <summary>
        /// Method called when the plugin is starting.
        /// Sets up the utilities and finds the rest manager.
        /// </summary>
        protected override void OnPluginStarting()
        {
            // Set before the utilities and REST manager are prepared; SetManagerState notifies the
            // agent only when the state actually changes.
            SetManagerState(ManagerState.Starting);

            // Setup the utilities
            SetupUtilities();

            // Find the RestManager plugin. There should only be one.
            try
            {
                // An invalid cast or a lookup failure lands in the catch, leaves the field null,
                // and the null check below records NoRestManager.
                _restManager = (IRestManager)base.Agent.FindPluginByType(typeof(IRestManager));
            }
            catch (Exception e)
            {
                Log?.Error($"{nameof(OnPluginStarting)}: Exception: " + e.Message);
                Log?.Trace($"{nameof(OnPluginStarting)}: Stake Trace: " + e.StackTrace);
            }

            // NoRestManager does not last: the first registered process pass sets Active
            // unconditionally.
            if (_restManager == null)
            {
                SetManagerState(ManagerState.NoRestManager);
            }

            // Reaches the inventory plugin because SetupUtilities has already created _notifier.
            NotifyInventory();
        }

        private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
        {
            // Any other argument type is logged and ignored.
            PowerBroadcastEventArgs eventArgs = e as PowerBroadcastEventArgs;
            if (eventArgs == null)
            {
                Log?.Error($"{nameof(OnPowerBroadcastEvent)}: args is not valid.");
                return;
            }

            Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {eventArgs.Status}");

            // Only Suspend triggers a save; all other power statuses just log.
            if (eventArgs.Status == PowerBroadcastStatusChange.Suspend)
            {
                // This event is received when the device is suspending and going to sleep.
                // This is a good time to save any plugin cache to ensure that all recent changes are stored
                // before loss of power.
                try
                {
                    Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is entering into suspension. Saving Cache.");
                    // Both saves share one try, so if the cache save throws, the policy store is
                    // not saved either.
                    _policyMgrDataUtility.SecureSavePluginCache();
                    _policyMgrDataUtility.SecureSavePolicyStore();
                }
                catch (Exception ex)
                {
                    Log?.Error($"{nameof(OnPowerBroadcastEvent)}: Failed saving plugin cache during suspension. Exception: " + ex.Message);
                    Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Method called during plugin's process loop. This method is called repeatedly while agent remains in started state.
        /// </summary>
        protected override void OnPluginProcess()
        {
            try
            {
                // Returning here means a pending own policy and queued session events wait until
                // the device is registered.
                if (!IsRegistered)
                {
                    Log.Trace($"{nameof(OnPluginProcess)}: Waiting for registration.");
                    return;
                }

                // Runs on every pass, but SetManagerState ignores a repeated state, so the agent
                // is notified only on real transitions. NotifyInventory still sends on each pass.
                SetManagerState(ManagerState.Active);
                NotifyInventory();

                // Captured before taking the lock and used only for the date comparison below.
                DateTime utcNow = DateTime.UtcNow;

                lock (syncObject)
                {
                    // The own policy is applied first, so a base URI it sets on the device manager
                    // is already in place before a fetch later in this same pass.
                    if (_newPluginPolicy != null)
                    {
                        ProcessPolicy(_newPluginPolicy);
                        _newPluginPolicy = null;
                    }

                    // Drained before the fetch condition, so a logon handled now can trigger a
                    // fetch in this pass.
                    ProcessSessionChangeEventQueue();

                    PolicyResponse policyResponse = null;
                    // && binds tighter than ||, so outside debug this reads (trigger && different
                    // UTC date) || justRegistered. For example, after a successful fetch at 09:00
                    // UTC, a logon at 15:00 sets the trigger but does not fetch. The flag stays
                    // set, so the first pass after UTC midnight fetches.
                    if (RunningInDebugContext ? _triggerPolicyUpdate || _deviceJustRegistered : _triggerPolicyUpdate && _lastPolicyUpdate.Date != utcNow.Date || _deviceJustRegistered)
                    {
                        // Both flags are cleared before fetching and are not restored on failure;
                        // retries come from the timer that GetUpdatedPolicies reschedules.
                        _triggerPolicyUpdate = false;
                        _deviceJustRegistered = false;
                        policyResponse = GetUpdatedPolicies();
                    }

                    // Distribution also happens with a null response when only modifications are
                    // pending. A cached fallback response counts as well, and any distribution
                    // resets the backoff exponent.
                    if (policyResponse?.PluginPolicies?.Any() == true || _policyModificationsRequired)
                    {
                        _policyDistributor.Distribute(policyResponse, _policyModificationsRequired);
                        _policyModificationsRequired = false;
                        ResetStaggeredRetry();
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Error("OnPluginProcess: Exception : " + ex.Message);
                Log?.Trace("OnPluginProcess: Stack Trace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Method called when the agent has requested a plugin to shutdown.
        /// Perform any necessary shutdown procedures in this method.
        /// </summary>
        protected override void OnPluginStopping()
        {
            Log?.Trace("OnPluginStopping: Stopping plugin.");

            try
            {
                // The saves match the suspend path. If start never ran, the data utility is null
                // and this throws into the catch.
                _policyMgrDataUtility.SecureSavePluginCache();
                _policyMgrDataUtility.SecureSavePolicyStore();
            }
            catch (Exception e)
            {
                Log?.Error("OnPluginStopping: Failed to save state data. Exception: " + e.Message);
                Log?.Trace("OnPluginStopping: Stake Trace: " + e.StackTrace);
            }

            // Stops the timer so its callback cannot set flags or signal after stop.
            _policyUpdateTimer?.Dispose();

            // No need to send events when the agent is about to shut down
            base.Agent.UnregisterForEvent("{B1F1608F-D309-4190-BDC0-80EBF85FD4BD}", OnSessionChangeEvent);
            // Unregistering also prevents further queueing and wakes after this point.
            base.Agent.UnregisterForEvent("{3FA57730-79B2-4BDB-9A3A-F986625C2EAB}", OnDeviceRegistered);
            base.Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);

            // Reported to the agent before the final inventory notification, so that notification
            // carries the Stopped state.
            SetManagerState(ManagerState.Stopped);

            // it's entirely possible the agent stopped before our plugin could even finish loading.
            if (Agent.State == AgentState.Online)
            {
                // Skips notifying the inventory plugin when the agent is not online.
                NotifyInventory();
            }
        }

        /// <summary>
        /// Retrieves this Agent Plugin's Info as an <see cref="AgentPluginInfo"/> object
        /// </summary>
        /// <returns>Torritix.Client.Framework.Common.AgentPluginInfo</returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            var apInfo = new AgentPluginInfo();

            // Taken so that the state string matches _managerState, which SetManagerState changes
            // under the same lock.
            lock (syncObject)
            {
                apInfo.PluginName = "Policy Management Plugin";
                apInfo.PluginGuid = PluginLookup.PolicyManager.Guid;
                apInfo.PluginVersion = PluginFileVersion;
                apInfo.PluginDescription = Resources.PluginDescriptionPolicyManagerPlugin;
                apInfo.PluginApiVersion = PluginLookup.PolicyManager.ApiVersion;
                // Maps the enum to its resource string, with the Unknown resource for any other
                // value.
                apInfo.PluginState = GetManagerStateString();
                apInfo.PluginEnabled = true; // we are required so we need to always be at the very least notifying.
                apInfo.PoliciesEnforced = true;
            }

            return apInfo;
        }

        protected override string PluginDescription => Resources.PluginDescriptionPolicyManagerPlugin;

        #endregion implementation

        #region IPolicyManager implementation

        /// <summary>
        /// Null input is only logged and leaves any pending policy in place. A non-PluginPolicy is
        /// rejected. A valid policy replaces any one not yet processed, so the last call before the
        /// next pass wins.
        /// </summary>
        public void OnSetPolicies(object newPolicies, bool forceApply)
        {
            if (newPolicies == null)
            {
                Log?.Debug($"{nameof(OnSetPolicies)}: No new policy");
            }
            else
            if (!(newPolicies is PluginPolicy pluginPolicy))
            {
                Log?.Error($"{nameof(OnSetPolicies)}: newPolicies is wrong type");
                return;
            }
            else
            {
                Log?.Info($"{nameof(OnSetPolicies)}: newPolicies set");
                lock (syncObject)
                {
                    _newPluginPolicy = pluginPolicy;
                    _forceApplyPolicies = forceApply;
                }
                try
                {
                    // Wakes the process loop so the policy is applied now instead of at the next
                    // scheduled pass.
                    WakeUpEvent?.Set();
                }
                catch (Exception e)
                {
                    Log?.Error("OnSetPolicies: Failed to set policy processing event. Exception: " + e.Message);
                    Log?.Trace("OnSetPolicies: Stake Trace: " + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Runs the same ValidateAndMigrate that ProcessPolicy uses; a null result means invalid,
        /// and the migrated result is discarded.
        /// </summary>
        public bool IsValid(PluginPolicy rawPolicy)
        {
            var mgmt = PolicyManagerPolicyManagement.GetInstance(Log);
            var final = mgmt.ValidateAndMigrate(rawPolicy);
            return final != null;
        }

        /// <summary>
        /// Both an absent utility and an unknown id end in this same ApplicationException, so
        /// callers cannot tell them apart by type.
        /// </summary>
        public PluginPolicy FindPluginPolicyById(Guid id)
        {
            if (_policyMgrDataUtility?.TryGetPolicy(id, out PluginPolicy policy) == true)
            {
                return policy;
            }

            throw new ApplicationException("The policy manager data utility is unavailable.");
        }
        #endregion IPolicyManager implementation

        #region privates

        private PolicyResponse GetUpdatedPolicies()
        {
            // Appends the "distributing cached" note only when the data utility exists to supply a
            // cached response.
            Func<string, string> formatCachedPolicyMessage = (original) => original + (_policyMgrDataUtility == null ? string.Empty : " Distributing cached policy...");

            // Default schedule when the fetch needs no retry: the next fetch comes 24 hours later.
            var interval = RunningInDebugContext ? TimeSpan.FromMinutes(6) : TimeSpan.FromHours(24);
            // Read in the finally block to choose the backoff interval over the default one.
            var isRetryRequired = false;
            try
            {
                Log?.Info($"{nameof(GetUpdatedPolicies)}: Fetching latest policies from server...");
                // While unregistered, a retry is always scheduled, even when a cached response is
                // returned.
                if (!IsRegistered)
                {
                    Log?.Warning(formatCachedPolicyMessage($"{nameof(GetUpdatedPolicies)}: Waiting for device registration before requesting policies from server."));
                    isRetryRequired = true;
                    return _policyMgrDataUtility.ValidPolicyResponse;
                }

                // PolicySpecs on this request later decide which plugin policies from the response
                // are kept.
                var policyRequest = new PolicyRequest(Agent, Log);
                // Each request gets a fresh Tag GUID so its result can be matched to this request.
                var agentRestRequest = new AgentRestRequest
                {
                    EventId = "{B10FE30A-0EDF-4EBF-9C58-85A6D240C522}",
                    Tag = Guid.NewGuid().ToString(), // For event handling & associating the event data with the request
                    RestMethod = RestSharp.Method.Post,
                    Payload = JsonConvert.SerializeObject(policyRequest)
                };

                // On a failed send, the cached response is returned and a retry is scheduled only
                // when no cached response exists; with a cache present, the next try is the
                // regular 24-hour one.
                if (!_restManager.QueueRequestSync(agentRestRequest))
                {
                    Log?.Warning(formatCachedPolicyMessage($"{nameof(GetUpdatedPolicies)}: Failed to fetch policy from server!"));
                    return updateRetryOnNull(_policyMgrDataUtility.ValidPolicyResponse, out isRetryRequired);
                }

                Log?.Trace($"{nameof(GetUpdatedPolicies)}: Server returned code {agentRestRequest.StatusCode}.");
                // Any status other than 200 takes the same cache-or-retry path as a failed send.
                if (agentRestRequest.StatusCode != HttpStatusCode.OK)
                {
                    Log?.Warning(formatCachedPolicyMessage($"{nameof(GetUpdatedPolicies)}: Server returned error code {agentRestRequest.StatusCode}."));
                    return updateRetryOnNull(_policyMgrDataUtility.ValidPolicyResponse, out isRetryRequired);
                }

                Log?.Info("GetUpdatedPolicies: Processing policy: " + agentRestRequest.Content);
                // JSON that does not parse throws into the catch below, which forces a retry and
                // later returns the cached or default response.
                var policyResponse = JsonConvert.DeserializeObject<PolicyResponse>(agentRestRequest.Content);
                if (policyResponse == null)
                {
                    Log?.Warning(formatCachedPolicyMessage($"{nameof(GetUpdatedPolicies)}: The policy response from the server was empty."));
                    return updateRetryOnNull(_policyMgrDataUtility.ValidPolicyResponse, out isRetryRequired);
                }

                // Grab the schema for the policy response
                // Policy response object is tightly coupled to its schema. If the versions are not the same then we mustn't use this policy.
                schemaValidator.LookUpSchema(typeof(PolicyResponse).Name, policyResponse.Version, out JSchema jschema);

                // Validate the schema to make sure nothing is corrupt. If corrupt we have nothing to update
                JObject jobj = JObject.FromObject(policyResponse);
                // A schema mismatch drops the whole response rather than individual policies.
                if (!schemaValidator.ValidateSchema(jobj, jschema, Log))
                {
                    Log?.Error(formatCachedPolicyMessage($"{nameof(GetUpdatedPolicies)}: Invalid policy schema detected. Dropping policy."));
                    return updateRetryOnNull(_policyMgrDataUtility.ValidPolicyResponse, out isRetryRequired);
                }

                // Remove any empty plugin policies in the policy response. An empty plugin policy can cause major problems with policy manager processing.
                policyResponse.PluginPolicies = policyResponse.PluginPolicies.Where(pol =>
                {
                    // Null entries and entries whose PluginId is not a GUID are removed here, so
                    // the Guid.Parse calls further down do not fail on response entries.
                    if (!Guid.TryParse(pol?.PluginId, out _))
                    {
                        Log?.Error($"{nameof(GetUpdatedPolicies)}: Policy response contained policy with invalid plugin ID '{pol?.PluginId}'... Discarding policy.");
                        return false;
                    }

                    return true;
                })
                .ToList();

                // Check the consumed policies to see if they are in the policy response or have been discarded due to schema validation
                // or empty content. For any policy that has not been updated with new content, distribute the existing policy content that's in the store.
                var consumedPolicies = policyRequest.PolicySpecs.Select(spec =>
                {
                    // A spec id that is not a GUID throws outside the inner try and aborts the
                    // whole fetch through the outer catch. Select is deferred: Any() below runs
                    // this lambda for the first spec, and ToList runs it again for every spec.
                    Guid pluginGuid = Guid.Parse(spec.PluginId);

                    try
                    {
                        // Ids are compared as parsed GUIDs, so differences in case or brace format
                        // still match.
                        PluginPolicy policy = policyResponse.PluginPolicies.FirstOrDefault(p => Guid.Parse(p.PluginId) == pluginGuid);
                        if (policy == null)
                        {
                            Log?.Error($"{nameof(GetUpdatedPolicies)}: Response did not contain policy content for plugin '{spec.PluginId}'");
                            // Thrown on purpose so a missing policy shares the fallback path in
                            // the catch below.
                            throw new ApplicationException("No policy content.");
                        }

                        // The store rejects invalid content; an accepted policy replaces that
                        // plugin's stored entry.
                        if (!_policyMgrDataUtility.TryUpdatePolicyStore(pluginGuid, policy))
                        {
                            Log?.Trace($"{nameof(GetUpdatedPolicies)}: Policy for plugin '{spec.PluginId}' was determined to be invalid.");
                            throw new ApplicationException("Invalid policy.");
                        }

                        Log?.Verbose($"{nameof(GetUpdatedPolicies)}: Plugin '{spec.PluginId}' policy is valid. Policy store has been updated.");

                        return policy; // New policy content is to be used for distribution
                    }
                    catch
                    {
                        // The stored copy stands in for rejected or missing server content; when
                        // none exists, null is returned and filtered out below.
                        if (_policyMgrDataUtility.TryGetPolicy(pluginGuid, out PluginPolicy cachedPolicy))
                        {
                            Log?.Verbose($"{nameof(GetUpdatedPolicies)}: Distributing '{spec.PluginId}' policy from policy store.");
                        }
                        else
                        {
                            Log?.Warning($"{nameof(GetUpdatedPolicies)}: No policy to distribute for plugin '{spec.PluginId}'");
                        }

                        return cachedPolicy;
                    }
                });

                // Validate policy & update policy store
                if (consumedPolicies.Any())
                {
                    // After this, the response holds one policy per requested spec, in spec order.
                    // Server policies for plugins that are not in the request's specs are dropped.
                    // When there are no specs at all, the filtered response is kept and nothing is
                    // saved.
                    policyResponse.PluginPolicies = consumedPolicies.Where(policy => policy != null).ToList();

                    // Save the policy store after updating it. This saved file is used when the agent or our
                    // plugin is restarted, so we must ensure that it's current and up-to-date with the server.
                    _policyMgrDataUtility.SecureSavePolicyStore();

                    // Dump the policy store to file
                    _policyMgrDataUtility.DumpPolicyStoreToFile();
                }

                Log?.Info("Policy bundle validated.");
                // Recorded only on success, which is what lets the date check in OnPluginProcess
                // pass again after failures.
                _lastPolicyUpdate = DateTime.UtcNow;
                return policyResponse;
            }
            catch (Exception e)
            {
                // Any exception forces a backoff retry; execution then falls through to return the
                // cached or default response.
                isRetryRequired = true;
                Log?.Error($"{nameof(GetUpdatedPolicies)}: Failed to retrieve new policies: Exception " + e.Message);
                Log?.Trace($"{nameof(GetUpdatedPolicies)}: Stake Trace: " + e.StackTrace);
            }
            finally
            {
                // Replaces the 24-hour interval: the first failure waits 2 minutes, then 4, 8 and
                // so on up to 720.
                if (isRetryRequired)
                {
                    interval = new TimeSpan(0, StaggeredRetry, 0);
                    Log?.Info($"Policy download: staggered retry after {interval} interval");
                }

                Log?.Info($"Policy is retrieved every {interval} interval, next update is at {DateTime.Now.Add(interval)}");
                // Runs on every call, so each fetch attempt replaces the previous schedule.
                ResetPolicyUpdateTimer(interval);
            }

            // This variable could become null if we tried reading the file and it was corrupted/missing/etc.
            return _policyMgrDataUtility.ValidPolicyResponse ?? Utilities.DefaultPolicy.DefaultPolicyResponse;

            // Flags a retry if the policy response was null. Returns the policy response that was sent.
            PolicyResponse updateRetryOnNull(PolicyResponse policyResponse, out bool isRetryRequired)
            {
                // The out parameter is bound to the outer isRetryRequired at each call site, so
                // this assignment sets the flag that the finally block reads.
                isRetryRequired = policyResponse == null;
                return policyResponse;
            }
        }

        private void ProcessPolicy(PluginPolicy newPluginPolicy)
        {
            // Handles this plugin's own policy, which comes through OnSetPolicies rather than from
            // the fetch.
            Log?.Info($"{nameof(ProcessPolicy)}: Version: {newPluginPolicy.PolicyVersion}, Iteration: {newPluginPolicy.PolicyIteration}");

            // Store the policy iteration so that we can pass it along to our Device Inventory Plugin.
            long currentPolicyIteration = _policyMgrDataUtility.ReadPluginData(cache => cache.PolicyIteration);

            // Only a higher iteration is stored, so the cached iteration never goes back. It is
            // stored before the empty-policy check, so even an empty policy advances it.
            if (newPluginPolicy.PolicyIteration > currentPolicyIteration)
            {
                Log?.Info($"{nameof(ProcessPolicy)}: Caching updated policy, current iteration: {currentPolicyIteration}, received: {newPluginPolicy.PolicyIteration}");

                _policyMgrDataUtility.UpdatePluginData(cache => cache.PolicyIteration = newPluginPolicy.PolicyIteration);
                _policyMgrDataUtility.SecureSavePluginCache();
            }

            // An empty policy is not written to the store or validated, and the inventory plugin
            // is not notified.
            if (string.IsNullOrWhiteSpace(newPluginPolicy.Policy))
            {
                Log?.Error($"{nameof(ProcessPolicy)}: Policy is empty, unable to process");
                return;
            }

            try
            {
                // Update the Policy Manager Policy cache with the new policy
                _policyMgrDataUtility[PluginLookup.PolicyManager.Guid] = newPluginPolicy;

                // Validate the policy manager's policy. The policy must be validated on load BEFORE any other plugins receive it.
                _policyManagerPolicy = PolicyManagerPolicyManagement.GetInstance(Log).ValidateAndMigrate(newPluginPolicy);
                // Runs after the store write and the validation above. A failure from here on
                // leaves the store holding the new policy and skips the inventory notification
                // below.
                SetDeviceManagerBaseUri();

                // update the Inventory Plugin with the new policy info.
                var notification = new InventoryNotification
                {
                    type = Common.DataModels.InventoryNotificationType.PolicyUpdate,
                    NotificationPayload = newPluginPolicy
                };
                // Sends the whole new policy as a PolicyUpdate notification to the inventory
                // plugin.
                _notifier?.NotifyInventoryPlugin(notification);
            }
            catch (Exception e)
            {
                Log?.Error($"{nameof(ProcessPolicy)}: Failed to set new policy. Exception: " + e.Message);
                Log?.Trace($"{nameof(ProcessPolicy)}: Stake Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Passed to PolicyDistributionUtility as a callback; it asks the next pass to
        /// redistribute.
        /// </summary>
        private void TriggerModifiedPolicyDistribution()
        {
            try
            {
                lock (syncObject)
                {
                    _policyModificationsRequired = true;
                }

                WakeUpEvent?.Set();
            }
            catch (Exception e)
            {
                Log?.Error("TriggerModifiedPolicyDistribution: Failed to trigger distribution of modified policies. Exception: " + e.Message);
                Log?.Trace("TriggerModifiedPolicyDistribution: Stake Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// The due time and the period are equal, so the timer keeps firing at that interval until
        /// it is changed again.
        /// </summary>
        private void ResetPolicyUpdateTimer(TimeSpan delta)
        {
            try
            {
                if (_policyUpdateTimer == null)
                {
                    // The timer callback runs on a thread-pool thread, which is why it only sets a
                    // flag under the lock and signals.
                    _policyUpdateTimer = new Timer(OnPolicyUpdateTimerCallback, null, delta, delta);
                }
                else
                {
                    _policyUpdateTimer.Change(delta, delta);
                }

                Log?.Info($"Policy update timer reset, triggers in {delta}");
            }
            catch (Exception e)
            {
                Log?.Error("ResetPolicyUpdateTimer: Failed to reset policy update timer. Exception: " + e.Message);
                Log?.Trace("ResetPolicyUpdateTimer: Stake Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Even after this fires, the fetch still waits on the UTC date check in OnPluginProcess
        /// unless the device has just registered.
        /// </summary>
        private void OnPolicyUpdateTimerCallback(object state)
        {
            try
            {
                lock (syncObject)
                {
                    _triggerPolicyUpdate = true;
                }

                WakeUpEvent?.Set();
            }
            catch (Exception e)
            {
                Log?.Error("OnPolicyUpdateTimerCallback: Failed to check for updated policies. Exception: " + e.Message);
                Log?.Trace("OnPolicyUpdateTimerCallback: Stake Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Called after each distribution, so the next retry starts again at 2 minutes.
        /// </summary>
        private void ResetStaggeredRetry()
        {
            _staggerExp = 1;
        }

        /// <summary>
        /// Keeps searching the agent while no device manager has been found and caches the first
        /// one it finds.
        /// </summary>
        private bool IsRegistered
        {
            get
            {
                if (_deviceManager == null)
                {
                    _deviceManager = Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager;
                }

                return _deviceManager?.IsRegistered == true;
            }
        }

        /// <summary>
        /// Handles device registration: resets the policy store and wakes the plugin to fetch policies from the server
        /// </summary>
        private void OnDeviceRegistered(object sender, EventManagerArgs e)
        {
            try
            {
                Log?.Trace($"OnDeviceRegistered: Device has been registered");
                // Set without syncObject. It makes the next registered pass fetch without the date
                // check.
                _deviceJustRegistered = true;

                // Ensure the utilities are set up
                SetupUtilities();

                // Clear the policy store just before obtaining the policies from server
                _policyMgrDataUtility.ResetPolicyManagementState();

                WakeUpEvent?.Set();
            }
            catch (Exception ex)
            {
                Log?.Error($"OnDeviceRegistered: Exception occurred while handling device registration event. Exception: " + ex.Message);
                Log?.Trace($"OnDeviceRegistered: Stake Trace: " + ex.StackTrace);
            }
        }

        private void SetDeviceManagerBaseUri()
        {
            // Uses the cached device manager when present; a fresh lookup is not stored back into
            // the field.
            IDeviceManager deviceManager = _deviceManager;
            if (null == deviceManager)
            {
                Log?.Trace("SetDeviceManagerBaseUri: DeviceManager was null attempting to find");
                deviceManager = Agent?.FindPluginByType(typeof(IDeviceManager)) as IDeviceManager;
            }
            if (deviceManager == null)
            {
                Log?.Error($"{nameof(SetDeviceManagerBaseUri)}: SetBaseUri - DeviceManager is null, unable to set base uri");
                return;
            }

            // Maps the policy's BaseUri key to a URL; an unknown key leaves the device manager's
            // BaseUri unchanged.
            PolicyManagerPolicyManagement.GetInstance(Log).UrlMap.TryGetValue(_policyManagerPolicy.BaseUri, out string baseUri);
            if (string.IsNullOrEmpty(baseUri))
            {
                Log?.Error($"{nameof(SetDeviceManagerBaseUri)}: Unable to set base uri on device manager");
                return;
            }

            deviceManager.BaseUri = baseUri;
            Log?.Debug($"{nameof(SetDeviceManagerBaseUri)}: Set {_policyManagerPolicy.BaseUri} on device manager");
        }

        /// <summary>
        /// Called only from the process loop while syncObject is held, so the flag write below is
        /// protected.
        /// </summary>
        private void ProcessSessionChangeEvent(EventManagerArgs eventManagerArgs)
        {
            SessionChangeEventArgs eventArgs = eventManagerArgs as SessionChangeEventArgs;
            if (eventArgs == null)
            {
                Log?.Warning($"{nameof(ProcessSessionChangeEvent)}: arguments are null");
                return;
            }

            Log?.Info($"{nameof(ProcessSessionChangeEvent)}: Session ID: {eventArgs.Description.SessionId}, Reason: {eventArgs.Description.Reason}");

            // Only connect, logon and unlock reasons request a fetch; other reasons are logged and
            // ignored.
            switch (eventArgs.Description.Reason)
            {
                case SessionChangeEventType.SessionConsoleConnect:
                case SessionChangeEventType.SessionRemoteConnect:
                case SessionChangeEventType.SessionLogon:
                case SessionChangeEventType.SessionUnlock:
                    {
                        _triggerPolicyUpdate = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Takes one event at a time under the lock and processes it outside the lock, so handlers
        /// can enqueue meanwhile. The loop ends when a dequeue finds the queue empty.
        /// </summary>
        private void ProcessSessionChangeEventQueue()
        {
            EventManagerArgs eventManagerArgs;
            do
            {
                eventManagerArgs = null;
                lock (sessionChangeLock)
                {
                    if (sessionChangeEvents.Count > 0)
                    {
                        eventManagerArgs = sessionChangeEvents.Dequeue();
                    }
                }
                if (eventManagerArgs is SessionChangeEventArgs)
                {
                    ProcessSessionChangeEvent(eventManagerArgs);
                }
            } while (eventManagerArgs != null);
        }

        /// <summary>
        /// Handle session change event. The applicable event data will be queued and the plugin's process function will work through the queue.
        /// </summary>
        private void OnSessionChangeEvent(object sender, EventManagerArgs eventManagerArgs)
        {
            try
            {
                // Invalid arguments are rejected here, so only SessionChangeEventArgs reach the
                // queue.
                var eventArgs = eventManagerArgs as SessionChangeEventArgs;
                if (eventArgs == null)
                {
                    Log?.Warning($"{nameof(OnSessionChangeEvent)}: args is null");
                    return;
                }

                Log?.Debug($"{nameof(OnSessionChangeEvent)}: SessionId: {eventArgs.Description.SessionId}, Reason: {eventArgs.Description.Reason}");

                lock (sessionChangeLock)
                {
                    sessionChangeEvents.Enqueue(eventManagerArgs);
                }

                // Wakes the process loop so the queued event is handled promptly.
                WakeUpEvent?.Set();
            }
            catch (Exception e)
            {
                Log?.Error($"{nameof(OnSessionChangeEvent)}: Failed to handle session change event. Exception: " + e.Message);
                Log?.Trace($"{nameof(OnSessionChangeEvent)}: Stake Trace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Setting the same state again does nothing, so repeated calls from the process loop do
        /// not notify the agent each time.
        /// </summary>
        private void SetManagerState(ManagerState state)
        {
            lock (syncObject)
            {
                if (_managerState == state)
                {
                    return;
                }

                switch (state)
                {
                    case ManagerState.Active:
                        Log?.Info(Resources.logMsgManagerStateActive);
                        break;
                    case ManagerState.Starting:
                        Log?.Info(Resources.logMsgManagerStateStarting);
                        break;
                    case ManagerState.Stopped:
                        Log?.Info(Resources.logMsgManagerStateStopped);
                        break;
                    case ManagerState.NoRestManager:
                        Log?.Info(Resources.logMsgManagerStateNoRestManager);
                        break;
                }

                _managerState = state;

                // notify the agent of the state change
                Agent.NotifyPluginStateChanged();
            }
        }

        private string GetManagerStateString()
        {
            switch (_managerState)
            {
                case ManagerState.Active:
                    return Resources.ManagerStateActive;

                case ManagerState.Stopped:
                    return Resources.ManagerStateStopped;

                case ManagerState.Starting:
                    return Resources.ManagerStateStarting;

                case ManagerState.NoRestManager:
                    return Resources.ManagerStateNoRestManager;
            }

            return Resources.ManagerStateUnknown;
        }

        /// <summary>
        /// Idempotent: each utility is created once, and later calls leave existing instances in
        /// place.
        /// </summary>
        private void SetupUtilities()
        {
            lock (syncObject)
            {
                if (_policyDistributor == null)
                {
                    // The callback lets the distributor request a redistribution through the
                    // process loop.
                    _policyDistributor = new PolicyDistributionUtility(Agent, Log, TriggerModifiedPolicyDistribution);
                }

                if (_policyMgrDataUtility == null)
                {
                    _policyMgrDataUtility = new PolicyManagerDataUtility(Agent, Log);
                }

                if (_notifier == null)
                {
                    // GetAgentPluginInfo takes syncObject again on this thread, which the
                    // reentrant lock allows.
                    _notifier = new InventoryNotifier(Agent, GetAgentPluginInfo(), "{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}", () => Log);
                }
            }
        }

        /// <summary>
        /// Does nothing until SetupUtilities has created _notifier.
        /// </summary>
        private void NotifyInventory()
        {
            AgentPluginInfo info = GetAgentPluginInfo();

            // update the Inventory Plugin with this plugin's info
            var notification = new InventoryNotification
            {
                type = Common.DataModels.InventoryNotificationType.PluginInfo,
                NotificationPayload = info
            };

            _notifier?.NotifyInventoryPlugin(notification);
        }

        /// <summary>
        /// Values are explicit, and Stopped = 0 is also the default of a fresh _managerState.
        /// </summary>
        public enum ManagerState
        {
            Stopped = 0,
            Starting = 1,
            Active = 2,
            NoRestManager = 3,
        }

        #endregion privates
    }
}
