// Stand-in for the client's REST backend (see ../../../shared/api.md): an in-memory ASP.NET Core
// minimal API seeded from seed.json. Start: dotnet run --project stubs/Backend -- [port] [seed.json]
// (default port 3000; "--urls http://127.0.0.1:PORT/" works too). GET /debug/state shows what it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

string port = args.FirstOrDefault(a => int.TryParse(a, out _)) ?? "3000";
int urlsAt = Array.IndexOf(args, "--urls");
string baseUrl = urlsAt >= 0 && urlsAt + 1 < args.Length ? args[urlsAt + 1].Split(';')[0] : "http://localhost:" + port;
baseUrl = baseUrl.TrimEnd('/') + "/";
string seedPath = args.FirstOrDefault(a => a.EndsWith(".json")) ?? Path.Combine(AppContext.BaseDirectory, "seed.json");

string seedText = File.ReadAllText(seedPath).Replace("{base}", baseUrl);
var db = JsonConvert.DeserializeObject<Db>(seedText);
db.baseUrl = baseUrl;
db.seedText = seedText;

var builder = WebApplication.CreateBuilder(new string[0]);
builder.WebHost.UseUrls(baseUrl);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

void Route(string verb, string pattern, Func<Call, Reply> handler, bool needsUser = false)
{
    app.MapMethods(pattern, new[] { verb }, async (HttpContext c) =>
    {
        var call = await Call.Read(c, db);
        call.needsUser = needsUser;
        Reply reply;
        lock (db)
        {
            db.log.Add(c.Request.Method + " " + c.Request.Path + c.Request.QueryString);
            try
            {
                reply = call.needsUser && call.user == null ? Reply.Text("Not logged in.", 401) : handler(call);
            }
            catch (Exception e)
            {
                reply = Reply.Text(e.Message, 500);
            }
        }
        await reply.Write(c);
    });
}

