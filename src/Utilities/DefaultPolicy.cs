using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Policy.DataModels;
using Newtonsoft.Json;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;

namespace Torritix.Genoa.Agent.Plugin.PolicyManager.Utilities
{
    /// <summary>
    /// TEST ONLY
    /// Used to determine if there is a default policy to test with which is only used when running in a debug context. When releasing this in a compiled build, this class
    /// should be removed from my project.
    /// </summary>
    public static class DefaultPolicy
    {
        #region Default Policy

        /// <summary>
        /// TEST ONLY
        /// Default policy which can be used for testing purposes.
        /// </summary>
        private static readonly PolicyResponse defaultPolicyResponse = new PolicyResponse(

            // FOR TESTING ONLY
            new List<PluginPolicy>
            {
            new PluginPolicy()
            {
                PluginId = "{5baa2148-66dd-4460-bfa3-e6ea38bed598}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""OutputFileLimit"": 100, ""MaxCollectionDays"": 30}"
            },
            new PluginPolicy()
            {
                PluginId = "{2d4da0c2-c664-473a-b38a-fca978e9d6ff}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""OutputFileLimit"": 100, ""EnableSystemCrash"": true, ""EnableWiFiConnect"": true, ""MaxCollectionDays"": 30, ""EnableApplicationCrash"": true, ""EnableWirelessSecurity"": true, ""EnableUnexpectedShutdown"": true}"
            },
            new PluginPolicy()
            {
                PluginId = "{cd70168f-c81b-4714-9f78-a5e8d0a59d5d}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""EnableCpu"": true, ""EnableDisk"": true, ""EnableDrive"": true, ""EnableMemory"": true, ""EnableOsInfo"": true, ""EnableBattery"": true, ""EnableDisplay"": true, ""EnableNetwork"": true, ""EnableProcess"": true, ""EnableGPU"": true, ""EnableUserInfo"": true, ""SecondsPerFlush"": 14400, ""EnableSystemInfo"": true, ""SecondsPerSample"": 5, ""EnableForegroundApp"": true, ""SecondsPerAggregation"": 3600, ""MinimumProcessCpuPercent"": 0.5, ""MinimumProcessDiskBytes"": 512, ""ForegroundAppOverlapSeconds"": 180}"
            },
            new PluginPolicy()
            {
                PluginId = "{d312cd1f-fa5a-43d9-8cd1-abf14860d729}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true}"
            },
            new PluginPolicy()
            {
                PluginId = "{6d5932ff-4bb6-47e7-b486-d233e7991abc}",
                PolicyVersion = "2.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"":true,""LastEventTimeQueuePolicy"":{""Api"":""app-telemetry/AppTelemetry/GetLastEventTime""},""PersonaMappingAddQueuePolicy"":{""Api"":""tenant-management/PersonaMapping/add""},""PersonaMappingQueuePolicy"":{""Api"":""tenant-management/PersonaMapping/""},""PersonaQueuePolicy"":{""Api"":""tenant-management/Persona""},""PolicyQueuePolicy"":{""Api"":""insights-policy/policy/retrievepolicy""},""SurveyGetDataQueuePolicy"":{""Api"":""survey/item/lite/""},""SurveyPolicyQueuePolicy"":{""Api"":""survey-policy/policy/get""},""SurveyUserNotificationQueuePolicy"":{""Api"":""survey/user/notification""},""SurveyUserResponseQueuePolicy"":{""Api"":""survey/response/save"",""QueueSize"":64,""EnableRetry"":true},""TelemetryUploadQueuePolicy"":{""Api"":""telemetry-upload/AgentUploadData"",""QueueSize"":64,""EnableRetry"":true,""MinUploadIntervalSeconds"":15,""MaxUploadIntervalSeconds"":300},""UserAddEventQueuePolicy"":{""Api"":""tenant-management/User/addEvent"",""QueueSize"":64,""EnableRetry"":true}}"
            },
            new PluginPolicy()
            {
                PluginId = "{e1bd7937-b421-43d2-b44a-2275b00bcdef}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""OutputFileLimit"": 100, ""EnableNetworkAdapter"": false}"
            },
            new PluginPolicy()
            {
                PluginId = "{07db6fd2-c871-404e-b1b5-cafe44b78f96}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""EnableEventLogon"": true, ""EnableEventConsoleConnect"": true, ""EnableEventRemoteConnect"": true, ""EnableEventLock"": true, ""EnableEventRemoteControl"": true}"
            },
            new PluginPolicy()
            {
                PluginId = "{3027d647-a357-4728-93a1-b3bfec8831ee}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true}"
            },
            new PluginPolicy
            {
                PluginId = "{D766AAC8-8BFD-4696-9CBD-5FB5B8354C88}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy = @"{""Enabled"":true, ""UploadInterval"":86400, ""AgentDataHandlers"":[""{B84080C4-818B-40C3-8B82-00081431DFD4}""]}"
            },
            new PluginPolicy
            {
                PluginId = "{C585C5EF-D49E-4D38-9047-2D6A020B20BC}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy = @"{""Enabled"": true, ""SecondsPerFlush"": 5, ""SecondsPerSample"": 600}"
            },
            new PluginPolicy()
            {
                PluginId = "{7e74d4ae-17b3-4580-8ff5-d89725a58362}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""UploadInterval"": 180, ""InMemoryStorageLimit"": 20, ""LogLevel"": 1, ""AgentDataHandlers"":[""{B84080C4-818B-40C3-8B82-00081431DFD4}""]}"
            },
            new PluginPolicy()
            {
                PluginId = "{EB01224B-9A7A-4589-AA68-E9EB8ACE6730}",
                PolicyVersion = "1.0",
                PolicyIteration = 0,
                Policy =
                    @"{""Enabled"": true, ""MemoryConsumptionCheckEnabled"": true, ""MemoryConsumptionCheckInterval"": 43200, ""MemoryConsumptionThreshold"": 204800}"
            }
            }

            // END
            );

