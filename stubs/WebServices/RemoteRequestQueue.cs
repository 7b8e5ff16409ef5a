// Stand-in for the remote request API (launcher_request_api.php): a JSON POST with "action"
// claim, complete or fail. The queue is the folder "<data file>.requests" beside the endpoint's
// data file: one JSON file per request ({"id", "type", "character_name", "requested_by",
// "notes"}). The endpoint's data file is the reply template (e.g. next_poll_seconds). What
// happened to each request (claim token, completion, failure) is kept in the uploads folder, so
// the data folder is never written.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace SoltaLor.WebServices;

internal sealed class RemoteRequestQueue
{
    private readonly string _dataDirectory;
    private readonly string _uploadsDirectory;
    private readonly object _lock = new();

    internal RemoteRequestQueue(string dataDirectory, string uploadsDirectory)
    {
        _dataDirectory = dataDirectory;
        _uploadsDirectory = uploadsDirectory;
    }

    internal bool Handles(string host, string path)
    {
        var dataFile = WebServicesStandIn.MapToFile(_dataDirectory, host, path);
        return dataFile != null && Directory.Exists(dataFile + ".requests");
    }

    internal async Task AnswerAsync(HttpContext context, string storedFolder)
    {
        var host = context.Request.Host.Host.ToLowerInvariant();
        var path = context.Request.Path.Value ?? "/";
        var dataFile = WebServicesStandIn.MapToFile(_dataDirectory, host, path)!;
        var stateDirectory = Path.Combine(WebServicesStandIn.MapToFile(_uploadsDirectory, host, path)!, "state");
        Directory.CreateDirectory(stateDirectory);

        var bodyFile = Directory.GetFiles(storedFolder, "body.*").FirstOrDefault();
        JsonObject? body = null;
        try
        {
            body = bodyFile == null ? null : JsonNode.Parse(await File.ReadAllTextAsync(bodyFile)) as JsonObject;
        }
        catch (JsonException)
        {
        }
        var action = body?["action"]?.GetValue<string>();

        int status;
        JsonNode reply;
        lock (_lock)
        {
            (status, reply) = action switch
            {
                "claim" => Claim(dataFile, stateDirectory, body!),
                "complete" or "fail" => Finish(stateDirectory, body!, action),
                _ => (StatusCodes.Status400BadRequest, new JsonObject { ["error"] = $"unknown action '{action}'" })
            };
        }

        Console.WriteLine($"[WebServices] remote request {action}: {status} {reply.ToJsonString()}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(reply.ToJsonString());
    }

    private static (int, JsonNode) Claim(string dataFile, string stateDirectory, JsonObject body)
    {
        var character = body["character"]?.GetValue<string>()?.Trim() ?? "";
        var reply = File.Exists(dataFile)
            ? JsonNode.Parse(File.ReadAllText(dataFile)) as JsonObject ?? new JsonObject()
            : new JsonObject();

        JsonObject? next = null;
        foreach (var file in Directory.GetFiles(dataFile + ".requests", "*.json").Order(StringComparer.Ordinal))
        {
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject request)
            {
                continue;
            }
            var forCharacter = request["character_name"]?.GetValue<string>() ?? "";
            var id = request["id"]?.ToString();
            if (id == null || (forCharacter.Length > 0 && !forCharacter.Equals(character, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            var state = ReadState(stateDirectory, id);
            if (state == null || (state["status"]?.GetValue<string>() == "failed" && state["retryable"]?.GetValue<bool>() == true))
            {
                next = request;
                break;
            }
        }

        if (next != null)
        {
            var id = next["id"]!.ToString();
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            next["claim_token"] = token;
            WriteState(stateDirectory, id, new JsonObject
            {
                ["status"] = "claimed",
                ["claim_token"] = token,
                ["character"] = character,
                ["claimed_utc"] = DateTime.UtcNow.ToString("O")
            });
        }

        reply["request"] = next;
        return (StatusCodes.Status200OK, reply);
    }

    private static (int, JsonNode) Finish(string stateDirectory, JsonObject body, string action)
    {
        var id = body["id"]?.ToString();
        var token = body["claim_token"]?.GetValue<string>();
        var state = id == null ? null : ReadState(stateDirectory, id);
        if (state == null || state["claim_token"]?.GetValue<string>() != token)
        {
            return (StatusCodes.Status409Conflict, new JsonObject { ["error"] = "no such claim" });
        }

        state["status"] = action == "complete" ? "completed" : "failed";
        state["finished_utc"] = DateTime.UtcNow.ToString("O");
        if (action == "fail")
        {
            state["error"] = body["error"]?.DeepClone();
            state["retryable"] = body["retryable"]?.DeepClone();
        }
        WriteState(stateDirectory, id!, state);
        return (StatusCodes.Status200OK, new JsonObject { ["ok"] = true });
    }

    private static JsonObject? ReadState(string stateDirectory, string id)
    {
        var file = Path.Combine(stateDirectory, $"{id}.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
    }

    private static void WriteState(string stateDirectory, string id, JsonObject state)
    {
        // Written aside and moved in, so a reader never sees a half-written state.
        var file = Path.Combine(stateDirectory, $"{id}.json");
        File.WriteAllText(file + ".tmp", state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(file + ".tmp", file, true);
    }
}