// ---- users ----
Route("POST", "users/login", r =>
{
    var u = db.users.Find(x => x.username == r.Form("username"));
    if (u == null) return Reply.Text("User not found.", 404);
    if (u.password != r.Form("password")) return Reply.Text("Incorrect password.", 401);
    return Reply.Json(db.Login(u));
});
Route("POST", "users/verifyPreauthorizedLogin", r =>
{
    var u = db.users.Find(x => x.username == r.Form("username"));
    if (u == null || string.IsNullOrEmpty(u.loginCode) || u.loginCode != r.Form("verificationCode")) return Reply.Text("Invalid verification code.", 401);
    return Reply.Json(db.Login(u));
});
Route("POST", "users/signup", r =>
{
    string name = r.Form("username"), password = r.Form("password");
    if (name == "" || password == "") return Reply.Text("Username and password are required.", 400);
    if (db.users.Exists(x => x.username.Equals(name, StringComparison.OrdinalIgnoreCase))) return Reply.Text("Username already taken.", 409);
    db.users.Add(new User { id = db.NewId("u"), username = name, password = password, email = r.Form("email"), createdAt = Db.Now() });
    return Reply.Text("ok");
});
Route("POST", "users/resetPassword", r => db.Mail(r.Form("email"), "Password reset"));
Route("POST", "users/recoverUsername", r => db.Mail(r.Form("email"), "Username recovery"));
Route("GET", "users/public/{username}", r =>
{
    var u = db.users.Find(x => x.username == r.Route("username"));
    if (u == null) return Reply.Text("User not found.", 404);
    return Reply.Json(new { u.username, rank = db.Rank(u), experience = u.seasonalXp, u.tier });
});
Route("GET", "users/home", r => Reply.Json(db.Home(r.user)));
Route("GET", "users/page/{userId}", r =>
{
    var u = db.User(r.Route("userId"));
    if (u == null) return Reply.Text("User not found.", 404);
    bool self = r.user == u;
    return Reply.Json(new
    {
        user = db.UserDetails(u, r.user),
        userScenes = db.scenes.Where(s => s.creatorId == u.id && (s.published || self)).OrderByDescending(s => s.updatedAt).Select(db.SceneDto).ToList(),
        userCollectibles = db.assets.Where(a => a.kind != "environment" && a.owners.Contains(u.id)).Select(db.AssetDto).ToList()
    });
});
Route("GET", "users/{userId}/followers", r =>
{
    var u = db.User(r.Route("userId"));
    if (u == null) return Reply.Text("User not found.", 404);
    return Reply.Json(r.Page(r.Filter(db.users.Where(x => x.following.Contains(u.id)), x => x.username, x => x.createdAt).Select(db.UserDto)));
});
Route("PUT", "friends/request", r =>
{
    var u = db.users.Find(x => x.username == r.Query("username"));
    if (u == null) return Reply.Text("User not found.", 404);
    if (u == r.user) return Reply.Text("You cannot follow yourself.", 400);
    if (!r.user.following.Contains(u.id)) r.user.following.Add(u.id);
    return Reply.Text("ok");
}, true);
Route("DELETE", "friends/unfriend", r =>
{
    var u = db.users.Find(x => x.username == r.Query("username"));
    if (u == null) return Reply.Text("User not found.", 404);
    if (!r.user.following.Remove(u.id)) return Reply.Text("You are not following " + u.username + ".", 400);
    return Reply.Text("ok");
}, true);
Route("POST", "users/profile/update", r =>
{
    var u = r.user;
    string name = r.Form("username");
    if (r.Form("newpassword") != "")
    {
        if (r.Form("password") != u.password) return Reply.Text("Incorrect password.", 401);
        u.password = r.Form("newpassword");
    }
    if (name != "" && name != u.username)
    {
        if (db.users.Exists(x => x != u && x.username.Equals(name, StringComparison.OrdinalIgnoreCase))) return Reply.Text("Username already taken.", 409);
        u.username = name;
    }
    if (r.Has("email")) u.email = r.Form("email") == "" ? null : r.Form("email");
    if (r.Has("status")) u.status = r.Form("status");
    if (r.Form("icon") != "") u.icon = r.Form("icon");
    if (r.Form("splashCard") != "") u.splashCard = r.Form("splashCard");
    return Reply.Text("ok");
}, true);
Route("DELETE", "users/profile/delete", r =>
{
    var u = r.user;
    db.users.Remove(u);
    db.users.ForEach(x => x.following.Remove(u.id));
    db.scenes.RemoveAll(s => s.creatorId == u.id);
    db.userNotifications.RemoveAll(n => n.userId == u.id);
    foreach (var t in db.tokens.Where(t => t.Value == u.id).ToList()) db.tokens.Remove(t.Key);
    return Reply.Text("ok");
}, true);
Route("POST", "users/requestVerificationEmail", r =>
{
    string email = r.Form("emailToVerify");
    if (!email.Contains("@")) return Reply.Text("Invalid email address.", 400);
    r.user.storeEmail = email;
    db.outbox.Add(new { to = email, subject = "Email verification", user = r.user.username });
    return Reply.Text("Verification email sent to " + email + ".");
}, true);
Route("GET", "users/profile/removeEmail", r =>
{
    if (string.IsNullOrEmpty(r.user.storeEmail)) return Reply.Text("No store email to remove.", 400);
    r.user.storeEmail = null;
    return Reply.Text("Store email removed.");
}, true);
Route("GET", "users/paper/sendOTP", r =>
{
    string to = r.user.storeEmail ?? r.user.email;
    if (string.IsNullOrEmpty(to)) return Reply.Text("Add an email to your profile first.", 400);
    r.user.otp = new Random().Next(100000, 1000000).ToString();
    db.outbox.Add(new { to, subject = "One-time password", user = r.user.username, r.user.otp });
    return Reply.Text("A one-time password was sent to " + to + ".");
}, true);
Route("POST", "users/paper/verifyOTP", r =>
{
    if (string.IsNullOrEmpty(r.user.otp) || r.user.otp != r.Form("otp")) return Reply.Text("Invalid one-time password.", 400);
    r.user.otp = null;
    return Reply.Text("One-time password verified.");
}, true);
Route("GET", "users/profile/wallets", r => Reply.Json(db.Wallets(r.user)), true);
Route("POST", "users/profile/setPreferredWallet", r =>
{
    string w = r.Form("walletAddress");
    if (!r.user.wallets.Contains(w)) return Reply.Text("Wallet not found.", 404);
    r.user.preferredWallet = w;
    return Reply.Text("Preferred wallet updated.");
}, true);
Route("POST", "users/profile/addWallet", r =>
{
    string w = r.Form("walletAddress");
    if (!w.Contains(":")) return Reply.Text("Wallet must be written as prefix:address.", 400);
    if (r.user.wallets.Contains(w)) return Reply.Text("Wallet already added.", 409);
    r.user.wallets.Add(w);
    return Reply.Text("ok");
}, true);
Route("DELETE", "users/profile/deleteWallet/{address}", r =>
{
    string w = r.Route("address");
    if (!r.user.wallets.Remove(w)) return Reply.Text("Wallet not found.", 410);
    if (r.user.preferredWallet == w) r.user.preferredWallet = "";
    return Reply.Text("ok");
}, true);
Route("GET", "users/notifications", r =>
{
    int limit = int.TryParse(r.Query("limit"), out int l) ? l : 20;
    return Reply.Json(db.userNotifications.Where(n => n.userId == r.user.id && !n.isRead).OrderByDescending(n => n.createdAt).Take(limit).ToList());
}, true);
Route("PUT", "users/notifications/isRead", r =>
{
    var ids = r.Form("ids").Split(',');
    db.userNotifications.Where(n => n.userId == r.user.id && ids.Contains(n.id)).ToList().ForEach(n => n.isRead = true);
    return Reply.Text("ok");
}, true);

