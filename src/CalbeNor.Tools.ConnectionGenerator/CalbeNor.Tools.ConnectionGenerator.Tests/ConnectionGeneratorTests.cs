/*
 * xUnit tests call ConnectionGenerator.GenerateConnection and then read back what it wrote:
 * ConnectionStrings.config as XML "add" elements with name and connectionString attributes, and
 * JSON files under InstallerConfigs. Discovery puts each scenario in its own service and discovery
 * subfolders of one temporary folder, so several calls in one test don't overwrite each other. Row
 * sets Server to "DB_" plus the company and Password to "pw". Dispose deletes the temporary folder
 * afterwards.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CalbeNor.Tools.ConnectionGenerator.Tests
{
    // One class: the generator modes are static and read from the working folder.
    public class ConnectionGeneratorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own Guid-named folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly Dictionary<string, string> configs = new Dictionary<string, string> { ["PORT"] = "8080" };

        public void Dispose()
        {
            // The check is needed because a test that only passes bad input never creates the
            // folder, and deleting a missing folder would throw.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private ServiceDiscoveryIdentifier Discovery(string name, bool generate = true) => new ServiceDiscoveryIdentifier
        {
            ServicePath = Path.Combine(folder, name, "service"),
            ServiceDiscoveryPath = Path.Combine(folder, name, "discovery"),
            GenerateServiceDiscovery = generate
        };

        private static ConnectionIdentifier Row(string idApp, string company, string user = "APP", string tenant = null) =>
            new ConnectionIdentifier { IdApp = idApp, Company = company, Server = "DB_" + company, User = user, Password = "pw", Tenant = tenant };

        /// <summary>
        /// ToDictionary throws on a repeated name, so every test that uses this also checks that
        /// each entry name is written once.
        /// </summary>
        private static Dictionary<string, string> Entries(ServiceDiscoveryIdentifier sd) =>
            XDocument.Load(Path.Combine(sd.ServicePath, "ConnectionStrings.config")).Root.Elements("add")
                .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("connectionString"));

        [Fact]
        public void WritesEntriesPerCompanyAppLogDbAndDefault()
        {
            var rows = new List<ConnectionIdentifier>();
            // The nested loops add C1's four apps at indexes 0 to 3 and C2's at 4 to 7, so index 5
            // is 4 + 1, C2's second app.
            foreach (var company in new[] { "C1", "C2" })
                foreach (var app in new[] { "GH_APP", "API_LOCAL_X", "API_CENTRAL_Y", "SERVICE_DISCOVERY" })
                    rows.Add(Row(app, company));
            rows.Add(Row("GH_FA", "C3"));
            rows[5].Password = "p\"&<w"; // API_LOCAL_X of C2
            var sd = Discovery("all");

            Assert.Equal("", ConnectionGenerator.GenerateConnection(rows, sd, configs));

            // GH_ apps are written under the bare company name, and the other apps under their own
            // prefix plus the company. Every distinct app gets an app_DEFAULT entry. LOGDB entries
            // appear for C1 and C2 but not for C3.
            var expected = new[] { "C1", "C2", "C3", "API_LOCAL_C1", "API_LOCAL_C2", "API_CENTRAL_C1", "API_CENTRAL_C2",
                "SERVICE_DISCOVERY_C1", "SERVICE_DISCOVERY_C2", "GH_APP_DEFAULT", "API_LOCAL_X_DEFAULT",
                "API_CENTRAL_Y_DEFAULT", "SERVICE_DISCOVERY_DEFAULT", "GH_FA_DEFAULT", "LOGDB_C1", "LOGDB_C2" };
            var entries = Entries(sd);
            // Both sides are sorted, so this checks the set of names and not the order they were
            // written in.
            Assert.Equal(expected.OrderBy(n => n), entries.Keys.OrderBy(n => n));
            // Plain rows use the form "Data Source=Server; User Id=User; Password=Password".
            Assert.Equal("Data Source=DB_C1; User Id=APP; Password=pw", entries["LOGDB_C1"]);
            // XDocument.Load returns the quote, ampersand and less-than unchanged, so the writer
            // must escape them in the attribute.
            Assert.Equal("Data Source=DB_C2; User Id=APP; Password=p\"&<w", entries["API_LOCAL_C2"]);
        }

        [Fact]
        public void WritesNoDefaultEntriesForOneAppOrADefaultCompany()
        {
            var oneApp = Discovery("oneApp");
            ConnectionGenerator.GenerateConnection(new List<ConnectionIdentifier> { Row("GH_APP", "C1"), Row("GH_APP", "C2") }, oneApp, configs);
            // This compares the names in file order. With a single app, no _DEFAULT entries are
            // written.
            Assert.Equal(new[] { "C1", "C2", "LOGDB_C1", "LOGDB_C2" }, Entries(oneApp).Keys);

            var defaultCompany = Discovery("defaultCompany");
            ConnectionGenerator.GenerateConnection(new List<ConnectionIdentifier> { Row("GH_APP", "DEFAULT"), Row("API_LOCAL_X", "C1") }, defaultCompany, configs);
            // A company named DEFAULT suppresses every _DEFAULT entry, including the one for
            // API_LOCAL_X, which appears only under C1.
            Assert.Equal(new[] { "DEFAULT", "API_LOCAL_C1", "LOGDB_DEFAULT", "LOGDB_C1" }, Entries(defaultCompany).Keys);
        }

        [Fact]
        public void WritesProxyUsersForAppsInGeneratorModeOne()
        {
            // The app id is lowercase here but still affects the GH_APP row, so the match on app
            // id is case-insensitive.
            File.WriteAllText("ConnectionGeneratorConfig.json",
                "[{\"TYPE_CONFIG\": \"GeneratorMode\", \"MODE\": [{\"GenMode\": \"1\", \"IDENTIFIERS\": [{\"ID_APP\": \"gh_app\"}]}]}]");
            try
            {
                var sd = Discovery("all");
                var rows = new List<ConnectionIdentifier> { Row("GH_APP", "C1", "PROXY[APPUSER]"), Row("OTHER", "C2", "PROXY[APPUSER]") };
                Assert.Equal("", ConnectionGenerator.GenerateConnection(rows, sd, configs));

                var entries = Entries(sd);
                // For a listed app, "PROXY[APPUSER]" splits into USER ID=APPUSER and PROXY USER
                // ID=PROXY, and the password becomes PROXY PASSWORD.
                Assert.Equal("Data Source=DB_C1; USER ID=APPUSER; PROXY USER ID=PROXY; PROXY PASSWORD=pw", entries["C1"]);
                Assert.Equal(entries["C1"], entries["GH_APP_DEFAULT"]);
                // OTHER is not listed, so its bracketed user is written unchanged.
                Assert.Equal("Data Source=DB_C2; User Id=PROXY[APPUSER]; Password=pw", entries["C2"]);
            }
            finally
            {
                // The file is deleted in finally so that a failed assertion doesn't leave the mode
                // applied to other tests.
                File.Delete("ConnectionGeneratorConfig.json");
            }
        }

        [Fact]
        public void WritesOneServiceDiscoveryFilePerApp()
        {
            // No file is expected for the SERVICE_DISCOVERY app itself.
            var rows = new List<ConnectionIdentifier> { Row("GH_APP", "C1"), Row("GH_APP", "C2", tenant: "T2"), Row("SERVICE_DISCOVERY", "C1") };
            rows[1].Password = "p\"\\w";
            var sd = Discovery("all");
            Assert.Equal("", ConnectionGenerator.GenerateConnection(rows, sd, configs));

            var installerConfigs = Path.Combine(sd.ServiceDiscoveryPath, "InstallerConfigs");
            Assert.Equal(new[] { "GH_APP.config" }, Directory.GetFiles(installerConfigs).Select(Path.GetFileName));
            var services = JArray.Parse(File.ReadAllText(Path.Combine(installerConfigs, "GH_APP.config")));
            Assert.Equal(new[] { "C1", "C2" }, services.Select(s => (string)s["Company"]));
            // The first row's null tenant is written as "DEFAULT".
            Assert.Equal(new[] { "DEFAULT", "T2" }, services.Select(s => (string)s["Tenant"]));
            // The quote and backslash must survive JSON escaping.
            Assert.Equal("p\"\\w", (string)services[1]["Password"]);
            // Every service entry carries a copy of the whole configs dictionary.
            Assert.All(services, s => Assert.Equal(configs, s["Configs"].ToObject<Dictionary<string, string>>()));

            var off = Discovery("off", generate: false);
            ConnectionGenerator.GenerateConnection(rows, off, configs);
            var noPath = Discovery("noPath");
            noPath.ServiceDiscoveryPath = "";
            ConnectionGenerator.GenerateConnection(rows, noPath, configs);
            Assert.False(Directory.Exists(Path.Combine(off.ServiceDiscoveryPath, "InstallerConfigs")));
            // An empty discovery path would resolve InstallerConfigs against the working folder,
            // so this checks that nothing was written there either.
            Assert.False(Directory.Exists("InstallerConfigs"));
        }

        [Fact]
        public void RejectsMissingInputWithoutWritingFiles()
        {
            // A null row list or a null discovery object returns the fixed message before any
            // folder is created.
            Assert.Equal("invalid input parameters", ConnectionGenerator.GenerateConnection(null, Discovery("none"), configs));
            Assert.Equal("invalid input parameters", ConnectionGenerator.GenerateConnection(new List<ConnectionIdentifier> { Row("GH_APP", "C1") }, null, configs));
            Assert.False(Directory.Exists(folder));
        }
    }
}
