using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.Genoa.Agent.Plugin.PolicyManager.Interfaces;
using System;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    /// <summary>
    /// Data utility for accessing plugin policies and other PolicyManager data
    /// </summary>
    public interface IPolicyManagerDataUtility : IPluginDataUtility<PolicyManagerData>, IPolicyDumpUtilities
    {
        /// <summary>
        /// Last known policy response that contained at least one policy.
        /// </summary>
        PolicyResponse ValidPolicyResponse { get; }

        /// <summary>
        /// Gets or sets a policy. If the policy doesn't exist, then getting will return null.
        /// If getting and the plugin isn't a policy consumer, then an exception will be thrown.
        /// </summary>
        /// <param name="pluginId">The plugin's id to reference</param>
        /// <returns>The policy if it exists, otherwise null</returns>
        PluginPolicy this[Guid pluginId] { get; set; }

        /// <summary>
        /// Tries to get the policy of a plugin.
        /// </summary>
        /// <param name="pluginId">The plugin's id to reference</param>
        /// <param name="policy">The policy if it exists, otherwise null</param>
        /// <returns>True if the policy was found, false otherwise</returns>
        bool TryGetPolicy(Guid pluginId, out PluginPolicy policy);

        /// <summary>
        /// Publish mutable plugin policy changes.
        /// </summary>
        /// <param name="pluginId">The plugin's id to reference</param>
        /// <param name="policy">The policy provided by the plugin</param>
        /// <returns>True if the policy was updated, false otherwise</returns>
        bool TryUpdatePolicyStore(Guid pluginId, PluginPolicy policy);

        /// <summary>
        /// Saves the policy store in a secure location
        /// </summary>
        void SecureSavePolicyStore();

        /// <summary>
        /// Resets the policy management state
        /// </summary>
        /// <returns>True if the state was reset, false otherwise</returns>
        bool ResetPolicyManagementState();
    }
}