// ---- galleries and assets ----
Route("GET", "gallery", r =>
{
    string type = r.Query("type");
    // Users: with associated_user_id/_name, the users that user follows; by_xp sorts by seasonalXp.
    if (type == "User")
    {
        IEnumerable<User> users = db.users;
        var owner = r.FilterUser();
        if (owner != null) users = users.Where(x => owner.following.Contains(x.id));
        else if (r.FilterUserGiven()) users = new User[0];
        users = r.Filter(users, x => x.username, x => x.createdAt);
        if (r.Query("by_xp") == "true") return Reply.Json(r.Page(users.OrderByDescending(x => x.seasonalXp).Select(x => db.UserDetails(x, r.user))));
        return Reply.Json(r.Page(users.OrderBy(x => x.username).Select(db.UserDto)));
    }
    // Scenes: published ones, or that user's (drafts too when the caller is that user).
    if (type == "Scene")
    {
        var owner = r.FilterUser();
        IEnumerable<Scene> scenes = r.FilterUserGiven()
            ? db.scenes.Where(s => owner != null && s.creatorId == owner.id && (s.published || owner == r.user))
            : db.scenes.Where(s => s.published);
        return Reply.Json(r.Page(r.Filter(scenes, s => s.title, s => s.updatedAt).OrderByDescending(s => s.updatedAt).Select(db.SceneDto)));
    }
    // Environment, Collectible (kind collectible), asset (kind accessory) or an item type such as "hat".
    // With associated_user_id/_name: what that user owns plus global items.
    Func<Asset, bool> kind;
    if (type == "Environment") kind = a => a.kind == "environment";
    else if (type == "Collectible") kind = a => a.kind == "collectible";
    else if (type.Equals("asset", StringComparison.OrdinalIgnoreCase)) kind = a => a.kind == "accessory";
    else kind = a => a.kind != "environment" && string.Equals(a.type, type, StringComparison.OrdinalIgnoreCase);
    var holder = r.FilterUser();
    var assets = db.assets.Where(kind).Where(a => !r.FilterUserGiven() || (holder != null && (a.global || a.owners.Contains(holder.id))));
    return Reply.Json(r.Page(r.Filter(assets, a => a.title, a => a.updatedAt).Select(db.AssetDto)));
});
Route("GET", "collectibles/getAllFiles/{platform}", r =>
{
    var list = db.assets.Where(a => a.global || (r.user != null && a.owners.Contains(r.user.id)))
        .SelectMany(a => db.Bundles(a.id, a.version, a.updatedAt)).Where(b => b.platform == r.Route("platform")).ToList();
    return Reply.Json(new { totalCount = list.Count, data = list });
});
Route("GET", "collectibles/{id}", r =>
{
    var a = db.Asset(r.Route("id"));
    return a == null ? Reply.Text("Collectible not found.", 404) : Reply.Json(db.AssetDto(a));
});
Route("GET", "assets/getAttachments/{collectibleId}", r =>
{
    var a = db.Asset(r.Route("collectibleId"));
    if (a == null) return Reply.Text("Collectible not found.", 404);
    return Reply.Json(a.attachments.Select(t => new { t.id, t.name, t.type, t.targetObject, bundles = db.Bundles(t.id, t.version, a.updatedAt) }).ToList());
});
Route("GET", "assets/getS3AssetURL/{fileName}", r =>
{
    var b = db.AllBundles().FirstOrDefault(x => x.fileName == r.Route("fileName"));
    return b == null ? Reply.Text("Asset not found.", 404) : Reply.Text(baseUrl + "files/bundles/" + b.fileName);
}, true);
Route("GET", "files/bundles/{fileName}", r =>
{
    var b = db.AllBundles().FirstOrDefault(x => x.fileName == r.Route("fileName"));
    var a = db.Asset(b?.assetId);
    if (b == null || (a != null && a.fileMissing)) return Reply.Text("File not found.", 404);
    string content = a != null && a.kind == "environment" ? "scene Assets/Scenes/" + b.assetId + ".unity" : "asset assets/" + b.assetId + ".prefab";
    var data = Encoding.UTF8.GetBytes("UnityFS placeholder " + b.fileName + "\n" + content + "\n");
    // A bundle with a size in the seed is that long and arrives at a network's pace (32 KB every 50 ms).
    if (a != null && a.size > data.Length) Array.Resize(ref data, a.size);
    var reply = Reply.Bytes(data, "application/octet-stream");
    reply.pace = a != null && a.size > 0 ? 32768 : 0;
    return reply;
});
Route("GET", "assets/getFBXAssetURL/{collectibleId}", r =>
{
    var a = db.Asset(r.Route("collectibleId"));
    if (a == null || !a.urlFBX) return Reply.Text("No FBX file for this collectible.", 404);
    if (!a.owners.Contains(r.user.id) && !a.global) return Reply.Text("You do not own this collectible.", 403);
    return Reply.Text(baseUrl + "files/fbx/" + a.id + ".fbx");
}, true);
Route("GET", "files/fbx/{name}", r => Reply.Bytes(Encoding.UTF8.GetBytes("Kaydara FBX placeholder " + r.Route("name") + "\n"), "application/octet-stream"));
Route("POST", "assets/saveToPublicS3", r =>
{
    var file = r.file;
    if (file == null) return Reply.Text("No file sent.", 400);
    string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.Value.name);
    db.images[name] = new Upload { name = name, contentType = file.Value.type, by = r.user.username, data = file.Value.data };
    return Reply.Text(baseUrl + "images/" + name);
}, true);
Route("GET", "images/{name}", r =>
{
    Upload up;
    if (db.images.TryGetValue(r.Route("name"), out up)) return Reply.Bytes(up.data, up.contentType);
    return db.seedText.Contains(baseUrl + "images/" + r.Route("name")) ? Reply.Bytes(Db.BlankPng(), "image/png") : Reply.Text("Image not found.", 404);
});

