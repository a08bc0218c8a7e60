using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using ExtensionLibrary;

/// <summary>
/// Talks to a ServiceNow instance through its REST Table API, with the instance URL, user name and
/// password read from ServiceNow.json beside this library.
/// </summary>
public class ServiceNow_API
{
	private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
	/// <summary>
	/// Shared by every instance, so the post-chat agent finds the incident that the pre-chat agent
	/// opened for the session.
	/// </summary>
	private static readonly ConcurrentDictionary<int, JsonNode> _sessionIncidents = new ConcurrentDictionary<int, JsonNode>();
	private static IPluginManager _pluginManager;
	private readonly HttpClient _client = new HttpClient();
	private string _instanceUrl;
	private JsonNode _lastIncident;

	public bool IsConnectedToServiceNow { get; private set; }

	public static void SetPluginManager(IPluginManager pm)
	{
		_pluginManager = pm;
	}

	public void ConnectToServiceNow()
	{
		string settingsFile = Path.Combine(Path.GetDirectoryName(typeof(ServiceNow_API).Assembly.Location), "ServiceNow.json");
		JsonNode settings = JsonNode.Parse(File.ReadAllText(settingsFile));
		this._instanceUrl = settings["InstanceUrl"].GetValue<string>().TrimEnd('/');
		string credentials = settings["UserName"].GetValue<string>() + ":" + settings["Password"].GetValue<string>();
		this._client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
		this.IsConnectedToServiceNow = this.Send(HttpMethod.Get, "sys_user?sysparm_limit=1", null) != null;
	}

	public User QueryUsers(string email)
	{
		JsonNode user = this.Query("sys_user", "email=" + email)?.FirstOrDefault();
		return user == null ? null : new User { sys_id = user["sys_id"].GetValue<string>() };
	}

	public void CreateTicket(int sessionId, Incident incident)
	{
		this._lastIncident = this.Send(HttpMethod.Post, "incident", incident);
		if (this._lastIncident != null)
		{
			_sessionIncidents[sessionId] = this._lastIncident;
		}
	}

	public CustomTab GetNewIncidentTab()
	{
		if (this._lastIncident == null)
		{
			return null;
		}
		return new CustomTab(this._lastIncident["number"].GetValue<string>(), this._instanceUrl + "/incident.do?sys_id=" + this._lastIncident["sys_id"].GetValue<string>());
	}

	public List<string> QueryKnowledgeBase(string skillTag)
	{
		JsonArray articles = this.Query("kb_knowledge", "short_descriptionLIKE" + skillTag + "^ORtextLIKE" + skillTag) ?? new JsonArray();
		return articles.Select(article => article["number"].GetValue<string>() + ": " + article["short_description"].GetValue<string>()).ToList();
	}

	public void UpdateTicket(int sessionId, string postChatData)
	{
		if (_sessionIncidents.TryGetValue(sessionId, out JsonNode incident))
		{
			this.Send(HttpMethod.Patch, "incident/" + incident["sys_id"].GetValue<string>(), new Dictionary<string, string> { { "comments", postChatData } });
		}
	}

	public void RemoveSeeker(int sessionId)
	{
		_sessionIncidents.TryRemove(sessionId, out _);
	}

	/// <summary>
	/// The records of the table that match the encoded query, or null when the call failed.
	/// </summary>
	private JsonArray Query(string table, string encodedQuery)
	{
		return this.Send(HttpMethod.Get, table + "?sysparm_query=" + Uri.EscapeDataString(encodedQuery), null)?.AsArray();
	}

	/// <summary>
	/// Sends one Table API call and returns the "result" of its answer, or null, logged at ERROR,
	/// when it failed.
	/// </summary>
	private JsonNode Send(HttpMethod method, string path, object body)
	{
		try
		{
			var request = new HttpRequestMessage(method, this._instanceUrl + "/api/now/table/" + path);
			request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			if (body != null)
			{
				request.Content = new StringContent(JsonSerializer.Serialize(body, _jsonOptions), Encoding.UTF8, "application/json");
			}
			HttpResponseMessage response = this._client.Send(request);
			response.EnsureSuccessStatusCode();
			return JsonNode.Parse(response.Content.ReadAsStream())["result"];
		}
		catch (Exception e)
		{
			_pluginManager?.LogMessageInChime(LoggingLevel.ERROR, "ServiceNow " + method + " " + path + " failed: " + e.Message);
			return null;
		}
	}
}

/// <summary>
/// The fields of a ServiceNow incident record that the pre-chat agent sets.
/// </summary>
public class Incident
{
	public string short_description { get; set; }
	public string contact_type { get; set; }
	public string work_notes { get; set; }
	public string caller_id { get; set; }
}

public class User
{
	public string sys_id { get; set; }
}
