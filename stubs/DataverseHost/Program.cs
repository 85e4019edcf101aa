// A stand-in for Dataverse, the host that loads the plug-ins: sends one message to the plug-in
// registered on it and prints what the plug-in returns.
using System;
using System.Collections.Generic;
using System.IO;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;

namespace BpfStudio.Plugins.DataverseHost
{
    public static class Program
    {
        /// <summary>The organization every call from the command line runs in.</summary>
        public static readonly Guid FixedOrganizationId = new Guid("9f6e2a41-5c3d-4b7a-8e10-2d9c6f4b1a73");

        private const string Usage =
            "usage: DataverseHost [--license KEY]... (m3_CompileBpf | m3_GenerateBpf | Create TABLE | Update TABLE) [Name=value | Name=@path]...";

        public static int Main(string[] args)
        {
            InMemoryOrganizationService service = new InMemoryOrganizationService();
            int i = 0;
            for (; i + 1 < args.Length && args[i] == "--license"; i += 2)
            {
                service.AddLicense(args[i + 1]);
            }
            if (i >= args.Length) { return Fail(Usage); }

            // Which plug-in runs follows their registration.
            string message = args[i++];
            bool write = message == "Create" || message == "Update";
            IPlugin plugin = message == CompileBpfPlugin.MessageName ? new CompileBpfPlugin()
                : message == GenerateBpfPlugin.MessageName ? new GenerateBpfPlugin()
                : write ? new DeployedLicensePlugin()
                : (IPlugin)null;
            if (plugin == null || (write && i >= args.Length)) { return Fail(Usage); }

            // A custom message is not bound to a table; Create and Update carry their row as Target.
            PluginContext context = new PluginContext(message, write ? args[i++] : "none", FixedOrganizationId);
            Entity target = write ? new Entity(context.PrimaryEntityName) : null;
            if (target != null) { context.InputParameters["Target"] = target; }

            for (; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq <= 0) { return Fail(Usage); }
                string name = args[i].Substring(0, eq);
                string value = args[i].Substring(eq + 1);
                if (value.StartsWith("@", StringComparison.Ordinal)) { value = File.ReadAllText(value.Substring(1)); }
                // Each value is set as a string, unlike Dataverse, where a column value in Target
                // has the column's own type, such as a number or option set value.
                if (target != null) { target[name] = value; }
                else { context.InputParameters[name] = value; }
            }

            try
            {
                plugin.Execute(new HostServices(context, service));
            }
            catch (InvalidPluginExecutionException ex)
            {
                return Fail(ex.Message);
            }

            IEnumerable<KeyValuePair<string, object>> results = target != null ? target.Attributes : (IEnumerable<KeyValuePair<string, object>>)context.OutputParameters;
            foreach (KeyValuePair<string, object> result in results)
            {
                Console.WriteLine(result.Key + ": " + result.Value);
            }
            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