// ---- scenes ----
Route("POST", "Scenes/saveScene", r =>
{
    var o = JObject.Parse(r.Form("scene"));
    var dto = (JObject)o["sceneDto"] ?? new JObject();
    string id = (string)dto["id"];
    var s = db.scenes.Find(x => x.id == id && id != null);
    if (s != null && s.creatorId != r.user.id) return Reply.Text("This creation belongs to another user.", 403);
    if (s == null)
    {
        s = new Scene { id = db.NewId("scene"), creatorId = r.user.id };
        db.scenes.Add(s);
    }
    s.title = (string)dto["title"] ?? s.title ?? "Untitled";
    s.description = (string)dto["description"];
    s.thumbnailUrlS3 = (string)dto["thumbnailUrlS3"] ?? s.thumbnailUrlS3;
    s.published = (bool?)dto["published"] ?? false;
    s.metaData = (JObject)o["metaData"] ?? new JObject();
    s.updatedAt = Db.Now();
    var list = new JArray();
    foreach (JObject item in (JArray)o["collectiblesList"] ?? new JArray())
    {
        string said = (string)item["sceneAssetId"];
        if ((bool?)item["deleted"] == true || (said != null && said.StartsWith("DELETE:"))) continue;
        if (string.IsNullOrEmpty(said)) item["sceneAssetId"] = db.NewId("sa");
        list.Add(item);
    }
    s.collectiblesList = list;
    return Reply.Json(db.SceneDetails(s));
}, true);
Route("PUT", "Scenes/update/{id}", r =>
{
    var s = db.scenes.Find(x => x.id == r.Route("id"));
    if (s == null) return Reply.Text("Creation not found.", 404);
    if (s.creatorId != r.user.id) return Reply.Text("This creation belongs to another user.", 403);
    if (r.Has("title")) s.title = r.Form("title");
    if (r.Has("description")) s.description = r.Form("description");
    if (r.Has("published")) s.published = r.Form("published").Equals("true", StringComparison.OrdinalIgnoreCase);
    if (r.Form("thumbnailUrlS3") != "") s.thumbnailUrlS3 = r.Form("thumbnailUrlS3");
    s.updatedAt = Db.Now();
    return Reply.Text("ok");
}, true);
Route("DELETE", "Scenes/Delete/{id}", r =>
{
    var s = db.scenes.Find(x => x.id == r.Route("id"));
    if (s == null) return Reply.Text("Creation not found.", 404);
    if (s.creatorId != r.user.id) return Reply.Text("This creation belongs to another user.", 403);
    db.scenes.Remove(s);
    return Reply.Text("ok");
}, true);
Route("GET", "Scenes/LoadScene/{id}", r =>
{
    var s = db.scenes.Find(x => x.id == r.Route("id"));
    if (s == null || (!s.published && (r.user == null || s.creatorId != r.user.id))) return Reply.Text("Creation not found.", 404);
    return Reply.Json(db.SceneDetails(s));
});

