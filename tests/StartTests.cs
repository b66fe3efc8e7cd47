/*
 * Checks what the plug-in reports right after Start with an unregistered device: its name, Guid,
 * version, description and "Starting" state, the Policy folder it creates, and its log lines. A
 * second case builds the host without a REST manager and expects the plug-in state to say so.
 */
using System.IO;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Plugin.Common;
using Xunit;

namespace PolicyManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartSetsUpTheStoreTellsTheInventoryAndReportsItsInfo()
        {
            using var harness = new Harness();

            AgentPluginInfo info = harness.Plugin.GetAgentPluginInfo();
            Assert.Equal("Policy Management Plugin", info.PluginName);
            Assert.Equal(PluginLookup.PolicyManager.Guid, info.PluginGuid);
            Assert.False(string.IsNullOrEmpty(info.PluginVersion));
            Assert.False(string.IsNullOrEmpty(info.PluginDescription));
            Assert.Equal("Starting", info.PluginState);
            Assert.True(Directory.Exists(Path.Combine(harness.Folder, "Policy")));
            Assert.Contains("There are no policies to restore", harness.Log);
            Assert.Contains("PluginInfo", harness.Log);
        }

        [Fact]
        public void WithoutARestManagerTheStateReadsSo()
        {
            // The DeviceManager is still added; only the RestManager is left out.
            using var harness = new Harness(restManager: false);

            Assert.Equal("No REST Manager", harness.Plugin.GetAgentPluginInfo().PluginState);
        }
    }
}
