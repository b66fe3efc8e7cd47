/*
 * Drives the plug-in through pushed policies, device registration, session and power events, and
 * Stop, using Harness. Fetched gives a plug-in that has already fetched and applied its own policy
 * at iteration 4. Tests check results through log line counts, the device's BaseUri, and the JSON
 * files under PluginData.
 */
using System;
using System.IO;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Xunit;
using static PolicyManager.Tests.Harness;

namespace PolicyManager.Tests
{
    public class PolicyAndEventTests
    {
        /// <summary>
        /// The tests expect applying a policy whose BaseUri is "Staging" to set the device's
        /// BaseUri to this value.
        /// </summary>
        private const string Staging = "http://localhost:5001/";

        /// <summary>
        /// A plug-in that has fetched and applied its own policy, iteration 4.
        /// </summary>
        private static Harness Fetched()
        {
            var harness = new Harness();
            // Written before Register so that the fetch registration starts finds the answer.
            harness.Answer(Own("Production", 4));
            harness.Register();
            harness.WaitForLog("PolicyUpdate");
            // Blocks until the pass that logged PolicyUpdate has ended, so later assertions don't
            // race it.
            harness.Settle();
            return harness;
        }

        /// <summary>
        /// The two files that Suspend and Stop are expected to write.
        /// </summary>
        private static string[] SavedFiles(Harness harness) => new[] { harness.DataFile("Policy Management Plugin"), harness.DataFile("ValidPolicyResponse") };

        private static void PowerEvent(Harness harness, PowerBroadcastStatusChange status)
        {
            harness.Agent.RaiseEvent(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = status });
        }

        [Fact]
        public void TheOwnPolicyIsAppliedOnTheNextPass()
        {
            using var harness = new Harness(registered: true);
            // No answer file exists, so the first fetch fails and a staggered retry is logged; the
            // pushed policy below is then applied by the next pass.
            harness.WaitForLog("staggered retry");

            ((IReceivesPolicy)harness.Plugin).OnSetPolicies(Own("Staging", 5));

            harness.WaitFor(() => harness.Device.BaseUri == Staging, "the base URI");
            harness.WaitForLog("PolicyUpdate");
            Assert.Contains("\"PolicyIteration\": 5", File.ReadAllText(harness.DataFile("Policy Management Plugin")));
        }

        [Fact]
        public void AWrongTypeAnOlderIterationAnUnknownKeyOrAnInvalidPolicyChangeNothing()
        {
            using var harness = new Harness();
            IReceivesPolicy plugin = harness.Plugin;
            // Pushed while the device is unregistered; it is applied only after Register below.
            plugin.OnSetPolicies(Own("Staging", 5));
            plugin.OnSetPolicies("not a policy");
            Assert.Contains("newPolicies is wrong type", harness.Log);

            harness.Register();
            harness.WaitFor(() => harness.Device.BaseUri == Staging, "the pending policy");

            // Iteration 3 with an unknown key: BaseUri and the stored iteration 5 stay as they
            // were.
            plugin.OnSetPolicies(Own("Unknown", 3));
            harness.WaitForLog("Unable to set base uri on device manager");
            Assert.Equal(Staging, harness.Device.BaseUri);
            Assert.Contains("\"PolicyIteration\": 5", File.ReadAllText(harness.DataFile("Policy Management Plugin")));

            // A newer iteration, 6, is still rejected for its version 9.9.
            plugin.OnSetPolicies(Policy(OwnId, "{\"BaseUri\":\"Production\"}", 6, version: "9.9"));
            harness.WaitForLog("Failed to set new policy");
            Assert.Equal(Staging, harness.Device.BaseUri);
        }

