/*
 * Runs the three virtual agents against the in-memory ServiceNow replacement, which the xUnit
 * class fixture starts once on the instance URL from ServiceNow.json and stops after the last
 * AgentTests test. xUnit builds a new AgentTests object for each test, so each test gets a fresh
 * RecordingHost: the host feeds skill tags and post-chat data to the agent and collects the IMs,
 * tabs, disconnects and log levels it gets back. The replacement's records are not reset between
 * tests. Tests therefore check incidents only relative to what they create, by counting before and
 * after or by looking one up by sys_id or number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using ExtensionLibrary;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>
/// Runs the ServiceNow replacement on the shipped instance URL while the tests run.
/// </summary>
public class Replacement : IDisposable
{
	/// <summary>
	/// Create reads ServiceNow.json and data.json from AppContext.BaseDirectory, so both files must
	/// sit in the test output folder.
	/// </summary>
	private readonly WebApplication _app = ServiceNowStub.Create();

	public Replacement()
	{
		// Blocking until the server has started means the instance URL already answers when the
		// first agent's Load tries to connect.
		this._app.StartAsync().Wait();
	}

	public void Dispose()
	{
		this._app.StopAsync().Wait();
	}
}

/// <summary>
/// The host's part: hands the agents the session's skill tags and post-chat data, and records what
/// they send back.
/// </summary>
public class RecordingHost : IPluginManager
{
	/// <summary>
	/// Returned as the same list for every session id, so a test fills it before calling
	/// SeekerConnected.
	/// </summary>
	public readonly List<string> SkillTags = new List<string>();
	public string PostChatData;
	public readonly List<string> IMs = new List<string>();
	public readonly List<CustomTab> Tabs = new List<CustomTab>();
	public readonly List<bool> Disconnects = new List<bool>();
	/// <summary>
	/// Only the level of each log call is kept, not the message.
	/// </summary>
	public readonly List<LoggingLevel> Logs = new List<LoggingLevel>();

	public List<string> GetSeekerSkillTags(int sessionId) => this.SkillTags;
	public void SendIMToSeeker(int sessionId, string message) => this.IMs.Add(message);
	public void DisconnectVirtualAgent(int sessionId, bool passOn) => this.Disconnects.Add(passOn);
	public void SendCustomTabToAgent(int sessionId, CustomTab tab) => this.Tabs.Add(tab);
	public void LogMessageInChime(LoggingLevel level, string message) => this.Logs.Add(level);
	public string PostChatEventClean(int sessionId) => this.PostChatData;
}

public class AgentTests : IClassFixture<Replacement>
{
	private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "ServiceNow.json");
	private static readonly string InstanceUrl = JsonNode.Parse(File.ReadAllText(SettingsFile))["InstanceUrl"].GetValue<string>();
	private const string Prompt = "Do you want to continue to an agent? Press 'y' for yes, or 'n' for no.";
	private readonly RecordingHost _host = new RecordingHost();

	/// <summary>
	/// Load runs and must succeed before the host is attached, because the Load tests show that
	/// success needs a working connection to the replacement.
	/// </summary>
	private T Loaded<T>() where T : IVirtualAgent, new()
	{
		var agent = new T();
		Assert.True(agent.Load().Item1);
		agent.SetPluginManager(this._host);
		return agent;
	}

	/// <summary>
	/// An empty query splits into no terms, so the replacement's Matches returns true for every
	/// record and this gives all incidents; tests use that for counting.
	/// </summary>
	private static JsonArray Incidents(string query)
	{
		using var client = new HttpClient();
		string answer = client.GetStringAsync(InstanceUrl + "/api/now/table/incident?sysparm_query=" + Uri.EscapeDataString(query)).Result;
		return JsonNode.Parse(answer)["result"].AsArray();
	}

	/// <summary>
	/// The padded question lets callers check that the incident's short description is trimmed.
	/// Assert.Single works only because each test has a fresh host and calls this at most once.
	/// </summary>
	private CustomTab OpenIncident(ServiceNowPreChat agent, int sessionId, string email)
	{
		agent.IncomingSeekerOffer(sessionId, "Support", 1, email, "  My VPN keeps dropping ", null);
		agent.SeekerConnected(sessionId);
		return Assert.Single(this._host.Tabs);
	}

	[Theory]
	[InlineData(typeof(ServiceNowPreChat), VirtualAgentType.PRECONVERSATIONAL)]
	[InlineData(typeof(ServiceNow.Conversational), VirtualAgentType.CONVERSATIONAL)]
	[InlineData(typeof(ServiceNowPostConv), VirtualAgentType.POSTCONVERSATIONAL)]
	public void Load_connects_and_logs_the_version_check(Type type, VirtualAgentType expected)
	{
		// Deleting first means the check below sees only what this Load wrote. A missing file does
		// not make File.Delete throw.
		File.Delete("PreLoadedLog_ServiceNow.txt");
		Tuple<bool, VirtualAgentProps> loaded = ((IVirtualAgent)Activator.CreateInstance(type)).Load();
		Assert.True(loaded.Item1);
		Assert.Equal(expected, loaded.Item2.Type);
		Assert.Contains("Need version 2.5.6330 to run", File.ReadAllText("PreLoadedLog_ServiceNow.txt"));
	}

	[Fact]
	public void Load_fails_when_nothing_answers_at_the_instance_url()
	{
		string shipped = File.ReadAllText(SettingsFile);
		try
		{
			// Nothing listens on port 1 of the loopback address, so the connection check fails and
			// Load must report false. The running replacement already read the settings, so it
			// keeps its URL.
			File.WriteAllText(SettingsFile, shipped.Replace(InstanceUrl, "http://127.0.0.1:1"));
			Assert.False(new ServiceNowPreChat().Load().Item1);
		}
		finally
		{
			// The shipped settings are restored even when the assertion fails, because every later
			// Load reads the same file.
			File.WriteAllText(SettingsFile, shipped);
		}
	}

	/// <summary>
	/// The first case expects the e-mail trimmed and lower-cased and the caller set to the sys_id
	/// the replacement holds for that user. In the second case no user matches: the Incident is
	/// serialized with null fields left out, so the stored record has no caller_id, and ?. turns
	/// that into null.
	/// </summary>
	[Theory]
	[InlineData(" Alice@Example.COM ", "alice@example.com", "6816f79cc0a8016401c5a33be04be441")]
	[InlineData("nobody@example.com", "nobody@example.com", null)]
	public void PreChat_opens_an_incident_and_sends_its_tab(string email, string seekerEmail, string callerId)
	{
		CustomTab tab = this.OpenIncident(this.Loaded<ServiceNowPreChat>(), 1, email);
		Assert.StartsWith(InstanceUrl + "/incident.do?sys_id=", tab.Url);
		// The sys_id is whatever follows "sys_id=" in the tab's URL, and exactly one stored
		// incident must carry it.
		JsonNode incident = Assert.Single(Incidents("sys_id=" + tab.Url.Split("sys_id=")[1]));
		Assert.Equal(tab.Title, incident["number"].GetValue<string>());
		Assert.Equal("My VPN keeps dropping", incident["short_description"].GetValue<string>());
		Assert.Equal("chat", incident["contact_type"].GetValue<string>());
		Assert.EndsWith("for seeker with e-mail " + seekerEmail, incident["work_notes"].GetValue<string>());
		Assert.Equal(callerId, incident["caller_id"]?.GetValue<string>());
		Assert.Equal(new[] { true }, this._host.Disconnects);
	}

	[Fact]
	public void PreChat_connect_without_an_offer_logs_an_error_and_opens_nothing()
	{
		// The count is taken before the call so that incidents left by other tests do not matter.
		int before = Incidents("").Count;
		this.Loaded<ServiceNowPreChat>().SeekerConnected(404);
		Assert.Equal(new[] { LoggingLevel.ERROR }, this._host.Logs);
		Assert.Empty(this._host.Tabs);
		Assert.Empty(this._host.Disconnects);
		Assert.Equal(before, Incidents("").Count);
	}

	[Theory]
	[InlineData("y", true)]
	[InlineData(" n ", false)]
	public void Conversational_lists_the_first_tags_articles_and_passes_on_by_the_answer(string answer, bool passOn)
	{
		// Only the first tag's articles are expected, each as "number: short description", and
		// KB0000013 must be absent.
		this._host.SkillTags.AddRange(new[] { "vpn", "password" });
		ServiceNow.Conversational agent = this.Loaded<ServiceNow.Conversational>();
		agent.SeekerConnected(2);
		string im = Assert.Single(this._host.IMs);
		Assert.Contains("KB0000011: Connect to the VPN from home", im);
		Assert.Contains("KB0000012: VPN disconnects every few minutes", im);
		Assert.DoesNotContain("KB0000013", im);
		Assert.EndsWith(Prompt, im);
		// Only the first answer counts. The extra "y" must add no second disconnect and no new IM.
		// " n " counts as no, so the reply is trimmed.
		agent.ReceiveMessage(2, "alice@example.com", answer);
		agent.ReceiveMessage(2, "alice@example.com", "y");
		Assert.Equal(new[] { passOn }, this._host.Disconnects);
		Assert.Single(this._host.IMs);
	}

	[Fact]
	public void Conversational_asks_again_after_an_unrecognised_reply()
	{
		this._host.SkillTags.Add("vpn");
		ServiceNow.Conversational agent = this.Loaded<ServiceNow.Conversational>();
		agent.SeekerConnected(2);
		// An upper-case "Y" is not accepted, so the reply is compared with case.
		agent.ReceiveMessage(2, "alice@example.com", "Y");
		Assert.Equal("Unrecognized response. Press 'y' for yes, or 'n' for no.", this._host.IMs.Last());
		Assert.Empty(this._host.Disconnects);
		agent.ReceiveMessage(2, "alice@example.com", "n");
		Assert.Equal(new[] { false }, this._host.Disconnects);
	}

	[Theory]
	[InlineData("")]
	[InlineData("printer,vpn")]
	public void Conversational_passes_on_with_no_im_when_the_first_tag_finds_nothing(string tags)
	{
		// "" gives no tags at all. In "printer,vpn" only "printer" is looked at, so the later
		// "vpn" tag must not bring up any articles.
		this._host.SkillTags.AddRange(tags.Split(',', StringSplitOptions.RemoveEmptyEntries));
		this.Loaded<ServiceNow.Conversational>().SeekerConnected(2);
		Assert.Empty(this._host.IMs);
		Assert.Equal(new[] { true }, this._host.Disconnects);
	}

	[Fact]
	public void PostConv_writes_the_post_chat_data_into_the_sessions_incident()
	{
		// Session 3 opened by the pre-chat agent must be found by the post-chat agent. The
		// pre-chat agent's own disconnect is cleared so that only the post-chat agent's is
		// checked.
		CustomTab tab = this.OpenIncident(this.Loaded<ServiceNowPreChat>(), 3, "bob@example.com");
		this._host.Disconnects.Clear();
		this._host.PostChatData = "Rating: 5";
		this.Loaded<ServiceNowPostConv>().SeekerConnected(3);
		Assert.Equal("Rating: 5", Incidents("number=" + tab.Title).Single()["comments"].GetValue<string>());
		Assert.Equal(new[] { false }, this._host.Disconnects);
	}
}
