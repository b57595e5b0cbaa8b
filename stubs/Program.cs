// Stand-in for the cloud development server that bl talks to, written for this project: it is not
// the real server. It keeps each user's projects as folders under its storage folder and answers
// the requests of DESIGN.md's server contract over HTTPS on 127.0.0.1:443 for the host "localhost".
// Start: dotnet stubs/bin/Debug/net10.0/BlStandIn.dll [STORAGE_DIR]   (default: stubs/storage)
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

string stubsDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
string storage = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(stubsDir, "storage"));
Directory.CreateDirectory(storage);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
X509Certificate2 certificate = LoadOrCreateCertificate(stubsDir);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();
var standIn = new StandIn(stubsDir, storage);
app.Run(standIn.Handle);
Console.WriteLine("Stand-in server on https://localhost (storage: " + storage + ")");
app.Run();

/// Makes (or reuses) a certificate for localhost and has this machine trust it.
static X509Certificate2 LoadOrCreateCertificate(string dir)
{
    string pfx = Path.Combine(dir, "localhost.pfx");
    if (!File.Exists(pfx))
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
    }
    X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    string trusted = "/usr/local/share/ca-certificates/bl-standin.crt";
    string pem = certificate.ExportCertificatePem() + "\n";
    if (!File.Exists(trusted) || File.ReadAllText(trusted) != pem)
    {
        File.WriteAllText(trusted, pem);
        Process.Start(new ProcessStartInfo("update-ca-certificates") { RedirectStandardOutput = true }).WaitForExit();
    }
    return certificate;
}

/// <summary>
/// Answers every request: login, workspaces, files, zips, and the plain app platform that only
/// records apps and their states.
/// </summary>
partial class StandIn
{
    private readonly string stubsDir, storage;
    private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

    public StandIn(string stubsDir, string storage)
    {
        this.stubsDir = stubsDir;
        this.storage = storage;
    }

    public async Task Handle(HttpContext ctx)
    {
        string raw = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
        string path = Uri.UnescapeDataString(raw.Split('?')[0]);
        string method = ctx.Request.Method;
        if (method == "POST" && path == "/login/form")
        {
            await Login(ctx);
            return;
        }
        string user;
        lock (sessions)
        {
            sessions.TryGetValue(ctx.Request.Cookies["BLSESSION"] ?? "", out user);
        }
        if (user == null)
        {
            ctx.Response.StatusCode = 401;
            return;
        }

        if (path == "/metrics")
        {
            Console.WriteLine("metrics: " + user + " " + await new StreamReader(ctx.Request.Body).ReadToEndAsync());
        }
        else if (path == "/workspace")
        {
            await Json(ctx, new JsonObject
            {
                ["Id"] = user, ["Name"] = user, ["UserName"] = user,
                ["Workspaces"] = new JsonArray(new JsonObject { ["Id"] = user, ["Name"] = user, ["Location"] = "/workspace/" + E(user) })
            });
        }
        else if (path == "/workspace/" + user)
        {
            await Json(ctx, ctx.Request.Query["fileList"] == "true" ? FileList(user, ctx.Request.Query["filter"]) : WorkspaceOf(user));
        }
        else if (path == "/manage/service/com.ibm.team.jazzhub.common.service.IProjectService/projectsForUser")
        {
            var projects = new JsonArray();
            foreach (string project in ProjectNames(user))
            {
                projects.Add(new JsonObject { ["name"] = user + " | " + project, ["projectName"] = project });
            }
            await Json(ctx, new JsonObject { ["projects"] = projects, ["requestsEnabledForUser"] = "true" });
        }
        else if (path.StartsWith("/file/" + user + "/"))
        {
            await FileRequest(ctx, user, path.Substring(("/file/" + user + "/").Length));
        }
        else if (path.StartsWith("/xfer/export/" + user + "/") && path.EndsWith(".zip") && method == "GET")
        {
            string dir = Local(user, Path.GetFileNameWithoutExtension(path));
            if (!Directory.Exists(dir))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(dir, zip);
            ctx.Response.ContentType = "application/zip";
            await ctx.Response.Body.WriteAsync(zip.ToArray());
        }
        else if (path.StartsWith("/xfer/import/" + user + "/") && method == "POST")
        {
            await Import(ctx, Local(user, Path.GetFileName(path)));
        }
        else if (path.StartsWith("/code/") || path.StartsWith("/api/"))
        {
            await AppRequest(ctx, user, path);
        }
        else
        {
            ctx.Response.StatusCode = 404;
        }
    }