// ---- notifications, preferences, redeem, coinbase, analytics ----
Route("GET", "Notifications/all", r => Reply.Json(db.notifications));
Route("GET", "preferences/app-version", r => Reply.Text(db.appVersion));
Route("GET", "preferences/download-url", r => Reply.Text(db.downloadUrl));
Route("GET", "preferences/tos", r => Reply.Text(db.tos, 200, "text/html; charset=utf-8"));
Route("POST", "products/unity/redeem", r =>
{
    var code = db.redeemCodes.Find(x => x.code.Equals(r.Form("productCode"), StringComparison.OrdinalIgnoreCase));
    if (code == null) return Reply.Text("Invalid code.", 404);
    if (code.redeemedBy != null) return Reply.Text("This code was already redeemed.", 409);
    string address = r.Form("address");
    var to = r.Form("type") == "email"
        ? db.users.Find(u => u.email == address || u.storeEmail == address)
        : db.users.Find(u => u.wallets.Exists(w => w == address || w.EndsWith(":" + address)));
    to = to ?? r.user;
    var a = db.Asset(code.assetId);
    if (to != null && !a.owners.Contains(to.id)) a.owners.Add(to.id);
    code.redeemedBy = address;
    return Reply.Json(new Dictionary<string, string> { { "title", a.title }, { "urlIconS3", a.urlIconS3 } });
});
// Coinbase: asking for the QR link starts a connection; the next two pings answer null (still
// waiting), the third adds a new wallet "eth:0xC0DE..." to the caller and answers the wallet list.
// A ping with no connection pending answers the caller's wallets unchanged.
Route("GET", "coinbase/get-qr-link", r =>
{
    db.pendingConnects[r.user.id] = 2;
    return Reply.Text(baseUrl + "coinbase/connect?user=" + r.user.id);
}, true);
Route("GET", "coinbase/ping", r =>
{
    int left;
    if (db.pendingConnects.TryGetValue(r.user.id, out left))
    {
        if (left > 0)
        {
            db.pendingConnects[r.user.id] = left - 1;
            return Reply.Json(null);
        }
        db.pendingConnects.Remove(r.user.id);
        r.user.wallets.Add("eth:0xC0DE" + (db.nextId++).ToString("X36"));
    }
    return Reply.Json(r.user.wallets);
}, true);
Route("POST", "googleAnalytics/generic", r =>
{
    string s = r.Form("GA4String");
    JToken ev;
    try { ev = JToken.Parse(s); } catch { ev = s; }
    db.analytics.Add(ev);
    return Reply.Text("ok");
});

