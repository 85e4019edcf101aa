/*
 * Runs CompileBpfPlugin, GenerateBpfPlugin and DeployedLicensePlugin through HostServices against
 * an in-memory service, then checks their output parameters and refusal messages. Run builds a
 * PluginContext for the test's organization, fills InputParameters from alternating name and value
 * arguments, and executes the plug-in. Compile is Run on the CompileBpf message. Refusal expects
 * an InvalidPluginExecutionException and returns its message.
 */
using System;
using BpfStudio.Plugins.Compiler;
using BpfStudio.Plugins.DataverseHost;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace BpfStudio.Plugins.Tests
{
    /// <summary>The plug-ins run as stubs/DataverseHost joins them, each test in its own organization.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Padded with spaces and written with an escaped '1' in the id. The expected normalized
        /// output is compact and reads "a1".
        /// </summary>
        private const string ClientData =
            "{ \"steps\": { \"list\": [ { \"__class\": \"ActionStep:#a\", \"id\": \"a\\u0031\", \"actionControl\":"
            + " { \"__class\": \"ControlStep:#a\", \"controlId\": \"x_Step_12\" } } ] } }";

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a new organization and an
        /// empty service.
        /// </summary>
        private readonly Guid _org = Guid.NewGuid();
        private readonly InMemoryOrganizationService _service = new InMemoryOrganizationService();

        private PluginContext Run(IPlugin plugin, string message, string table, params object[] inputs)
        {
            PluginContext context = new PluginContext(message, table, _org);
            // Even indexes are names and odd indexes their values. An odd count of inputs throws
            // IndexOutOfRangeException before the plug-in runs.
            for (int i = 0; i < inputs.Length; i += 2) { context.InputParameters[(string)inputs[i]] = inputs[i + 1]; }
            plugin.Execute(new HostServices(context, _service));
            return context;
        }

        private PluginContext Compile(params object[] inputs)
        {
            return Run(new CompileBpfPlugin(), CompileBpfPlugin.MessageName, "none", inputs);
        }

        private string Refusal(Action action)
        {
            return Assert.Throws<InvalidPluginExecutionException>(action).Message;
        }

        [Fact]
        public void CompileBpf_returns_normalized_clientdata_and_the_license_state()
        {
            // With only ClientData the call succeeds without a license: Xaml comes back empty and
            // XamlMatches is false.
            ParameterCollection output = Compile("ClientData", ClientData).OutputParameters;

            Assert.Equal("{\"steps\":{\"list\":[{\"__class\":\"ActionStep:#a\",\"id\":\"a1\",\"actionControl\":"
                + "{\"__class\":\"ControlStep:#a\",\"controlId\":\"x_Step_12\"}}]}}", output["NormalizedClientData"]);
            Assert.Equal("Missing", output["LicenseState"]);
            // "D" is the hyphenated form of the id, which the missing-license message contains.
            Assert.Contains(_org.ToString("D"), (string)output["LicenseMessage"]);
            Assert.Equal(false, output["XamlMatches"]);
            Assert.Equal("", output["Xaml"]);
        }

        [Fact]
        public void CompileBpf_compares_xaml_ignoring_control_step_numbers()
        {
            // Compiled with class name "x", the same ClassName the calls below pass.
            string saved = BpfCompiler.CompileXaml(ClientData, "x");
            Assert.Contains("DisplayName=\"ControlStep12\"", saved);

            // Changing only the control step number still matches after normalization. Changing
            // controlId alters the compiled XAML, so that comparison fails. Both calls succeed
            // without a license.
            string renumbered = saved.Replace("ControlStep12", "ControlStep3");
            Assert.Equal(true, Compile("ClientData", ClientData, "ClassName", "x", "CompareXaml", renumbered).OutputParameters["XamlMatches"]);
            string changed = saved.Replace("x_Step_12", "x_Step_13");
            Assert.Equal(false, Compile("ClientData", ClientData, "ClassName", "x", "CompareXaml", changed).OutputParameters["XamlMatches"]);
        }

        [Fact]
        public void CompileBpf_refuses_fresh_xaml_without_a_license()
        {
            // ClassName without CompareXaml asks for fresh XAML, which is refused without a
            // license. The message equals Check's message for a null key, for which the public key
            // argument is not used.
            string message = Refusal(() => Compile("ClientData", ClientData, "ClassName", "x"));

            Assert.Equal(LicenseKey.Check(null, "unused", _org, DateTime.UtcNow).Message, message);
        }

        [Fact]
        public void GenerateBpf_is_refused_without_a_license_before_the_prompt_or_Predict()
        {
            // A prompt row is stored so the refusal cannot come from a missing prompt, which shows
            // the license is checked first.
            Entity prompt = new Entity("msdyn_aimodel", Guid.NewGuid());
            prompt["msdyn_name"] = GenerateBpfPlugin.PromptName;
            _service.Rows.Add(prompt);

            string message = Refusal(() => Run(new GenerateBpfPlugin(), GenerateBpfPlugin.MessageName, "none", "Request", "A sales flow"));

            Assert.StartsWith("Create with Copilot needs a BPF Studio license. BPF Studio isn't licensed", message);
        }

        /// <summary>
        /// A null key leaves the key column absent. A whitespace-padded malformed key is refused
        /// with the format message.
        /// </summary>
        [Theory]
        [InlineData(null, "Paste the license key you were sent into License Key.")]
        [InlineData(" BPFS1.abc ", "This license key isn't valid: it isn't in the BPF Studio key format.")]
        public void DeployedLicense_Create_refuses_a_row_without_a_usable_key(string key, string expected)
        {
            Entity target = new Entity(LicenseCheck.Table);
            if (key != null) { target[LicenseCheck.KeyColumn] = key; }

            string message = Refusal(() => Run(new DeployedLicensePlugin(), "Create", LicenseCheck.Table, "Target", target));

            Assert.Equal(expected, message);
            // A refused create must not have the key-derived columns written into the target.
            Assert.False(target.Contains(LicenseCheck.ApplicationColumn));
            Assert.False(target.Contains(LicenseCheck.ExpirationColumn));
        }

        [Theory]
        [InlineData(LicenseCheck.ApplicationColumn, "Application Name comes from the license key. To change it, paste a new license key.")]
        [InlineData(LicenseCheck.ExpirationColumn, "Expiration Date comes from the license key. To change it, add a new license.")]
        [InlineData("m3_name", null)]
        public void DeployedLicense_Update_refuses_only_columns_derived_from_the_key(string column, string expected)
        {
            // The target holds a single column. Assert.Single below shows the plug-in adds none,
            // whether it refuses or accepts.
            Entity target = new Entity(LicenseCheck.Table);
            target[column] = "x";
            Action update = () => Run(new DeployedLicensePlugin(), "Update", LicenseCheck.Table, "Target", target);

            if (expected != null) { Assert.Equal(expected, Refusal(update)); }
            else { update(); }
            Assert.Single(target.Attributes);
        }

        /// <summary>
        /// In "{\"steps\": }" the '}' is at position 10. "[]" is valid JSON but is refused because
        /// it is not an object.
        /// </summary>
        [Theory]
        [InlineData("m3_Other", ClientData, "CompileBpfPlugin is registered on the wrong message: m3_Other")]
        [InlineData(CompileBpfPlugin.MessageName, null, "ClientData is required.")]
        [InlineData(CompileBpfPlugin.MessageName, "{\"steps\": }", "The JSON isn't valid: unexpected character '}' at position 10.")]
        [InlineData(CompileBpfPlugin.MessageName, "[]", "clientdata is not a JSON object")]
        public void CompileBpf_refuses_bad_calls(string message, string clientData, string expected)
        {
            Assert.Equal(expected, Refusal(() => Run(new CompileBpfPlugin(), message, "none", "ClientData", clientData)));
        }

        [Fact]
        public void CompileBpf_reports_a_compile_error_as_a_mismatch_and_a_bad_stored_key_as_Invalid()
        {
            // A stored key with too few parts, so the license state is Invalid rather than
            // Missing.
            _service.AddLicense("BPFS1.abc");

            // The Bogus step fails to compile, but this is reported as XamlMatches false rather
            // than thrown.
            ParameterCollection output = Compile("ClientData", "{\"steps\":{\"list\":[{\"__class\":\"Bogus\"}]}}",
                "ClassName", "x", "CompareXaml", "<Activity />").OutputParameters;

            Assert.Equal(false, output["XamlMatches"]);
            Assert.Equal("Invalid", output["LicenseState"]);
            Assert.Equal("The BPF Studio license key isn't valid: it isn't in the BPF Studio key format.", output["LicenseMessage"]);
        }
    }
}
