/*
 * Handles the m3_GenerateBpf message. After checking the message name, a license that allows
 * saving and a non-blank Request, it finds the AI prompt by name and runs Predict as the calling
 * user. Predict failures are matched by substring to friendlier messages, and a 202 override
 * status or an empty answer also becomes an error. AnswerText walks the loosely typed response
 * through Get, trying structuredOutput.text, then text, then serializing structuredOutput.
 * Describe, Write and Quote form a small JSON writer used both for that fallback and for tracing.
 * The answer text is returned in the Result output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BpfStudio.Plugins.Licensing;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace BpfStudio.Plugins
{
    /// <summary>
    /// The Copilot tile.
    /// 
    /// It asks one question: does this person have a license? It runs under the caller's own identity,
    /// so their AI Builder credits are the ones spent.
    /// </summary>
    public sealed class GenerateBpfPlugin : IPlugin
    {
        public const string MessageName = "m3_GenerateBpf";
        /// <summary>
        /// The prompt is found by this exact msdyn_name, so renaming the AI model record makes
        /// FindPrompt fail.
        /// </summary>
        public const string PromptName = "BPF Studio Generate BPF";
        /// <summary>
        /// Used both as the input parameter name and as the attribute name inside the requestv2
        /// entity sent to Predict.
        /// </summary>
        public const string PromptInput = "Request";

        /// <summary>
        /// Who is asking, as seen from the service.
        /// </summary>
        public const string PredictSource = "{\"consumptionSource\":\"PowerApps\",\"partnerSource\":\"AIBuilder\",\"consumptionSourceVersion\":\"1.0\"}";

        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            ITracingService trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (!string.Equals(context.MessageName, MessageName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPluginExecutionException(
                    "GenerateBpfPlugin is registered on the wrong message: " + context.MessageName);
            }

            // Unlike compiling, every call here needs a Trial or Licensed state, and this check
            // runs before the request is even read.
            LicenseStatus license = LicenseCheck.Check(serviceProvider, context);
            if (!license.AllowsSave)
            {
                throw new InvalidPluginExecutionException(
                    "Create with Copilot needs a BPF Studio license. " + license.Message);
            }

            string prompt = context.InputParameters.Contains(PromptInput) ? context.InputParameters[PromptInput] as string : null;
            // A Request of only spaces is refused as well.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new InvalidPluginExecutionException("Request is required.");
            }

            // The service acts as the calling user, so both the prompt lookup and Predict run with
            // that user's privileges.
            IOrganizationService service = ((IOrganizationServiceFactory)serviceProvider
                .GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(context.UserId);

            // A missing prompt stops the call here, before Predict is sent.
            Guid promptId = FindPrompt(service);

            OrganizationRequest request = new OrganizationRequest("Predict")
            {
                Parameters = new ParameterCollection
                {
                    { "version", "2.0" },
                    { "requestv2", new Entity { Attributes = { { PromptInput, prompt } } } },
                    { "Target", new EntityReference("msdyn_aimodel", promptId) },
                    { "source", PredictSource }
                }
            };

            OrganizationResponse response;
            try
            {
                response = service.Execute(request);
            }
            catch (Exception ex)
            {
                if (trace != null) { trace.Trace("Predict failed: {0}", ex); }

                // These are Power Platform telling us, in its own words, what the trouble is.
                string raw = ex.Message ?? "";
                // Matching is a case-insensitive substring search of the message, tried in order:
                // a message containing "NoCapacity" gets the credits text, one with
                // "MaxConcurrent" gets the busy text, and anything else is passed through with a
                // prefix.
                if (raw.IndexOf("EntitlementNotAvailable", StringComparison.OrdinalIgnoreCase) >= 0
                    || raw.IndexOf("NoCapacity", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidPluginExecutionException(
                        "Copilot can't run: this environment has no AI Builder credits left. "
                        + "An administrator can add capacity in the Power Platform admin center.");
                }
                if (raw.IndexOf("MaxConcurrent", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidPluginExecutionException(
                        "Copilot is busy right now. Wait a few seconds and try again.");
                }
                throw new InvalidPluginExecutionException("Copilot couldn't design the BPF: " + raw);
            }

            // A 202 means the model did not answer in time, so the maker is asked to try again.
            if (response.Results.Contains("overrideHttpStatusCode")
                && Convert.ToString(response.Results["overrideHttpStatusCode"]) == "202")
            {
                throw new InvalidPluginExecutionException(
                    "Copilot is taking longer than usual. Try again in a moment.");
            }

            // A missing responsev2 gives AnswerText null, which returns null and so fails the
            // blank check below.
            string answer = AnswerText(response.Results.Contains("responsev2") ? response.Results["responsev2"] : null);

            if (string.IsNullOrWhiteSpace(answer))
            {
                // The whole Results collection is dumped as JSON so the trace shows what did come
                // back.
                if (trace != null) { trace.Trace("Predict answered without text: {0}", Describe(response.Results)); }
                throw new InvalidPluginExecutionException("Copilot didn't return a design. Try again.");
            }

            context.OutputParameters["Result"] = answer;
        }

        private static Guid FindPrompt(IOrganizationService service)
        {
            // Only one row is fetched and no order is set, so when several models share the name
            // the server decides which one is used.
            QueryExpression query = new QueryExpression("msdyn_aimodel")
            {
                ColumnSet = new ColumnSet("msdyn_aimodelid"),
                TopCount = 1
            };
            query.Criteria.AddCondition("msdyn_name", ConditionOperator.Equal, PromptName);

            EntityCollection found = service.RetrieveMultiple(query);
            if (found.Entities.Count == 0)
            {
                throw new InvalidPluginExecutionException(
                    "Create with Copilot isn't set up in this environment: the AI prompt \"" + PromptName
                    + "\" is missing.");
            }
            return found.Entities[0].Id;
        }

        /// <summary>Reads the text from a Predict answer.</summary>
        private static string AnswerText(object responsev2)
        {
            // A response without a predictionOutput wrapper is treated as the output itself.
            object output = Get(responsev2, "predictionOutput") ?? responsev2;

            // Chaining is safe because Get returns null for a null node, so a missing
            // structuredOutput simply yields null here.
            string text = Get(Get(output, "structuredOutput"), "text") as string;
            if (!string.IsNullOrWhiteSpace(text)) { return text; }

            text = Get(output, "text") as string;
            if (!string.IsNullOrWhiteSpace(text)) { return text; }

            // No text anywhere: fall back to the whole structured answer rather than failing.
            object structured = Get(output, "structuredOutput");
            // A structuredOutput that is itself a string is returned as is; null gives null, which
            // the caller rejects.
            if (structured == null || structured is string)
            {
                return structured as string;
            }

            // For example, a dictionary {"a":1} comes back as the text {"a":1}.
            return Describe(structured);
        }

        private static object Get(object node, string key)
        {
            // A null node gives null, and a null key returns the node unchanged.
            if (node == null || key == null) { return node; }

            if (node is Entity)
            {
                Entity entity = (Entity)node;
                return entity.Attributes.Contains(key) ? entity.Attributes[key] : null;
            }

            // A Dictionary<string, object> implements both interfaces and takes this non-generic
            // path first; either path returns null for a missing key.
            IDictionary dictionary = node as IDictionary;
            if (dictionary != null)
            {
                return dictionary.Contains(key) ? dictionary[key] : null;
            }

            IDictionary<string, object> generic = node as IDictionary<string, object>;
            if (generic != null)
            {
                object value;
                return generic.TryGetValue(key, out value) ? value : null;
            }

            return null;
        }

        /// <summary>Writes a value as JSON text.</summary>
        private static string Describe(object v)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, v, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object v, int depth)
        {
            // Anything nested more than 20 levels deep is written as null, which also ends
            // recursion on self-referencing values.
            if (depth > 20) { sb.Append("null"); return; }
            if (v == null) { sb.Append("null"); return; }

            // Strings are tested before IEnumerable, because a string is enumerable and would
            // otherwise be written as an array of characters.
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // Invariant culture keeps 1.5 as "1.5" in every locale; numeric types not listed here,
            // such as short, fall through to the quoted ToString at the end.
            if (v is int || v is long || v is double || v is decimal || v is float)
            {
                sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            IEnumerable<KeyValuePair<string, object>> pairs = null;

            // These key-value collections are tested before plain IEnumerable so that they are
            // written as JSON objects, not as arrays of pairs.
            if (v is Entity) { pairs = ((Entity)v).Attributes; }
            else if (v is ParameterCollection) { pairs = (ParameterCollection)v; }
            else if (v is IDictionary<string, object>) { pairs = (IDictionary<string, object>)v; }

            if (pairs != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> p in pairs)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    Quote(sb, p.Key);
                    sb.Append(':');
                    Write(sb, p.Value, depth + 1);
                }
                sb.Append('}');
                return;
            }

            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    Write(sb, item, depth + 1);
                }
                sb.Append(']');
                return;
            }

            // Any other value, such as a Guid, is written as its quoted ToString text.
            Quote(sb, v.ToString());
        }

        private static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                        else { sb.Append(c); }
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