        [Fact]
        public void IsValidChecksTheOwnPolicyAndFindPluginPolicyByIdReadsTheStore()
        {
            using var harness = Fetched();

            Assert.True(harness.Plugin.IsValid(Own("Production")));
            Assert.False(harness.Plugin.IsValid(Policy(OwnId, "{\"BaseUri\":\"Production\"}", version: "2.0")));
            Assert.False(harness.Plugin.IsValid(Policy(OwnId, "")));
            // The stored own policy has iteration 4, from Fetched; an unknown Guid throws.
            Assert.Equal(4, harness.Plugin.FindPluginPolicyById(PluginLookup.PolicyManager.Guid).PolicyIteration);
            Assert.Throws<ApplicationException>(() => harness.Plugin.FindPluginPolicyById(Guid.NewGuid()));
        }

        [Fact]
        public void LogonAndUnlockAskForAFetchOnceAUtcDayALockDoesNot()
        {
            using var harness = new Harness(registered: true);
            // The first fetch at start fails without an answer file; the count of fetch lines is 1
            // from here.
            harness.WaitForLog("staggered retry after 00:02:00");

            harness.Session(SessionChangeEventType.SessionLock);
            // Waits for the second occurrence of the reason text; Settle then shows a lock started
            // no fetch.
            harness.WaitForLog("Reason: SessionLock", 2);
            harness.Settle();
            Assert.Equal(1, harness.Count("Fetching latest policies"));

            harness.Answer(Own("Production"));
            // With an answer now written, logon starts a fetch that validates; an unlock on the
            // same UTC day does not, so the total stays 2.
            harness.Session(SessionChangeEventType.SessionLogon);
            harness.WaitForLog("Policy bundle validated.");

            harness.Session(SessionChangeEventType.SessionUnlock);
            harness.WaitForLog("Reason: SessionUnlock", 2);
            harness.Settle();
            Assert.Equal(2, harness.Count("Fetching latest policies"));
        }

        [Fact]
        public void DeviceRegistrationResetsTheStoreAndFetchesAtOnce()
        {
            using var harness = Fetched();
            // With the answer file gone, the fetch after registration fails and is retried after
            // two minutes.
            File.Delete(harness.AnswerFile);

            harness.Register();

            harness.WaitForLog("staggered retry after 00:02:00");
            // One fetch from Fetched and one started at once by the new registration; the store is
            // reset to iteration 0.
            Assert.Equal(2, harness.Count("Fetching latest policies"));
            Assert.Throws<ApplicationException>(() => harness.Plugin.FindPluginPolicyById(PluginLookup.PolicyManager.Guid));
            Assert.False(File.Exists(harness.DataFile("ValidPolicyResponse")));
            Assert.Contains("\"PolicyIteration\": 0", File.ReadAllText(harness.DataFile("Policy Management Plugin")));
        }

        [Fact]
        public void APowerSuspendSavesTheCacheAndTheStoreOtherPowerEventsDoNot()
        {
            using var harness = Fetched();
            Array.ForEach(SavedFiles(harness), File.Delete);

            PowerEvent(harness, PowerBroadcastStatusChange.ResumeSuspend);
            // Checked right after the event, so a Suspend write has to be finished by the time
            // RaiseEvent returns.
            Assert.All(SavedFiles(harness), file => Assert.False(File.Exists(file)));

            PowerEvent(harness, PowerBroadcastStatusChange.Suspend);
            Assert.All(SavedFiles(harness), file => Assert.True(File.Exists(file)));
        }

        [Fact]
        public void StopSavesUnregistersTheEventsAndReadsStopped()
        {
            using var harness = Fetched();
            Array.ForEach(SavedFiles(harness), File.Delete);

            harness.Stop();

            Assert.All(SavedFiles(harness), file => Assert.True(File.Exists(file)));
            Assert.Equal("Stopped", harness.Plugin.GetAgentPluginInfo().PluginState);
            // After Stop none of these events reaches a handler: the registration line still
            // counts 1, from Fetched.
            harness.Register();
            harness.Session(SessionChangeEventType.SessionLogon);
            PowerEvent(harness, PowerBroadcastStatusChange.Suspend);
            Assert.Equal(1, harness.Count("Device has been registered"));
            Assert.Equal(0, harness.Count("OnSessionChangeEvent"));
            Assert.Equal(0, harness.Count("OnPowerBroadcastEvent"));
        }
    }
}
