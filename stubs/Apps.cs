// Stand-in for the server's app platform (part of the stand-in server in stubs/): it deploys
// nothing; it keeps each app's record by name and target, and the live-edit state beside it.
using System.Text.Json.Nodes;
using YamlDotNet.Serialization;

partial class StandIn
{
    private readonly Dictionary<string, JsonObject> apps = new Dictionary<string, JsonObject>();

    private async Task AppRequest(HttpContext ctx, string user, string path)
    {
        string method = ctx.Request.Method;
        JsonNode body = method == "PUT" ? JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) : null;
        JsonNode answer = null;
        if (method == "GET" && path.StartsWith("/code/cfapi/manifests/file/"))
        {
            JsonNode contents = Manifest(Local(user, path.Substring(("/code/cfapi/manifests/file/" + user + "/").Length)));
            answer = contents == null ? null : new JsonObject { ["Type"] = "Manifest", ["Contents"] = contents };
        }
        else if (method == "GET" && path.StartsWith("/code/cfapi/plans/file/"))
        {
            string project = Local(user, path.Substring(("/code/cfapi/plans/file/" + user + "/").Length));
            var plans = new JsonArray();
            if (project != null && File.Exists(Path.Combine(project, "package.json")))
            {
                JsonNode services = Manifest(Path.Combine(project, "manifest.yml"))?["applications"]?[0]?["services"];
                plans.Add(new JsonObject
                {
                    ["ApplicationType"] = "node.js", ["Type"] = "Cloud Foundry",
                    ["Required"] = services is JsonArray ? services.DeepClone() : new JsonArray()
                });
            }
            answer = new JsonObject { ["Children"] = plans };
        }
        else if (method == "GET" && path == "/api/v1/bluemix_bridge/regions")
        {
            answer = Regions();
        }
        else if (method == "GET" && path == "/code/cfapi/orgs")
        {
            string url = (string)JsonNode.Parse(ctx.Request.Query["Target"].ToString() ?? "{}")["Url"];
            JsonNode orgs = Regions().FirstOrDefault(r => (string)r["cf_api"] == url)?["orgs"];
            answer = orgs == null ? null : new JsonObject { ["Orgs"] = orgs.DeepClone() };
        }
        else if (path == "/code/cfapi/apps")
        {
            lock (apps)
            {
                answer = method == "PUT" ? PutApp(body) : Find(a => (string)a["name"] == ctx.Request.Query["Name"], ctx.Request.Query["Target"]);
            }
        }
        else if (path == "/code/bmapi/apps")
        {
            lock (apps)
            {
                string url = method == "PUT" ? (string)body["Url"] : ctx.Request.Query["Url"];
                JsonObject app = Find(a => Url(a) == url, method == "PUT" ? body["Target"].ToJsonString() : ctx.Request.Query["Target"]);
                if (app != null && method == "PUT")
                {
                    // Only the stored live-state field changes. No process is started or stopped,
                    // unlike a real app platform, where the running app would follow this state.
                    app["live-state"] = (string)body["State"] == "Stopped" ? "stop" : "start";
                }
                answer = app == null ? null : new JsonObject { ["live-edit"] = app["live-edit"].DeepClone(), ["state"] = app["live-state"].DeepClone() };
            }
        }
        if (answer == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        await Json(ctx, answer);
    }

    /// Starts (records as STARTED, with routes from the manifest) or stops the app of the request.
    private JsonObject PutApp(JsonNode request)
    {
        string key = (string)request["Name"] + Key(request["Target"]);
        apps.TryGetValue(key, out JsonObject app);
        if ((string)request["State"] == "Stopped")
        {
            if (app != null)
            {
                app["state"] = "STOPPED";
                app["live-state"] = "stop";
            }
            return app;
        }
        JsonNode application = request["Manifest"]?["applications"]?[0];
        string domain = (string)application?["domain"]
            ?? (string)Regions().FirstOrDefault(r => (string)r["cf_api"] == (string)request["Target"]?["Url"])?["domain"] ?? "apps.localhost";
        // Starting an app here only stores this record, marked STARTED with a route from the
        // manifest or region domain, and nothing is uploaded or run. Starting an app on a real
        // Cloud Foundry target pushes the app and runs it.
        apps[key] = app = new JsonObject
        {
            ["guid"] = app?["guid"]?.DeepClone() ?? Guid.NewGuid().ToString(),
            ["name"] = (string)request["Name"], ["state"] = "STARTED", ["target"] = Key(request["Target"]),
            ["routes"] = new JsonArray(new JsonObject
            {
                ["host"] = (string)application?["host"] ?? (string)request["Name"],
                ["domain"] = new JsonObject { ["name"] = domain }
            }),
            ["environment_json"] = request["Instrumentation"]?["env"]?.DeepClone() ?? new JsonObject(),
            ["live-edit"] = ((string)request["Packager"] ?? "").Contains("LiveEdit"),
            ["live-state"] = "start"
        };
        return app;
    }

    private JsonObject Find(Func<JsonObject, bool> match, string target)
    {
        string key = target == null ? null : Key(JsonNode.Parse(target));
        return apps.Values.FirstOrDefault(a => (string)a["target"] == key && match(a));
    }

    private static string Key(JsonNode target)
    {
        return "|" + (string)target?["Url"] + "|" + (string)target?["Org"] + "|" + (string)target?["Space"];
    }

    private static string Url(JsonObject app)
    {
        return "https://" + (string)app["routes"][0]["host"] + "." + (string)app["routes"][0]["domain"]["name"];
    }

    private JsonArray Regions()
    {
        return JsonNode.Parse(File.ReadAllText(Path.Combine(stubsDir, "regions.json"))).AsArray();
    }

    /// A YAML file as JSON, null where there is no such file.
    private static JsonNode Manifest(string file)
    {
        if (file == null || !File.Exists(file))
        {
            return null;
        }
        object yaml = new DeserializerBuilder().Build().Deserialize<object>(File.ReadAllText(file));
        return JsonNode.Parse(new SerializerBuilder().JsonCompatible().Build().Serialize(yaml));
    }
}
