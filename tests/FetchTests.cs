/*
 * Drives the policy manager plug-in through the Harness: each test builds an agent with receivers,
 * modifiers or a server answer, registers the device or raises a session event, then waits on log
 * text, received policies or files in the data folder. Some tests run two harnesses over the same
 * folder to check what a restart takes from the saved store. Outside Windows, RegistryHelper reads
 * settings from environment variables, so those tests set MaxPolicyDumpFiles or
 * EnableDefaultPolicy and clear them in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities;
using Xunit;
using static PolicyManager.Tests.Harness;

namespace PolicyManager.Tests
{
    public class FetchTests
    {
        private static readonly Guid OtherId = new Guid("{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}");
        private static readonly Guid ThirdId = new Guid("{11111111-2222-3333-4444-555555555555}");
        private static readonly Guid GoneId = new Guid("{66666666-7777-8888-9999-000000000000}");

        /// <summary>
        /// Takes the Policy text of each PluginPolicy and any other item as it is, joined with
        /// spaces, so two policies give {"v":1} {"v":2}.
        /// </summary>
        private static string Received(Receiver receiver) => string.Join(" ", receiver.Received.Select(policy => (policy as PluginPolicy)?.Policy ?? policy));

        [Fact]
        public void AFetchIsValidatedStoredDumpedModifiedAndHandedOutOwnPolicyFirst()
        {
            var other = new Receiver(OtherId);
            // This modifier always throws; the test expects the failure to be logged and the next
            // modifier's change to still reach the receiver.
            var broken = new Modifier(policies => throw new InvalidOperationException("modifier broke"));
            var modifier = new Modifier(policies =>
            {
                int index = policies.FindIndex(policy => policy.PluginId == OtherId.ToString());
                policies[index] = Policy(OtherId, "{\"Modified\":true}");
                return true;
            });
            using var harness = new Harness(plugins: new object[] { other, broken, modifier });
            // The answer holds the manager's own policy, a policy for the other plug-in and one
            // whose id is not a GUID, which is expected to be rejected.
            harness.Answer(Own("Production"), Policy(OtherId, "{\"Enabled\":true}"), Policy("not-a-guid", "{}"));

            harness.Register();

            harness.WaitFor(() => harness.Device.BaseUri == "http://localhost:5000/", "the base URI");
            harness.WaitFor(() => other.Received.Count == 1, "the other plug-in's policy");
            string log = harness.Log;
            Assert.Equal("{\"Modified\":true}", Received(other));
            // The own policy's log line must come before the receiver's line; a missing first line
            // gives IndexOf -1, which falls outside the range.
            Assert.InRange(log.IndexOf("OnSetPolicies: newPolicies set"), 0, log.IndexOf($"Receiver {OtherId} got"));
            Assert.Contains("invalid plugin ID 'not-a-guid'", log);
            Assert.Contains("Failed to modify policies in plugin", log);
            // TimeSpan prints one day as 1.00:00:00.
            Assert.Contains("triggers in 1.00:00:00", log);
            // The store keeps the server's text, not the modified one, so modifiers change only
            // what is handed out.
            Assert.Equal("{\"Enabled\":true}", harness.Plugin.FindPluginPolicyById(OtherId).Policy);
            // The saved file holds each policy as an escaped string, so its text contains
            // "Enabled\":true.
            Assert.Contains("\"Enabled\\\":true", File.ReadAllText(harness.DataFile("ValidPolicyResponse")));
            // One fetch leaves exactly one dump file.
            Assert.Single(Directory.GetFiles(Path.Combine(harness.Folder, "Policy"), "Policy-*.json"));
        }

        /// <summary>
        /// Each case is an answer that should fail: no content, status 500, empty text, an unknown
        /// Version, or no PluginPolicies, which the schema requires.
        /// </summary>
        [Theory]
        [InlineData(null, HttpStatusCode.OK)]
        [InlineData("{}", HttpStatusCode.InternalServerError)]
        [InlineData("", HttpStatusCode.OK)]
        [InlineData("{\"Version\":\"2.0\",\"PluginPolicies\":[]}", HttpStatusCode.OK)]
        [InlineData("{\"Version\":\"1.0\"}", HttpStatusCode.OK)]
        public void AFailedFetchHandsOutTheStoredPoliciesOrRetriesStaggered(string content, HttpStatusCode status)
        {
            var receiver = new Receiver(OtherId);
            using (var nothingStored = new Harness(registered: true, restManager: false, plugins: new object[] { new Server { Content = content, Status = status }, receiver }))
            {
                // With nothing stored, the retry waits 2 minutes, and the next one, after a logon,
                // waits 4, twice as long.
                nothingStored.WaitForLog("staggered retry after 00:02:00");
                nothingStored.Session(SessionChangeEventType.SessionLogon);
                nothingStored.WaitForLog("staggered retry after 00:04:00");
                Assert.Empty(receiver.Received);
            }

            // A good fetch fills a fresh folder, which the third harness then reuses.
            var good = new Server { Content = Response(Own("Production"), Policy(OtherId, "{\"v\":1}")) };
            string folder;
            using (var stored = new Harness(registered: true, restManager: false, plugins: new object[] { good, new Receiver(OtherId) }))
            {
                stored.WaitForLog("Policy bundle validated.");
                folder = stored.Folder;
            }

            var later = new Receiver(OtherId);
            // With a saved store, the same failing answer hands out the stored policy and
            // schedules no staggered retry.
            using var failing = new Harness(folder, registered: true, restManager: false, plugins: new object[] { new Server { Content = content, Status = status }, later });
            failing.WaitFor(() => later.Received.Count == 1, "the stored policy");
            Assert.Equal("{\"v\":1}", Received(later));
            Assert.DoesNotContain("staggered retry", failing.Log);
        }

        [Fact]
        public void DumpsStayWithinMaxPolicyDumpFilesOldestDeletedFirst()
        {
            // With a limit of 2 and two old dumps, the new dump forces the oldest out; the new one
            // has the current time in its name, so it sorts after 2000-01-02.
            Environment.SetEnvironmentVariable("MaxPolicyDumpFiles", "2");
            try
            {
                using var harness = new Harness();
                string dumps = Path.Combine(harness.Folder, "Policy");
                File.WriteAllText(Path.Combine(dumps, "Policy-2000-01-01T00-00-00.json"), "");
                File.WriteAllText(Path.Combine(dumps, "Policy-2000-01-02T00-00-00.json"), "");
                harness.Answer(Own("Production"));

                harness.Register();

                harness.WaitForLog("Policy bundle validated.");
                string[] files = Directory.GetFiles(dumps).Select(Path.GetFileName).Order().ToArray();
                Assert.Equal(2, files.Length);
                Assert.Equal("Policy-2000-01-02T00-00-00.json", files[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MaxPolicyDumpFiles", null);
            }
        }

        /// <summary>
        /// Unset gives 10, 100 is capped at 50, and 0 writes no dump and deletes nothing.
        /// </summary>
        [Theory]
        [InlineData(null, 10)]
        [InlineData("100", 50)]
        [InlineData("0", 0)]
        public void TheDumpLimitIsTenByDefaultAtMostFiftyAndBelowOneNoDump(string setting, int limit)
        {
            Environment.SetEnvironmentVariable("MaxPolicyDumpFiles", setting);
            try
            {
                string folder = Directory.CreateTempSubdirectory().FullName;
                var agent = new AgentHost(folder);
                agent.AddPlugin(new Receiver(OtherId));
                var utility = new PolicyManagerDataUtility(agent, null);
                string dumps = Path.Combine(folder, "Policy");
                for (int second = 0; second < 60; second++)
                {
                    File.WriteAllText(Path.Combine(dumps, $"Policy-2000-01-01T00-00-{second:00}.json"), "");
                }

                utility.DumpPolicyStoreToFile();

                string[] files = Directory.GetFiles(dumps).Select(Path.GetFileName).Order().ToArray();
                Assert.Equal(limit == 0 ? 60 : limit, files.Length);
                // With 60 old files and limit L, the dump adds one and keeps L files, so the first
                // kept has second 61 - L; for L = 10 it is 51.
                Assert.Equal(limit == 0 ? "Policy-2000-01-01T00-00-00.json" : $"Policy-2000-01-01T00-00-{61 - limit:00}.json", files[0]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MaxPolicyDumpFiles", null);
            }
        }

        /// <summary>
        /// Passes only if neither side throws: reads in this loop fail the test directly, and Wait
        /// rethrows any exception from the writer.
        /// </summary>
        [Fact]
        public void TheStoreCanBeReadForADumpWhileAnotherThreadUpdatesIt()
        {
            var agent = new AgentHost(Directory.CreateTempSubdirectory().FullName);
            agent.AddPlugin(new Receiver(OtherId));
            agent.AddPlugin(new Receiver(ThirdId));
            var utility = new PolicyManagerDataUtility(agent, null);
            var writer = Task.Run(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    // Each round empties the store and fills it again, so the reader sees it in
                    // every state.
                    utility.ResetPolicyManagementState();
                    utility.TryUpdatePolicyStore(OtherId, Policy(OtherId, "{}"));
                    utility.TryUpdatePolicyStore(ThirdId, Policy(ThirdId, "{}"));
                }
            });

            while (!writer.IsCompleted)
            {
                _ = utility.ValidPolicyResponse;
            }

            writer.Wait();
        }

        [Fact]
        public void ARestartLoadsTheSavedStoreBeforeAnyFetch()
        {
            string folder;
            using (var first = new Harness(plugins: new Receiver(OtherId)))
            {
                first.Answer(Own("Production"), Policy(OtherId, "{\"v\":1}"));
                first.Register();
                first.WaitForLog("Policy bundle validated.");
                folder = first.Folder;
            }

            // The second harness is built over the saved folder and never registered, so the
            // policy must come from the file, with no fetch logged.
            using var second = new Harness(folder, plugins: new Receiver(OtherId));

            Assert.Equal("{\"v\":1}", second.Plugin.FindPluginPolicyById(OtherId).Policy);
            Assert.DoesNotContain("Fetching latest policies", second.Log);
        }

        [Fact]
        public void PoliciesTheirOwnerRefusesOrThatHaveNoOwnerAreNotTaken()
        {
            string folder;
            using (var first = new Harness(plugins: new object[] { new Receiver(OtherId), new Receiver(ThirdId), new Receiver(GoneId) }))
            {
                first.Answer(Own("Production"), Policy(OtherId, "{\"v\":1}"), Policy(ThirdId, "{\"v\":1}"), Policy(GoneId, "{\"v\":1}"));
                first.Register();
                first.WaitForLog("Policy bundle validated.");
                first.Answer(Own("Production"), Policy(OtherId, "{\"v\":2}"));
                folder = first.Folder;
            }

            // This receiver accepts only policy text that contains '1', so {"v":1} passes and
            // {"v":2} is refused.
            var other = new Receiver(OtherId, policy => policy.Policy.Contains('1'));
            // ThirdId's receiver refuses every policy, and GoneId has no receiver here, so its
            // stored policy has no owner.
            using var second = new Harness(folder, registered: true, plugins: new object[] { other, new Receiver(ThirdId, policy => false) });

            second.WaitFor(() => other.Received.Count == 1, "the other plug-in's policy");
            Assert.Equal("{\"v\":1}", Received(other));
            Assert.Contains($"There was no plugin found with ID '{GoneId}'", second.Log);
            Assert.Contains($"The cached policy for plugin '{ThirdId}' was invalid", second.Log);
            // A policy refused by its owner is expected to make the lookup throw, not return null.
            Assert.Throws<ApplicationException>(() => second.Plugin.FindPluginPolicyById(ThirdId));
        }

        [Fact]
        public void WithTheDefaultPolicyEnabledAFailedFetchAndARedistributionHandOutTheDefaults()
        {
            Environment.SetEnvironmentVariable("EnableDefaultPolicy", "true");
            try
            {
                var receiver = new Receiver(OtherId);
                // The modifier returns false, so it reports no change.
                var modifier = new Modifier(policies => false);
                using var harness = new Harness(registered: true, restManager: false, plugins: new object[] { receiver, modifier });
                harness.WaitFor(() => receiver.Received.Count == 1, "the default policy");
                Assert.Contains("UploadInterval", Received(receiver));

                // Calling the modifier's callback asks for a redistribution; the test then waits
                // until a true value appears among the received items.
                modifier.Callback();

                harness.WaitFor(() => receiver.Received.Contains(true), "the forced default policies");
            }
            finally
            {
                Environment.SetEnvironmentVariable("EnableDefaultPolicy", null);
            }
        }
    }
}