    /// Checks the user name and password against users.txt; a session cookie on success.
    private async Task Login(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        string login = form["login"], password = form["password"];
        bool known = File.ReadAllLines(Path.Combine(stubsDir, "users.txt"))
            .Any(l => !l.StartsWith("#") && l.Trim() == login + ":" + password);
        if (!known)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        Directory.CreateDirectory(Path.Combine(storage, login));
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (sessions)
        {
            sessions[token] = login;
        }
        ctx.Response.Cookies.Append("BLSESSION", token, new CookieOptions { Path = "/", Secure = true, HttpOnly = true });
        await Json(ctx, new JsonObject { ["UserName"] = login, ["FullName"] = login, ["HasPassword"] = true, ["Location"] = "/users/" + E(login) });
    }

    private IEnumerable<string> ProjectNames(string user)
    {
        return Directory.GetDirectories(Path.Combine(storage, user)).Select(Path.GetFileName).Order();
    }

    private JsonObject WorkspaceOf(string user)
    {
        var children = new JsonArray();
        var projects = new JsonArray();
        foreach (string name in ProjectNames(user))
        {
            JsonObject meta = ProjectMeta(user, name);
            children.Add(meta);
            projects.Add(new JsonObject { ["Id"] = meta["Id"].DeepClone(), ["Location"] = meta["Location"].DeepClone() });
        }
        string location = "/workspace/" + E(user);
        return new JsonObject
        {
            ["Id"] = user, ["Name"] = user, ["Location"] = location, ["ChildrenLocation"] = location,
            ["Directory"] = true, ["Children"] = children, ["Projects"] = projects
        };
    }

    private JsonObject ProjectMeta(string user, string name)
    {
        string location = "/file/" + E(user) + "/" + E(name) + "/";
        return new JsonObject
        {
            ["Id"] = user + "-" + name, ["Name"] = user + " | " + name, ["Directory"] = true,
            ["Location"] = location, ["ChildrenLocation"] = location + "?depth=1",
            ["ExportLocation"] = "/xfer/export/" + E(user) + "/" + E(name) + ".zip",
            ["ImportLocation"] = "/xfer/import/" + E(user) + "/" + E(name)
        };
    }