// ---- debug ----
app.MapGet("debug/state", (RequestDelegate)(c =>
{
    string json;
    lock (db) json = JsonConvert.SerializeObject(db, Formatting.Indented);
    c.Response.ContentType = "application/json";
    return c.Response.WriteAsync(json);
}));

app.Start();
Console.WriteLine("Backend stand-in listening on " + baseUrl + " (seed: " + seedPath + ")");
app.WaitForShutdown();

class User
{
    public string id, username, password, email, storeEmail, status = "", icon, splashCard, createdAt, loginCode, otp;
    public string tier = "unranked", preferredWallet = "";
    public uint weeklyXp, seasonalXp, recentXP;
    public List<string> following = new List<string>(), wallets = new List<string>();
}

class Asset
{
    public string id, kind, type, title, artist, description, collectibleRarity, collectibleRarityIconUrl, rarityColor, urlIconS3, urlModelS3;
    public string mintedDate, address, tokenId, FBXToS, updatedAt;
    public bool global, urlFBX, featured, fileMissing;
    public int version = 1, size;
    public float minScale = 1, maxScale = 1;
    public List<string> owners = new List<string>();
    public List<JObject> images = new List<JObject>();
    public List<Attachment> attachments = new List<Attachment>();
}

class Attachment
{
    public string id, name, type = "signature", targetObject;
    public int version = 1;
}

class Bundle
{
    public string id, assetId, fileName, platform, tier, createdAt, updatedAt;
    public int version;
}

class Scene
{
    public string id, title, description, thumbnailUrlS3, creatorId, updatedAt;
    public bool published, featured;
    public JObject metaData = new JObject();
    public JArray collectiblesList = new JArray();
}

class UserNotification
{
    public string id, userId, message, alertLevel = "message", createdAt;
    public bool isRead;
    public JObject meta = new JObject();
}

class RedeemCode
{
    public string code, assetId, redeemedBy;
}

class Upload
{
    public string name, contentType, by;
    [JsonIgnore] public byte[] data;
    public int size { get { return data.Length; } }
}

class Db
{
    public string baseUrl, appVersion, downloadUrl, tos;
    [JsonIgnore] public string seedText;
    public List<User> users = new List<User>();
    public List<Asset> assets = new List<Asset>();
    public List<Scene> scenes = new List<Scene>();
    public List<UserNotification> userNotifications = new List<UserNotification>();
    public List<JObject> notifications = new List<JObject>();
    public List<RedeemCode> redeemCodes = new List<RedeemCode>();
    public Dictionary<string, string> tokens = new Dictionary<string, string>();
    public Dictionary<string, Upload> images = new Dictionary<string, Upload>();
    public Dictionary<string, int> pendingConnects = new Dictionary<string, int>();
    public List<JToken> analytics = new List<JToken>();
    public List<object> outbox = new List<object>();
    public List<string> log = new List<string>();
    public int nextId = 1000;

