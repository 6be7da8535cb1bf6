// Stand-in for the REST web service that RestCall talks to, which cannot be had here. It serves
// RestCall's routes over HttpListener from data kept in memory, seeded from data.json, and
// computes every answer from that data and from what was posted.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/";
            new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")).Start(prefix);
            Console.WriteLine("Listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class Server
    {
        private readonly JObject _data;
        private int _nextId = 1000;
        private HttpListener _listener;

        public Server(string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JObject component in _data["components"])
            {
                component["updated_at"] = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Listens on the prefix (such as http://127.0.0.1:8089/) and answers one request at a
        /// time on a background thread.
        /// </summary>
        public void Start(string prefix)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private class Failure : Exception
        {
            public readonly int Status;

            public Failure(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            object answer;
            try
            {
                answer = Route(context.Request);
            }
            catch (Failure e)
            {
                status = e.Status;
                answer = new JObject { ["message"] = e.Message };
            }
            catch (Exception e)
            {
                status = 500;
                answer = new JObject { ["message"] = e.Message };
            }
            // A byte array goes out as it is, a string as its text, anything else as JSON.
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
            var response = context.Response;
            response.StatusCode = status;
            response.StatusDescription = HttpWorkerRequest.GetStatusDescription(status);
            response.ContentType = answer is byte[] ? "text/plain; charset=utf-16" : "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Route(HttpListenerRequest request)
        {
            string body;
            bool gzip = request.Headers["Content-Encoding"] == "gzip";
            using (var reader = new StreamReader(gzip ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            // Form fields come in the body, or in the query string where a POST also has a body.
            NameValueCollection fields = HttpUtility.ParseQueryString(request.Url.Query);
            if (request.ContentType?.StartsWith("application/x-www-form-urlencoded") == true)
            {
                fields.Add(HttpUtility.ParseQueryString(body));
            }

            string key = request.Headers["api-key"] ?? "";
            if (_data["keys"][key] == null)
            {
                throw new Failure(401, "Unauthorized");
            }
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
            // Every route under a project first checks that it exists and that the key may open it.
            string projectId = Regex.Match(route, "^[A-Z]+ api/v[12]/projects?/([^/]+)").Groups[1].Value;
            if (projectId.Length > 0)
            {
                Project(key, projectId);
            }
            Match match = null;
            bool On(string pattern) => (match = Regex.Match(route, "^" + pattern.Replace("{}", "([^/]+)") + "$")).Success;

            if (On("GET api/v[12]/projects"))
            {
                return new JArray(Projects(key));
            }
            if (On("GET api/v2/projects/{}"))
            {
                return Project(key, projectId);
            }
            if (On("GET api/v2/projects/{}/components"))
            {
                string[] ids = fields["ids"]?.Split(',');
                var components = Rows("components", "project_id", projectId).Where(c => ids == null || ids.Contains((string)c["id"]));
                return new JObject { ["components"] = new JArray(components.Select(c => Columns(c, fields["columns"]))) };
            }
            if (On("GET api/v1/projects/{}/components/hierarchical"))
            {
                return Tree(Rows("components", "project_id", projectId).ToList(), null, "name,structure");
            }
            if (On("GET api/v2/projects/{}/components/hierarchical"))
            {
                return new JObject { ["components"] = Tree(Rows("components", "project_id", projectId).ToList(), null, fields["columns"]) };
            }
            if (On("GET api/v1/documents"))
            {
                return new JArray(Projects(key).SelectMany(p => Rows("documents", "project_id", (string)p["id"])));
            }
            if (On("GET api/v1/projects/{}/documents"))
            {
                return new JArray(Rows("documents", "project_id", projectId));
            }
            if (On("GET api/v1/documents/{}/paragraphs"))
            {
                return new JArray(Rows("paragraphs", "document_id", (string)Document(key, match.Groups[1].Value)["id"]));
            }
            if (On("POST api/v1/document"))
            {
                return (string)Add("documents", fields, "title", "template_type", "project_id", "header", "footer_left", "footer_right")["id"];
            }
            if (On("POST api/v1/paragraph/{}"))
            {
                Document(key, match.Groups[1].Value);
                var paragraph = Add("paragraphs", fields, "title", "body");
                paragraph["document_id"] = match.Groups[1].Value;
                return (string)paragraph["id"];
            }
            if (On("POST api/v2/projects/{}/schedule"))
            {
                Parse(fields["json_array"]);
                return new JObject { ["id"] = Add("schedules", fields, "name", "revit_id", "revit_unique_id", "project_id", "json_array")["id"] };
            }
            if (On("POST api/v1/quantities"))
            {
                var quantities = (JArray)Parse(fields["json_array"]);
                foreach (var quantity in quantities)
                {
                    ((JArray)_data["quantities"]).Add(new JObject { ["project_id"] = fields["project_id"], ["quantity"] = quantity });
                }
                return new JObject { ["stored"] = quantities.Count };
            }
            if (On("POST api/v1/projects/{}/component"))
            {
                var component = Add("components", fields, "name", "structure", "classificationcode", "discipline_id", "measure_id", "active", "description");
                component["project_id"] = projectId;
                component["updated_at"] = DateTime.UtcNow;
                return component;
            }
            if (On("GET api/v2/projects/{}/extrafields"))
            {
                return new JArray(Rows("extrafields", "project_id", projectId));
            }
            if (On("PUT api/v2/project/{}/extrafield/{}"))
            {
                var field = Rows("extrafields", "project_id", projectId).FirstOrDefault(f => (string)f["id"] == match.Groups[2].Value) ?? throw new Failure(404, "Extra field not found");
                field["revit_parameter"] = fields["revit_parameter"] ?? "";
                return field;
            }
            if (On("POST api/v2/projects/{}/model/revit"))
            {
                var model = Parse(body);
                foreach (JObject posted in model["components"])
                {
                    // A component with a known id is updated, one without is created.
                    var component = Rows("components", "project_id", projectId).FirstOrDefault(c => (string)c["id"] == (string)posted["id"]);
                    if (component == null)
                    {
                        component = new JObject { ["id"] = (++_nextId).ToString(), ["project_id"] = projectId };
                        ((JArray)_data["components"]).Add(component);
                    }
                    foreach (var property in posted.Properties().Where(p => p.Value.Type != JTokenType.Null && p.Name != "id" && p.Name != "project_id"))
                    {
                        component[property.Name] = property.Value;
                    }
                    component["updated_at"] = DateTime.UtcNow;
                }
                var job = new JObject { ["id"] = (++_nextId).ToString(), ["project_id"] = projectId, ["revit_unique_id"] = model["revit_unique_id"] };
                ((JArray)_data["jobs"]).Add(job);
                return Job(job, fields["updated_after"]);
            }
            if (On("GET api/v2/projects/{}/model/revit/job/{}"))
            {
                var job = Rows("jobs", "project_id", projectId).FirstOrDefault(j => (string)j["id"] == match.Groups[2].Value);
                // The real service sends an empty array for the object member when a job is unknown.
                return job == null ? new JObject { ["status"] = "error", ["components"] = new JArray() } : Job(job, fields["updated_after"]);
            }
            if (On("GET api/v2/projects/{}/model/{}"))
            {
                var job = Rows("jobs", "project_id", projectId).LastOrDefault(j => (string)j["revit_unique_id"] == match.Groups[2].Value) ?? throw new Failure(404, "No job found for this model");
                return Job(job, fields["updated_after"]);
            }
            if (On("GET api/v2/projects/{}/keynote"))
            {
                return Encoding.Unicode.GetBytes((string)_data["keynotes"][projectId] ?? "");
            }
            if (On("GET api/latestversion"))
            {
                return new JObject { ["version"] = _data["versions"][fields["app"] ?? ""] ?? throw new Failure(404, "Unknown app") };
            }
            throw new Failure(404, "No such route");
        }

        private IEnumerable<JObject> Rows(string table, string field, string value)
        {
            return _data[table].Children<JObject>().Where(row => (string)row[field] == value);
        }

        private IEnumerable<JObject> Projects(string key)
        {
            return _data["projects"].Children<JObject>().Where(p => _data["keys"][key].Values<string>().Contains((string)p["id"]));
        }

        private JObject Project(string key, string id)
        {
            if (!Rows("projects", "id", id).Any())
            {
                throw new Failure(404, "Project not found");
            }
            return Projects(key).FirstOrDefault(p => (string)p["id"] == id) ?? throw new Failure(404, "You do not have access to this project (line 992)");
        }

        private JObject Document(string key, string id)
        {
            var document = Rows("documents", "id", id).FirstOrDefault() ?? throw new Failure(404, "Document not found");
            Project(key, (string)document["project_id"]);
            return document;
        }

        /// <summary>
        /// Stores a new row of the named fields under a new id; the first field is required.
        /// </summary>
        private JObject Add(string table, NameValueCollection fields, params string[] names)
        {
            if (string.IsNullOrEmpty(fields[names[0]]))
            {
                throw new Failure(500, "The " + names[0] + " is required");
            }
            var row = new JObject { ["id"] = (++_nextId).ToString() };
            foreach (string name in names)
            {
                row[name] = fields[name] ?? "";
            }
            ((JArray)_data[table]).Add(row);
            return row;
        }

        private static JToken Parse(string json)
        {
            try
            {
                return JToken.Parse(json ?? "");
            }
            catch (JsonReaderException)
            {
                throw new Failure(400, "JSON decode failed");
            }
        }

        /// <summary>
        /// A copy of the row with only the comma-listed columns, its id and its children; all of
        /// them when no columns are given.
        /// </summary>
        private static JObject Columns(JObject row, string columns)
        {
            var kept = (columns ?? "").Split(',').Concat(new[] { "id", "children" });
            return new JObject(row.Properties().Where(p => string.IsNullOrEmpty(columns) || kept.Contains(p.Name)));
        }

        /// <summary>
        /// The components under parent as nodes with their children, a component's parent being
        /// the one whose structure is its own less the last dotted part.
        /// </summary>
        private static JArray Tree(List<JObject> components, JObject parent, string columns)
        {
            var nodes = new JArray();
            foreach (var component in components.Where(c => Parent(c, components) == parent))
            {
                var node = Columns(component, columns);
                node["children"] = Tree(components, component, columns);
                nodes.Add(node);
            }
            return nodes;
        }

        private static JObject Parent(JObject component, List<JObject> components)
        {
            string structure = (string)component["structure"] ?? "";
            int dot = structure.LastIndexOf('.');
            return dot < 0 ? null : components.FirstOrDefault(c => (string)c["structure"] == structure.Substring(0, dot));
        }

        /// <summary>
        /// The job document: the components of the job's project changed after updated_after, all
        /// of them when it is empty, keyed by id.
        /// </summary>
        private JObject Job(JObject job, string updatedAfter)
        {
            DateTime after = string.IsNullOrEmpty(updatedAfter) ? DateTime.MinValue : DateTime.Parse(updatedAfter, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            var components = new JObject();
            foreach (var component in Rows("components", "project_id", (string)job["project_id"]).Where(c => (DateTime)c["updated_at"] > after))
            {
                components[(string)component["id"]] = component;
            }
            return new JObject { ["status"] = "success", ["job_id"] = job["id"], ["components"] = components };
        }
    }
}
