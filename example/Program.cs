// The start: does the agent's part for the Policy Management Plugin with the stand-ins of stubs/,
// then reads host events from standard input, one a line.

using System;
using System.IO;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Host;
using Torritix.Genoa.Agent.Plugin.PolicyManager;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- DATA_FOLDER SERVER_ANSWER_FILE");
    return 1;
}

var agent = new AgentHost(Path.GetFullPath(args[0]));
// The device manager is kept in a variable so that "register" can set IsRegistered before the
// event is raised.
var deviceManager = new DeviceManager();
agent.AddPlugin(deviceManager);
agent.AddPlugin(new RestManager(Path.GetFullPath(args[1])));
agent.AddPlugin(new PolicyManagerPlugin(agent));
// Start marks the agent Online and starts only the added plug-ins that implement IAgentPlugin; the
// device and REST managers don't, so it skips them.
agent.Start();

string line;
// Trimming after ?. leaves null at end of input, which ends the loop like "stop".
while ((line = Console.ReadLine()?.Trim()) != null && line != "stop")
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (line == "register")
    {
        deviceManager.IsRegistered = true;
        agent.RaiseEvent(AgentHost.DeviceRegisteredEventId, new EventManagerArgs());
    }
    else if (words.Length == 2 && words[0] == "session" && Enum.TryParse(words[1], true, out SessionChangeEventType reason))
    {
        // The session id is always 1; the reason is parsed case-insensitively and may be a number,
        // so "session 4" gives SessionLogon.
        agent.RaiseEvent(AgentHost.SessionChangeEventId, new SessionChangeEventArgs { Description = (1, reason) });
    }
    else if (line == "suspend")
    {
        agent.RaiseEvent(AgentHost.PowerBroadcastEventId, new PowerBroadcastEventArgs { Status = PowerBroadcastStatusChange.Suspend });
    }
    else if (line.Length > 0)
    {
        // Blank lines are ignored; any other unknown line prints the command list.
        Console.WriteLine($"events: register | session ({string.Join("|", Enum.GetNames<SessionChangeEventType>())}) | suspend | stop");
    }
}

agent.Stop();
return 0;