    public static string Now() { return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
    public string NewId(string prefix) { return prefix + "-" + (nextId++); }
    public User User(string id) { return users.Find(u => u.id == id); }
    public Asset Asset(string id) { return assets.Find(a => a.id == id); }
    public uint Rank(User u) { return (uint)(1 + users.Count(x => x.seasonalXp > u.seasonalXp)); }

    public Reply Mail(string email, string subject)
    {
        var u = users.Find(x => !string.IsNullOrEmpty(email) && (x.email == email || x.storeEmail == email));
        if (u == null) return Reply.Text("No account uses that email.", 404);
        outbox.Add(new { to = email, subject, user = u.username });
        return Reply.Text("ok");
    }

    public object Login(User u)
    {
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = u.id;
        uint recent = u.recentXP;
        u.recentXP = 0;
        var friends = users.Where(x => u.following.Contains(x.id)).Select(UserDto).ToList();
        return new
        {
            auth = new { authToken = token, username = u.username, userId = u.id, icon = u.icon, status = u.status, userEmail = u.email, walletBundle = Wallets(u) },
            home = Home(u),
            friends = new { totalCount = friends.Count, data = friends },
            followers = (uint)users.Count(x => x.following.Contains(u.id)),
            recentXP = recent
        };
    }

    public object Wallets(User u) { return new { preferredWallet = u.preferredWallet ?? "", wallets = u.wallets }; }

    public object Home(User u)
    {
        var published = scenes.Where(s => s.published).OrderByDescending(s => s.updatedAt).ToList();
        var envs = assets.Where(a => a.kind == "environment" && a.featured).ToList();
        return new
        {
            featuredScene = published.Where(s => s.featured).Concat(published).Select(SceneDto).FirstOrDefault(),
            featuredEnvironment = envs.Select(AssetDto).FirstOrDefault(),
            featuredEnvironments = envs.Select(AssetDto).ToList(),
            popularScenes = published.Where(s => u == null || s.creatorId != u.id).Take(10).Select(SceneDto).ToList(),
            myScenes = scenes.Where(s => u != null && s.creatorId == u.id).OrderByDescending(s => s.updatedAt).Select(SceneDto).ToList()
        };
    }

    public object UserDto(User u)
    {
        return new { u.username, u.status, u.icon, u.id, u.weeklyXp, u.seasonalXp, rank = Rank(u), u.tier, followers = (uint)users.Count(x => x.following.Contains(u.id)) };
    }

    public object UserDetails(User u, User caller)
    {
        var friends = users.Where(x => u.following.Contains(x.id)).Select(UserDto).ToList();
        return new
        {
            u.username, u.status, u.icon, u.id, u.weeklyXp, u.seasonalXp, rank = Rank(u), u.tier,
            email = caller == u ? u.email : null, storeEmail = caller == u ? u.storeEmail : null, u.splashCard,
            following = caller != null && caller.following.Contains(u.id), u.createdAt,
            followers = (long)users.Count(x => x.following.Contains(u.id)),
            friends = new { totalCount = friends.Count, data = friends }
        };
    }

    public object SceneDto(Scene s)
    {
        var creator = User(s.creatorId);
        return new { s.title, s.id, s.thumbnailUrlS3, creator = creator == null ? null : UserDto(creator), s.updatedAt, s.description, s.published };
    }

    public object SceneDetails(Scene s)
    {
        var list = new JArray();
        foreach (JObject stored in s.collectiblesList)
        {
            var item = (JObject)stored.DeepClone();
            foreach (string key in new[] { "collectibleDto", "environmentDto" })
            {
                var a = item[key] is JObject min ? Asset((string)min["id"]) : null;
                if (a != null) item[key] = JObject.FromObject(AssetDto(a));
            }
            list.Add(item);
        }
        return new { sceneDto = SceneDto(s), collectiblesList = list, s.metaData };
    }

    public List<Bundle> Bundles(string assetId, int version, string date)
    {
        return new[] { "low", "medium", "high" }.Select(t => new Bundle
        {
            id = assetId + "-windows-" + t, assetId = assetId, fileName = assetId + "-windows-" + t, platform = "windows",
            tier = t, version = version, createdAt = date, updatedAt = date
        }).ToList();
    }

    public IEnumerable<Bundle> AllBundles()
    {
        return assets.SelectMany(a => Bundles(a.id, a.version, a.updatedAt).Concat(a.attachments.SelectMany(t => Bundles(t.id, t.version, a.updatedAt))));
    }

    public object AssetDto(Asset a)
    {
        if (a.kind == "environment")
        {
            return new { a.title, a.id, a.artist, a.updatedAt, a.urlIconS3, a.urlModelS3, a.global, a.version, bundles = Bundles(a.id, a.version, a.updatedAt) };
        }
        return new
        {
            a.title, a.id, a.collectibleRarity, a.collectibleRarityIconUrl, a.urlIconS3, a.urlFBX, a.type, a.mintedDate, a.rarityColor, a.urlModelS3,
            a.minScale, a.maxScale, a.global, a.description, a.address, a.tokenId, a.FBXToS, a.version,
            bundles = Bundles(a.id, a.version, a.updatedAt), images = a.images.Select(i => { var c = (JObject)i.DeepClone(); c["assetId"] = a.id; return c; }).ToList()
        };
    }

    // A blank 1x1 PNG (placeholder art), built here so that no binary file is kept.
    public static byte[] BlankPng()
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0 });
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(new byte[] { 0, 255, 255, 255, 255 });
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        crc ^= 0xFFFFFFFF;
        s.Write(BigEndian((uint)data.Length));
        s.Write(body);
        s.Write(BigEndian(crc));
    }

    static byte[] BigEndian(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }
}

