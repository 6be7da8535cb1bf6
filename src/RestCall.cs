/*
 * Wraps a REST service for a desktop add-in. Each public method builds a RestSharp request and
 * adds the api-key header, plus three version headers read from DLL files beside this assembly for
 * all calls except GetVersioninfo, then sends it. The GET methods only set a resource path and
 * pass the request to Execute or ExecuteVersioninfo. Those two check the response, turn known
 * failures into ApplicationException and deserialize the body into the requested type. The POST
 * and PUT methods repeat the header setup and status checks inline and return the raw body. Caught
 * failures are logged through SaveToLog and shown in a message box, and the method then returns
 * default(T), null or false instead of throwing.
 */
using System;
using System.Windows.Forms;
using RestSharp;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Serialization;
using System.IO.Compression;
using System.Diagnostics;

namespace RestService.Data
{
#pragma warning disable IDE1006 // Naming Styles
    /// <summary>
    /// The fixed Guid gives this class a stable identifier when it is exposed through COM interop.
    /// </summary>
    [Guid("AE33A93B-0D8B-4C99-9FC8-6F77AB1ADC30")]
    public class RestCall
#pragma warning restore IDE1006 // Naming Styles
    {
        /// <summary>
        /// Base address of the service. The POST and PUT methods append "api/v1" or "api/v2" to it
        /// as plain text, so it needs a trailing slash: a base of "x/" gives "x/api/v1". The GET
        /// paths are resolved against it by RestSharp.
        /// </summary>
        private readonly string _BaseUrl;
        /// <summary>
        /// Sent unchanged as the api-key header on every request this class makes, including the
        /// version lookup.
        /// </summary>
        private readonly string _secretKey;

        /// <summary>
        /// Both values are stored without any check. A malformed BaseUrl shows up only when a call
        /// runs new Uri(_BaseUrl), which throws UriFormatException; the ApplicationException
        /// handlers here do not catch that.
        /// </summary>
        public RestCall(string secretKey, string BaseUrl)
        {
            _secretKey = secretKey;
            _BaseUrl = BaseUrl;
        }
        /// <summary>
        /// Shared GET pipeline. It adds the key and version headers to the given request, sends it
        /// with a new client and maps the response to a T. Two path-based branches come first (job
        /// status and keynote). After them come the status-description checks for bodies with
        /// content, and a shorter set of checks for empty bodies. An ApplicationException thrown
        /// inside becomes default(T) at the end; any other exception reaches the caller.
        /// </summary>
        private T Execute<T>(RestRequest request) where T : new()
        {
            Stopwatch stopwatch = new Stopwatch();
            try 
            {
                // Each version lookup reads a DLL from disk; a missing file throws an IO exception
                // that is not an ApplicationException and so escapes this method.
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                // A fresh client is built on every call from _BaseUrl, and the request's Resource
                // path is resolved against it.
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl) };
                // The headers are added to the caller's request object, so passing the same
                // request to Execute a second time would add each header again.
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);

                stopwatch.Start();
                // RestSharp's Execute does not throw on transport or HTTP errors. They come back
                // on the response as ErrorException, StatusCode and StatusDescription, which the
                // checks below inspect.
                IRestResponse response = client.Execute(request);
                stopwatch.Stop();

                string responseTime = $"ResponseUri: {response.ResponseUri}" +
                                      $"\nAttempts: {request.Attempts}" +
                                      $"\nStatus: {response.ResponseStatus}" +
                                      $"\nDone in: {stopwatch.Elapsed.ToString(@"mm\:ss\.ff")}";

