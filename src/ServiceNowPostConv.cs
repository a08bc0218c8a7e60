/*
 * Runs a post-conversation virtual agent that, when a seeker reaches it, writes the session's
 * post-chat data to the ServiceNow ticket and releases the session at once. It keeps no
 * per-session state of its own; the ticket is reached through ServiceNow_API by session id. Load
 * connects the API and checks the host build, and SetPluginManager must run before
 * SeekerConnected, which calls the plugin manager.
 */
using System;
using System.IO;
using System.Reflection;
using ExtensionLibrary;

public class ServiceNowPostConv : IVirtualAgent
{
	private readonly VirtualAgentProps _vaData = new VirtualAgentProps("ServiceNow PostConv Virtual Agent", "1", VirtualAgentType.POSTCONVERSATIONAL, "Updates the ticket created by the pre-conversation virtual agent to have the comment field hold the session's post-conversation data", "Example Vendor");
	private IPluginManager _pluginManager;
	private readonly ServiceNow_API _api = new ServiceNow_API();
	private readonly VirtualAgentState _vaState;

	public Tuple<bool, VirtualAgentProps> Load()
	{
		this._api.ConnectToServiceNow();
		// The build check runs and is logged even when the connection failed, since it is
		// evaluated before the &&.
		bool prelaunchResult = this.QueryChimeBuild("PreLoadedLog_ServiceNow.txt");
		return new Tuple<bool, VirtualAgentProps>(this._api.IsConnectedToServiceNow && prelaunchResult, this._vaData);
	}

	public bool QueryChimeBuild(string preLoadedLoggingFile)
	{
		Version assemblyVersion = Assembly.GetEntryAssembly().GetName().Version;
		AssemblyName assembly = Assembly.GetEntryAssembly().GetName();
		Version neededVersion = new Version(2, 5, 6330);
		LogMessage(preLoadedLoggingFile, "Need version " + neededVersion + " to run. Assembly " + assembly + " on version: " + assemblyVersion);
		return assemblyVersion > neededVersion;
	}

	/// <summary>
	/// Appends an entry stamped with the local time and followed by a blank line, creating the file
	/// on first use.
	/// </summary>
	private static void LogMessage(string preLoadedLoggingFile, string message)
	{
		if (!File.Exists(preLoadedLoggingFile))
		{
			File.Create(preLoadedLoggingFile).Dispose();
		}
		using (StreamWriter w = File.AppendText(preLoadedLoggingFile))
		{
			w.WriteLine(DateTime.Now + " - " + message + Environment.NewLine);
			w.Close();
		}
	}

	public void SetPluginManager(IPluginManager pm)
	{
		this._pluginManager = pm;
		ServiceNow_API.SetPluginManager(this._pluginManager);
	}

	public bool UnLoad()
	{
		// Nothing to release, as this agent holds no session state of its own.
		return true;
	}

	public VirtualAgentState GetState()
	{
		return this._vaState;
	}

	public bool IncomingSeekerOffer(int sessionId, string queueName, int queueID, string email, string question, PreviousSessionState? prevState)
	{
		return true;
	}

	public bool SeekerConnected(int sessionId)
	{
		// The ticket is updated before RemoveSeeker, since the update needs the session's entry to
		// find its ticket.
		this._api.UpdateTicket(sessionId, this._pluginManager.PostChatEventClean(sessionId));
		this._api.RemoveSeeker(sessionId);
		// Released with false right after the update; no message is sent to the seeker.
		this._pluginManager.DisconnectVirtualAgent(sessionId, false);
		return true;
	}

	public void SeekerDisconnected(int sessionId)
	{
		// No-op
	}

	public bool ReceiveMessage(int sessionId, string email, string msg)
	{
		return true;
	}
}
