/*
 * Runs a pre-conversation virtual agent that opens a ServiceNow incident for each seeker and shows
 * it to the live agent. IncomingSeekerOffer saves the seeker's email and question in _openSessions
 * by session id. SeekerConnected must come after it: it reads that entry, builds the incident,
 * creates the ticket and sends the agent a custom tab before releasing the session.
 * SeekerDisconnected or UnLoad drop the saved entries, and SeekerInfo normalizes the stored
 * values.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using ExtensionLibrary;

public class ServiceNowPreChat : IVirtualAgent
{
    private readonly VirtualAgentProps _vaData = new VirtualAgentProps("ServiceNow PreChat Virtual Agent", "1", VirtualAgentType.PRECONVERSATIONAL, "Creates a new ticket and pre-populates some fields (short description => question, contact type => chime-chat, work notes => Inbound chat by Chime on [today's date] for seeker with email [seeker's email]) then it sends a Custom Tab to the agent's CWE pointing to the ticket's URL", "Example Vendor");
	private readonly ConcurrentDictionary<int,SeekerInfo> _openSessions = new ConcurrentDictionary<int, SeekerInfo>();
	private IPluginManager _pluginManager;
	private readonly ServiceNow_API _api = new ServiceNow_API();
	private readonly VirtualAgentState _vaState;

	public Tuple<bool, VirtualAgentProps> Load()
	{
		this._api.ConnectToServiceNow();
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
		this._openSessions.Clear();
		return true;
	}

	public VirtualAgentState GetState()
	{
		return this._vaState;
	}

	public bool IncomingSeekerOffer(int sessionId, string queueName, int queueID, string email, string question, PreviousSessionState? prevState)
	{
		SeekerInfo seekerInfo = new SeekerInfo(email, question);
		// Every offer is accepted, and a repeated offer for the same session overwrites the
		// earlier seeker info.
		this._openSessions[sessionId] = seekerInfo;
		return true;
	}

	public bool SeekerConnected(int sessionId)
	{
		if (this._openSessions.TryGetValue(sessionId, out var seekerInfo))
		{
			// The work notes embed DateTime.Now in the process's local time and culture format,
			// along with the email already trimmed and lowercased by SeekerInfo.
			var newIncident = new Incident { short_description = seekerInfo._question, contact_type = "chat", work_notes = "Inbound chat by Chime on " + DateTime.Now + " for seeker with e-mail " + seekerInfo._incomingSeekerEmail };

			User user = this._api.QueryUsers(seekerInfo._incomingSeekerEmail);
			// With no matching user the incident is still created, just without a caller_id.
			if (user != null)
			{
				newIncident.caller_id = user.sys_id;
			}

			this._api.CreateTicket(sessionId, newIncident);
			// The tab is requested only after CreateTicket has run for this session, and then the
			// session is released with true.
			this._pluginManager.SendCustomTabToAgent(sessionId, this._api.GetNewIncidentTab());
			this._pluginManager.DisconnectVirtualAgent(sessionId, true);
		}
		else
		{
			// Without a saved offer no ticket is made and the session is not disconnected here,
			// yet true is still returned.
			this._pluginManager.LogMessageInChime(LoggingLevel.ERROR, "Unable to create ticket in ServiceNow. No seeker info found for session ID");
		}
		return true;
	}

	public void SeekerDisconnected(int sessionId)
	{
		this._openSessions.TryRemove(sessionId, out _);
	}

	public bool ReceiveMessage(int sessionId, string email, string msg)
	{
		return true;
	}
}

public class SeekerInfo
{
	public string _incomingSeekerEmail;
	public string _question;
	public SeekerInfo(string seekerEmail, string question)
	{
		this._incomingSeekerEmail = seekerEmail.Trim().ToLowerInvariant();
		this._question = question.Trim();
	}
}