    /// Every file and folder under the project whose Id is filter, the project root left out.
    private JsonObject FileList(string user, string filter)
    {
        string name = ProjectNames(user).FirstOrDefault(n => user + "-" + n == filter);
        var list = new JsonArray();
        if (name != null)
        {
            string root = Path.Combine(storage, user, name);
            foreach (string entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
            {
                bool isDir = Directory.Exists(entry);
                list.Add(new JsonObject
                {
                    ["Location"] = Location(user, Path.GetRelativePath(Path.Combine(storage, user), entry), isDir),
                    ["LastModified"] = new DateTimeOffset(File.GetLastWriteTimeUtc(entry)).ToUnixTimeMilliseconds(),
                    ["Length"] = isDir ? 0 : new FileInfo(entry).Length,
                    ["SHA"] = isDir ? null : Sha(entry)
                });
            }
        }
        return new JsonObject { ["FileList"] = list, ["Timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }

    /// GET, PUT, POST (a folder, named by Slug) and DELETE on /file/{user}/{project}/{path}.
    private async Task FileRequest(HttpContext ctx, string user, string relative)
    {
        string local = Local(user, relative);
        if (local == null)
        {
            ctx.Response.StatusCode = 403;
            return;
        }
        switch (ctx.Request.Method)
        {
            case "GET" when File.Exists(local):
                await ctx.Response.SendFileAsync(local);
                break;
            case "GET" when Directory.Exists(local):
                JsonObject folder = Meta(user, local);
                folder["Children"] = new JsonArray(Directory.GetFileSystemEntries(local).Order().Select(e => (JsonNode)Meta(user, e)).ToArray());
                await Json(ctx, folder);
                break;
            case "PUT" when !Directory.Exists(local):
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                using (FileStream file = File.Create(local))
                {
                    await ctx.Request.Body.CopyToAsync(file);
                }
                await Json(ctx, Meta(user, local));
                break;
            case "POST" when Directory.Exists(local) && !string.IsNullOrEmpty(ctx.Request.Headers["Slug"]):
                string created = Local(user, relative.TrimEnd('/') + "/" + ctx.Request.Headers["Slug"]);
                if (created == null)
                {
                    ctx.Response.StatusCode = 403;
                    return;
                }
                Directory.CreateDirectory(created);
                await Json(ctx, Meta(user, created), 201);
                break;
            case "DELETE" when File.Exists(local):
                File.Delete(local);
                break;
            case "DELETE" when Directory.Exists(local):
                Directory.Delete(local, true);
                break;
            default:
                ctx.Response.StatusCode = 404;
                break;
        }
    }

    /// Unpacks a posted zip into the project; with "X-Xfer-Options: no-overwrite" existing files stay.
    private async Task Import(HttpContext ctx, string dir)
    {
        if (dir == null || !Directory.Exists(dir))
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        bool overwrite = ctx.Request.Headers["X-Xfer-Options"] != "no-overwrite";
        var body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);
        using var zip = new ZipArchive(body);
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
            if (!target.StartsWith(dir + Path.DirectorySeparatorChar))
            {
                continue;
            }
            if (entry.FullName.EndsWith("/"))
            {
                Directory.CreateDirectory(target);
            }
            else if (overwrite || !File.Exists(target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }
        ctx.Response.StatusCode = 201;
    }

    /// The local path of a user-relative path ("project/dir/file"), null when it leaves the user's folder.
    private string Local(string user, string relative)
    {
        string home = Path.Combine(storage, user);
        string local = Path.GetFullPath(Path.Combine(home, relative.TrimEnd('/')));
        return local.StartsWith(home + Path.DirectorySeparatorChar) ? local : null;
    }

    private JsonObject Meta(string user, string local)
    {
        bool isDir = Directory.Exists(local);
        string relative = Path.GetRelativePath(Path.Combine(storage, user), local);
        if (isDir && !relative.Contains(Path.DirectorySeparatorChar))
        {
            return ProjectMeta(user, relative);
        }
        string location = Location(user, relative, isDir);
        return new JsonObject
        {
            ["Name"] = Path.GetFileName(local), ["Directory"] = isDir, ["Location"] = location,
            ["ChildrenLocation"] = isDir ? location + "?depth=1" : null,
            ["LocalTimeStamp"] = new DateTimeOffset(File.GetLastWriteTimeUtc(local)).ToUnixTimeMilliseconds().ToString(),
            ["ETag"] = isDir ? null : Sha(local)
        };
    }

    /// The server location of a user-relative path, each part percent-escaped; a folder's ends in "/".
    private static string Location(string user, string relative, bool isDir)
    {
        return "/file/" + E(user) + "/" + string.Join("/", relative.Split(Path.DirectorySeparatorChar).Select(E)) + (isDir ? "/" : "");
    }

    private static string E(string part)
    {
        return Uri.EscapeDataString(part);
    }

    /// The lowercase hex SHA-1 of the file's bytes, as bl computes it.
    private static string Sha(string file)
    {
        return Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(file)));
    }

    private static async Task Json(HttpContext ctx, JsonNode node, int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(node.ToJsonString());
    }
}
