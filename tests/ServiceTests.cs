/*
 * Runs the example's WCF web service over HTTP on loopback and checks the layer around it:
 * credentials sent as Base64 headers, access levels per operation, an EntityManager built for each
 * request from its headers and released when the operation completes, the user validator,
 * host-name lookup and the known-type provider. ServiceHostFixture starts one host that all
 * ServiceTests share, and Call sends each request with a new HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using Example;
using Xunit;

namespace Zalvalin.Frame.Tests
{
    /// <summary>
    /// The example's service on a free loopback port.
    /// </summary>
    public class ServiceHostFixture : IDisposable
    {
        public readonly WebServiceHost Host;
        public readonly string BaseUrl;

        /// <summary>
        /// The database is created before the host starts, so service calls find the Customer
        /// table.
        /// </summary>
        public ServiceHostFixture()
        {
            TestDatabase.NewManager();
            int port = FreePort();
            Host = Program.Start(port);
            BaseUrl = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port, which is read and then released
        /// for the host to use.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    public class ServiceTests : IClassFixture<ServiceHostFixture>
    {
        private readonly string baseUrl;

        public ServiceTests(ServiceHostFixture fixture)
        {
            baseUrl = fixture.BaseUrl;
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Sends a POST with a JSON body when json is given and a GET otherwise; a null user or
        /// password leaves that header out, which the refused-call tests rely on.
        /// </summary>
        private HttpResponseMessage Call(string operation, string user, string password, string json = null)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, baseUrl + operation);
                // Header values are the Base64 of the UTF-8 text.
                if (user != null) request.Headers.Add("username", Base64(user));
                if (password != null) request.Headers.Add("password", Base64(password));
                if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                HttpResponseMessage response = client.SendAsync(request).Result;
                // The body is buffered before the client is disposed, so callers can still read it
                // afterwards.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        [Fact]
        public void OperationsRunWithTheRequiredAccessLevel()
        {
            // PostData and GetData need no credentials; the posted body answers with the new id as
            // text, which is then used in the URL and the query.
            HttpResponseMessage posted = Call("PostData", null, null, "{\"Name\":\"Smith\",\"City\":\"Graz\"}");
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            string id = posted.Content.ReadAsStringAsync().Result;
            Assert.Contains("\"City\":\"Graz\"", Call("GetData/" + id, null, null).Content.ReadAsStringAsync().Result);

            HttpResponseMessage found = Call("Find", "user", "user-secret", "\"Name = mit\"");
            Assert.Equal(HttpStatusCode.OK, found.StatusCode);
            Assert.Contains("\"Name\":\"Smith\"", found.Content.ReadAsStringAsync().Result);

            string query = "{\"SelectCommand\":\"SELECT Name FROM Customer WHERE CustomerId = @id\",\"Parameters\":{\"Items\":[{\"Name\":\"@id\",\"Value\":" + id + "}]}}";
            // ExecuteQuery is refused with 401 for the user login and runs for the admin login.
            Assert.Equal(HttpStatusCode.Unauthorized, Call("ExecuteQuery", "user", "user-secret", query).StatusCode);
            HttpResponseMessage rows = Call("ExecuteQuery", "admin", "admin-secret", query);
            Assert.Equal(HttpStatusCode.OK, rows.StatusCode);
            // Rows come back as lists of Key/Value pairs, one pair per column.
            Assert.Contains("{\"Key\":\"Name\",\"Value\":\"Smith\"}", rows.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RefusedCallsGet401AndTheHostKeepsServing()
        {
            // A wrong password, missing headers and an empty user name all end in 401 rather than
            // a server error.
            Assert.Equal(HttpStatusCode.Unauthorized, Call("Find", "user", "wrong", "\"Smith\"").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Call("Find", null, null, "\"Smith\"").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Call("Login", "user", "wrong").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Call("Login", "", "user-secret").StatusCode);
            HttpResponseMessage failed = Call("ExecuteQuery", "admin", "admin-secret", "{\"SelectCommand\":\"SELECT * FROM Nowhere\"}");
            // A failing query becomes a 500 whose reason phrase carries the database error text.
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal("SQLite error no such table: Nowhere", failed.ReasonPhrase);

            // A correct login still succeeds after these failures, showing that the host kept
            // serving.
            HttpResponseMessage login = Call("Login", "user", "user-secret");
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            Assert.Equal("\"localhost 127.0.0.1 False\"", login.Content.ReadAsStringAsync().Result);
        }

        [ServiceContract]
        public interface IProbe
        {
            [OperationContract, WebGet(UriTemplate = "Probe/{x}")]
            string Probe(string x);
        }

        /// <summary>
        /// Tells what the request's manager holds.
        /// </summary>
        public class ProbeService : IProbe
        {
            /// <summary>
            /// Static fields keep the request's context and manager, so the test can inspect them
            /// after the call returns.
            /// </summary>
            public static OperationContext Context;
            public static EntityManager Manager;

            public string Probe(string x)
            {
                // The last part of the answer tells whether ThreadManager is the same object the
                // message properties hold under "EntityManager".
                EntityManager manager = Manager = EntityManager.ThreadManager;
                Context = OperationContext.Current;
                return string.Join("|", manager.OperationName, manager.LoginName, manager.Locale, manager.AccessToken, manager.WebInfo.Host, manager.WebInfo.RootPath,
                    OperationContext.Current.IncomingMessageProperties["EntityManager"] == manager);
            }
        }

        [Fact]
        public void EachRequestGetsAManagerFromItsHeaders()
        {
            int port = ServiceHostFixture.FreePort();
            using (WebServiceHost host = new WebServiceHost(typeof(ProbeService), new Uri("http://127.0.0.1:" + port + "/probe/")))
            {
                // The probe runs behind AuthorizationBehavior with ExampleAuthorizationManager,
                // which builds each request's manager from its headers.
                host.AddServiceEndpoint(typeof(IProbe), new WebHttpBinding(), "").Behaviors.Add(new AuthorizationBehavior(new ExampleAuthorizationManager()));
                host.Open();
                using (HttpClient client = new HttpClient())
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/probe/Probe/1");
                    request.Headers.Add("username", Base64("user"));
                    request.Headers.Add("password", Base64("user-secret"));
                    // Locale and access token are sent as Base64 headers, just like the
                    // credentials, and show up as the manager's Locale and AccessToken.
                    request.Headers.Add("languagelocale", Base64("de"));
                    request.Headers.Add("AccessToken", Base64("token-1"));
                    string answer = client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                    Assert.Contains("Probe|user|de|token-1|127.0.0.1|/probe/|True", answer);
                }
            }
            // Mono raises no OperationCompleted; raised as the .NET host does, it releases the manager.
            Assert.Contains(ProbeService.Manager, EntityManagerList.Managers.Values);
            ((EventHandler)typeof(OperationContext).GetField("OperationCompleted", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ProbeService.Context))(ProbeService.Context, EventArgs.Empty);
            // Once the completed event has run, the manager is no longer registered and its
            // Factories are empty.
            Assert.DoesNotContain(ProbeService.Manager, EntityManagerList.Managers.Values);
            Assert.Empty(ProbeService.Manager.Factories);
        }

        private interface IRestricted
        {
            [AccessLevel(AccessLevel.Admin)]
            void Restricted();
            void Plain();
        }

        [Fact]
        public void AccessLevelsComeFromDefaultsAndAttributes()
        {
            Type[] services = { typeof(IRestricted) };
            // Without an attribute, login gets NoAuth and ExecuteQuery gets SuperAdmin by default;
            // Restricted takes Admin from its attribute, and Plain falls back to User.
            Assert.Equal(AccessLevel.NoAuth, AccessLevelProvider.GetAccessLevel("login", services));
            Assert.Equal(AccessLevel.SuperAdmin, AccessLevelProvider.GetAccessLevel("ExecuteQuery", services));
            Assert.Equal(AccessLevel.Admin, AccessLevelProvider.GetAccessLevel("Restricted", services));
            Assert.Equal(AccessLevel.User, AccessLevelProvider.GetAccessLevel("Plain", services));
            // A single service type can be passed instead of an array.
            Assert.Equal(AccessLevel.Admin, AccessLevelProvider.GetAccessLevel("Restricted", typeof(IRestricted)));
        }

        [Fact]
        public void ValidatorRefusesUnknownUsers()
        {
            ExampleValidator validator = new ExampleValidator();
            validator.Validate("admin", "admin-secret");
            // Each refusal is an HttpException with its own message, both for an empty user name
            // and for a wrong password.
            Assert.Equal("User and password are requird", Assert.Throws<HttpException>(() => validator.Validate("", "admin-secret")).Message);
            Assert.Equal("Unknown user/password combination", Assert.Throws<HttpException>(() => validator.Validate("admin", "wrong")).Message);
        }

        [Fact]
        public void HostEntriesDescribeThisMachine()
        {
            // After the call with true, a call without an argument returns that same cached entry.
            HostEntry mine = HostEntryManager.GetHostName(true);
            Assert.Equal(Dns.GetHostName(), mine.HostName);
            Assert.Same(mine, HostEntryManager.GetHostName());
            // NetworkIP is the first IPv4 address in the list.
            Assert.Equal(mine.AddressList.First(x => x.AddressFamily == AddressFamily.InterNetwork).ToString(), mine.NetworkIP);
            Assert.True(new HostEntry { AddressList = mine.AddressList }.IsIntranet);
            // An IPv6 loopback placed ahead of the machine's own addresses leaves the entry
            // intranet, while the single outside address below does not count as intranet.
            Assert.True(new HostEntry { AddressList = new[] { IPAddress.IPv6Loopback }.Concat(mine.AddressList).ToArray() }.IsIntranet);
            Assert.False(new HostEntry { AddressList = new[] { IPAddress.Parse("203.0.113.9") } }.IsIntranet);
            Assert.Null(new HostEntry().NetworkIP);
            Assert.Contains("Hostname: " + mine.HostName, mine.ToString());
        }

        [Fact]
        public void KnownTypesIncludeTheCallersDataContracts()
        {
            Assert.Contains(typeof(Customer), KnownTypeProvider.GetKnownTypes(typeof(ICustomerService).GetMethod("Find")));

            // The Bin folder is read once: without one, and with a native DLL in it
            FieldInfo preLoaded = typeof(KnownTypeProvider).GetField("preLoaded", BindingFlags.NonPublic | BindingFlags.Static);
            string bin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bin");
            // Resetting the private static preLoaded flag through reflection makes the next call
            // scan the Bin folder again.
            preLoaded.SetValue(null, false);
            Assert.NotEmpty(KnownTypeProvider.GetKnownTypes(null));
            Directory.CreateDirectory(bin);
            // A four-byte native.dll in Bin must not stop the scan, and the result must still hold
            // types.
            File.WriteAllBytes(Path.Combine(bin, "native.dll"), new byte[] { 0x7F, 0x45, 0x4C, 0x46 });
            preLoaded.SetValue(null, false);
            try { Assert.NotEmpty(KnownTypeProvider.GetKnownTypes(null)); }
            finally { Directory.Delete(bin, true); }
            // ResolveType looks a type up by its simple name and returns null for a name it does
            // not know.
            Assert.Equal(typeof(Customer), KnownTypeProvider.ResolveType("Customer"));
            Assert.Equal(typeof(FindResult), KnownTypeProvider.ResolveType("FindResult"));
            Assert.Null(KnownTypeProvider.ResolveType("Nothing"));
        }
    }
}
