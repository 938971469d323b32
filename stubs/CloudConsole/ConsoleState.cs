// CloudConsole: the console stand-in's state and the paths it answers (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace CloudConsole
{
    /// <summary>
    /// Users, account, installers, machines, groups, OneView customers, issued tokens, migration
    /// jobs and telemetry, all in memory; every request is answered from them under one lock.
    /// </summary>
    internal sealed class ConsoleState
    {
        #region Fields

        /// <summary>
        /// Installer type names as the console sends them (007 InstallerStatusTypeEnum).
        /// </summary>
        private static readonly string[] InstallerTypes = { "win_msi", "win_full", "win_web", "win_xp_msi", "win_xp_full", "mac_os", "x64_msi" };

        private readonly object sync = new object();
        private readonly TimeSpan tokenLifetime;
        private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
        private readonly JObject account;
        private readonly List<JObject> users;
        private readonly List<JObject> machines;
        private readonly List<JObject> groups;
        private readonly List<JObject> customers;
        private readonly List<JObject> updates;
        private readonly string dataFolder;
        private readonly string installerFolder;
        private readonly string installerVersion;

        /// <summary>
        /// Issued token -> (user email, kind: access, refresh, 2fa, oneview, expiry).
        /// </summary>
        private readonly Dictionary<string, Tuple<string, string, DateTime>> tokens = new Dictionary<string, Tuple<string, string, DateTime>>();
        private readonly JArray adMappings = new JArray();
        private readonly Dictionary<string, JObject> migrations = new Dictionary<string, JObject>();
        private readonly JArray telemetry = new JArray();

        #endregion

        #region Constructor

        public ConsoleState(string dataFile, TimeSpan tokenLifetime)
        {
            this.tokenLifetime = tokenLifetime;
            var data = dataFile != null ? JObject.Parse(File.ReadAllText(dataFile)) : new JObject();
            var dir = dataFile != null ? Path.GetDirectoryName(Path.GetFullPath(dataFile)) : Environment.CurrentDirectory;
            account = data["account"] as JObject ?? new JObject { ["id"] = Guid.NewGuid().ToString() };
            users = List(data, "users");
            machines = List(data, "machines");
            groups = List(data, "groups");
            customers = List(data, "customers");
            updates = List(data, "updates");
            dataFolder = dir;
            foreach (var user in users.Where(u => u["user_id"] == null))
            {
                user["user_id"] = Guid.NewGuid().ToString();
            }

            var folder = (string)data["installers"]?["folder"];
            installerFolder = folder != null ? Path.Combine(dir, folder) : null;
            installerVersion = (string)data["installers"]?["version"] ?? "1.0.0";
        }

        private static List<JObject> List(JObject data, string name) => (data[name] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        #endregion

        #region Routing

        public Reply Handle(Request r)
        {
            lock (sync)
            {
                if (r.Path.StartsWith("/files/"))
                {
                    return ServeFile(r, installerFolder != null ? Path.Combine(installerFolder, Path.GetFileName(r.Path)) : null);
                }

                if (r.Path.EndsWith("/v2/streams/client/record"))
                {
                    // Telemetry: POST stores the item, GET lists what was stored.
                    if (r.Method == "POST")
                    {
                        telemetry.Add(r.Json);
                        return Reply.Json(new JObject());
                    }

                    return Reply.Json(telemetry);
                }

                // Update service (Sirius client): the check takes a consumer token; files lie beside the data file.
                if (r.Method == "POST" && r.Path.EndsWith("/sirius/v1/updates"))
                {
                    return string.IsNullOrEmpty(r.Headers["X-Consumer-Api-Token"]) ? Reply.Error(401, "no consumer token") : Updates(r);
                }

                if (r.Path.StartsWith("/updates/"))
                {
                    var update = updates.FirstOrDefault(u => (string)u["file"] == Path.GetFileName(r.Path));
                    return ServeFile(r, update != null ? Path.Combine(dataFolder, (string)update["file"]) : null);
                }

                var route = r.Method + " " + r.Route;
                switch (route)
                {
                    case "POST auth/login":
                        return Login(r.Json);
                    case "GET auth/refreshuser":
                        return UserOf(r.Bearer, "refresh") is JObject refreshing ? Reply.Json(IssueTokens(refreshing)) : Reply.Error(401, "invalid refresh token");
                    case "POST auth/initpasswordreset":
                        return FindUser((string)r.Json["email"]) == null ? Reply.Error(404, "user not found") : Reply.Json(new JObject());
                    case "GET customers":
                        return UserOf(r.Bearer, "oneview") != null ? Reply.Json(new JObject { ["customers"] = new JArray(customers) }) : Reply.Error(401, "invalid token");
                }

                if (r.After("user/token/generate/") is string b64User)
                {
                    return OneViewToken(r, b64User, null);
                }

                if (r.After("user/token/mfa/generate/") is string mfaUser)
                {
                    var form = r.Text.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));
                    return OneViewToken(r, mfaUser, form);
                }

                if (r.After("nebula/getSiteUserToken/") is string customerId)
                {
                    return SiteUserToken(r, customerId);
                }

                // Everything below needs a valid console access token.
                var user = UserOf(r.Bearer, "access");
                if (user == null)
                {
                    return Reply.Error(401, "invalid or expired token");
                }

                switch (route)
                {
                    case "GET account":
                        return Reply.Json(account);
                    case "GET installer_status":
                        return InstallerStatus();
                    case "GET machines_network_info":
                        var start = int.Parse(r.Query["start_index"] ?? "0");
                        var size = int.Parse(r.Query["page_size"] ?? int.MaxValue.ToString());
                        return Reply.Json(new JArray(machines.Skip(start).Take(size)));
                    case "GET groups":
                        return Reply.Json(new JObject { ["groups"] = new JArray(groups) });
                    case "POST groups":
                        return CreateGroup((JObject)r.Json);
                    case "POST account/ad/machines":
                        return MapMachines((JArray)r.Json);
                    case "GET account/ad/machines":
                        return Reply.Json(adMappings);
                    case "PUT migrate":
                        return r.Headers["X-ZALDALIO-AccountId"] == (string)account["id"] ? Migrate(r.Body) : Reply.Error(403, "wrong account");
                    case "GET migrate":
                        return r.Headers["X-ZALDALIO-AccountId"] == (string)account["id"] && migrations.TryGetValue(r.Query["id"] ?? "", out var job)
                            ? Reply.Json(job)
                            : Reply.Error(404, "no such migration");
                }

                if (r.Method == "GET" && r.After("installer/") is string type)
                {
                    var file = InstallerFile(type);
                    return file == null
                        ? Reply.Error(404, "no installer of type " + type)
                        : Reply.Json(new JObject { ["url"] = $"http://{r.Headers["Host"]}/files/{Path.GetFileName(file)}" });
                }

                if (r.After("groups/") is string groupId)
                {
                    var group = groups.FirstOrDefault(g => (string)g["id"] == groupId);
                    if (group == null)
                    {
                        return Reply.Error(404, "no such group");
                    }

                    if (r.Method == "PUT")
                    {
                        var update = (JObject)r.Json;
                        update.Remove("id");
                        group.Merge(update);
                    }

                    return Reply.Json(group);
                }

                return Reply.Error(404, "unknown path " + r.Path);
            }
        }

        #endregion

        #region Sign-in and tokens

        private JObject FindUser(string email) => users.FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The user that a live token of this kind was issued to, or null.
        /// </summary>
        private JObject UserOf(string token, string kind)
        {
            return token != null && tokens.TryGetValue(token, out var issued) && issued.Item2 == kind && issued.Item3 > DateTime.UtcNow
                ? FindUser(issued.Item1)
                : null;
        }

        private JObject Token(JObject user, string kind, TimeSpan lifetime, string value = null)
        {
            var expiration = DateTime.UtcNow + lifetime;
            value = value ?? Guid.NewGuid().ToString("N");
            tokens[value] = Tuple.Create((string)user["email"], kind, expiration);
            return new JObject { ["token"] = value, ["expiration"] = expiration };
        }

        private JObject IssueTokens(JObject user) => new JObject
        {
            ["auth_token"] = Token(user, "access", tokenLifetime),
            ["refresh_token"] = Token(user, "refresh", RefreshLifetime)
        };

        /// <summary>
        /// 401 on a wrong password or code; a user with a code who sent none gets the two-factor
        /// challenge ("token" instead of "tokens").
        /// </summary>
        private Reply Login(JToken body)
        {
            var user = FindUser((string)body["email"]);
            if (user == null || (string)user["password"] != (string)body["password"])
            {
                return Reply.Error(401, "wrong user name or password");
            }

            var reply = new JObject { ["user_id"] = user["user_id"], ["email"] = user["email"] };
            var otp = (string)user["otp"];
            if (!string.IsNullOrEmpty(otp) && string.IsNullOrEmpty((string)body["otp"]))
            {
                reply["token"] = Token(user, "2fa", TimeSpan.FromMinutes(5));
                return Reply.Json(reply);
            }

            if (!string.IsNullOrEmpty(otp) && otp != (string)body["otp"])
            {
                return Reply.Error(401, "wrong code");
            }

            reply["display_name"] = user["display_name"];
            reply["role"] = user["role"];
            reply["tokens"] = IssueTokens(user);
            return Reply.Json(reply);
        }

        #endregion

        #region OneView

        /// <summary>
        /// User name in the path and password in the "Authentication: Basic" header, both base64.
        /// A user with a code gets 428 and a challenge first; the mfa path takes the challenge back
        /// with the code.
        /// </summary>
        private Reply OneViewToken(Request r, string b64User, Dictionary<string, string> form)
        {
            var user = FindUser(Decode(b64User));
            var password = Decode((r.Headers["Authentication"] ?? "").Replace("Basic ", ""));
            if (user == null || (string)user["password"] != password)
            {
                return Reply.Error(401, "wrong user name or password");
            }

            var otp = (string)user["otp"];
            if (!string.IsNullOrEmpty(otp))
            {
                if (form == null)
                {
                    var challenge = Token(user, "oneview-2fa", TimeSpan.FromMinutes(5));
                    return Reply.Json(new JObject { ["payload"] = challenge }, 428);
                }

                if (!form.TryGetValue("token", out var sent) || UserOf(sent, "oneview-2fa") != user || form["userCode"] != otp)
                {
                    return Reply.Error(401, "wrong code");
                }
            }

            var exp = DateTimeOffset.UtcNow.Add(tokenLifetime).ToUnixTimeSeconds();
            var access = Jwt(new JObject { ["sub"] = user["user_id"], ["exp"] = exp, ["jti"] = Guid.NewGuid().ToString() });
            Token(user, "oneview", tokenLifetime, access);
            var id = Jwt(new JObject { ["sub"] = user["user_id"], ["name"] = user["display_name"], ["email"] = user["email"], ["exp"] = exp });
            return Reply.Json(new JObject { ["payload"] = new JObject { ["access_token"] = access, ["id_token"] = id } });
        }

        /// <summary>
        /// Console tokens for the nebula user of a OneView customer's site.
        /// </summary>
        private Reply SiteUserToken(Request r, string customerId)
        {
            if (UserOf(r.Bearer, "oneview") == null)
            {
                return Reply.Error(401, "invalid token");
            }

            var siteUser = FindUser((string)customers.FirstOrDefault(c => (string)c["id"] == customerId)?["nebula_user"]);
            if (siteUser == null)
            {
                return Reply.Error(404, "no such customer");
            }

            return Reply.Json(new JObject
            {
                ["tokens"] = IssueTokens(siteUser),
                ["display_name"] = siteUser["display_name"],
                ["role"] = siteUser["role"],
                ["account_id"] = account["id"]
            });
        }

        private static string Decode(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));

        /// <summary>
        /// An unsigned JWT whose parts are plain base64 without padding.
        /// </summary>
        private static string Jwt(JObject claims)
        {
            string Part(JObject o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString(Newtonsoft.Json.Formatting.None))).TrimEnd('=');
            return Part(new JObject { ["alg"] = "none", ["typ"] = "JWT" }) + "." + Part(claims) + ".";
        }

        #endregion

        #region Installers

        private string InstallerFile(string type)
        {
            return installerFolder != null && InstallerTypes.Contains(type) && Directory.Exists(installerFolder)
                ? Directory.GetFiles(installerFolder).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == type)
                : null;
        }

        private Reply InstallerStatus()
        {
            var installers = new JObject();
            foreach (var type in InstallerTypes.Where(t => InstallerFile(t) != null))
            {
                installers[type] = new JObject { ["id"] = type + "-" + installerVersion, ["version"] = installerVersion, ["status"] = 1, ["type"] = type };
            }

            return Reply.Json(new JObject { ["installers"] = installers, ["dnd_tool_url"] = account["endpoint_installer_uri"] });
        }

        /// <summary>
        /// GET or HEAD of an installer file with ETag (MD5 of the bytes), Content-Length and one
        /// "bytes=a-b" range.
        /// </summary>
        private Reply ServeFile(Request r, string path)
        {
            var name = Path.GetFileName(path);
            if (path == null || !File.Exists(path))
            {
                return Reply.Error(404, "no such file");
            }

            var bytes = File.ReadAllBytes(path);
            var reply = new Reply { ContentType = "application/octet-stream" };
            reply.Headers["ETag"] = "\"" + Md5(bytes) + "\"";

            reply.Headers["Accept-Ranges"] = "bytes";
            reply.Headers["Content-Disposition"] = $"attachment; filename=\"{name}\"";
            long from = 0, to = bytes.Length - 1;
            var range = r.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                var ends = range.Substring(6).Split('-');
                from = long.Parse(ends[0]);
                to = ends[1].Length > 0 ? Math.Min(long.Parse(ends[1]), bytes.Length - 1) : to;
                if (from >= bytes.Length)
                {
                    reply.Status = 416;
                    reply.Headers["Content-Range"] = $"bytes */{bytes.Length}";
                    return reply;
                }

                reply.Status = 206;
                reply.Headers["Content-Range"] = $"bytes {from}-{to}/{bytes.Length}";
            }

            reply.Body = bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray();
            return reply;
        }

        #endregion

        #region Updates

        /// <summary>
        /// For each installed package, the newer versions of it on its channel, newest first, with
        /// the MD5 of the file and its URL without scheme.
        /// </summary>
        private Reply Updates(Request r)
        {
            var packages = new JArray();
            foreach (var installed in r.Json["installed_packages"] ?? new JArray())
            {
                var newer = updates
                    .Where(u => string.Equals((string)u["name"], (string)installed["name"], StringComparison.OrdinalIgnoreCase)
                        && (string)u["channel"] == (string)installed["channel"]
                        && new Version((string)u["semver"]) > new Version((string)installed["semver"]))
                    .OrderByDescending(u => new Version((string)u["semver"]))
                    .Select(u => new JObject
                    {
                        ["semver"] = u["semver"],
                        ["md5"] = Md5(File.ReadAllBytes(Path.Combine(dataFolder, (string)u["file"]))).ToLowerInvariant(),
                        ["file_hash"] = new JObject { ["url"] = $"{r.Headers["Host"]}/updates/{u["file"]}" }
                    })
                    .ToList();
                if (newer.Any())
                {
                    packages.Add(new JObject { ["name"] = installed["name"], ["available_packages"] = new JArray(newer) });
                }
            }

            return Reply.Json(new JObject { ["manifest"] = new JObject { ["packages"] = packages } });
        }

        private static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
            }
        }

        #endregion

        #region Groups and AD mapping

        private Reply CreateGroup(JObject request)
        {
            var parent = (string)request["parent_id"];
            if (string.IsNullOrEmpty((string)request["name"]) || (!string.IsNullOrEmpty(parent) && groups.All(g => (string)g["id"] != parent)))
            {
                return Reply.Error(400, "a group needs a name and an existing parent");
            }

            var group = new JObject { ["id"] = Guid.NewGuid().ToString() };
            request.Remove("id");
            group.Merge(request);
            groups.Add(group);
            return Reply.Json(group, 201);
        }

        /// <summary>
        /// Stores each machine-to-OU pair and moves the machine with that object GUID into the
        /// group linked to that OU.
        /// </summary>
        private Reply MapMachines(JArray mappings)
        {
            foreach (var mapping in mappings)
            {
                adMappings.Add(mapping);
                var group = groups.FirstOrDefault(g => Same(g["ou_object_id"], mapping["ou_object_id"]));
                var machine = machines.FirstOrDefault(m => Same(m["object_guid"], mapping["machine_object_id"]));
                if (group != null && machine != null)
                {
                    machine["group_id"] = group["id"];
                }
            }

            return Reply.Json(new JObject { ["count"] = mappings.Count });
        }

        private static bool Same(JToken a, JToken b) => a != null && string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);

        #endregion

        #region Migration

        /// <summary>
        /// Imports the zip of groups.json and &lt;policy id&gt;.xml files: each policy and group becomes
        /// a console one, groups under their migrated parent; the job's status and results say how it went.
        /// </summary>
        private Reply Migrate(byte[] zip)
        {
            var id = Guid.NewGuid().ToString();
            var job = new JObject { ["id"] = id, ["status"] = "Error", ["policies"] = new JArray(), ["groups"] = new JArray() };
            migrations[id] = job;
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    var policies = new Dictionary<string, JObject>();
                    foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".xml")))
                    {
                        var policyId = Path.GetFileNameWithoutExtension(entry.Name);
                        var policy = new JObject { ["zenletix_id"] = policyId, ["nebula_id"] = Guid.NewGuid().ToString(), ["state"] = "Created" };
                        try
                        {
                            using (var reader = new StreamReader(entry.Open()))
                            {
                                policy["name"] = (string)XDocument.Parse(reader.ReadToEnd()).Root.Element("Name") ?? policyId;
                            }
                        }
                        catch (System.Xml.XmlException e)
                        {
                            policy["name"] = policyId;
                            policy["state"] = "Failed: " + e.Message;
                        }

                        policies[policyId.ToLowerInvariant()] = policy;
                        ((JArray)job["policies"]).Add(policy);
                    }

                    var groupsEntry = archive.GetEntry("groups.json");
                    if (groupsEntry == null)
                    {
                        job["detail"] = "groups.json is missing";
                        return Reply.Json(new JObject { ["id"] = id });
                    }

                    JArray stored;
                    using (var reader = new StreamReader(groupsEntry.Open()))
                    {
                        stored = JArray.Parse(reader.ReadToEnd());
                    }

                    var created = new Dictionary<string, string>();
                    foreach (var old in stored)
                    {
                        var policyId = ((string)old["clients"]?.FirstOrDefault()?["PolicyID"])?.ToLowerInvariant();
                        policies.TryGetValue(policyId ?? "", out var policy);
                        created.TryGetValue(((string)old["pid"]).ToLowerInvariant(), out var parent);
                        var group = new JObject
                        {
                            ["id"] = Guid.NewGuid().ToString(),
                            ["name"] = old["group_name"],
                            ["parent_id"] = parent,
                            ["policy_id"] = policy?["nebula_id"]
                        };
                        groups.Add(group);
                        created[((string)old["id"]).ToLowerInvariant()] = (string)group["id"];
                        ((JArray)job["groups"]).Add(new JObject
                        {
                            ["name"] = old["group_name"],
                            ["state"] = "Created",
                            ["zenletix_id"] = old["id"],
                            ["nebula_id"] = group["id"],
                            ["policy_name"] = policy?["name"],
                            ["zenletix_policy_id"] = policy?["zenletix_id"],
                            ["nebula_policy_id"] = policy?["nebula_id"]
                        });
                    }

                    job["status"] = "Completed";
                    job["detail"] = $"{stored.Count} groups, {policies.Count} policies imported";
                }
            }
            catch (InvalidDataException e)
            {
                job["detail"] = "not a zip file: " + e.Message;
            }

            return Reply.Json(new JObject { ["id"] = id });
        }

        #endregion
    }
}
