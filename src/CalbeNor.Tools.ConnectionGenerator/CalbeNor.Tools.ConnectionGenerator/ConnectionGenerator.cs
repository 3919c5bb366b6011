/*
 * Builds two kinds of configuration output from a list of connection descriptions: an XML
 * connectionStrings fragment written under the service path, and one JSON array per application
 * written under the service-discovery path. GenerateConnection runs the steps in a fixed order. It
 * first reloads the generator-mode settings into the static genModeConfigList, which
 * CreateConnectionStrings then reads to decide whether a bracketed user name becomes a proxy-user
 * connection string. Service-discovery files are produced only if the connection strings were
 * written without an exception. Every value is escaped for XML or JSON before it is placed into a
 * format template.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace CalbeNor.Tools.ConnectionGenerator
{
    public class ConnectionGenerator
    {
        /// <summary>
        /// Static and shared by every call. LoadConfiguration replaces it only when the config file
        /// exists; otherwise it keeps its earlier contents, which start out empty.
        /// </summary>
        public static List<GenModeConfig> genModeConfigList = new List<GenModeConfig>();

        /// <summary>
        /// One generator-mode entry read from the config file. A genMode of "1" marks its listed
        /// applications for proxy-user connection strings.
        /// </summary>
        public struct GenModeConfig
        {
            public string genMode;
            public List<Identifier> identifierList;
        }

        public struct Identifier
        {
            public string identifier;
        }
        /// <summary>
        /// Returns an empty string on success and the exception message on any failure, so callers
        /// must test the string rather than catch. sdIdentifier.ServicePath may be changed in place
        /// to gain a trailing backslash.
        /// </summary>
        public static string GenerateConnection(List<ConnectionIdentifier> connectionIdentifierList, ServiceDiscoveryIdentifier sdIdentifier, Dictionary <string, string> installConfigs)
        {
            try
            {
                LoadConfiguration();
                CreateConnectionStrings(connectionIdentifierList, sdIdentifier);
                CreateServiceDiscoveryData(connectionIdentifierList, sdIdentifier, installConfigs);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static void LoadConfiguration()
        {
            try
            {
                // This relative name is resolved against the process's current working directory.
                FileInfo cfgFile = new FileInfo("ConnectionGeneratorConfig.json");

                if (cfgFile.Exists)
                {
                    // The list is cleared only once the file is known to exist. If parsing fails
                    // partway, the entries added before the failure remain, because the catch
                    // below ignores the error.
                    genModeConfigList = new List<GenModeConfig>();
                    dynamic config = JsonConvert.DeserializeObject(File.ReadAllText(cfgFile.FullName));
                    
                    foreach (dynamic item in config)
                    {
                        if (item.TYPE_CONFIG == "GeneratorMode")
                        {
                            // MODE is turned back into JSON text and parsed again. IDENTIFIERS
                            // below gets the same treatment, so each nested level is iterated as a
                            // fresh dynamic value.
                            string genModeConfig = item.MODE.ToString();

                            dynamic genMode = JsonConvert.DeserializeObject(genModeConfig);

                            foreach (dynamic element in genMode)
                            {
                                GenModeConfig genCfg = new GenModeConfig();

                                genCfg.genMode = element.GenMode;

                                genCfg.identifierList = new List<Identifier>();

                                string identifier = element.IDENTIFIERS.ToString();

                                dynamic identifiers = JsonConvert.DeserializeObject(identifier);

                                foreach (dynamic identifierApp in identifiers)
                                {
                                    Identifier idFiedGenConfig = new Identifier();

                                    idFiedGenConfig.identifier = identifierApp.ID_APP;

                                    genCfg.identifierList.Add(idFiedGenConfig);
                                }

                                genModeConfigList.Add(genCfg);
                            }
                        }
                    }
                }
            }
            catch 
            {
               
            }
        }

        /// <summary>
        /// Writes ConnectionStrings.config as one &lt;add&gt; element per input entry, then
        /// per-application DEFAULT entries, then one LOGDB entry per company. In the templates, {0}
        /// is the name, {1} the server, {2} the user, {3} the password, {4} the bracketed part of
        /// the user and {5} the text before '['.
        /// </summary>
        private static void CreateConnectionStrings(List<ConnectionIdentifier> connectionIdentifierList, ServiceDiscoveryIdentifier sdIdentifier)
        {
            string xmlStart = "<connectionStrings>";
            string xmlEnd = "</connectionStrings>";
            string xmlAddStart = "<add name=\"{0}\" providerName=\"Oracle.DataAccess.Client\" connectionString=";
            string xmlTagEnd = " />";
            string connStringWithoutProxy = "\"Data Source={1}; User Id={2}; Password={3}\"";
            string connStringWithProxy = "\"Data Source={1}; USER ID={4}; PROXY USER ID={5}; PROXY PASSWORD={3}\"";
            string LOGDB = "LOGDB";
            // Lookbehind and lookahead keep the brackets out of the match. For "PROXY[APPUSER]"
            // the match is "APPUSER".
            string regex = "(?<=\\[)[A-Za-z0-9_]+(?=\\])";

            try
            {
                // A missing list or identifier still reaches the caller only as a message, through
                // GenerateConnection's catch.
                if (connectionIdentifierList == null || sdIdentifier == null)
                    throw new Exception("invalid input parameters");

                if (!sdIdentifier.ServicePath.EndsWith(@"\"))
                {
                    sdIdentifier.ServicePath = sdIdentifier.ServicePath + @"\";
                }

                string proxyUser;
                string xmlTag;

                StringBuilder connectionStrings = new StringBuilder(xmlStart);

                List<string> adHocConnectionCompanyList = new List<string>();

                StringBuilder adHocConnectionStringList = new StringBuilder();

                // True when the entries name more than one distinct IdApp. Only then are the
                // *_DEFAULT entries considered.
                bool multiAppDb = connectionIdentifierList.Select(x => x.IdApp).Distinct().ToList().Count > 1;

                foreach (var connIdentifier in connectionIdentifierList)
                {
                    Match matchProxyStr = Regex.Match(connIdentifier.User, regex, RegexOptions.IgnoreCase);

                    proxyUser = "";

                    if (!matchProxyStr.Success)
                    {
                        xmlTag = xmlAddStart + connStringWithoutProxy + xmlTagEnd;
                    }
                    else
                    {
                        // The proxy form is used only if a mode "1" entry lists this IdApp,
                        // compared case-insensitively. Otherwise a bracketed user is written
                        // unchanged as User Id. Example: User "PROXY[APPUSER]" with password "pw"
                        // gives "USER ID=APPUSER; PROXY USER ID=PROXY; PROXY PASSWORD=pw", because
                        // the Match converts to its matched text.
                        if (genModeConfigList.Exists(x => x.genMode == "1" && x.identifierList.Exists(i => i.identifier.ToUpper() == connIdentifier.IdApp.ToUpper())))
                        {
                            string[] splitUser = connIdentifier.User.Split('[');
                            proxyUser = splitUser[0];
                            xmlTag = xmlAddStart + connStringWithProxy + xmlTagEnd;
                        }
                        else
                        {
                            xmlTag = xmlAddStart + connStringWithoutProxy + xmlTagEnd;
                        }
                    }

                    connectionStrings.Append(Environment.NewLine);

                    // The prefix checks are case-sensitive, while the SERVICE_DISCOVERY check
                    // ignores case. Any other application is named by Company alone, so two
                    // applications sharing a company produce two elements with the same name.
                    if (connIdentifier.IdApp.StartsWith("API_LOCAL"))
                    {
                        connectionStrings.AppendFormat(xmlTag, XmlEscape("API_LOCAL_" + connIdentifier.Company, connIdentifier.Server, connIdentifier.User, connIdentifier.Password, matchProxyStr, proxyUser));
                    }
                    else if (connIdentifier.IdApp.StartsWith("API_CENTRAL"))
                    {
                        connectionStrings.AppendFormat(xmlTag, XmlEscape("API_CENTRAL_" + connIdentifier.Company, connIdentifier.Server, connIdentifier.User, connIdentifier.Password, matchProxyStr, proxyUser));
                    }
                    else if (connIdentifier.IdApp.ToUpper() == "SERVICE_DISCOVERY")
                    {
                        connectionStrings.AppendFormat(xmlTag, XmlEscape(connIdentifier.IdApp + "_" + connIdentifier.Company, connIdentifier.Server, connIdentifier.User, connIdentifier.Password, matchProxyStr, proxyUser));
                    }
                    else
                    {
                        connectionStrings.AppendFormat(xmlTag, XmlEscape(connIdentifier.Company, connIdentifier.Server, connIdentifier.User, connIdentifier.Password, matchProxyStr, proxyUser));
                    }

                    // Only the first entry seen for each company supplies that company's LOGDB
                    // credentials. GH_FA entries, matched case-insensitively, never supply one.
                    // These elements are held separately so they land at the end of the file.
                    if (!adHocConnectionCompanyList.Contains(connIdentifier.Company) && connIdentifier.IdApp.ToUpper() != "GH_FA")
                    {
                        adHocConnectionStringList.Append(Environment.NewLine);
                        adHocConnectionStringList.AppendFormat(xmlTag, XmlEscape(LOGDB + "_" + connIdentifier.Company, connIdentifier.Server, connIdentifier.User, connIdentifier.Password, matchProxyStr, proxyUser));

                        adHocConnectionCompanyList.Add(connIdentifier.Company);
                    }
                }

                if (multiAppDb)
                {
                    // The defaults are skipped when any entry's Company is exactly "DEFAULT", with
                    // case significant.
                    if (connectionIdentifierList.FirstOrDefault(x => x.Company.Equals("DEFAULT")) == null)
                    {
                        foreach (string idApp in connectionIdentifierList.Select(x => x.IdApp).Distinct().ToList())
                        {
                            connectionStrings.Append(Environment.NewLine);
                            // Each default element reuses the server, user, password and proxy
                            // rule of the first entry for that IdApp. It is named, for example,
                            // "APP1_DEFAULT".
                            Match matchProxyStr = Regex.Match(connectionIdentifierList.First(x => x.IdApp.Equals(idApp)).User, regex, RegexOptions.IgnoreCase);

                            proxyUser = "";

                            if (!matchProxyStr.Success)
                            {
                                xmlTag = xmlAddStart + connStringWithoutProxy + xmlTagEnd;
                            }
                            else
                            {
                                if (genModeConfigList.Exists(x => x.genMode == "1" && x.identifierList.Exists(i => i.identifier.ToUpper() == idApp.ToUpper())))
                                {
                                    string[] splitUser = connectionIdentifierList.First(x => x.IdApp.Equals(idApp)).User.Split('[');
                                    proxyUser = splitUser[0];
                                    xmlTag = xmlAddStart + connStringWithProxy + xmlTagEnd;
                                }
                                else
                                {
                                    xmlTag = xmlAddStart + connStringWithoutProxy + xmlTagEnd;
                                }
                            }

                            connectionStrings.AppendFormat(xmlTag, XmlEscape(idApp + "_DEFAULT", connectionIdentifierList.First(x => x.IdApp.Equals(idApp)).Server, connectionIdentifierList.First(x => x.IdApp.Equals(idApp)).User, connectionIdentifierList.First(x => x.IdApp.Equals(idApp)).Password, matchProxyStr, proxyUser));
                        }
                    }
                }

                // The output order is fixed: per-entry elements, then defaults, then LOGDB
                // elements, then the closing tag.
                connectionStrings.Append(adHocConnectionStringList.ToString());

                connectionStrings.Append(Environment.NewLine);
                connectionStrings.Append(xmlEnd);

                Utils.WriteConfigFile(sdIdentifier.ServicePath, "ConnectionStrings.config", connectionStrings.ToString());

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes InstallerConfigs\&lt;IdApp&gt;.config under ServiceDiscoveryPath, each file
        /// holding a JSON array with one object per entry of that IdApp. Nothing is written unless
        /// GenerateServiceDiscovery is set and ServiceDiscoveryPath is non-empty. Entries whose
        /// IdApp is exactly "SERVICE_DISCOVERY" are left out.
        /// </summary>
        private static void CreateServiceDiscoveryData(List<ConnectionIdentifier> connectionIdentifierList, ServiceDiscoveryIdentifier sdIdentifier, Dictionary<string, string> installConfigs)
        {
            // The current UTC time as an OLE Automation value, in days with a fraction. It is
            // computed once, so every object from this call carries the same Version.
            decimal oaDate = Convert.ToDecimal(DateTime.UtcNow.ToOADate());
            string jsonStart = "[";
            // Doubled braces are literal braces for string.Format. {7} is inserted without quotes,
            // so Configs holds the dictionary as a JSON object; a null dictionary serializes as
            // null.
            string json = "{{\"Descriptor\":\"{0}\", \"Server\":\"{1}\", \"Company\":\"{2}\", \"User\":\"{3}\", \"Password\":\"{4}\", \"Tenant\":\"{5}\", \"Version\":\"{6}\", \"Configs\": {7} }}";
            string jsonEnd = "]";
            try
            {
                // OrderBy is stable, so entries with the same IdApp keep their input order inside
                // that application's array.
                var connIdentifiersAndOrders = connectionIdentifierList.OrderBy(connId => connId.IdApp);
                var dicWithSameServiceDirectory = new Dictionary<string, string>();
                foreach (ConnectionIdentifier connId in connIdentifiersAndOrders)
                {
                    if (sdIdentifier.GenerateServiceDiscovery)
                    {
                        if (!string.IsNullOrEmpty(sdIdentifier.ServiceDiscoveryPath) && !connId.IdApp.Equals("SERVICE_DISCOVERY"))
                        {
                            if (!dicWithSameServiceDirectory.ContainsKey(connId.IdApp))
                            {
                                dicWithSameServiceDirectory.Add(connId.IdApp, string.Format(json,
                                JsonEscape(connId.IdApp),
                                JsonEscape(connId.Server),
                                JsonEscape(connId.Company),
                                JsonEscape(connId.User),
                                JsonEscape(connId.Password),
                                JsonEscape(!string.IsNullOrEmpty(connId.Tenant) ? connId.Tenant : "DEFAULT"),
                                oaDate,
                                JsonConvert.SerializeObject(installConfigs)));
                            }
                            else
                            {
                                // Later entries for the same IdApp are joined with commas. The
                                // brackets added at write time then form a valid array, for
                                // example [{...},{...}].
                                dicWithSameServiceDirectory[connId.IdApp] += "," + string.Format(json, JsonEscape(connId.IdApp), JsonEscape(connId.Server), JsonEscape(connId.Company), JsonEscape(connId.User), JsonEscape(connId.Password), JsonEscape(!string.IsNullOrEmpty(connId.Tenant) ? connId.Tenant : "DEFAULT"), oaDate, JsonConvert.SerializeObject(installConfigs));
                            }
                        }
                    }
                }
                foreach (string item in dicWithSameServiceDirectory.Keys)
                {
                    Utils.WriteConfigFile(Path.Combine(sdIdentifier.ServiceDiscoveryPath, "InstallerConfigs"), item + ".config", jsonStart + Environment.NewLine + dicWithSameServiceDirectory[item] + Environment.NewLine + jsonEnd);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static object[] XmlEscape(params object[] values)
        {
            // Convert.ToString turns null into an empty string and a Match into its matched text.
            // SecurityElement.Escape then replaces <, >, &, " and ' so that values cannot end the
            // attribute early.
            return values.Select(value => (object)SecurityElement.Escape(Convert.ToString(value))).ToArray();
        }

        private static string JsonEscape(string value)
        {
            // JsonConvert.ToString returns a quoted, escaped JSON literal, and the surrounding
            // quotes are removed because the template supplies its own. For example, a"b becomes
            // "a\"b" and then a\"b. Null is treated as empty.
            string quoted = JsonConvert.ToString(value ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
