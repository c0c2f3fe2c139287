// Stand-in for the product's web API: the data folder behind it (accounts, projects, forms, maps, geoids as files; uploads kept under uploads/).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace WebService
{
    public sealed class Account
    {
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public int UserId { get; set; }
        public int ClientId { get; set; }
        public string ClientGUID { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public int RoleId { get; set; }
        public int? ClientStatus { get; set; }
        public bool Locked { get; set; }
    }

    public sealed class ProjectFile
    {
        public int Id;
        public string Name = "";
        public string Version = "";
        public string Xml = "";
        public List<int> FormIds = new List<int>();
        public List<(int Id, string Name)> OfflineMaps = new List<(int, string)>();
        public List<int> UserIds = new List<int>();
    }

    public sealed class FormFile
    {
        public int Id;
        public string Name = "";
        public string Version = "";
        public string Geometry = "";
        public string Xml = "";
    }

    // one uploaded history entry, as the app sent it, with where and when the server saved it
    public sealed class StoredHistory
    {
        public long Seq { get; set; }
        public int ProjectID { get; set; }
        public string Saved { get; set; } = "";
        public JObject Item { get; set; }
    }

    public sealed class Store
    {
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public string Root { get; }
        public string Uploads { get; }
        public JObject Service { get; }
        readonly List<Account> m_Accounts;
        readonly Dictionary<int, ProjectFile> m_Projects = new Dictionary<int, ProjectFile>();
        readonly Dictionary<int, FormFile> m_Forms = new Dictionary<int, FormFile>();
        readonly Dictionary<string, string> m_Tokens;               // token -> e-mail
        readonly List<StoredHistory> m_History = new List<StoredHistory>();
        readonly Dictionary<string, JObject> m_Sessions = new Dictionary<string, JObject>();
        readonly object m_Lock = new object();
        DateTime m_LastSaved = DateTime.MinValue;

        public Store(string root)
        {
            Root = Path.GetFullPath(root);
            Uploads = Path.Combine(Root, "uploads");
            Directory.CreateDirectory(Uploads);
            Service = ReadJson("service.json") as JObject ?? new JObject();
            m_Accounts = (ReadJson("accounts.json")?["Accounts"] as JArray)?.ToObject<List<Account>>() ?? new List<Account>();

            foreach (var file in XmlFiles("projects"))
            {
                var xml = File.ReadAllText(file);
                var projectRoot = XDocument.Parse(xml).Root;
                var p = new ProjectFile
                {
                    Id = (int)projectRoot.Attribute("ProjectID"),
                    Name = (string)projectRoot.Attribute("Name") ?? "",
                    Version = (string)projectRoot.Attribute("Version") ?? "",
                    Xml = xml
                };
                p.FormIds = projectRoot.Elements("FeatureClasses").Elements("FeatureClass").Select(x => (int)x.Attribute("Id")).ToList();
                p.OfflineMaps = projectRoot.Elements("Maps").Elements("Map")
                    .Where(x => string.Equals((string)x.Attribute("AvailableOffline"), "true", StringComparison.OrdinalIgnoreCase))
                    .Select(x => ((int)x.Attribute("Id"), (string)x.Attribute("Name") ?? "")).ToList();
                p.UserIds = projectRoot.Elements("Users").Elements("User").Select(x => (int)x.Attribute("Id")).ToList();
                m_Projects[p.Id] = p;
            }
            foreach (var file in XmlFiles("forms"))
            {
                var xml = File.ReadAllText(file);
                var formRoot = XDocument.Parse(xml).Root;
                var f = new FormFile
                {
                    Id = (int)formRoot.Attribute("FeatureClassID"),
                    Name = (string)formRoot.Attribute("Name") ?? "",
                    Version = (string)formRoot.Attribute("Version") ?? "",
                    Geometry = (string)formRoot.Attribute("Geometry") ?? "",
                    Xml = xml
                };
                m_Forms[f.Id] = f;
            }

            // what earlier runs on this folder uploaded
            m_Tokens = (ReadJson(Path.Combine("uploads", "tokens.json")) as JObject)?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            foreach (var line in ReadLines("history.jsonl"))
            {
                var h = line.ToObject<StoredHistory>();
                m_History.Add(h);
                m_LastSaved = Max(m_LastSaved, ParseTime(h.Saved));
            }
            foreach (var line in ReadLines("sessions.jsonl"))
                m_Sessions[(string)line["SessionGUID"] ?? ""] = line;
        }

        IEnumerable<string> XmlFiles(string folder)
        {
            var path = Path.Combine(Root, folder);
            return Directory.Exists(path) ? Directory.GetFiles(path, "*.xml").OrderBy(x => x, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        JToken ReadJson(string name)
        {
            var path = Path.Combine(Root, name);
            if (!File.Exists(path))
                return null;
            // the data files may start with // comments
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))))
            {
                while (reader.Read() && reader.TokenType == JsonToken.Comment) { }
                return JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
            }
        }

        IEnumerable<JObject> ReadLines(string name)
        {
            var path = Path.Combine(Uploads, name);
            if (!File.Exists(path))
                yield break;
            foreach (var line in File.ReadAllLines(path))
                if (!string.IsNullOrWhiteSpace(line))
                    yield return JObject.Parse(line);
        }

        void AppendLines(string name, IEnumerable<JToken> items)
        {
            var text = string.Concat(items.Select(x => x.ToString(Formatting.None) + "\n"));
            if (text.Length > 0)
                File.AppendAllText(Path.Combine(Uploads, name), text);
        }

        static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        public static DateTime ParseTime(string text)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                ? t : DateTime.MinValue;
        }

        // ---- accounts and tokens ----

        public Account FindAccount(string email) =>
            m_Accounts.FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public string NewToken(Account account)
        {
            lock (m_Lock)
            {
                var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray())
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                m_Tokens[token] = account.Email;
                File.WriteAllText(Path.Combine(Uploads, "tokens.json"), JObject.FromObject(m_Tokens).ToString());
                return token;
            }
        }

        public Account AccountForToken(string token)
        {
            lock (m_Lock)
                return token != null && m_Tokens.TryGetValue(token, out var email) ? FindAccount(email) : null;
        }

        public void RecordMail(string email, string subject)
        {
            lock (m_Lock)
                AppendLines("mail.jsonl", new[] { new JObject { ["To"] = email, ["Subject"] = subject, ["UtcDateTime"] = DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture) } });
        }

        // ---- what a user may see: projects naming the user (or naming no user), their forms and offline maps ----

        public IEnumerable<ProjectFile> Projects(Account a) =>
            m_Projects.Values.Where(p => p.UserIds.Count == 0 || p.UserIds.Contains(a.UserId)).OrderBy(p => p.Id);

        public ProjectFile Project(Account a, int id) => Projects(a).FirstOrDefault(p => p.Id == id);

        public IEnumerable<FormFile> Forms(Account a) =>
            Projects(a).SelectMany(p => p.FormIds).Distinct().Where(m_Forms.ContainsKey).Select(id => m_Forms[id]).OrderBy(f => f.Id);

        public FormFile Form(Account a, int id) => Forms(a).FirstOrDefault(f => f.Id == id);

        public IEnumerable<(int Id, string Name)> OfflineMaps(Account a) =>
            Projects(a).SelectMany(p => p.OfflineMaps).GroupBy(m => m.Id).Select(g => g.First())
                .Where(m => MapPath(m.Id) != null).OrderBy(m => m.Id);

        public string MapPath(int id)
        {
            var path = Path.Combine(Root, "maps", $"Layer.{id}.mbtiles");
            return File.Exists(path) ? path : null;
        }

        public string GeoidPath(int id)
        {
            var folder = Path.Combine(Root, "geoids");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, $"Geoid.{id}.*").OrderBy(x => x).FirstOrDefault() : null;
        }

        public JToken Datums() => ReadJson("datums.json") ?? new JObject { ["Version"] = 0, ["Shifts"] = new JArray(), ["Correspondances"] = new JArray() };

        public JObject Subscriptions(Account a) =>
            (ReadJson("subscriptions.json")?["Clients"] as JArray)?.OfType<JObject>().FirstOrDefault(c => (int?)c["ClientId"] == a.ClientId) ?? new JObject();

        // ---- uploads: sessions, history, positions ----

        public int HistoryAction(string name, int fallback) => (int?)Service["HistoryActions"]?[name] ?? fallback;

        public string Upload(Account a, JObject body)
        {
            lock (m_Lock)
            {
                // one saved time per upload, always later than the previous one, so "saved after T" never misses an upload of the same second
                var now = DateTime.UtcNow;
                now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
                if (now <= m_LastSaved)
                    now = m_LastSaved.AddSeconds(1);
                m_LastSaved = now;
                var saved = now.ToString(TimeFormat, CultureInfo.InvariantCulture);

                var sessions = (body["Sessions"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                foreach (var s in sessions)
                {
                    s["UtcDateTimeSavedOnServer"] = saved;
                    m_Sessions[(string)s["SessionGUID"] ?? ""] = s;
                }
                AppendLines("sessions.jsonl", sessions);

                var history = new List<StoredHistory>();
                foreach (var h in (body["History"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    if (h["Values"] is JValue v && v.Type == JTokenType.String)
                        h["Values"] = string.IsNullOrWhiteSpace((string)v) ? new JObject() : JObject.Parse((string)v);
                    if (!(h["Values"] is JObject))
                        h["Values"] = new JObject();
                    var seq = m_History.Count + history.Count + 1;
                    h["HistoryID"] = seq;
                    h["UtcDateTimeSavedOnServer"] = saved;
                    history.Add(new StoredHistory { Seq = seq, ProjectID = ProjectOf(a, h), Saved = saved, Item = h });
                }
                m_History.AddRange(history);
                AppendLines("history.jsonl", history.Select(JObject.FromObject));

                var positions = (body["Positions"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                foreach (var p in positions)
                    p["UtcDateTimeSavedOnServer"] = saved;
                AppendLines("positions.jsonl", positions);
                return saved;
            }
        }

        // the project of an uploaded entry: the project of its session, else the user's project holding its form
        int ProjectOf(Account a, JObject h)
        {
            if (m_Sessions.TryGetValue((string)h["SessionGUID"] ?? "", out var s) && (int?)s["ProjectID"] is int pid && pid > 0)
                return pid;
            var formId = (int?)h["FeatureClassID"] ?? -1;
            return Projects(a).FirstOrDefault(p => p.FormIds.Contains(formId))?.Id ?? 0;
        }

        public string LatestTime(int projectId)
        {
            lock (m_Lock)
                return m_History.Where(h => h.ProjectID == projectId).Select(h => h.Saved).DefaultIfEmpty("").Max(StringComparer.Ordinal);
        }

        public JArray HistorySince(int projectId, string since)
        {
            var after = string.IsNullOrWhiteSpace(since) ? DateTime.MinValue : ParseTime(since);
            lock (m_Lock)
                return new JArray(m_History.Where(h => h.ProjectID == projectId && (after == DateTime.MinValue || ParseTime(h.Saved) > after))
                    .Select(h => h.Item.DeepClone()));
        }

        public JArray HistoryOfFeature(Account a, string featureGuid)
        {
            var projects = new HashSet<int>(Projects(a).Select(p => p.Id));
            lock (m_Lock)
                return new JArray(m_History.Where(h => projects.Contains(h.ProjectID) && (string)h.Item["FeatureGUID"] == featureGuid)
                    .OrderBy(h => (string)h.Item["UtcDateTime"], StringComparer.Ordinal).ThenBy(h => h.Seq)
                    .Select(h => h.Item.DeepClone()));
        }

        public void SaveFile(string kind, string folder, string fileName, Stream content)
        {
            var dir = Path.Combine(Uploads, kind, folder);
            Directory.CreateDirectory(dir);
            using (var file = File.Create(Path.Combine(dir, fileName)))
                content.CopyTo(file);
        }

        public string MediaPath(int formId, string mediaName)
        {
            var path = Path.Combine(Uploads, "media", formId.ToString(CultureInfo.InvariantCulture), Path.GetFileName(mediaName ?? ""));
            return File.Exists(path) ? path : null;
        }

        // ---- the project database the app downloads: its 5 tables, features rebuilt from the stored history ----

        public byte[] ProjectDatabase(int projectId, bool geometriesOnly)
        {
            List<StoredHistory> history;
            lock (m_Lock)
                history = m_History.Where(h => h.ProjectID == projectId)
                    .OrderBy(h => (string)h.Item["UtcDateTime"], StringComparer.Ordinal).ThenBy(h => h.Seq).ToList();

            int create = HistoryAction("Create", 1), modify = HistoryAction("Modify", 2), delete = HistoryAction("Delete", 3);
            var features = new Dictionary<string, FeatureRow>();
            foreach (var h in history)
            {
                var guid = (string)h.Item["FeatureGUID"] ?? "";
                var action = (int?)h.Item["ActionID"] ?? 0;
                var values = h.Item["Values"] as JObject ?? new JObject();
                features.TryGetValue(guid, out var f);
                if (action == create && f != null)
                    continue;   // already created: the app skips it too
                if (action == create)
                {
                    f = new FeatureRow
                    {
                        FeatureGUID = guid,
                        FeatureClassID = (int?)h.Item["FeatureClassID"] ?? 0,
                        CreatedSessionGUID = (string)h.Item["SessionGUID"] ?? "",
                        CreatedUserID = (int?)h.Item["UserID"] ?? 0,
                        CreatedUtcDateTime = (string)h.Item["UtcDateTime"] ?? "",
                        AttributeValues = "{}"
                    };
                    features[guid] = f;
                }
                else if (action == delete)
                {
                    features.Remove(guid);
                    continue;
                }
                if (f == null || (action != create && action != modify))
                    continue;

                if (!string.IsNullOrEmpty((string)h.Item["SessionGUID"]))
                    f.LastSessionGUID = (string)h.Item["SessionGUID"];
                f.LastUserID = (int?)h.Item["UserID"] ?? 0;
                f.LastUtcDateTime = (string)h.Item["UtcDateTime"] ?? "";
                if (values["Location"] is JObject location && location.HasValues)
                {
                    f.Location = location.ToString(Formatting.None);
                    f.GeoJsonGeometry = GeoJson(f, location);
                }
                if (values["FeatureFlags"] != null && values["FeatureFlags"].Type == JTokenType.Integer)
                    f.FeatureFlags = (int)values["FeatureFlags"];
                if (values["AttributeValues"] is JObject attributes)
                {
                    var merged = action == create ? new JObject() : JObject.Parse(string.IsNullOrEmpty(f.AttributeValues) ? "{}" : f.AttributeValues);
                    foreach (var pair in attributes)
                        merged[pair.Key] = pair.Value;
                    f.AttributeValues = merged.ToString(Formatting.None);
                }
            }

            var path = Path.Combine(Path.GetTempPath(), $"webservice-{Guid.NewGuid():N}.sqlite");
            try
            {
                using (var db = new SQLiteConnection(path))
                {
                    if (geometriesOnly)
                    {
                        db.CreateTable<GeometryRow>();
                        db.InsertAll(features.Values.Select(f => new GeometryRow { FeatureGUID = f.FeatureGUID, GeoJsonGeometry = f.GeoJsonGeometry }));
                    }
                    else
                    {
                        db.CreateTable<FeatureRow>();
                        db.CreateTable<HistoryRow>();
                        db.CreateTable<InfoRow>();
                        db.CreateTable<PositionRow>();
                        db.CreateTable<SessionRow>();
                        db.InsertAll(features.Values);
                        db.InsertAll(history.Select(h => new HistoryRow
                        {
                            FeatureGUID = (string)h.Item["FeatureGUID"] ?? "",
                            FeatureClassID = (int?)h.Item["FeatureClassID"] ?? 0,
                            SessionGUID = (string)h.Item["SessionGUID"] ?? "",
                            UserID = (int?)h.Item["UserID"] ?? 0,
                            UtcDateTime = (string)h.Item["UtcDateTime"] ?? "",
                            Values = h.Item["Values"]?.ToString(Formatting.None) ?? "{}",
                            ActionID = (int?)h.Item["ActionID"] ?? 0,
                            Sent = true
                        }));
                        db.Insert(new InfoRow { Version = 1, UtcDateTimeSavedOnServer = LatestTime(projectId) });
                    }
                }
                return File.ReadAllBytes(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        public static byte[] Zip(string entryName, byte[] content)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry(entryName).Open())
                    entry.Write(content, 0, content.Length);
                return memory.ToArray();
            }
        }

        // the GeoJSON Feature the app keeps in Features.GeoJsonGeometry: latest (post-processed, else real-time) position of each location, [lon, lat, height]
        string GeoJson(FeatureRow f, JObject location)
        {
            var geometry = (string)location["Geometry"];
            if (string.IsNullOrEmpty(geometry) && m_Forms.TryGetValue(f.FeatureClassID, out var form))
                geometry = form.Geometry;
            var points = new JArray();
            foreach (var item in location["Locations"] as JArray ?? new JArray())
            {
                var pos = item["Pos"]?["PP"] as JObject;
                if (pos == null || ((double?)pos["Lat"] ?? 0) == 0 && ((double?)pos["Lon"] ?? 0) == 0)
                    pos = item["Pos"]?["RT"] as JObject;
                if (pos != null)
                    points.Add(new JArray((double?)pos["Lon"] ?? 0, (double?)pos["Lat"] ?? 0, (double?)pos["EllH"] ?? 0));
            }
            JToken coordinates;
            if (geometry == "Point")
                coordinates = points.Count > 0 ? points[0] : new JArray(0.0, 0.0);
            else if (geometry == "Line")
                coordinates = points;
            else if (geometry == "Polygon")
            {
                if (points.Count > 0)
                    points.Add(points[0].DeepClone());
                coordinates = new JArray { points };   // one ring
            }
            else
                return "";
            var feature = new JObject
            {
                ["type"] = "Feature",
                ["geometry"] = new JObject { ["type"] = geometry == "Line" ? "LineString" : geometry, ["coordinates"] = coordinates },
                ["properties"] = new JObject { ["id"] = f.FeatureGUID, ["formid"] = f.FeatureClassID }
            };
            return feature.ToString(Formatting.None);
        }
    }

    // the app's sqlite-net tables (DataModels.cs, FeatureItem.cs): same table and column names, same order
    [Table("Features")]
    public class FeatureRow
    {
        [PrimaryKey] public string FeatureGUID { get; set; } = "";
        public int FeatureClassID { get; set; }
        public string Location { get; set; }
        public int FeatureFlags { get; set; }
        public string AttributeValues { get; set; } = "";
        public string CreatedSessionGUID { get; set; } = "";
        public int CreatedUserID { get; set; }
        public string CreatedUtcDateTime { get; set; } = "";
        public string LastSessionGUID { get; set; } = "";
        public int LastUserID { get; set; }
        public string LastUtcDateTime { get; set; } = "";
        public string GeoJsonGeometry { get; set; } = "";
    }

    [Table("Features")]
    public class GeometryRow
    {
        [PrimaryKey] public string FeatureGUID { get; set; } = "";
        public string GeoJsonGeometry { get; set; } = "";
    }

    [Table("History")]
    public class HistoryRow
    {
        [PrimaryKey, AutoIncrement] public int? HistoryID { get; set; }
        public string FeatureGUID { get; set; }
        public int FeatureClassID { get; set; }
        public string SessionGUID { get; set; }
        public int UserID { get; set; }
        public string UtcDateTime { get; set; }
        public string Values { get; set; }
        public int ActionID { get; set; }
        public bool Sent { get; set; }
    }

    [Table("Info")]
    public class InfoRow
    {
        public int Version { get; set; }
        public string UtcDateTimeSavedOnServer { get; set; }
    }

    [Table("Positions")]
    public class PositionRow
    {
        [PrimaryKey, AutoIncrement] public int? PositionID { get; set; }
        public string SessionGUID { get; set; }
        public string UtcDateTime { get; set; }
        public string Geometry { get; set; }
    }

    [Table("Sessions")]
    public class SessionRow
    {
        [PrimaryKey] public string SessionGUID { get; set; }
        public int UserID { get; set; }
        public string StartUtcDateTime { get; set; }
        public string EndUtcDateTime { get; set; }
        public bool Closed { get; set; }
        public int ProjectID { get; set; }
        public string Metadata { get; set; }
        [Column("HasPosition")] public int Flags { get; set; }
        public bool HasData { get; set; }
    }
}
