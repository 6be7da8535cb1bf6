/*
 * Runs xUnit tests that call RestCall against this document's Server on a loopback port found free
 * just before. xUnit builds a new instance per test, so each test gets freshly parsed data, and
 * Dispose stops the listener. Every call goes through Run, whose Windows Forms timer closes
 * message boxes shown meanwhile and records them in _dialogs for counting. The constructor deletes
 * the per-user log beside RestCall's assembly, and Log reads it back; the tests expect it to hold
 * only the latest message. The assembly attribute runs tests one at a time, since they share open
 * forms, the global certificate callback and that log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using RestService.Data;
using WebService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestService.Tests
{
    /// <summary>
    /// Calls RestCall as the add-in does, against the service stand-in started on a free port.
    /// </summary>
    public class RestCallTests : IDisposable
    {
        private readonly string _baseUrl = FreeAddress();
        /// <summary>
        /// Parses data.json anew for each instance, so rows added by one test's posts are gone in
        /// the next.
        /// </summary>
        private readonly Server _server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
        private readonly RestCall _rest;
        /// <summary>
        /// Each distinct message box form that Run's timer closed. Tests assert its count, such as
        /// 2 for two failing calls.
        /// </summary>
        private readonly List<Form> _dialogs = new List<Form>();
        /// <summary>
        /// The form a post test shows, which Run's tick waits to see active again. It stays null in
        /// other tests, which skips that wait.
        /// </summary>
        private Form _form;
        /// <summary>
        /// A file named after the user with .log, in a Resources folder beside the assembly holding
        /// RestCall.
        /// </summary>
        private readonly string _log = Path.Combine(Path.GetDirectoryName(typeof(RestCall).Assembly.Location), "Resources", Environment.UserName + ".log");

        public RestCallTests()
        {
            // The listener must be up before the first call. The log is deleted so that Log stays
            // null until the code under test writes to it.
            _server.Start(_baseUrl);
            _rest = new RestCall("key-one", _baseUrl);
            if (File.Exists(_log))
            {
                File.Delete(_log);
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the server thread's GetContext throw, which ends that
            // thread.
            _server.Stop();
        }

        private static string FreeAddress()
        {
            // Port 0 lets the system pick a free port. The probe is stopped at once, so the port
            // can be bound by a server or left dead for refused-connection tests.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Runs the call while a timer on this thread closes each message box that it shows.
        /// </summary>
        private T Run<T>(Func<T> call)
        {
            // A Windows Forms timer ticks through this thread's message loop, so its handler runs
            // while a modal box is pumping messages during the call.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Picks open forms whose type is declared inside MessageBox. A box still open
                    // over several ticks is recorded only once.
                    var shown = Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(MessageBox)).ToList();
                    foreach (Form dialog in shown)
                    {
                        if (!_dialogs.Contains(dialog))
                        {
                            _dialogs.Add(dialog);
                        }
                        dialog.Close();
                    }
                    // A post closes the active form once its dialog is gone: let the window manager
                    // hand the focus back to it first.
                    timer.Stop();
                    // The timer was stopped because DoEvents also pumps this timer's own ticks,
                    // which would re-enter the handler. The wait lasts at most 100 rounds of 20
                    // ms, about 2 s, and only after a box was closed in a post test.
                    for (int i = 0; i < 100 && shown.Count > 0 && _form != null && Form.ActiveForm != _form; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    timer.Start();
                };
                timer.Start();
                // The call runs on this thread, and ticks arrive only while it pumps messages. The
                // using block disposes the timer whether the call returns or throws.
                return call();
            }
        }

        /// <summary>
        /// Null means nothing was logged since the constructor deleted the file. Trim drops
        /// surrounding whitespace, such as a final line break, so asserts compare the bare message.
        /// </summary>
        private string Log => File.Exists(_log) ? File.ReadAllText(_log).Trim() : null;

        /// <summary>
        /// Shows a form, waits until it is the active one, and runs the post from it.
        /// </summary>
        private Form PostFromActiveForm(Action post)
        {
            // Setting _form makes Run's tick wait for focus to return to this form after closing a
            // box.
            var form = _form = new Form();
            form.Show();
            form.Activate();
            // Waits up to 200 rounds of 25 ms, about 5 s, for activation. Assert.Same then fails
            // early rather than letting a post run with no active form.
            for (int i = 0; i < 200 && Form.ActiveForm != form; i++)
            {
                Application.DoEvents();
                Thread.Sleep(25);
            }
            Assert.Same(form, Form.ActiveForm);
            Run(() => { post(); return 0; });
            // Returned so the caller can check IsDisposed, which shows that the post closed the
            // form.
            return form;
        }

        [Fact]
        public void CheckLogin_AcceptsAKnownKey()
        {
            // A known key is expected to log in with no box shown.
            Assert.True(Run(() => _rest.CheckLogin()));
            Assert.Empty(_dialogs);
        }

        [Fact]
        public void GetProjects_GivesTheKeysProjectsAndOneById()
        {
            // Names follow the order in which the server stores the key's projects. Asking by id 2
            // gives that one project alone.
            Assert.Equal(new[] { "Harbour House", "School Extension" }, Run(() => _rest.GetProjects()).Select(p => p.Name));
            Assert.Equal("School Extension", Run(() => _rest.GetProjects("2")).Name);
        }

        [Fact]
        public void GetComponents_v2_GivesAllOrTheNamedIdsAndColumns()
        {
            // Without ids or columns, every component of project 1 comes back in stored order with
            // all its fields.
            var all = Run(() => _rest.GetComponents_v2("1")).Components;
            Assert.Equal(new[] { "101", "102", "103", "104" }, all.Select(c => c.Id));
            Assert.Equal("Strip footings", all[1].Description);

            // With only name asked for, the server keeps that column plus id and children, so
            // Description reads back null.
            var names = Run(() => _rest.GetComponents_v2("1", new List<string> { "name" })).Components;
            Assert.Equal("Foundations", names[1].Name);
            Assert.Null(names[1].Description);

            // Ids 101 and 103 with only structure: the structures 1 and 1.2 and the null names
            // show that both filters apply.
            var some = Run(() => _rest.GetComponents_v2("1", "101,103", new List<string> { "structure" })).Components;
            Assert.Equal(new[] { "1", "1.2" }, some.Select(c => c.Structure));
            Assert.All(some, c => Assert.Null(c.Name));
        }

        [Fact]
        public void GetComponentsHierarchical_GivesTheTreeByStructure()
        {
            // The v1 route always sends name and structure. 1.1 and 1.2 sit under the component
            // with structure 1, the first root, since a parent's structure is the child's less its
            // last dotted part.
            var tree = Run(() => _rest.GetComponentsHierarchical("1"));
            Assert.Equal(new[] { "Substructure", "Superstructure" }, tree.Select(n => n.Name));
            Assert.Equal(new[] { "1.1", "1.2" }, tree[0].Children.Select(n => n.Structure));

            // Children still come back with only name kept, because the server adds them after
            // filtering columns, but Structure reads null.
            var tree_v2 = Run(() => _rest.GetComponentsHierarchical_v2("1", new List<string> { "name" })).Components;
            Assert.Equal("Foundations", tree_v2[0].Children[0].Name);
            Assert.Null(tree_v2[0].Children[0].Structure);
        }

        [Fact]
        public void GetDocumentsAndParagraphs_GiveTheKeysDocumentsAndTheirParagraphs()
        {
            // With no project id, the documents of all the key's projects come back; with one,
            // only that project's. Paragraphs are read by document id 21.
            Assert.Equal(new[] { "Specification" }, Run(() => _rest.GetDocuments()).Select(d => d.Title));
            Assert.Equal("Rev A", Run(() => _rest.GetDocuments("1")).Single().Footer_left);
            Assert.Equal(new[] { "Scope", "Materials" }, Run(() => _rest.GetParagraphs("21")).Select(p => p.Title));
        }

        [Fact]
        public void PostDocument_CreatesTheDocumentAndClosesTheActiveForm()
        {
            // The post is expected to close the active form, show exactly one box and store the
            // header it sent.
            var form = PostFromActiveForm(() => _rest.PostDocument(new Document { Title = "Method statement", Project_id = "1", Header = "Harbour" }));
            Assert.True(form.IsDisposed);
            Assert.Single(_dialogs);
            Assert.Equal("Harbour", Run(() => _rest.GetDocuments("1")).Single(d => d.Title == "Method statement").Header);
        }

        [Fact]
        public void PostParagraph_CreatesTheParagraphAndClosesTheActiveForm()
        {
            // The server checks that the key may open document 21's project before adding the
            // paragraph.
            var form = PostFromActiveForm(() => _rest.PostParagraph(new Paragraph { Title = "Tolerances", Body = "5 mm" }, "21"));
            Assert.True(form.IsDisposed);
            Assert.Equal("5 mm", Run(() => _rest.GetParagraphs("21")).Single(p => p.Title == "Tolerances").Body);
        }

        [Fact]
        public void PostSchedule_GivesTheNewScheduleId()
        {
            // The raw reply text comes back: a JSON object with the new schedule's id, and no box
            // is shown.
            var answer = Run(() => _rest.PostSchedule(new Schedule { Name = "Doors", Revit_id = "7", Json_array = "[{\"mark\":\"D1\"}]" }, "1"));
            Assert.NotNull((string)JObject.Parse(answer)["id"]);
            Assert.Empty(_dialogs);
        }

        [Fact]
        public void PostComponent_StoresTheQuantities()
        {
            // Only the quantities route answers with stored, so 2 shows that each of the two array
            // elements was stored.
            var answer = Run(() => _rest.PostComponent(new Component { Project_id = "1", Json_array = "[{\"id\":\"102\",\"quantity\":3},{\"id\":\"103\",\"quantity\":4}]" }));
            Assert.Equal(2, (int)JObject.Parse(answer)["stored"]);
        }

        [Fact]
        public void PostNewComponent_CreatesAComponentThatGetComponentsFinds()
        {
            // The reply is the created component as JSON. Asking for its id with null columns
            // finds it again with all fields.
            var answer = Run(() => _rest.PostNewComponent("1", new Component { Name = "Roof", Structure = "2.1" }));
            string id = (string)JObject.Parse(answer)["id"];
            Assert.Equal("Roof", Run(() => _rest.GetComponents_v2("1", id, null)).Components.Single().Name);
        }

        [Fact]
        public void PutExtrafield_SetsTheRevitParameterThatGetExtrafieldsReads()
        {
            Run(() => _rest.PutExtrafield("1", "12", "Acoustic_Class"));
            Assert.Equal("Acoustic_Class", Run(() => _rest.GetExtrafields("1")).Single(f => f.Id == "12").Revit_parameter);
        }

        [Fact]
        public void PostInstanceComponents_UploadsTheModelAndGetJobStatusShowsIt()
        {
            // Taken before the post in round-trip format, which keeps every tick. Components
            // stamped when the server loaded its data therefore do not compare as newer.
            string before = DateTime.UtcNow.ToString("o");
            // Component 102 is updated and the one without an id is created, so project 1 then has
            // its 4 stored components plus 1.
            var model = new InstanceComponents { RevitUniqueId = "model-a", Components = new List<Component> { new Component { Id = "102", Description = "Piled" }, new Component { Name = "Lift shaft", Structure = "2.1" } } };
            string jobId = (string)JObject.Parse(Run(() => _rest.PostInstanceComponents("1", model, true, "override")))["job_id"];

            // Without updated_after the job lists every component of the project, 5 here.
            var all = Run(() => _rest.GetJobStatus("1", jobId));
            Assert.Equal("success", all.Status);
            Assert.Equal(5, all.Components.Count);
            // With before, only 102 and the new component count as changed. 102 keeps its stored
            // name, and the new one comes last because it was appended.
            var changed = Run(() => _rest.GetJobStatus("1", jobId, before));
            Assert.Equal("Piled", changed.Components["102"].Description);
            Assert.Equal(new[] { "Foundations", "Lift shaft" }, changed.Components.Values.Select(c => c.Name));
        }

        [Fact]
        public void PostInstanceComponents_WithUpdatedAfterAndGetJobStatusCheckGiveTheLatestJob()
        {
            // The first job for model-b changes nothing, and a null updated_after lists every
            // component in its reply.
            Run(() => _rest.PostInstanceComponents("1", new InstanceComponents { RevitUniqueId = "model-b", Components = new List<Component>() }, null));
            // Marks a time after the first job, so the second reply lists only what the second
            // post touched.
            string after = DateTime.UtcNow.ToString("o");
            var model = new InstanceComponents { RevitUniqueId = "model-b", Components = new List<Component> { new Component { Id = "104", Name = "Frame" } } };
            var job = JObject.Parse(Run(() => _rest.PostInstanceComponents("1", model, after)));
            Assert.Equal(new[] { "104" }, ((JObject)job["components"]).Properties().Select(p => p.Name));

            // Both lookups by model id expect the second job, since the server takes the last job
            // stored for that model. updated_after only filters components.
            Assert.Equal((string)job["job_id"], Run(() => _rest.GetJobStatusCheck("1", "model-b")).Job_id);
            Assert.Equal((string)job["job_id"], Run(() => _rest.GetJobStatusCheck("1", "model-b", after)).Job_id);
        }

        [Fact]
        public void GetKeynote_GivesTheTextWithItsLetterBeyondAscii()
        {
            // The server sends the keynote as UTF-16 bytes with a utf-16 charset, so the ø
            // survives only if the reply is read as UTF-16.
            Assert.Equal("1.1\tFoundations: rebar ø12\r\n1.2\tGround slab\r\n", Run(() => _rest.GetKeynote("1")).Content);
        }

        [Fact]
        public void GetVersioninfo_GivesTheLatestVersionOfTheApp()
        {
            Assert.Equal("2.4.1", Run(() => _rest.GetVersioninfo("revit-addin")).Version);
        }

        [Fact]
        public void ServerCertificateValidation_AcceptsOnlyACertificateWithoutPolicyErrors()
        {
            // The callback is process-wide, so it is cleared before and after the test. The
            // callback RestCall sets is expected to return true only for SslPolicyErrors.None,
            // whatever the certificate, here null.
            ServicePointManager.ServerCertificateValidationCallback = null;
            _rest.ServerCertificateValidation();
            Assert.True(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.None));
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            ServicePointManager.ServerCertificateValidationCallback = null;
        }

        [Fact]
        public void FindAssmblyFolder_GivesTheFolderBesideTheNeighbourAssemblies()
        {
            // The stub DraveRioRevitTools.dll is built beside the tests, and the folder returned
            // is expected to contain it.
            Assert.True(File.Exists(Path.Combine(RestCall.FindAssmblyFolder(), "DraveRioRevitTools.dll")));
        }

        [Fact]
        public void AWrongApiKey_IsShownAndLogged()
        {
            // The server answers 401 on every route for an unknown key. Each failing call is
            // expected to show a box, and the log holds the same message.
            var rest = new RestCall("no-such-key", _baseUrl);
            Assert.False(Run(() => rest.CheckLogin()));
            Assert.Null(Run(() => rest.GetProjects()));
            Assert.Equal(2, _dialogs.Count);
            Assert.Equal("Login failure. Please check API-key (see settings).", Log);
        }

        [Fact]
        public void ARefusedConnection_IsShownAndLoggedForAGetAndAPost()
        {
            // Nothing listens on this fresh port, so connections are refused. A GET and a POST log
            // different messages, and Log holds only the latest.
            var rest = new RestCall("key-one", FreeAddress());
            Assert.Null(Run(() => rest.GetProjects()));
            Assert.Equal("Error getting data. Please check username and apikey.", Log);
            Assert.Null(Run(() => rest.PostSchedule(new Schedule { Name = "Doors", Json_array = "[]" }, "1")));
            Assert.Equal("Could not get data. Check internet connection", Log);
            Assert.Equal(2, _dialogs.Count);
        }

        [Fact]
        public void AProjectThatTheKeyMayNotOpen_IsLoggedWithoutADialog()
        {
            // Project 3 exists but key-one may not open it, so the server answers 404 on each of
            // these routes. They are expected to log but show no box.
            Assert.Null(Run(() => _rest.GetProjects("3")));
            Assert.Null(Run(() => _rest.GetDocuments("3")));
            Assert.Null(Run(() => _rest.GetKeynote("3")));
            Assert.Empty(_dialogs);
            Assert.Equal("You do not have access to this project", Log);
        }

        [Fact]
        public void ANotFoundWithTheServicesMessage_IsShownAndLogged()
        {
            // Both 404 replies carry the server's JSON message, which is expected in the log, with
            // one box each.
            Assert.Null(Run(() => _rest.GetJobStatusCheck("1", "unknown-model")));
            Assert.Equal("No job found for this model", Log);
            Assert.Null(Run(() => _rest.GetVersioninfo("unknown-app")));
            Assert.Equal("Unknown app", Log);
            Assert.Equal(2, _dialogs.Count);
        }

        [Fact]
        public void AnErrorPageInsteadOfJson_IsShownAndLogged()
        {
            // A 403 HTML page gives the same log text on both routes. A 404 HTML page, unlike the
            // JSON 404s, gives a generic message. One box per failing call makes 3.
            using (var proxy = ErrorPage(HttpStatusCode.Forbidden))
            {
                var rest = new RestCall("key-one", proxy.Prefixes.Single());
                Assert.Null(Run(() => rest.GetProjects()));
                Assert.Equal("Could not get data: Forbidden", Log);
                Assert.Null(Run(() => rest.GetVersioninfo("revit-addin")));
                Assert.Equal("Could not get data: Forbidden", Log);
            }
            using (var proxy = ErrorPage(HttpStatusCode.NotFound))
            {
                Assert.Null(Run(() => new RestCall("key-one", proxy.Prefixes.Single()).GetProjects()));
                Assert.Equal("There was an getting in the data from app. Check your settings.", Log);
            }
            Assert.Equal(3, _dialogs.Count);
        }

        /// <summary>
        /// Answers every request with the status and an HTML page, as a proxy in front of the
        /// service may.
        /// </summary>
        private static HttpListener ErrorPage(HttpStatusCode status)
        {
            var listener = new HttpListener { Prefixes = { FreeAddress() } };
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Disposing the listener at the end of the caller's using block makes
                        // GetContext throw, ending the loop in the empty catch.
                        var context = listener.GetContext();
                        // Adding the status to a string gives its enum name, so a 403 page reads
                        // Forbidden between the html and body tags.
                        byte[] page = Encoding.UTF8.GetBytes("<html><body>" + status + "</body></html>");
                        context.Response.StatusCode = (int)status;
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void AJobWhoseStatusIsNotSuccess_StillReadsItsEmptyComponents()
        {
            // An unknown job gets status error with components as an empty JSON array, while the
            // type holds a dictionary. An empty dictionary is expected.
            var job = Run(() => _rest.GetJobStatus("1", "no-such-job"));
            Assert.Equal("error", job.Status);
            Assert.Empty(job.Components);
        }

        [Fact]
        public void BadDataSent_IsShownAndLogged()
        {
            // Truncated JSON makes the server answer 400 with JSON decode failed, which is
            // expected in the log.
            Assert.Null(Run(() => _rest.PostComponent(new Component { Project_id = "1", Json_array = "[{\"id\":" })));
            Assert.Equal("JSON decode failed", Log);
            // Without a name the server answers 500 because the name is required. This is expected
            // to be logged as a generic sent-data error.
            Assert.Null(Run(() => _rest.PostNewComponent("1", new Component { Structure = "3" })));
            Assert.Equal("There was an error in the sent data", Log);
            Assert.Equal(2, _dialogs.Count);
        }
    }
}
