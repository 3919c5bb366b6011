/*
 * Example console entry point that takes a service folder and a service discovery folder from the
 * command line. It builds three sample connection rows and two installer config values and passes
 * them to ConnectionGenerator.GenerateConnection. An empty returned string means success, and the
 * program then prints where ConnectionStrings.config and the InstallerConfigs folder were written.
 * Any other string is printed as an error and the exit code is 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CalbeNor.Tools.ConnectionGenerator.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both folders are required, so any other argument count prints usage and exits with
            // 1.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run -- <service folder> <service discovery folder>");
                return 1;
            }

            var connections = new List<ConnectionIdentifier>
            {
                new ConnectionIdentifier { IdApp = "GH_APP", Company = "COMPANY1", Server = "ORADB1", User = "PROXY[APPUSER]", Password = "secret1" },
                new ConnectionIdentifier { IdApp = "GH_APP", Company = "COMPANY2", Server = "ORADB2", User = "PROXY[APPUSER]", Password = "secret2", Tenant = "TENANT2" },
                new ConnectionIdentifier { IdApp = "API_LOCAL_STORE", Company = "COMPANY1", Server = "ORADB1", User = "STORE", Password = "secret3" }
            };
            // GenerateServiceDiscovery is true, so the InstallerConfigs folder is written under
            // the second argument.
            var serviceDiscovery = new ServiceDiscoveryIdentifier { ServicePath = args[0], ServiceDiscoveryPath = args[1], GenerateServiceDiscovery = true };
            var installConfigs = new Dictionary<string, string> { ["Environment"] = "Production", ["Port"] = "8080" };

            string error = ConnectionGenerator.GenerateConnection(connections, serviceDiscovery, installConfigs);
            // The generator reports failure through a non-empty message instead of throwing.
            if (error != "")
            {
                Console.WriteLine("error: " + error);
                return 1;
            }

            Console.WriteLine("wrote " + Path.Combine(serviceDiscovery.ServicePath, "ConnectionStrings.config"));
            Console.WriteLine("wrote " + Path.Combine(serviceDiscovery.ServiceDiscoveryPath, "InstallerConfigs"));
            return 0;
        }
    }
}
