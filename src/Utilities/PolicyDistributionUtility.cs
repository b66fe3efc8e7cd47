using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Newtonsoft.Json;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    /// <summary>
    /// Provides functionality to distribute and modify policies among registered plugins.
    /// </summary>
    public sealed class PolicyDistributionUtility : IPolicyDistributionUtility
    {
        #region Members

        /// <summary>
        /// Resolves plugins by ID at distribution time, so plugins loaded after construction can
        /// still receive policies.
        /// </summary>
        private readonly IAgent agent;
        private readonly ILog log;
        /// <summary>
        /// Stays null when no plugin implements IModifiesPolicy or discovery throws;
        /// ProcessPolicyModifications treats null as an empty list.
        /// </summary>
        private List<IModifiesPolicy> policyModifiers;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new instance of <see cref="PolicyDistributionUtility"/> class.
        /// </summary>
        public PolicyDistributionUtility(
            IAgent p_agent,
            ILog p_log,
            Action policyModificationCallback)
        {
            // Save off Agent instance for getting other Plugin instances later
            agent = p_agent;

            // Save off Log instance for creating log entries
            log = p_log;

            // Identify all plugins which are able to modify policies and register for them to call us back with updates.
            RegisterWithPolicyModifyingPlugins(policyModificationCallback);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Distributes a new <see cref="PolicyResponse"/> to all plugins that are registered to receive policies.
        /// </summary>
        public void Distribute(PolicyResponse newPolicies, bool policyModificationsRequired)
        {
            // Ensure a policy is present
            if (newPolicies == null)
            {
                // This is a test feature that we regularly use until we start getting ACTUAL polices as right
                // now we are not properly distributing default policies from the agent as we should be
                if (DefaultPolicy.GetDefaultPolicyEnabled())
                    DefaultPolicy.ForceDefaultPoliciesToPlugins(agent, log);

                // Just return until we can get default policies fixed
                return;
            }

            // Log what we are going to do
            log?.Debug($"Found {newPolicies.PluginPolicies.Count} policies to distribute");

            // Identify if there are plugins that exist which should be modifying the policies
            ProcessPolicyModifications(newPolicies.PluginPolicies, log);

            // Sort the policies to ensure that DCFComms is configured to communicate with Torritix backend first.
            var sortedPolicies = new List<PluginPolicy>();
            // Two lists keep the comms policy first while every other policy keeps its original
            // relative order.
            var nonCommsPolicies = new List<PluginPolicy>();
            // If the comms ID appears more than once, every copy is placed ahead of the other
            // policies.
            foreach (var policy in newPolicies.PluginPolicies)
            {
                // The match is ordinal and case-sensitive, so the same GUID written in lower case
                // is not moved to the front.
                if (policy.PluginId == "{A2DC4D1F-FE29-417F-A8D8-3D7ADEF4B7DB}")
                {
                    sortedPolicies.Add(policy);
                }
                else
                {
                    nonCommsPolicies.Add(policy);
                }
            }
            // The comms plugin is configured before the others, so plugins that reach the back end
            // during OnSetPolicies find communication already set up.
            sortedPolicies.AddRange(nonCommsPolicies);

            // Loop through every plugin that should be receiving policies and send them the updated policy
            foreach (var pPolicy in sortedPolicies)
            {
                // Each plugin is isolated; a throwing or mis-typed receiver is logged and the
                // remaining policies are still delivered.
                try
                {
                    // Find the plugin which should be tasked with this policy objective
                    var targetPluginToTask = agent.FindPluginById(pPolicy.PluginId);
                    // A policy for a plugin that is not loaded is skipped with a warning rather
                    // than aborting the whole distribution.
                    if (targetPluginToTask == null)
                    {
                        log?.Warning($"Failed to find plugin with ID {pPolicy.PluginId}");
                        continue;
                    }

                    // Call the tasks method for this policy and be sure there is nothing in extensions currently causing an issue with it
                    ((IReceivesPolicy)targetPluginToTask).OnSetPolicies(pPolicy, policyModificationsRequired);
                }
                catch (Exception ex)
                {
                    // An InvalidCastException lands here when the plugin found by ID does not
                    // implement IReceivesPolicy.
                    log?.Error($"{nameof(Distribute)}: Failed to set policies in plugin with ID {pPolicy.PluginId}: {ex.Message}");
                    log?.Trace($"{nameof(Distribute)}: Stack Trace: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Provides all <see cref="IModifiesPolicy"/> the opportunity to modify the list of <see cref="PluginPolicy"/>
        /// collection for the collected policies.
        /// </summary>
        private void ProcessPolicyModifications(List<PluginPolicy> pluginPolicies, ILog log = null)
        {
            // Log what we are going to do
            log?.Debug($"Start modifying policies");

            // Loop through the policy modifiers and let them modify
            foreach (var policyModifier in policyModifiers ?? new List<IModifiesPolicy>())
            {
                // Modifiers run in discovery order and all edit the same list in place, so each
                // one sees the changes made by the ones before it.
                try
                {
                    // Log that we are about to try to modify a policy
                    log?.Trace($"Allowing plugin {policyModifier} to modify policies");

                    // Pass the policy to the modifier
                    var result = policyModifier.ModifyPolicies(pluginPolicies);

                    // Log the result
                    log?.Trace("Plugin {0} did{1} modify policies", policyModifier, result ? string.Empty : " not");
                }
                catch (Exception ex)
                {
                    // A failing modifier is skipped, but any edits it made to the list before
                    // throwing stay in place.
                    log?.Error($"{nameof(ProcessPolicyModifications)}: Failed to modify policies in plugin {policyModifier}: {ex.Message}");
                    log?.Trace($"{nameof(ProcessPolicyModifications)}: Stack Trace: " + ex.StackTrace);
                }
            }

            // Log result
            log?.Debug($"Done modifying policies");
        }

        /// <summary>
        /// Registers all plugins that can modify policies.
        /// </summary>
        private void RegisterWithPolicyModifyingPlugins(Action policyModificationCallback)
        {
            // An exception part way through leaves the modifiers registered before it in place;
            // the rest are never registered.
            try
            {
                log?.Debug($"Looking for plugins that modify policies");

                // Get any plugins which says they are able to modify policies
                var plugins = agent.FindPluginsByType(typeof(IModifiesPolicy));
                // Each modifier keeps the callback so it can later ask for policies to be
                // redistributed.
                foreach (var plugin in plugins)
                {
                    // Cast the plugin to a modifier
                    var modifier = (IModifiesPolicy)plugin;

                    // Ensure the policity modifiers list is initialized
                    if (policyModifiers == null)
                        policyModifiers = new List<IModifiesPolicy>();

                    // Hand this policy modifier a handle to the Agent so that they have a way to trigger us to redistribute policies
                    modifier.RegisterForPolicyModifications(policyModificationCallback);

                    // Save off track of this policy modifier
                    policyModifiers.Add(modifier);
                }
            }
            catch (Exception ex)
            {
                log?.Error("RegisterWithPolicyModifyingPlugins: Exception: " + ex.Message);
                log?.Trace("RegisterWithPolicyModifyingPlugins: Stack Trace: " + ex.StackTrace);
            }
        }
        #endregion

    }
}
