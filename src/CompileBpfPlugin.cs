/*
 * Handles the m3_CompileBpf message. It checks the license and writes the license state and
 * message, plus defaults of XamlMatches false and an empty Xaml, into the outputs. It then parses
 * the required ClientData JSON and returns it re-dumped as NormalizedClientData. With a class
 * name, it either compares freshly compiled xaml with CompareXaml, which needs no license, or
 * returns compiled xaml, which needs a license that allows saving. Every failure leaves as an
 * InvalidPluginExecutionException so the caller sees a message.
 */
using System;
using BpfStudio.Plugins.Compiler;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;

namespace BpfStudio.Plugins
{
    /// <summary>
    /// Returns the workspace as normalized clientdata, and the BPF's xaml when the call carries a class
    /// name. When the call also carries xaml to compare, it says whether that xaml matches instead.
    /// The license state and message are always returned alongside.
    /// </summary>
    public sealed class CompileBpfPlugin : IPlugin
    {
        public const string MessageName = "m3_CompileBpf";

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // The name check ignores case, so "M3_COMPILEBPF" passes too.
            if (!string.Equals(context.MessageName, MessageName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPluginExecutionException(
                    "CompileBpfPlugin is registered on the wrong message: " + context.MessageName);
            }

            LicenseStatus license = LicenseCheck.Check(serviceProvider, context);
            context.OutputParameters["LicenseState"] = license.State.ToString();
            context.OutputParameters["LicenseMessage"] = license.Message;
            // These defaults mean a call with only ClientData still returns all four of these
            // outputs.
            context.OutputParameters["XamlMatches"] = false;
            context.OutputParameters["Xaml"] = "";

            // A parameter that is present but not a string becomes null through "as", the same as
            // an absent one.
            string clientData = context.InputParameters.Contains("ClientData") ? context.InputParameters["ClientData"] as string : null;
            string className = context.InputParameters.Contains("ClassName") ? context.InputParameters["ClassName"] as string : null;
            string compareXaml = context.InputParameters.Contains("CompareXaml") ? context.InputParameters["CompareXaml"] as string : null;

            if (string.IsNullOrEmpty(clientData))
            {
                throw new InvalidPluginExecutionException("ClientData is required.");
            }

            try
            {
                object parsed = Json.Parse(clientData);
                // Json.Parse may return a value that is not an object, and only an object can be
                // compiled; for example "[]" parses but is refused here.
                JsonObject root = parsed as JsonObject;
                if (root == null)
                {
                    throw new BpfCompileException("clientdata is not a JSON object");
                }

                context.OutputParameters["NormalizedClientData"] = ClientData.Dump(parsed);

                if (!string.IsNullOrEmpty(className))
                {
                    // Only null selects compiling; an empty CompareXaml string still asks for a
                    // comparison.
                    if (compareXaml != null)
                    {
                        // Comparing needs no license: it only says whether the saved BPF is up to date.
                        bool matches;
                        try
                        {
                            // Both sides pass through NormalizeControlNames before the ordinal
                            // string equality, so only differences that survive that step count as
                            // a mismatch.
                            matches = BpfCompiler.NormalizeControlNames(BpfCompiler.CompileXaml(root, className))
                                == BpfCompiler.NormalizeControlNames(compareXaml);
                        }
                        catch (BpfCompileException)
                        {
                            // A BPF that cannot compile is reported as not matching, not as an
                            // error.
                            matches = false;
                        }
                        context.OutputParameters["XamlMatches"] = matches;
                    }
                    else
                    {
                        if (!license.AllowsSave)
                        {
                            throw new InvalidPluginExecutionException(license.Message);
                        }
                        context.OutputParameters["Xaml"] = BpfCompiler.CompileXaml(root, className);
                    }
                }
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (BpfCompileException ex)
            {
                // Compile errors reach the caller with their own message and no prefix.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (FormatException ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are traced, and in full; the service may return no
                // tracer, hence the null check.
                if (trace != null) { trace.Trace("m3_CompileBpf failed: {0}", ex); }
                throw new InvalidPluginExecutionException("BPF Studio couldn't compile this BPF: " + ex.Message);
            }
        }
    }
}
