// Stands in for the chat host: loads the three ServiceNow virtual agents and takes one guest through
// a chat. Usage: dotnet run --project example -- <e-mail> <question> [skill tag ...]; the guest's
// replies and then the post-chat answer are read from standard input, a line each.
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionLibrary;

/// <summary>
/// Acts as the plugin manager for all three agents, so every callback they make lands in the
/// methods below and is printed to the console.
/// </summary>
public class ExampleHost : IPluginManager
{
	/// <summary>
	/// The one session id used with every agent, so the incident stored under it by the pre-chat
	/// step is the one the post-chat step updates.
	/// </summary>
	private const int SessionId = 1;
	private readonly List<string> _skillTags;
	private string _postChatAnswer;
	private bool _disconnected;

	private ExampleHost(List<string> skillTags)
	{
		this._skillTags = skillTags;
	}

	public static void Main(string[] args)
	{
		// Any arguments after the e-mail and the question become skill tags; args[0] and args[1]
		// must be given, or the offers below throw.
		var host = new ExampleHost(args.Skip(2).ToList());
		IVirtualAgent[] agents = { new ServiceNowPreChat(), new ServiceNow.Conversational(), new ServiceNowPostConv() };
		foreach (IVirtualAgent agent in agents)
		{
			Tuple<bool, VirtualAgentProps> loaded = agent.Load();
			Console.WriteLine(loaded.Item2.Name + " loaded: " + loaded.Item1);
			// Stops at the first agent that fails to load, leaving the earlier agents loaded.
			if (!loaded.Item1)
			{
				return;
			}
			agent.SetPluginManager(host);
		}

		agents[0].IncomingSeekerOffer(SessionId, "Support", 1, args[0], args[1], null);
		agents[0].SeekerConnected(SessionId);

		// Cleared so that a disconnect during the pre-chat step cannot end the chat loop before it
		// starts.
		host._disconnected = false;
		agents[1].IncomingSeekerOffer(SessionId, "Support", 1, args[0], args[1], null);
		agents[1].SeekerConnected(SessionId);
		string reply;
		// Ends when an agent calls DisconnectVirtualAgent or standard input runs out.
		while (!host._disconnected && (reply = Console.ReadLine()) != null)
		{
			agents[1].ReceiveMessage(SessionId, args[0], reply);
		}

		// Must be read before the post-chat agent connects, because PostChatEventClean returns
		// this field.
		host._postChatAnswer = Console.ReadLine();
		agents[2].SeekerConnected(SessionId);
		foreach (IVirtualAgent agent in agents)
		{
			agent.SeekerDisconnected(SessionId);
			agent.UnLoad();
		}
	}

	public List<string> GetSeekerSkillTags(int sessionId)
	{
		return this._skillTags;
	}

	public void SendIMToSeeker(int sessionId, string message)
	{
		Console.WriteLine("IM to guest: " + message);
	}

	public void DisconnectVirtualAgent(int sessionId, bool passOn)
	{
		this._disconnected = true;
		Console.WriteLine("Agent disconnected, passed on: " + passOn);
	}

	public void SendCustomTabToAgent(int sessionId, CustomTab tab)
	{
		Console.WriteLine("Tab to agent: " + tab.Title + " " + tab.Url);
	}

	public void LogMessageInChime(LoggingLevel level, string message)
	{
		Console.WriteLine("Log " + level + ": " + message);
	}

	public string PostChatEventClean(int sessionId)
	{
		return this._postChatAnswer;
	}
}
