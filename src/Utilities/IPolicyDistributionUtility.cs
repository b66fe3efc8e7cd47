using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.PolicyManager.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    /// <summary>
    /// Methods to redistribute current (or new) policies
    /// </summary>
    public interface IPolicyDistributionUtility
    {
        /// <summary>
        /// Distribute policies to plugins in the normal cases when new policies are received and
        /// to plugins when a newly loaded plugin needs polices
        /// </summary>
        void Distribute(PolicyResponse newPolicies, bool policyModificationsRequired);
    }
}
