// Plain stand-in for the chat host's plug-in SDK: only the members that the three agents and the example host use.
using System;
using System.Collections.Generic;

namespace ExtensionLibrary
{
	public enum VirtualAgentType
	{
		PRECONVERSATIONAL,
		CONVERSATIONAL,
		POSTCONVERSATIONAL
	}

	public enum LoggingLevel
	{
		ERROR
	}

	public struct PreviousSessionState
	{
	}

	public class VirtualAgentState
	{
	}

	public class CustomTab
	{
		public string Title { get; }
		public string Url { get; }

		public CustomTab(string title, string url)
		{
			this.Title = title;
			this.Url = url;
		}
	}

	public class VirtualAgentProps
	{
		public string Name { get; }
		public string Version { get; }
		public VirtualAgentType Type { get; }
		public string Description { get; }
		public string Vendor { get; }

		public VirtualAgentProps(string name, string version, VirtualAgentType type, string description, string vendor)
		{
			this.Name = name;
			this.Version = version;
			this.Type = type;
			this.Description = description;
			this.Vendor = vendor;
		}
	}

	public interface IVirtualAgent
	{
		Tuple<bool, VirtualAgentProps> Load();
		void SetPluginManager(IPluginManager pm);
		bool UnLoad();
		VirtualAgentState GetState();
		bool IncomingSeekerOffer(int sessionId, string queueName, int queueID, string email, string question, PreviousSessionState? prevState);
		bool SeekerConnected(int sessionId);
		void SeekerDisconnected(int sessionId);
		bool ReceiveMessage(int sessionId, string email, string msg);
	}

	public interface IPluginManager
	{
		List<string> GetSeekerSkillTags(int sessionId);
		void SendIMToSeeker(int sessionId, string message);
		void DisconnectVirtualAgent(int sessionId, bool passOn);
		void SendCustomTabToAgent(int sessionId, CustomTab tab);
		void LogMessageInChime(LoggingLevel level, string message);
		string PostChatEventClean(int sessionId);
	}
}
