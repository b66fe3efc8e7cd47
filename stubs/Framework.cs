// Stand-in for the client framework the agent is built on (logging, plug-in contract, agent
// events, plug-in info, registry access and plug-in annotations). Only the members the policy
// manager calls are here; the log writes to the console and the registry falls back to the
// environment outside Windows.

using System;
using Microsoft.Win32;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// A named log.
    /// </summary>
    public interface ILog
    {
        void Error(string message);
        void Warning(string message);
        void Info(string message);
        void Debug(string message);
        void Verbose(string message);
        void Trace(string message);
        void Trace(string format, params object[] args);
    }

    /// <summary>
    /// What the agent sees of a plug-in: it starts and stops it and reads its info.
    /// </summary>
    public interface IAgentPlugin
    {
        Common.AgentPluginInfo GetAgentPluginInfo();
        void Start();
        void Stop();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    /// <summary>
    /// Arguments of an event the agent raises to its registered handlers.
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
    }

    public enum SessionChangeEventType
    {
        SessionConsoleConnect,
        SessionConsoleDisconnect,
        SessionRemoteConnect,
        SessionRemoteDisconnect,
        SessionLogon,
        SessionLogoff,
        SessionLock,
        SessionUnlock,
        SessionRemoteControl,
    }

    public class SessionChangeEventArgs : EventManagerArgs
    {
        public (int SessionId, SessionChangeEventType Reason) Description { get; set; }
    }

    public enum PowerBroadcastStatusChange
    {
        PowerStatusChange,
        ResumeSuspend,
        Suspend,
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastStatusChange Status { get; set; }
    }
}

namespace Torritix.Client.Framework.Common
{
    using Torritix.Client.Framework.Interfaces;

    public enum AgentState
    {
        Offline,
        Online,
    }

    /// <summary>
    /// A plug-in's info as the agent and the inventory see it.
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }

    /// <summary>
    /// Writes each line, with its level and the log's name, to the console.
    /// </summary>
    public class ConsoleLog : ILog
    {
        private readonly string name;

        public ConsoleLog(string name)
        {
            this.name = name;
        }

        public void Error(string message) => Write("ERROR", message);
        public void Warning(string message) => Write("WARN", message);
        public void Info(string message) => Write("INFO", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Verbose(string message) => Write("VERBOSE", message);
        public void Trace(string message) => Write("TRACE", message);
        public void Trace(string format, params object[] args) => Write("TRACE", string.Format(format, args));

        private void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level,-7} [{name}] {message}");
        }
    }

    /// <summary>
    /// Reads settings from HKLM on Windows; elsewhere from the environment variable named after the value.
    /// </summary>
    public static class RegistryHelper
    {
        public static int GetRegKeyInt(string key, string valueName, int defaultValue)
        {
            return int.TryParse(Read(key, valueName), out int value) ? value : defaultValue;
        }

        public static bool GetRegKeyBoolean(string key, string valueName, bool defaultValue)
        {
            string text = Read(key, valueName);
            if (bool.TryParse(text, out bool value))
            {
                return value;
            }

            return int.TryParse(text, out int number) ? number != 0 : defaultValue;
        }

        private static string Read(string key, string valueName)
        {
            try
            {
                return OperatingSystem.IsWindows()
                    ? Registry.LocalMachine.OpenSubKey(key)?.GetValue(valueName)?.ToString()
                    : Environment.GetEnvironmentVariable(valueName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Names a plug-in class: its id and name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Names a plug-in that the marked plug-in needs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}