                // Any transport-level error stops here with a message about credentials, whatever
                // its real cause. This happens before the body or status is looked at.
                if (response.ErrorException != null)
                {
                    throw new System.ApplicationException("Error getting data. Please check username and apikey.", response.ErrorException);
                }
                // Content?.Length > 0 is false for both a null and an empty body, so such
                // responses go to the else branch further down.
                if (response.Content?.Length > 0)
                {
                    // ResponseUri is the address the response actually came from. Every path
                    // inside this branch returns, so none of the status checks below ever run for
                    // a job response, even a failed one.
                    if ((response.ResponseUri.AbsolutePath).Contains("/model/revit/job")) //skipping check for fields missing on model/revit PUT jobs
                    {
                        try
                        {
                            // If the body has no "status" key, SelectToken returns null and
                            // ToString throws. A body that is not a JSON object makes Parse throw.
                            // Both cases land in the catch below and give default(T).
                            var statuscheck = JObject.Parse(response.Content).SelectToken("status").ToString();
                            if (statuscheck != "success")
                            {
                                // On any status other than "success", every "[]" in the raw text
                                // is replaced by "{}" before deserializing. For example
                                // {"status":"failed","data":[]} is read as
                                // {"status":"failed","data":{}}. The replacement works on the
                                // text, so "[]" inside a string value is changed too.
                                return JsonConvert.DeserializeObject<T>(response.Content.Replace("[]", "{}"));
                            }
                            else if (statuscheck == "success")
                            {
                                return JsonConvert.DeserializeObject<T>(response.Content);
                            }
                        }
                        catch (System.Exception e)
                        {
                            // This catch takes any exception, deserialization errors included, so
                            // a failure on a job path never propagates. The box shown here leaves
                            // out the message, which goes only to the log.
                            string errormessage = e.Message;
                            SaveToLog(errormessage);
                            MessageBox.Show("Check the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                            return default(T);
                        }
                    }

                    // Only a successful keynote response takes this branch. A failing one falls
                    // through to the status checks below like any other request.
                    if ((response.ResponseUri.AbsolutePath).Contains("/keynote") && response.IsSuccessful)
                    {
                        // The text is rebuilt from RawBytes rather than Content. The bytes are
                        // copied as two-byte UTF-16 code units in the machine's byte order, so a
                        // 10-byte body gives 5 characters.
                        byte[] keynoteBytes = response.RawBytes;
                        char[] keynoteChars = new char[(keynoteBytes.Length / sizeof(char))];
                        // The body is read as UTF-16 code units; only the bytes that keynoteChars
                        // holds are copied, so an odd last byte is left out.
                        Buffer.BlockCopy(keynoteBytes, 0, keynoteChars, 0, keynoteChars.Length * sizeof(char));
                        string keynoteText = new string(keynoteChars);

                        // Wrapping the text in a Keynote and round-tripping it through JSON is how
                        // it becomes a T. For a T other than Keynote, only properties that match
                        // Content by name would receive it.
                        var json = JsonConvert.SerializeObject(new Keynote { Content = keynoteText });

                        return JsonConvert.DeserializeObject<T>(json);
                    }
                    // Order matters: a "Not Found" body whose message is the project-access text
                    // returns early here, any other message is thrown as it is, and a body without
                    // one, or that is no JSON object (such as an HTML page), falls through to the
                    // generic "Not Found" throw further down.
                    if (response.StatusDescription == "Not Found")
                    {
                        JObject jsonmessage = response.Content.TrimStart().StartsWith("{") ? JObject.Parse(response.Content) : null;
                        string errormessage = "Not Found";
                        // SelectToken("message") returns null when the key is missing, and such a
                        // body goes on to the generic "Not Found" handling.
                        if (!(jsonmessage is null) && (jsonmessage.SelectToken("message")?.ToString())?.Length > 0)
                        {
                            // The message must match the server text exactly, suffix included. Any
                            // other wording goes to the else branch and is thrown with the
                            // server's own text.
                            if (jsonmessage.SelectToken("message").ToString() == "You do not have access to this project (line 992)")
                            {
                                errormessage = "You do not have access to this project";
                                SaveToLog(errormessage);
                                // This case is logged but shows no message box. The caller gets
                                // whatever deserializing an empty string yields, not an error.
                                return JsonConvert.DeserializeObject<T>(string.Empty);
                            }
                            else
                            {
                                errormessage = jsonmessage?.SelectToken("message").ToString();
                                throw new System.ApplicationException(errormessage, response.ErrorException);
                            }
                        }
                    }
                    // From here on the checks compare StatusDescription, the reason-phrase text. A
                    // server that sends a different phrase for the same status code is not matched
                    // by them.
                    if (response.StatusDescription == "Unauthorized")
                    {
                        throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                    }
                    // Matches either the DNS failure message built from the client's host, or a
                    // StatusCode of 0, which RestSharp reports when no HTTP response arrived at
                    // all.
                    if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                    {
                        throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                    }
                    if (response.StatusDescription == "Internal Server Error")
                    {
                        throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                    }
                    // Reached only by a "Not Found" body that the first check let through: one
                    // without a usable message key, or one that is not a JSON object.
                    if (response.StatusDescription == "Not Found")
                    {
                        throw new System.ApplicationException("There was an getting in the data from app. Check your settings.", response.ErrorException);
                    }
                    if (response.StatusDescription == "Service Temporarily Unavailable")
                    {
                        throw new System.ApplicationException("The service is temporarily unavilable. Please try again in a little while.", response.ErrorException);
                    }

                    // Any other failed status (for example 400 or 403) is thrown with its
                    // description, so that only a successful body is deserialized as data.
                    if (!response.IsSuccessful)
                    {
                        throw new System.ApplicationException("Could not get data: " + response.StatusDescription, response.ErrorException);
                    }
                    // Only a successful, non-empty response outside the job and keynote cases
                    // reaches this line. A JSON error here is not an ApplicationException, so it
                    // reaches the caller of the public method.
                    return JsonConvert.DeserializeObject<T>(response?.Content);
                }
                else
                {
                    // With an empty body only these three failures are reported. Any other status,
                    // such as 204 or a 404 with no content, returns default(T) with no log entry
                    // and no message box.
                    if (response.StatusDescription == "Unauthorized")
                    {
                        throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                    }
                    if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                    {
                        throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                    }
                    if (response.StatusDescription == "Internal Server Error")
                    {
                        throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                    }

                    return default(T);
                }

            }
            catch (System.ApplicationException e)
            {
                // All ApplicationExceptions thrown above end here. Each is logged and shown with
                // its message, and the method returns default(T), which is null when T is a class.
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return default(T);
            }
        }
        /// <summary>
        /// Reduced copy of Execute for the version lookup. Only the api-key header is sent, so no
        /// DLL file is read, and there are no job or keynote branches. A non-empty body is
        /// deserialized only when the response is successful; an empty body returns default(T)
        /// whatever the status.
        /// </summary>
        private T ExecuteVersioninfo<T>(RestRequest request) where T : new()
        {
            Stopwatch stopwatch = new Stopwatch();
            try
            {
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl) };
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                stopwatch.Start();
                IRestResponse response = client.Execute(request);
                stopwatch.Stop();

                string responseTime = $"ResponseUri: {response.ResponseUri}" +
                                      $"\nAttempts: {request.Attempts}" +
                                      $"\nStatus: {response.ResponseStatus}" +
                                      $"\nDone in: {stopwatch.Elapsed.ToString(@"mm\:ss\.ff")}";

                if (response.ErrorException != null)
                {
                    throw new System.ApplicationException("Error getting data. Please check username and apikey.", response.ErrorException);
                }
                if (response.Content?.Length > 0)
                {
                    // A "Not Found" with any other message is thrown as it is; one without a
                    // message, like any other failed status, is thrown with its description.
                    if (response.StatusDescription == "Not Found")
                    {
                        JObject jsonmessage = response.Content.TrimStart().StartsWith("{") ? JObject.Parse(response.Content) : null;
                        string errormessage = "Not Found";
                        if (!(jsonmessage is null) && (jsonmessage.SelectToken("message")?.ToString())?.Length > 0)
                        {
                            if (jsonmessage.SelectToken("message").ToString() == "You do not have access to this project (line 992)")
                            {
                                // Same case as in Execute, logged with an "Autoupdate - " prefix
                                // and again without a message box.
                                errormessage = "Autoupdate - You do not have access to this project";
                                SaveToLog(errormessage);
                                return JsonConvert.DeserializeObject<T>(string.Empty);
                            }
                            else
                            {
                                errormessage = jsonmessage?.SelectToken("message").ToString();
                                throw new System.ApplicationException(errormessage, response.ErrorException);
                            }
                        }
                    }
                    // There are no separate checks here for Unauthorized, connection problems or
                    // server errors. Every failed status with a body is thrown with its
                    // description.
                    if (!response.IsSuccessful)
                    {
                        throw new System.ApplicationException("Could not get data: " + response.StatusDescription, response.ErrorException);
                    }

                    return JsonConvert.DeserializeObject<T>(response.Content);
                }
                else
                {
                    // An empty body returns default(T) without any status check, so a failed
                    // request with no content is neither logged nor shown.
                    return default(T);
                }
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return default(T);
            }
        }

        #region

        /// <summary>
        /// Each Get method below sets only the resource path and hands the request to Execute.
        /// Headers, error handling and the null result on failure all come from there. IDs are
        /// placed into the path as given.
        /// </summary>
        public List<Project_v2> GetProjects()
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects";
            return Execute<List<Project_v2>>(request);
        }
        public Project_v2 GetProjects(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID;
            return Execute<Project_v2>(request);
        }
        public Components_v2 GetComponents_v2(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/components";
            return Execute<Components_v2>(request);
        }
        public Components_v2 GetComponents_v2(string ProjectID, List<string> Columns)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/components";
            // A null or empty list adds nothing. ["name","code"] gives "?columns=name,code", with
            // the names joined as given.
            if (Columns?.Count > 0)
            {
                request.Resource += "?columns=" + string.Join(",", Columns.ToArray()); 
            }
            return Execute<Components_v2>(request);
        }
        public Components_v2 GetComponents_v2(string ProjectID,string ComponentsID, List<string> Columns)
        {
            var request = new RestRequest();
            // The ids filter always starts the query, so columns are joined with "&". ComponentsID
            // "5" with ["name"] gives "components?ids=5&columns=name".
            request.Resource = $"api/v2/projects/" + ProjectID + "/components?ids=" + ComponentsID;
            if (Columns?.Count > 0)
            {
                request.Resource += "&columns=" + string.Join(",", Columns.ToArray());
            }
            return Execute<Components_v2>(request);
        }

        /// <summary>
        /// This uses the v1 hierarchical endpoint and returns a list, while the v2 call below
        /// returns a single ComponentsHierarchical_v2 object.
        /// </summary>
        public List<ComponentsHierarchical> GetComponentsHierarchical(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v1/projects/" + ProjectID + "/components/hierarchical";
            return Execute<List<ComponentsHierarchical>>(request);
        }
        public ComponentsHierarchical_v2 GetComponentsHierarchical_v2(string ProjectID, List<string> Columns)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/components/hierarchical";
            if (Columns?.Count > 0)
            {
                request.Resource += "?columns=" + string.Join(",", Columns.ToArray());
            }
            return Execute<ComponentsHierarchical_v2>(request);
        }
        public List<Document> GetDocuments()
        {
            var request = new RestRequest();
            request.Resource = $"api/v1/documents";
            return Execute<List<Document>>(request);
        }
        /// <summary>
        /// Per-project documents come from a v1 path nested under the project, while GetDocuments
        /// without an argument reads the top-level document list.
        /// </summary>
        public List<Document> GetDocuments(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v1/projects/" + ProjectID + "/documents";
            return Execute<List<Document>>(request);
        }
        /// <summary>
        /// Paragraphs are addressed through their document, so this path is keyed by DocID rather
        /// than by a project.
        /// </summary>
        public List<Paragraph> GetParagraphs(string DocID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v1/documents/" + DocID + "/paragraphs";
            return Execute<List<Paragraph>>(request);
        }
        /// <summary>
        /// This path contains the job segment that Execute tests for, so the reply is handled in
        /// the job branch. The status key decides whether "[]" is rewritten, and any parse failure
        /// gives null.
        /// </summary>
        public ModelRevitJobStatus GetJobStatus(string ProjectID, string JobID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/model/revit/job/" + JobID;
            return Execute<ModelRevitJobStatus>(request);
        }
        public ModelRevitJobStatus GetJobStatus(string ProjectID, string JobID, string updated_after)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/model/revit/job/" + JobID;
            // On a GET, RestSharp puts this parameter in the query string. A null value is sent as
            // an empty updated_after.
            request.AddParameter("updated_after", updated_after ?? "");
            return Execute<ModelRevitJobStatus>(request);
        }

        /// <summary>
        /// This path has no job segment, so Execute handles the reply with the ordinary status
        /// checks rather than the job branch.
        /// </summary>
        public ModelRevitJobStatusCheck GetJobStatusCheck(string ProjectID, string revit_unique_id)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/model/" + revit_unique_id;
            return Execute<ModelRevitJobStatusCheck>(request);
        }
        public ModelRevitJobStatusCheck GetJobStatusCheck(string ProjectID, string revit_unique_id, string updated_after)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/model/" + revit_unique_id;
            request.AddParameter("updated_after", updated_after ?? "");
            return Execute<ModelRevitJobStatusCheck>(request);
        }

        /// <summary>
        /// The path ends in "/keynote", so Execute rebuilds a successful reply as UTF-16 text
        /// inside a Keynote object.
        /// </summary>
        public Keynote GetKeynote(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/keynote";
            return Execute<Keynote>(request);
        }
        /// <summary>
        /// Goes through ExecuteVersioninfo, so no version headers are sent and no DLL file is read.
        /// app is appended to the query string unescaped.
        /// </summary>
        public Versioninfo GetVersioninfo(string app)
        {
            var request = new RestRequest();
            request.Resource = $"api/latestversion?app=" + app;
            return ExecuteVersioninfo<Versioninfo>(request);
        }
        public List<Extra_Fields> GetExtrafields(string ProjectID)
        {
            var request = new RestRequest();
            request.Resource = $"api/v2/projects/" + ProjectID + "/extrafields";
            return Execute<List<Extra_Fields>>(request);
        }
        /// <summary>
        /// Adds a process-wide callback to ServicePointManager that accepts a server certificate
        /// only when no SSL policy errors were reported. It affects all HttpWebRequest connections
        /// in the process, and each call adds another handler.
        /// </summary>
        public void ServerCertificateValidation()
        {
            ServicePointManager.ServerCertificateValidationCallback += delegate (
                 object sender,
                 X509Certificate certificate,
                 X509Chain chain,
                 SslPolicyErrors sslPolicyErrors)
            { return sslPolicyErrors == SslPolicyErrors.None; };
        }
        /// <summary>
        /// Sends a GET to the v1 project list with the usual headers and reports whether the login
        /// worked. Only Unauthorized, a DNS failure or status 0, and Internal Server Error count as
        /// failures. Any other response, such as 403 or 404, returns true, and ErrorException is
        /// not checked.
        /// </summary>
        public bool CheckLogin()
        {
            var request = new RestRequest();
            request.Resource = $"api/v1/projects";
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl) };
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                IRestResponse response = client.Execute(request);

                if (response.StatusDescription == "Unauthorized")
                {
                    // Each failure is logged here before the throw and again in the catch.
                    // SaveToLog recreates the file each time, so the file ends up holding the
                    // message once.
                    SaveToLog("Login failure. Please check API-key (see settings).");
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    SaveToLog("Could not get data. Check internet connection");
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    SaveToLog("There was an error in the sent data");
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }
                return true;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
        }
        /// <summary>
        /// Writes text to "&lt;folder of this assembly&gt;\Resources\&lt;user name&gt;.log", using
        /// the current Environment.UserName and creating the Resources folder if it is missing.
        /// </summary>
        private void SaveToLog(string text)
        {
            string user = Environment.UserName;
            string dllpath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Location is empty for an assembly that has no file location, such as one loaded from
            // bytes. The path is then derived from CodeBase, with escapes such as %20 decoded.
            if (dllpath == string.Empty)
            {
                System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                UriBuilder uri = new UriBuilder(ExecutingAssembly.CodeBase);
                dllpath = Uri.UnescapeDataString(uri.Path);
            }
            string folderpath = System.IO.Path.GetDirectoryName(dllpath) + "\\Resources\\";
            string datafilename = user + ".log";

            try
            {
                // Determine whether the directory exists.
                if (!Directory.Exists(folderpath))
                {
                    Directory.CreateDirectory(folderpath);
                }

                // File.CreateText truncates an existing file, so each user's log holds only the
                // most recent message.
                using (StreamWriter logWriter = System.IO.File.CreateText(folderpath + datafilename))
                {
                    logWriter.WriteLineAsync(text);

                    logWriter.Dispose();
                    logWriter.Close();
                }

            }
            catch (System.Exception e)
            {
                // Any logging error is printed to the console and swallowed, so a failed write
                // never reaches the callers of SaveToLog.
                Console.Write(e.Message);
            }

        }
        /// <summary>
        /// Creates a document through a v1 POST. The title goes in the query string, and the other
        /// fields are sent as request parameters with null turned into an empty string. Only
        /// Unauthorized, a DNS failure or status 0, and Internal Server Error are treated as
        /// errors. Any other response, successful or not, is announced with its raw body as the new
        /// ID.
        /// </summary>
        public void PostDocument(Document Doc)
        {
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                // The version segment is appended to _BaseUrl as text. With a base of "x/", the
                // client base is "x/api/v1" and the request goes to "x/api/v1/document".
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v1") };
                // The title is escaped for the query, so that '&' or '#' in a title stays in it.
                var request = new RestRequest("document?title=" + Uri.EscapeDataString(Doc.Title ?? ""), Method.POST);
                // On a POST without an explicit body, RestSharp sends these parameters as a
                // form-encoded body.
                request.AddParameter("template_type", Doc.Template_type ?? "");
                request.AddParameter("project_id", Doc.Project_id ?? "");
                request.AddParameter("header", Doc.Header ?? "");
                request.AddParameter("footer_left", Doc.Footer_left ?? "");
                request.AddParameter("footer_right", Doc.Footer_right ?? "");
                request.RequestFormat = DataFormat.Json;
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                IRestResponse response = client.Execute(request);

                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }
                MessageBox.Show("You have created a document with the following ID: " + response.Content);
                // Runs only after the user dismisses the modal message box. It closes whichever
                // form of the application is active at that moment.
                Form.ActiveForm.Close();

            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Same flow as PostDocument, for a paragraph under DocID; the same rules apply for closing
        /// the active form and for the escaped title.
        /// </summary>
        public void PostParagraph(Paragraph Par, string DocID)
        {
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v1") };
                // DocID is part of the path, so the paragraph is attached to that document. The
                // body text is sent as a form parameter.
                var request = new RestRequest("paragraph/" + DocID + "?title=" + Uri.EscapeDataString(Par.Title ?? ""), Method.POST);
                request.AddParameter("body", Par.Body ?? "");
                request.RequestFormat = DataFormat.Json;
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                IRestResponse response = client.Execute(request);

                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }
                MessageBox.Show("You have created a paragraph with the following ID: " + response.Content);
                Form.ActiveForm.Close();

            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Sends schedule data to v2 and returns the raw response body, or null when a checked
        /// failure was caught. The decode check on the body runs before any status check. A reply
        /// whose text mentions "JSON decode failed" is therefore reported as that, even if its
        /// status is also an error.
        /// </summary>
        public string PostSchedule(Schedule Sch, string ProjectID)
        {
            string finaljson = null;
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v2") };
                var request = new RestRequest("projects/" + ProjectID + "/schedule", Method.POST);
                request.AddHeader("Accept", "application/json");
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                // Header names here are lowercase, unlike in the GET pipeline. HTTP header names
                // are case-insensitive, so the server sees the same headers.
                request.AddParameter("revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                request.AddParameter("name", Sch.Name ?? "");
                request.AddParameter("revit_id", Sch.Revit_id ?? "");
                request.AddParameter("revit_unique_id", Sch.RevitUniqueId ?? "");
                request.AddParameter("project_id", Sch.Project_id ?? "");
                request.AddParameter("json_array", Sch.Json_array);
                request.RequestFormat = DataFormat.Json;
                IRestResponse response = client.Execute(request);

                if (response.Content.Contains("JSON decode failed"))
                {
                    throw new System.ApplicationException("JSON decode failed", response.ErrorException);
                }
                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                // Any response that passes the four checks is returned as text, non-2xx replies
                // such as 400 or 404 included. Callers must interpret the body themselves.
                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return finaljson;
        }
        /// <summary>
        /// Posts quantity data for a project to the v1 "quantities" resource and returns the raw
        /// body. It uses the same decode-first checks as PostSchedule, and null means a checked
        /// failure was shown.
        /// </summary>
        public string PostComponent(Component Com)
        {
            string finaljson = null;
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v1") };
                var request = new RestRequest("quantities", Method.POST);
                request.AddParameter("project_id", Com.Project_id ?? "");
                request.AddParameter("json_array", Com.Json_array ?? "");
                request.RequestFormat = DataFormat.Json;
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                IRestResponse response = client.Execute(request);

                if (response.Content.Contains("JSON decode failed"))
                {
                    throw new System.ApplicationException("JSON decode failed", response.ErrorException);
                }
                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return finaljson;
        }
        private static string FindDllVersion()
        {
            System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // CodeBase is a URI. UriBuilder.Path plus UnescapeDataString turns it into a file
            // path, with escapes such as %20 decoded to spaces.
            UriBuilder uri = new UriBuilder(ExecutingAssembly.CodeBase);
            string path = System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            UriBuilder uri2 = new UriBuilder(String.Format(@"{0}\{1}", path, "DraveRioRevitTools.dll"));
            var dllspath = Uri.UnescapeDataString(uri2.Path);

            // Loading from a byte array reads the whole file into memory and does not keep the
            // file itself open. A missing file throws FileNotFoundException, which no
            // ApplicationException handler in this class catches.
            Assembly assembly = Assembly.Load(File.ReadAllBytes(dllspath));
            AssemblyName assemblyName = assembly.GetName();
            // The field is read with GetValue(null), so only a static field yields a value.
            return string.Format("{0}_{1}", assemblyName.Version.ToString(), assembly.GetType("DraveRio.RevitTools.Application")?.GetField("m_RevitVersion")?.GetValue(null).ToString());
        }
        /// <summary>
        /// Reads this assembly's own file version from its file, without loading it again.
        /// </summary>
        private static string FindribbonDllVersion()
        {
            System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            UriBuilder uri = new UriBuilder(ExecutingAssembly.CodeBase);
            string path = Uri.UnescapeDataString(uri.Path);
            AssemblyName assemblyName = AssemblyName.GetAssemblyName(path);
            return assemblyName.Version.ToString();
        }
        /// <summary>
        /// Reads the assembly version of a second DLL in the same folder from its manifest, without
        /// loading it. The file must exist, or GetAssemblyName throws an exception that the
        /// callers' handlers do not catch.
        /// </summary>
        private static string FindribboncommandsDllVersion()
        {
            System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            UriBuilder uri = new UriBuilder(ExecutingAssembly.CodeBase);
            string path = System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            UriBuilder uri2 = new UriBuilder(String.Format(@"{0}\{1}", path, "DraveRioRevitToolsRibbonCommands.dll"));
            var dllspath = Uri.UnescapeDataString(uri2.Path);

            AssemblyName assemblyName = AssemblyName.GetAssemblyName(dllspath);
            return assemblyName.Version.ToString();
        }
        /// <summary>
        /// Returns the folder of this assembly's CodeBase, derived the same way as in the version
        /// lookups above.
        /// </summary>
        public static string FindAssmblyFolder()
        {
            System.Reflection.Assembly ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            UriBuilder uri = new UriBuilder(ExecutingAssembly.CodeBase);
            string path = System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
   
            return path;
        }
        /// <summary>
        /// Sends a model snapshot to v2 as gzip-compressed JSON and returns the raw response body,
        /// or null on a checked failure. dirty adds the full-sync header, and a non-empty settings
        /// string is sent as an override header. With dirty false and settings null or empty,
        /// neither header is sent.
        /// </summary>
        public string PostInstanceComponents(string ProjectID, InstanceComponents Ins, bool dirty, string settings)
        {
            string finaljson = null;
            Stopwatch stopwatch = new Stopwatch();
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v2") };
                // Property names are converted to snake_case, so a property named UniqueId is sent
                // as "unique_id".
                var jsonResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };
                var json = JsonConvert.SerializeObject(Ins, new JsonSerializerSettings { ContractResolver = jsonResolver, Formatting = Newtonsoft.Json.Formatting.Indented });
                var request = new RestRequest("projects/" + ProjectID + "/model/revit", Method.POST);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("Content-Type", "application/json");
                request.RequestFormat = DataFormat.Json;
                // This header tells the server that the body built below is gzip data it must
                // decompress before reading the JSON.
                request.AddHeader("Content-Encoding", "gzip");

                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                
                if (dirty)
                {
                    request.AddParameter("activate-full-sync", "true", ParameterType.HttpHeader);
                }
                if (settings?.Length > 0)
                {
                    request.AddParameter("nbsoverride", settings, ParameterType.HttpHeader);
                }

                #region gzip

                // outputStream must not be read until both using blocks have ended. Disposing the
                // GZipStream writes the final compressed block and the gzip footer.
                var outputStream = new MemoryStream();
                // leaveOpen is false, so disposing the GZipStream also closes outputStream.
                // ToArray still works on a closed MemoryStream.
                using (var compressionStream = new GZipStream(outputStream, CompressionMode.Compress,false))
                {
                    // StreamWriter writes the JSON as UTF-8 without a byte order mark.
                    using (var compressionStreamWriter = new StreamWriter(compressionStream))
                    {
                        compressionStreamWriter.Write(json);

                    }

                }
                var gzippedData = outputStream.ToArray();
                // RestSharp uses the name of a RequestBody parameter as the body's content type,
                // and the compressed bytes become the body itself.
                request.AddParameter("application/x-gzip", gzippedData, ParameterType.RequestBody);
                #endregion
                stopwatch.Start();
                IRestResponse response = client.Execute(request);
                stopwatch.Stop();

                string responseTime = $"ResponseUri: {response.ResponseUri}" +
                                      $"\nAttempts: {request.Attempts}" +
                                      $"\nStatus: {response.ResponseStatus}" +
                                      $"\nDone in: {stopwatch.Elapsed.ToString(@"mm\:ss\.ff")}";

                // The decode check reads Content directly and runs before any status test, as in
                // the other POST methods.
                if (response.Content.Contains("JSON decode failed"))
                {
                    throw new System.ApplicationException("JSON decode failed", response.ErrorException);
                }
                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                // "BadGateway" is compared with ErrorMessage, not StatusDescription, and produces
                // the same connection message as a DNS failure.
                if (response.ErrorMessage == "BadGateway")
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                // Like the other POSTs, any reply that clears these checks, a non-2xx one
                // included, is returned as text.
                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                // The owner form is TopMost so that the dialog shows above the host window during
                // long syncs; it is disposed once the dialog is closed.
                using (var owner = new Form { TopMost = true })
                {
                    MessageBox.Show(owner, "Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return finaljson;
        }
        /// <summary>
        /// Same gzip upload without the full-sync and override headers. It adds updated_after to
        /// the query string, where a null value is sent as empty. Errors are shown in a plain
        /// message box rather than one with a TopMost owner.
        /// </summary>
        public string PostInstanceComponents(string ProjectID, InstanceComponents Ins, string updated_after)
        {
            string finaljson = null;
            Stopwatch stopwatch = new Stopwatch();
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v2") };
                var jsonResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };
                var json = JsonConvert.SerializeObject(Ins, new JsonSerializerSettings { ContractResolver = jsonResolver, Formatting = Newtonsoft.Json.Formatting.Indented });
                var request = new RestRequest("projects/" + ProjectID + "/model/revit", Method.POST);
                request.AddHeader("Accept", "application/json");
                request.AddHeader("Content-Type", "application/json");
                request.RequestFormat = DataFormat.Json;
                request.AddHeader("Content-Encoding", "gzip");

                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);

                #region gzip

                var outputStream = new MemoryStream();
                using (var compressionStream = new GZipStream(outputStream, CompressionMode.Compress, false))
                {
                    using (var compressionStreamWriter = new StreamWriter(compressionStream))
                    {
                        compressionStreamWriter.Write(json);

                    }

                }
                var gzippedData = outputStream.ToArray();
                request.AddParameter("application/x-gzip", gzippedData, ParameterType.RequestBody);
                #endregion

                // On a POST with a request body RestSharp drops a form parameter, so this value
                // goes in the query string.
                request.AddParameter("updated_after", updated_after ?? "", ParameterType.QueryString);
                request.RequestFormat = DataFormat.Json;
                stopwatch.Start();
                IRestResponse response = client.Execute(request);
                stopwatch.Stop();
                string responseTime = $"ResponseUri: {response.ResponseUri}" +
                                      $"\nAttempts: {request.Attempts}" +
                                      $"\nStatus: {response.ResponseStatus}" +
                                      $"\nDone in: {stopwatch.Elapsed.ToString(@"mm\:ss\.ff")}";

                if (response.Content.Contains("JSON decode failed"))
                {
                    throw new System.ApplicationException("JSON decode failed", response.ErrorException);
                }
                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return finaljson;
        }
        /// <summary>
        /// Creates a component through a v1 POST with form fields, each null value becoming an
        /// empty string, and returns the raw body. It uses the same three status checks as
        /// PostDocument but shows no success box and closes no form.
        /// </summary>
        public string PostNewComponent(string ProjectID, Component Com)
        {
            string finaljson = null;
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v1") };
                var request = new RestRequest("projects/" + ProjectID + "/component", Method.POST);
                request.AddParameter("name", Com.Name ?? "");
                request.AddParameter("structure", Com.Structure ?? "");
                request.AddParameter("classificationcode", Com.Classificationcode ?? "");
                request.AddParameter("discipline_id", Com.Discipline_id ?? "");
                request.AddParameter("measure_id", Com.Measure_id ?? "");
                request.AddParameter("active", Com.Active ?? "");
                request.AddParameter("description", Com.Description ?? "");
                request.RequestFormat = DataFormat.Json;
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                IRestResponse response = client.Execute(request);

                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return finaljson;
        }
        /// <summary>
        /// Sets one extra field of a project with a v2 PUT. The path starts with "project/" in the
        /// singular, unlike the "projects/" GET paths. value is sent as the single form field.
        /// </summary>
        public string PutExtrafield(string ProjectID, string ExtrafieldID, string value)
        {
            string finaljson = null;
            try
            {
                string version = FindDllVersion();
                string ribbonversion = FindribbonDllVersion();
                string ribboncommandsversion = FindribboncommandsDllVersion();
                var client = new RestClient { BaseUrl = new Uri(_BaseUrl + "api/v2") };
                var request = new RestRequest("project/" + ProjectID + "/extrafield/" + ExtrafieldID, Method.PUT);
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddParameter("api-key", _secretKey, ParameterType.HttpHeader);
                request.AddParameter("Revit-addin-version", version, ParameterType.HttpHeader);
                request.AddParameter("revit-ribbon-version", ribbonversion, ParameterType.HttpHeader);
                request.AddParameter("revit-ribboncommand-version", ribboncommandsversion, ParameterType.HttpHeader);
                request.AddParameter("revit_parameter", value);
                IRestResponse response = client.Execute(request);

                if (response.StatusDescription == "Unauthorized")
                {
                    throw new System.ApplicationException("Login failure. Please check API-key (see settings).", response.ErrorException);
                }
                if (response.ErrorMessage == "The remote name could not be resolved: '" + client.BaseUrl.Host + "'" || response.StatusCode == 0)
                {
                    throw new System.ApplicationException("Could not get data. Check internet connection", response.ErrorException);
                }
                if (response.StatusDescription == "Internal Server Error")
                {
                    throw new System.ApplicationException("There was an error in the sent data", response.ErrorException);
                }

                // Returns the raw body. A non-2xx reply other than the three checked ones is
                // returned exactly like a success.
                finaljson = response.Content;
            }
            catch (System.ApplicationException e)
            {
                string errormessage = e.Message;
                SaveToLog(errormessage);
                MessageBox.Show("Error: " + e.Message + "\nCheck the log for more information", "QUAVOVEX Nordic - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return finaljson;
        }
        #endregion
    }
}