        #endregion

        #region Properties

        /// <summary>
        /// TEST ONLY
        /// Determines if this policy is running in a debug context.
        /// </summary>
        public static bool RunningInDebugContext
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>
        /// TEST ONLY
        /// Default policy which can be used for testing purposes.
        /// </summary>
        public static PolicyResponse DefaultPolicyResponse
        {
            get
            {
                if (GetDefaultPolicyEnabled() == false)
                {
                    return null;
                }
                else
                {
                    return defaultPolicyResponse;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Determines whether the default test policy is enabled.
        /// </summary>
        public static bool GetDefaultPolicyEnabled()
        {
            return RunningInDebugContext &&
                   RegistryHelper.GetRegKeyBoolean(@"SOFTWARE\Torritix\Torritix Insights\PolicyMgr", @"EnableDefaultPolicy", false);
        }

        /// <summary>
        /// Distributes the default policy to plugins that are currently receiving policies. Note that this method is static with no instances to avoid issues on deserialization from secure storage
        /// as this is a create on first use situation.
        /// </summary>
        public static void ForceDefaultPoliciesToPlugins(IAgent p_agent, ILog p_log = null)
        {
            // Log what we are doing
            p_log?.Info("Forcing default Phase 1 policy as licensed until API is functional");

            // Loop through every plugin that should be receiving policies and send them the defaults
            var policyReceivers = p_agent.FindPluginsByType(typeof(IReceivesPolicy));
            foreach (var pPolicyReceiver in policyReceivers)
            {
                try
                {
                    // Call the tasks method for this policy and be sure there is nothing in extensions currently causing an issue with it
                    ((IReceivesPolicy)pPolicyReceiver).OnSetPolicies(true);
                }
                catch (Exception ex)
                {
                    p_log?.Error($"{nameof(ForceDefaultPoliciesToPlugins)}: Failed to set policies in plugin {pPolicyReceiver}: {ex.Message}");
                    p_log?.Trace($"{nameof(ForceDefaultPoliciesToPlugins)}: Stack Trace: " + ex.StackTrace);
                }
            }

            // Log the fact that we are starting the phase 2 Policies
            p_log?.Info("Forcing default Phase 2 policy as licensed until API is functional");

            // Loop through every plugin that should be receiving policies and send them the defaults
            foreach (var pPolicy in DefaultPolicyResponse.PluginPolicies)
            {
                try
                {
                    // Find the plugin which should be tasked with this policy objective
                    var targetPluginToTask = p_agent.FindPluginById(pPolicy.PluginId);
                    if (targetPluginToTask == null)
                    {
                        p_log?.Warning($"Failed to find plugin with ID {pPolicy.PluginId}");
                        continue;
                    }

                    // Call the tasks method for this policy and be sure there is nothing in extensions currently causing an issue with it
                    ((IReceivesPolicy)targetPluginToTask).OnSetPolicies(pPolicy);
                }
                catch (Exception ex)
                {
                    p_log?.Error($"{nameof(ForceDefaultPoliciesToPlugins)}: Failed to set policies in plugin with ID {pPolicy.PluginId}: {ex.Message}");
                    p_log?.Trace($"{nameof(ForceDefaultPoliciesToPlugins)}: Stack Trace: " + ex.StackTrace);
                }
            }

            // Log completion
            p_log?.Info("Done forcing default policies");
        }

        #endregion
    }
}
