// Stand-in for the product's web API: the endpoints WebServicesManager calls, on http://127.0.0.1:<port>/Api/, answered from a data folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebService
{
    public static class Program
    {
        // usage: WebService <port> [data folder]
        //   port 0 picks a free one; the URL in use is printed. Uploads are written under <data folder>/uploads, so pass a scratch copy;
        //   without a data folder, the sample data beside the program is copied to a new temporary folder and used.
        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0;
            string dataFolder = args.Length > 1 ? args[1] : CopyOfSampleData();
            var store = new Store(dataFolder);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
            var app = builder.Build();

            var api = app.MapGroup("/Api/v2");
            MapOpen(api, store);
            MapSecured(api.MapGroup("").AddEndpointFilter(async (context, next) =>
            {
                string header = context.HttpContext.Request.Headers.Authorization.ToString();
                var account = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.AccountForToken(header.Substring(7).Trim()) : null;
                if (account == null)
                    return Results.Unauthorized();
                context.HttpContext.Items[nameof(Account)] = account;
                return await next(context);
            }), store);

            await app.StartAsync();
            Console.WriteLine($"Web service on {app.Urls.First().TrimEnd('/')}/Api/ with data folder {store.Root}");
            await app.WaitForShutdownAsync();
        }

        static string CopyOfSampleData()
        {
            string source = Path.Combine(AppContext.BaseDirectory, "data");
            string target = Path.Combine(Path.GetTempPath(), "webservice-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        static IResult Json(JToken value) => Results.Content(value.ToString(Formatting.None), "application/json");

        static Account Me(HttpContext c) => (Account)c.Items[nameof(Account)];

        // what the app calls before it has a token
        static void MapOpen(RouteGroupBuilder api, Store store)
        {
            api.MapPost("/Users/Login", async (HttpContext c) =>
            {
                if (!c.Request.HasFormContentType)
                    return Results.BadRequest();
                var form = await c.Request.ReadFormAsync();
                var account = store.FindAccount(form["username"]);
                if (account == null || account.Password != form["password"])
                    return Results.Unauthorized();
                if (account.Locked)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                return Json(new JObject
                {
                    ["ClientStatus"] = account.ClientStatus,
                    ["UserInfo"] = new JObject
                    {
                        ["UserId"] = account.UserId,
                        ["RoleId"] = account.RoleId,
                        ["FirstName"] = account.FirstName,
                        ["LastName"] = account.LastName,
                        ["Email"] = account.Email
                    },
                    ["ClientId"] = account.ClientId,
                    ["ClientGUID"] = account.ClientGUID,
                    ["Token"] = new JObject { ["access_token"] = store.NewToken(account), ["token_type"] = "bearer" }
                });
            });

            api.MapPost("/Users/RequestChangePassword", async (HttpContext c) =>
            {
                if (!c.Request.HasFormContentType)
                    return Results.BadRequest();
                var form = await c.Request.ReadFormAsync();
                var account = store.FindAccount(form["Email"]);
                if (account != null)
                    store.RecordMail(account.Email, "Change your password");
                return Json(new JObject());
            });

            api.MapGet("/Version", () => Json(store.Service["Version"] ?? new JObject()));
            api.MapGet("/Maintenance", () => Json(store.Service["Maintenance"] ?? new JObject()));
        }

        static void MapSecured(RouteGroupBuilder api, Store store)
        {
            api.MapGet("/Users/Current", (HttpContext c) =>
            {
                var a = Me(c);
                return Json(new JObject
                {
                    ["User"] = new JObject { ["UserId"] = a.UserId, ["FirstName"] = a.FirstName, ["LastName"] = a.LastName, ["RoleId"] = a.RoleId, ["Email"] = a.Email }
                });
            });

            // ---- projects, forms, maps, geoids, datums ----

            api.MapGet("/Updates", (HttpContext c) =>
            {
                var a = Me(c);
                var types = store.Service["ItemTypes"];
                int project = (int?)types?["Project"] ?? 0, form = (int?)types?["Form"] ?? 1, map = (int?)types?["OfflineMap"] ?? 2;
                var list = new JArray();
                foreach (var p in store.Projects(a))
                    list.Add(new JObject { ["Id"] = p.Id, ["ItemType"] = project, ["Name"] = p.Name, ["Version"] = p.Version });
                foreach (var f in store.Forms(a))
                    list.Add(new JObject { ["Id"] = f.Id, ["ItemType"] = form, ["Name"] = f.Name, ["Version"] = f.Version });
                foreach (var m in store.OfflineMaps(a))
                    list.Add(new JObject { ["Id"] = m.Id, ["ItemType"] = map, ["Name"] = m.Name, ["Version"] = "1" });
                return Json(list);
            });

            api.MapGet("/Projects/{id:int}/xml", (HttpContext c, int id) =>
            {
                var p = store.Project(Me(c), id);
                return p == null ? Results.NotFound() : Json(new JObject { ["ProjectXml"] = p.Xml });
            });

            api.MapGet("/Forms/{id:int}/Xml", (HttpContext c, int id) =>
            {
                var f = store.Form(Me(c), id);
                return f == null ? Results.NotFound() : Json(new JObject { ["FeatureClassXml"] = f.Xml });
            });

            api.MapGet("/Maps/{id:int}/Offline", (HttpContext c, int id) =>
                store.OfflineMaps(Me(c)).Any(m => m.Id == id)
                    ? Results.File(store.MapPath(id), "application/octet-stream", $"Layer.{id}.mbtiles")
                    : Results.NotFound());

            api.MapGet("/Geoids/{id:int}/Download", (int id) =>
            {
                var path = store.GeoidPath(id);
                return path == null ? Results.NotFound() : Results.File(path, "application/octet-stream", Path.GetFileName(path));
            });

            api.MapGet("/Datums/Version", () => Json((int?)store.Datums()["Version"] ?? 0));
            api.MapGet("/Datums", () => Json(store.Datums()));

            // ---- history ----

            api.MapPost("/Upload", async (HttpContext c) =>
            {
                JObject body;
                try
                {
                    body = JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());
                }
                catch (JsonException)
                {
                    return Results.BadRequest();
                }
                return Json(new JObject { ["UtcDateTimeSavedOnServer"] = store.Upload(Me(c), body) });
            });

            api.MapGet("/History/{pid:int}/LatestTime", (HttpContext c, int pid) =>
                store.Project(Me(c), pid) == null ? Results.NotFound() : Json(new JObject { ["UtcDateTimeSavedOnServer"] = store.LatestTime(pid) }));

            api.MapGet("/History/{pid:int}", (HttpContext c, int pid) =>
                store.Project(Me(c), pid) == null ? Results.NotFound() : Json(store.HistorySince(pid, c.Request.Query["UtcDateTimeSavedOnServer"])));

            api.MapGet("/History/Feature/{guid}", (HttpContext c, string guid) => Json(store.HistoryOfFeature(Me(c), guid)));

            api.MapGet("/History/{pid:int}/SQLite", (HttpContext c, int pid) => Database(c, store, pid, false));
            api.MapGet("/History/{pid:int}/SQLite/Geometries", (HttpContext c, int pid) => Database(c, store, pid, true));

            // ---- media and raw GNSS files ----

            api.MapPost("/Media/{formId:int}", (HttpContext c, int formId) =>
                ReceiveFile(c, store, "media", formId.ToString(CultureInfo.InvariantCulture)));
            api.MapPost("/GNSS/{sessionGuid}", (HttpContext c, string sessionGuid) =>
                ReceiveFile(c, store, "gnss", Path.GetFileName(sessionGuid)));

            api.MapGet("/Media", (HttpContext c) =>
            {
                // Preview=true gets the same file: this stand-in makes no thumbnails
                if (!int.TryParse(c.Request.Query["FormId"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int formId) || store.Form(Me(c), formId) == null)
                    return Results.NotFound();
                var path = store.MediaPath(formId, c.Request.Query["MediaName"]);
                return path == null ? Results.NotFound() : Results.File(path, MediaType(path));
            });

            // ---- subscriptions; billing always answers unpaid ----

            api.MapGet("/Subscriptions", (HttpContext c) => Json(store.Subscriptions(Me(c))["Subscriptions"] ?? new JArray()));
            api.MapGet("/Subscriptions/Summary", (HttpContext c) => Json(store.Subscriptions(Me(c))["Summary"] ?? new JArray()));
            api.MapGet("/Pomme/Products", () => Json(new JArray()));
            api.MapPost("/Pomme/Validate", () => Json(new JObject
            {
                ["PommeAnswer"] = new JObject { ["status"] = 0, ["receipt"] = new JObject { ["in_app"] = new JArray() }, ["latest_receipt_info"] = new JArray(), ["pending_renewal_info"] = new JArray() },
                ["AssociatedToADifferentClient"] = false
            }));
        }

        static IResult Database(HttpContext c, Store store, int pid, bool geometriesOnly)
        {
            if (store.Project(Me(c), pid) == null)
                return Results.NotFound();
            var name = geometriesOnly ? $"Project.{pid}.geometries.sqlite" : $"Project.{pid}.sqlite";
            var bytes = store.ProjectDatabase(pid, geometriesOnly);
            return string.Equals(c.Request.Query["ReturnZip"], "true", StringComparison.OrdinalIgnoreCase)
                ? Results.Bytes(Store.Zip(name, bytes), "application/zip", Path.ChangeExtension(name, ".zip"))
                : Results.Bytes(bytes, "application/octet-stream", name);
        }

        // the app posts multipart content with one part: Content-Disposition: attachment; filename=<name> (no name=)
        static async Task<IResult> ReceiveFile(HttpContext c, Store store, string kind, string folder)
        {
            if (!MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var type) || HeaderUtilities.RemoveQuotes(type.Boundary).Length == 0)
                return Results.BadRequest();
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).ToString(), c.Request.Body);
            int saved = 0;
            for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    continue;
                string name = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).ToString();
                name = Path.GetFileName(name.Replace('\\', '/'));
                if (name.Length == 0 || name == "." || name == "..")
                    continue;
                using (var buffer = new MemoryStream())
                {
                    await section.Body.CopyToAsync(buffer);
                    buffer.Position = 0;
                    store.SaveFile(kind, folder, name, buffer);
                }
                saved++;
            }
            return saved == 0 ? Results.BadRequest() : Json(new JObject { ["Saved"] = saved });
        }

        static string MediaType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".mp4": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".m4a": return "audio/mp4";
                default: return "application/octet-stream";
            }
        }
    }
}