class Call
{
    public HttpContext http;
    public User user;
    public bool needsUser;
    public Dictionary<string, string> form = new Dictionary<string, string>();
    public (string name, string type, byte[] data)? file;
    Db db;

    public static async Task<Call> Read(HttpContext c, Db db)
    {
        var call = new Call { http = c, db = db };
        if (c.Request.HasFormContentType)
        {
            var f = await c.Request.ReadFormAsync();
            foreach (var kv in f) call.form[kv.Key] = kv.Value.ToString();
            if (f.Files.Count > 0)
            {
                var ms = new MemoryStream();
                await f.Files[0].CopyToAsync(ms);
                call.file = (f.Files[0].FileName, f.Files[0].ContentType, ms.ToArray());
            }
        }
        string auth = c.Request.Headers["Authorization"].ToString();
        string id;
        lock (db)
        {
            if (auth.StartsWith("Bearer ") && db.tokens.TryGetValue(auth.Substring(7), out id)) call.user = db.User(id);
        }
        return call;
    }

    public string Form(string key) { string v; return form.TryGetValue(key, out v) ? v ?? "" : ""; }
    public bool Has(string key) { return form.ContainsKey(key); }
    public string Query(string key) { return http.Request.Query[key].ToString(); }
    public string Route(string key) { return Uri.UnescapeDataString(http.Request.RouteValues[key]?.ToString() ?? ""); }

    public bool FilterUserGiven() { return Query("associated_user_id") != "" || Query("associated_user_name") != ""; }

    public User FilterUser()
    {
        string id = Query("associated_user_id"), name = Query("associated_user_name");
        return id != "" ? db.User(id) : name != "" ? db.users.Find(u => u.username == name) : null;
    }

    public IEnumerable<T> Filter<T>(IEnumerable<T> items, Func<T, string> name, Func<T, string> date)
    {
        string text = Query("content_name"), since = Query("interaction_date");
        if (text != "") items = items.Where(i => (name(i) ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        DateTime from;
        if (since != "" && DateTime.TryParse(since, out from)) items = items.Where(i => DateTime.TryParse(date(i), out DateTime d) && d >= from);
        return items;
    }

    public object Page<T>(IEnumerable<T> items)
    {
        var all = items.ToList();
        int limit = int.TryParse(Query("limit"), out int l) ? l : 20, offset = int.TryParse(Query("offset"), out int o) ? o : 0;
        return new { totalCount = all.Count, data = all.Skip(offset).Take(limit).ToList() };
    }
}

class Reply
{
    public int status = 200;
    public string contentType;
    public byte[] body;
    public int pace;

    public static Reply Text(string text, int status = 200, string type = "text/plain; charset=utf-8")
    {
        return new Reply { status = status, contentType = type, body = Encoding.UTF8.GetBytes(text) };
    }

    public static Reply Json(object o) { return Text(JsonConvert.SerializeObject(o), 200, "application/json"); }
    public static Reply Bytes(byte[] data, string type) { return new Reply { contentType = type, body = data }; }

    public Task Write(HttpContext c)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = contentType;
        if (pace == 0) return c.Response.Body.WriteAsync(body, 0, body.Length);
        return WritePaced(c);
    }

    async Task WritePaced(HttpContext c)
    {
        c.Response.ContentLength = body.Length;
        for (int i = 0; i < body.Length; i += pace)
        {
            await c.Response.Body.WriteAsync(body, i, Math.Min(pace, body.Length - i));
            await c.Response.Body.FlushAsync();
            await Task.Delay(50);
        }
    }
}
