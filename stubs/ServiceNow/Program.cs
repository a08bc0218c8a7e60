// A small working replacement for a ServiceNow instance: it answers the Table API calls that
// ServiceNow_API makes, with records kept in memory and seeded from data.json. Sign-in is not
// rebuilt: authentication is not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class ServiceNowStub
{
	public static void Main()
	{
		Create().Run();
	}

	/// <summary>
	/// Builds the replacement on the instance URL that the shipped ServiceNow.json names.
	/// </summary>
	public static WebApplication Create()
	{
		JsonNode settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServiceNow.json")));
		var tables = JsonSerializer.Deserialize<Dictionary<string, List<JsonObject>>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
		int incidents = 10000;
		WebApplication app = WebApplication.Create();
		app.Urls.Add(settings["InstanceUrl"].GetValue<string>());
		app.MapGet("/api/now/table/{table}", (string table, string sysparm_query, int? sysparm_limit) =>
		{
			if (!tables.TryGetValue(table, out List<JsonObject> records))
			{
				return Results.NotFound();
			}
			return Results.Json(new { result = records.Where(record => Matches(record, sysparm_query)).Take(sysparm_limit ?? int.MaxValue) });
		});
		app.MapPost("/api/now/table/{table}", (string table, JsonObject record) =>
		{
			if (!tables.TryGetValue(table, out List<JsonObject> records))
			{
				return Results.NotFound();
			}
			record["sys_id"] = Guid.NewGuid().ToString("N");
			if (table == "incident")
			{
				record["number"] = "INC" + (++incidents).ToString("D7");
			}
			records.Add(record);
			return Results.Json(new { result = record }, statusCode: 201);
		});
		app.MapMethods("/api/now/table/{table}/{sysId}", new[] { "PATCH" }, (string table, string sysId, JsonObject fields) =>
		{
			JsonObject record = tables.GetValueOrDefault(table)?.FirstOrDefault(found => found["sys_id"]?.ToString() == sysId);
			if (record == null)
			{
				return Results.NotFound();
			}
			foreach (KeyValuePair<string, JsonNode> field in fields)
			{
				record[field.Key] = field.Value?.DeepClone();
			}
			return Results.Json(new { result = record });
		});
		return app;
	}

	/// <summary>
	/// An encoded query: '^' ANDs its terms, a term starting with OR joins the term before it, and a
	/// term is field=value (exact) or fieldLIKEvalue (contains, ignoring case).
	/// </summary>
	private static bool Matches(JsonObject record, string query)
	{
		var groups = new List<List<string>>();
		foreach (string term in (query ?? "").Split('^', StringSplitOptions.RemoveEmptyEntries))
		{
			if (term.StartsWith("OR") && groups.Count > 0)
			{
				groups[^1].Add(term.Substring(2));
			}
			else
			{
				groups.Add(new List<string> { term });
			}
		}
		return groups.All(group => group.Any(term =>
		{
			Match match = Regex.Match(term, "^(\\w+?)(LIKE|=)(.*)$");
			string value = record[match.Groups[1].Value]?.ToString() ?? "";
			return match.Success && (match.Groups[2].Value == "=" ? value == match.Groups[3].Value : value.Contains(match.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
		}));
	}
}
