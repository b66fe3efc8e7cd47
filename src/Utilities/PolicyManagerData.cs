/*
 * Plugin data cached by the policy manager's data utility, holding only the policy iteration
 * counter.
 */
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    public sealed class PolicyManagerData : IPolicyReceiverPluginData
    {
        #region Properties

        /// <summary>
        /// Starts at 0, and ResetPolicyManagementState sets it back to 0 before saving the cache;
        /// the JSON key uses nameof, so renaming the property changes the key used to read saved
        /// caches.
        /// </summary>
        [JsonProperty(PropertyName = nameof(PolicyIteration))]
        public long PolicyIteration { get; set; } = default;

        #endregion

        #region Constructors

        #endregion

        #region Methods

        #endregion

    }
}
