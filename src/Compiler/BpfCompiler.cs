/*
 * Turns a parsed client-data JSON tree describing a business process flow into one workflow XAML
 * string. CompileXaml walks the top-level step list with a fresh Compiler, which dispatches each
 * node on the short name of its "__class" to a per-type emitter. The emitters recurse through each
 * node's "steps.list" children. Condition steps give each branch's expression tree to an
 * ExprCompiler, which allocates numbered variables and emits the activities that compute one
 * boolean. While nodes are emitted, Compiler.Used collects the namespace prefixes they need, so
 * the XAML header can only be built once the body string is complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BpfStudio.Plugins.Compiler
{
    /// <summary>Compiles a BPF <c>client_data</c> structure into its workflow XAML.</summary>
    public static class BpfCompiler
    {
        /// <summary>The assembly qualifier appended to every activity reference the generated
        /// XAML emits.</summary>
        private const string AsmWf =
            "Microsoft.Crm.Workflow, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";

        /// <summary>The xmlns prefix to full XML namespace mapping used in the XAML header.</summary>
        private static readonly Dictionary<string, string> Ns = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "mcwb", "clr-namespace:Microsoft.Crm.Workflow.BusinessProcessFlowActivities;assembly=Microsoft.Crm.Workflow, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mcwc", "clr-namespace:Microsoft.Crm.Workflow.ClientActivities;assembly=Microsoft.Crm.Workflow, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mcwo", "clr-namespace:Microsoft.Crm.Workflow.ObjectModel;assembly=Microsoft.Crm, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mva", "clr-namespace:Microsoft.VisualBasic.Activities;assembly=System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mxs", "clr-namespace:Microsoft.Xrm.Sdk;assembly=Microsoft.Xrm.Sdk, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mxsq", "clr-namespace:Microsoft.Xrm.Sdk.Query;assembly=Microsoft.Xrm.Sdk, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "mxswa", "clr-namespace:Microsoft.Xrm.Sdk.Workflow.Activities;assembly=Microsoft.Xrm.Sdk.Workflow, Version=9.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35" },
            { "s", "clr-namespace:System;assembly=mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" },
            { "scg", "clr-namespace:System.Collections.Generic;assembly=mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" },
            { "sco", "clr-namespace:System.Collections.ObjectModel;assembly=mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" },
            { "srs", "clr-namespace:System.Runtime.Serialization;assembly=System.Runtime.Serialization, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" },
            { "this", "clr-namespace:" },
            { "x", "http://schemas.microsoft.com/winfx/2006/xaml" },
        };

        /// <summary>Prefixes always declared, regardless of what a given solution happens to use.</summary>
        private static readonly string[] AlwaysUsed = { "mcwo", "mva", "mxs", "mxswa", "scg", "sco", "srs", "this", "x" };

        /// <summary>Looks up a JSON-parsed key in a code table by its text form.</summary>
        private static bool Lookup(Dictionary<string, string> map, object key, out string value)
        {
            // The out parameter must be assigned before any return, and a null key skips the
            // lookup and reports false. Keys are matched by their Py text, so a string key and a
            // number key with the same text form hit the same entry.
            value = null;
            return key != null && map.TryGetValue(Py(key), out value);
        }

        /// <summary>Strips the number from the "ControlStepN" display names of action and flow
        /// control Sequences, leaving "ControlStep". Idempotent: already-normalized names pass
        /// through unchanged.</summary>
        private static readonly Regex ControlName =
            new Regex(@"(<Sequence x:Key=""(?:ActionControl|FlowControl)"" DisplayName="")ControlStep\d+""", RegexOptions.CultureInvariant);
        /// <summary>
        /// Each match keeps the captured Sequence prefix in $1 and drops only the digits, so
        /// DisplayName="ControlStep12" becomes DisplayName="ControlStep". Sequences with other keys
        /// or another attribute order are left alone. A null input returns an empty string.
        /// </summary>
        public static string NormalizeControlNames(string xaml)
        {
            return ControlName.Replace(xaml ?? "", "$1ControlStep\"");
        }

        /// <summary>Parses clientdata JSON text and compiles it (see <see cref="CompileXaml(JsonObject, string)"/>).</summary>
        public static string CompileXaml(string clientdata, string className)
        {
            // Anything that parses to something other than an object, such as an array or a
            // scalar, is rejected before compiling starts.
            JsonObject cd = Json.Parse(clientdata) as JsonObject;
            if (cd == null) throw new BpfCompileException("clientdata is not a JSON object");
            return CompileXaml(cd, className);
        }

        /// <summary>Compiles an already-parsed client_data tree into the XAML definition of a
        /// BPF stage workflow.</summary>
        public static string CompileXaml(JsonObject cd, string className)
        {
            // Each call gets its own Compiler, so the prefixes recorded by one compilation never
            // appear in the header of another.
            var c = new Compiler();
            // The body is compiled before the header is built, because only compiling the steps
            // fills c.Used.
            string workflow = c.Nodes(Kids(cd));

            // The always-declared prefixes plus the ones the compiled steps used.
            var usedPrefixes = new SortedSet<string>(AlwaysUsed, StringComparer.Ordinal);
            // The sorted ordinal set removes duplicates and writes the xmlns attributes in a fixed
            // alphabetical order, so the same input always gives the same header text.
            usedPrefixes.UnionWith(c.Used);

            // Every prefix is resolved through Ns. Every prefix added to Used in this class
            // ("mcwb", "mcwc", "mxsq", "s") has an entry there, and a prefix without one would
            // throw KeyNotFoundException.
            string usingsHeader = string.Join(" ", usedPrefixes.Select(p => "xmlns:" + p + "=\"" + Ns[p] + "\""));
            // className is placed as-is into x:Class and into the property element names
            // "this:<className>.InputEntities", so it must already be a valid XML name.
            return "<?xml version=\"1.0\" encoding=\"utf-16\"?>"
                + "<Activity x:Class=\"" + className + "\" xmlns=\"http://schemas.microsoft.com/netfx/2009/xaml/activities\" " + usingsHeader + ">"
                + "<x:Members>"
                + "<x:Property Name=\"InputEntities\" Type=\"InArgument(scg:IDictionary(x:String, mxs:Entity))\" />"
                + "<x:Property Name=\"CreatedEntities\" Type=\"InArgument(scg:IDictionary(x:String, mxs:Entity))\" />"
                + "</x:Members>"
                + "<this:" + className + ".InputEntities><InArgument x:TypeArguments=\"scg:IDictionary(x:String, mxs:Entity)\" /></this:" + className + ".InputEntities>"
                + "<this:" + className + ".CreatedEntities><InArgument x:TypeArguments=\"scg:IDictionary(x:String, mxs:Entity)\" /></this:" + className + ".CreatedEntities>"
                + "<mva:VisualBasic.Settings>Assembly references and imported namespaces for internal implementation</mva:VisualBasic.Settings>"
                + "<mxswa:Workflow>" + workflow + "</mxswa:Workflow></Activity>";
        }

        /// <summary>Mimics Python's str() for the small handful of values (JSON-parsed
        /// scalars) this compiler interpolates.</summary>
        internal static string Py(object v)
        {
            // Booleans give the capitalized "True"/"False" and null gives "None". A list is joined
            // with commas, with null items left empty, so [1, null, "a"] becomes "1,,a". Any other
            // object, such as a JsonObject, collapses to "[object Object]".
            if (v == null) return "None";
            if (v is bool b) return b ? "True" : "False";
            if (v is string s) return s;
            if (v is JsonNumber jn) return jn.ToString();
            if (v is List<object> list) return string.Join(",", list.Select(x => x == null ? "" : Py(x)));
            return "[object Object]";
        }

        /// <summary>JS truthiness of a JSON-parsed value.</summary>
        internal static bool Truthy(object v)
        {
            // Empty strings, zero and NaN count as false. Every list or object counts as true,
            // even an empty one.
            if (v == null) return false;
            if (v is bool b) return b;
            if (v is string s) return s.Length > 0;
            if (v is JsonNumber n) return n.Value != 0d && !double.IsNaN(n.Value);
            return true;
        }

        /// <summary>Null unless the value is an object.</summary>
        private static JsonObject Obj(object v) => v as JsonObject;

        /// <summary>Short class name of a node's "__class" (the text before the first ':').</summary>
        private static string Cls(JsonObject node)
        {
            // A missing or non-string "__class" fails the whole compile. A value "A:B" yields "A",
            // and a value with no colon is returned whole.
            object cls = node["__class"];
            if (!(cls is string s)) throw new BpfCompileException("a step has no __class");
            int i = s.IndexOf(':');
            return i < 0 ? s : s.Substring(0, i);
        }

        /// <summary>XML attribute/element-safe escaping of &amp;, &lt;, &gt;, and double quotes.</summary>
        private static string Attr(object v) =>
            (v == null ? "" : Py(v)).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        /// <summary>
        /// Same escaping as Attr except that double quotes are kept, which is enough for element
        /// content but not for attribute values.
        /// </summary>
        private static string Text(object v) =>
            (v == null ? "" : Py(v)).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        /// <summary>
        /// Uses truthiness rather than the JSON type, so the number 0 gives "False" while the
        /// string "0" or "false" gives "True".
        /// </summary>
        private static string BoolText(object v) => Truthy(v) ? "True" : "False";

        /// <summary>
        /// A node without "steps", or whose "steps" has no "list" array, gets an empty list, so
        /// leaf steps compile to empty Activities collections instead of failing.
        /// </summary>
        private static List<object> Kids(JsonObject node)
        {
            var steps = Obj(node["steps"]);
            return (steps == null ? null : steps["list"] as List<object>) ?? new List<object>();
        }

        /// <summary>
        /// Only the display name is escaped, and the type name is trusted as given. The optional
        /// args markup goes before the Properties element, and a null args concatenates as nothing.
        /// </summary>
        private static string ARef(string name, string display, string body, string args = null) =>
            "<mxswa:ActivityReference AssemblyQualifiedName=\"" + name + ", " + AsmWf + "\" DisplayName=\"" + Attr(display) + "\">"
            + args + "<mxswa:ActivityReference.Properties>" + body + "</mxswa:ActivityReference.Properties></mxswa:ActivityReference>";

        /// <summary>
        /// Null or empty content gives self-closing collection elements. The Variables collection
        /// is always written before Activities.
        /// </summary>
        private static string Collection(string children, string variables = null) =>
            (!string.IsNullOrEmpty(variables) ? "<sco:Collection x:TypeArguments=\"Variable\" x:Key=\"Variables\">" + variables + "</sco:Collection>" : "<sco:Collection x:TypeArguments=\"Variable\" x:Key=\"Variables\" />")
            + (!string.IsNullOrEmpty(children) ? "<sco:Collection x:TypeArguments=\"Activity\" x:Key=\"Activities\">" + children + "</sco:Collection>" : "<sco:Collection x:TypeArguments=\"Activity\" x:Key=\"Activities\" />");

        /// <summary>
        /// Unlike child steps, labels are required: a missing "stepLabels.list" throws. An empty
        /// list still produces a self-closing StepLabels collection.
        /// </summary>
        private static string Labels(JsonObject node)
        {
            var sl = Obj(node["stepLabels"]);
            List<object> raw = sl == null ? null : sl["list"] as List<object>;
            if (raw == null) throw new BpfCompileException("a step has no stepLabels");
            var sb = new StringBuilder();
            foreach (var x in raw)
            {
                var l = Obj(x);
                sb.Append("<mcwo:StepLabel Description=\"").Append(Attr(l["description"]))
                  .Append("\" LabelId=\"").Append(Attr(Py(l["labelId"]))).Append("\" LanguageCode=\"")
                  .Append(Attr(Py(l["languageCode"]))).Append("\" />");
            }
            return sb.Length == 0
                ? "<sco:Collection x:TypeArguments=\"mcwo:StepLabel\" x:Key=\"StepLabels\" />"
                : "<sco:Collection x:TypeArguments=\"mcwo:StepLabel\" x:Key=\"StepLabels\">" + sb + "</sco:Collection>";
        }

        /// <summary>
        /// A null value becomes an x:Null entry under the same key, so the key is always present in
        /// the output. Otherwise the text is escaped as element content.
        /// </summary>
        private static string XStr(string key, object v) =>
            v != null ? "<x:String x:Key=\"" + key + "\">" + Text(v) + "</x:String>" : "<x:Null x:Key=\"" + key + "\" />";

        /// <summary>
        /// Unlike ARef, the display name is written unescaped and the markup goes into Arguments
        /// instead of Properties. Callers here pass only fixed activity names.
        /// </summary>
        private static string ARefArgs(string name, string display, string args) =>
            "<mxswa:ActivityReference AssemblyQualifiedName=\"" + name + ", " + AsmWf + "\" DisplayName=\"" + display + "\"><mxswa:ActivityReference.Arguments>" + args + "</mxswa:ActivityReference.Arguments></mxswa:ActivityReference>";

        /// <summary>A value as an escaped VB string literal.</summary>
        private static string VbString(object v) =>
            "\"" + Attr(Py(v)).Replace("&quot;", "&quot;&quot;") + "\"";

        /// <summary>
        /// Used only in error messages, where a missing operator or type code is shown as
        /// "undefined".
        /// </summary>
        private static string KeyText(object key) => key != null ? Py(key) : "undefined";

        /// <summary>
        /// Ordinal search that replaces only the earliest match. If find does not occur, s is
        /// returned unchanged.
        /// </summary>
        private static string ReplaceFirst(string s, string find, string repl)
        {
            int i = s.IndexOf(find, StringComparison.Ordinal);
            return i < 0 ? s : s.Substring(0, i) + repl + s.Substring(i + find.Length);
        }

        /// <summary>Turns the step nodes into their XAML and records the namespace prefixes used.</summary>
        private sealed class Compiler
        {
            /// <summary>
            /// Filled as a side effect of emitting nodes. CompileXaml reads it after Nodes returns
            /// to decide which extra xmlns declarations to write.
            /// </summary>
            public readonly HashSet<string> Used = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Children are emitted in list order. An item that is not an object reaches Node as
            /// null and throws there.
            /// </summary>
            public string Nodes(List<object> list)
            {
                var sb = new StringBuilder();
                foreach (var item in list) sb.Append(Node(Obj(item)));
                return sb.ToString();
            }

            private string Node(JsonObject n)
            {
                if (n == null) throw new BpfCompileException("a step is not an object");
                // The short class name selects the emitter, and any name not listed below aborts
                // the whole compile.
                switch (Cls(n))
                {
                    case "RelationshipCollectionStep": return RelationshipCollectionStep(n);
                    case "RelationshipStep": return RelationshipStep(n);
                    case "EntityStep": return EntityStep(n);
                    case "StageStep": return StageStep(n);
                    case "StepStep": return StepStep(n);
                    // A top-level control step is emitted with no x:Key, unlike the ActionControl
                    // and FlowControl controls nested in action and flow steps.
                    case "ControlStep": return Control(n, null);
                    case "ActionStep": return ActionStep(n);
                    case "FlowStep": return FlowStep(n);
                    // Any children of such a step are dropped along with it.
                    case "CustomJavascriptStep": return ""; // never carried through as a workflow action
                    case "SetNextStageStep": return SetNextStageStep(n);
                    case "ConditionStep": return ConditionStep(n);
                    default:
                        throw new BpfCompileException("step type " + Cls(n) + " is not supported");
                }
            }

            /// <summary>
            /// Both parts go through Py, so a node with id "s1" and no description is labelled "s1:
            /// None".
            /// </summary>
            private static string IdDesc(JsonObject n) => Py(n["id"]) + ": " + Py(n["description"]);

            /// <summary>
            /// A missing id gives a null display, which Attr writes as an empty DisplayName rather
            /// than the "None" that Py alone would produce.
            /// </summary>
            private string RelationshipCollectionStep(JsonObject n) =>
                ARef("Microsoft.Crm.Workflow.BusinessProcessFlowActivities.StageRelationshipCollectionComposite",
                    n["id"] != null ? Py(n["id"]) : null, Collection(Nodes(Kids(n))));

            /// <summary>
            /// The StageRelationship element lives in the "mcwb" namespace, so the prefix is
            /// recorded before it is emitted.
            /// </summary>
            private string RelationshipStep(JsonObject n)
            {
                Used.Add("mcwb");
                string body = "<mcwb:StageRelationship AttributeName=\"" + Attr(n["attributeName"]) + "\" RelationshipName=\""
                    + Attr(n["relationshipName"]) + "\" SourceStageId=\"" + Attr(Py(n["sourceStageId"])) + "\" TargetStageId=\""
                    + Attr(Py(n["targetStageId"])) + "\" />";
                // The id goes through Py first, so a missing id becomes DisplayName="None".
                return "<Sequence DisplayName=\"" + Attr(Py(n["id"])) + "\">" + body + "</Sequence>";
            }

            /// <summary>
            /// Properties go in a fixed order: children, RelationshipName, AttributeName, then
            /// IsClosedLoop, which is always present and defaults to False when the field is falsy.
            /// </summary>
            private string EntityStep(JsonObject n) =>
                ARef("Microsoft.Crm.Workflow.Activities.EntityComposite", IdDesc(n),
                    Collection(Nodes(Kids(n))) + XStr("RelationshipName", n["relationshipName"]) + XStr("AttributeName", n["attributeName"])
                    + "<x:Boolean x:Key=\"IsClosedLoop\">" + BoolText(n["isClosedLoop"]) + "</x:Boolean>");

            /// <summary>
            /// Labels throws for a stage without "stepLabels", while the three id fields fall back
            /// to x:Null entries when absent.
            /// </summary>
            private string StageStep(JsonObject n) =>
                ARef("Microsoft.Crm.Workflow.Activities.StageComposite", IdDesc(n),
                    Collection(Nodes(Kids(n))) + Labels(n) + XStr("StageId", n["stageId"]) + XStr("StageCategory", n["stageCategory"])
                    + XStr("NextStageId", n["nextStageId"]));

            /// <summary>
            /// The node's "stepStepId" field is written under the key ProcessStepId.
            /// IsProcessRequired follows truthiness, as IsClosedLoop does.
            /// </summary>
            private string StepStep(JsonObject n) =>
                ARef("Microsoft.Crm.Workflow.Activities.StepComposite", IdDesc(n),
                    Collection(Nodes(Kids(n))) + Labels(n) + XStr("ProcessStepId", n["stepStepId"])
                    + "<x:Boolean x:Key=\"IsProcessRequired\">" + BoolText(n["isProcessRequired"]) + "</x:Boolean>");

            /// <summary>
            /// v is placed into the attribute without escaping, so callers must pass text that is
            /// already escaped, as Control does with Attr.
            /// </summary>
            private static string Lit(string v) =>
                "<InArgument x:TypeArguments=\"x:String\"><Literal x:TypeArguments=\"x:String\" Value=\""
                + v + "\" /></InArgument>";

            /// <summary>A control step as a Sequence wrapping its Control, with the parameters
            /// payload (or an empty string when there is none).</summary>
            private string Control(JsonObject n, string key)
            {
                // Reached with null when an action's or flow's control field is not an object, and
                // when a flow step has no "flowControl" at all.
                if (n == null) throw new BpfCompileException("a step is missing its control");
                Used.Add("mcwb");
                object p = n["parameters"];
                // Falsy parameters (null, "", 0, false) become an empty literal. Any other value
                // is converted by Py and escaped, so an object parameter is written as "[object
                // Object]".
                string param = "<mcwb:Control.Parameters>" + Lit(Attr(Truthy(p) ? p : "")) + "</mcwb:Control.Parameters>";
                object df = n["dataFieldName"];
                // The value "IdentifyContact" is written as "0". Every other value is written
                // through Py, so a missing one becomes "None".
                string st = Equals(n["systemStepType"], "IdentifyContact") ? "0" : Attr(Py(n["systemStepType"]));
                string displayName = Attr(Py(n["id"]));
                // Action controls whose controlId ends in "_Step_N" are named "ControlStepN"
                // regardless of the node's own id.
                object cid = n["controlId"];
                // A falsy controlId is matched as "" and so never renames. A controlId like
                // "x_Step_3" yields group 1 = "3".
                Match dm = StepNumber.Match(Truthy(cid) ? Py(cid) : "");
                // The rename applies only to action controls. Flow controls and top-level controls
                // keep their id as the display name even when the controlId has a step suffix.
                if (key == " x:Key=\"ActionControl\"" && dm.Success) displayName = "ControlStep" + dm.Groups[1].Value;
                string open = "<Sequence" + key + " DisplayName=\"" + displayName + "\"><mcwb:Control ClassId=\"" + Attr(Py(n["classId"]))
                    + "\" ControlDisplayName=\"" + Attr(n["controlDisplayName"]) + "\" ControlId=\"" + Attr(cid) + "\" ";
                // A truthy data field name is written as an attribute. Otherwise DataFieldName
                // becomes a child element holding an empty string literal, placed before the
                // parameters.
                return Truthy(df)
                    ? open + "DataFieldName=\"" + Attr(df) + "\" IsSystemControl=\"" + BoolText(n["isSystemControl"])
                        + "\" IsUnbound=\"" + BoolText(n["isUnbound"]) + "\" SystemStepType=\"" + st + "\">"
                        + param + "</mcwb:Control></Sequence>"
                    : open + "IsSystemControl=\"" + BoolText(n["isSystemControl"]) + "\" IsUnbound=\"" + BoolText(n["isUnbound"])
                        + "\" SystemStepType=\"" + st + "\"><mcwb:Control.DataFieldName>" + Lit("")
                        + "</mcwb:Control.DataFieldName>" + param + "</mcwb:Control></Sequence>";
            }

            private string ActionStep(JsonObject n)
            {
                // "s" is recorded because the ProcessId value below is written as an s:Guid
                // element.
                Used.Add("s");
                object te = n["triggerEvents"];
                var evs = new StringBuilder();
                // A "triggerEvents" value that is not a list is iterated as an empty list.
                foreach (var x in te as List<object> ?? new List<object>())
                {
                    var t = Obj(x);
                    evs.Append("<mcwo:ProcessTriggerData Event=\"" + Attr(Py(t["eventName"])) + "\" FilterId=\"" + Attr(Py(t["filterId"]))
                        + "\" PipelineStageId=\"" + Attr(Py(t["pipelineStageId"])) + "\" />");
                }
                // There are three outcomes: any events give a filled array, a missing or null
                // field gives x:Null, and an empty list or a non-list value gives an empty
                // self-closing array.
                string triggers = evs.Length > 0
                    ? "<x:Array x:Key=\"TriggerEvents\" Type=\"mcwo:ProcessTriggerData\">" + evs + "</x:Array>"
                    : te == null
                        ? "<x:Null x:Key=\"TriggerEvents\" />"
                        : "<x:Array x:Key=\"TriggerEvents\" Type=\"mcwo:ProcessTriggerData\" />";
                // A falsy actionControl is written as x:Null. A truthy one must be an object, or
                // Control throws.
                object ca = n["actionControl"];
                // ActionType and ProcessId are written as raw escaped text without validation, so
                // a missing value appears as "None" inside the Int32 or Guid element.
                return ARef("Microsoft.Crm.Workflow.Activities.ActionComposite", IdDesc(n),
                    Collection(Nodes(Kids(n))) + XStr("ActionId", n["actionId"])
                    + "<x:Int32 x:Key=\"ActionType\">" + Text(Py(n["actionType"])) + "</x:Int32><s:Guid x:Key=\"ProcessId\">"
                    + Text(Py(n["processId"])) + "</s:Guid>" + XStr("UniqueName", n["uniqueName"]) + triggers
                    + (Truthy(ca) ? Control(Obj(ca), " x:Key=\"ActionControl\"") : "<x:Null x:Key=\"ActionControl\" />"));
            }

            private string FlowStep(JsonObject n)
            {
                // Registered for the two s:Guid elements, WorkflowId and ActionId.
                Used.Add("s");
                // Unlike an action step, a flow step has no fallback for its control: a missing
                // "flowControl" makes Control throw.
                return ARef("Microsoft.Crm.Workflow.Activities.FlowComposite", IdDesc(n),
                    Collection(Nodes(Kids(n))) + "<s:Guid x:Key=\"WorkflowId\">" + Text(Py(n["workflowId"])) + "</s:Guid><s:Guid x:Key=\"ActionId\">"
                    + Text(Py(n["actionId"])) + "</s:Guid>" + XStr("UniqueName", n["uniqueName"])
                    + Control(Obj(n["flowControl"]), " x:Key=\"FlowControl\""));
            }

            private string SetNextStageStep(JsonObject n)
            {
                // SetNextStage lives in the "mcwc" namespace, which is declared only when a step
                // like this is present.
                Used.Add("mcwc");
                return "<Sequence DisplayName=\"" + Attr(Py(n["id"])) + "\"><mcwc:SetNextStage ParentStageId=\"" + Attr(Py(n["parentStageId"]))
                    + "\" StageId=\"" + Attr(Py(n["stageId"])) + "\" /></Sequence>";
            }

            private string ConditionStep(JsonObject n)
            {
                // "mxsq" covers the ConditionOperator and LogicalOperator arguments, and "s"
                // covers the s:Object[] and s:Type arguments written by the expression activities.
                Used.Add("mxsq");
                Used.Add("s");
                var branches = new StringBuilder();
                var activities = new StringBuilder();
                // Each child is a branch. Every branch's variables are merged into the one
                // Variables collection of the ConditionSequence, and each branch's evaluation
                // activities are placed right before that branch.
                foreach (var kid in Kids(n))
                {
                    Branch(Obj(kid), out string bv, out string ba);
                    branches.Append(bv);
                    activities.Append(ba);
                }
                // The third argument supplies a fixed Wait=False Arguments block.
                // ContainsElseBranch reads the node's "containsElsebranch" field by truthiness.
                return ARef("Microsoft.Crm.Workflow.Activities.ConditionSequence",
                    n["id"] != null ? Py(n["id"]) : null,
                    Collection(activities.ToString(), branches.ToString())
                    + "<x:Boolean x:Key=\"ContainsElseBranch\">" + BoolText(n["containsElsebranch"]) + "</x:Boolean>",
                    "<mxswa:ActivityReference.Arguments><InArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Wait\">False</InArgument></mxswa:ActivityReference.Arguments>");
            }

            private void Branch(JsonObject n, out string variables, out string activities)
            {
                // A branch with no "conditionExpression" keeps the literal condition True and
                // needs no variables or evaluation activities, which is how an unconditional
                // branch is written.
                if (n == null) throw new BpfCompileException("a step is not an object");
                string id = n["id"] != null ? Py(n["id"]) : null;
                // The escaped id prefixes every variable name of this branch, for example
                // "b1_condition" and "b1_1". A missing id gives the prefix "undefined".
                string bidPrefix = n["id"] != null ? Attr(Py(n["id"])) : "undefined";
                object expr = n["conditionExpression"];
                variables = "";
                string acts = "";
                string conditionValue = "True";
                if (expr != null)
                {
                    // A new ExprCompiler per branch restarts the variable counter at 1. The id
                    // prefix is what keeps the names apart across branches.
                    var ec = new ExprCompiler(bidPrefix);
                    string condition = ec.Top(Obj(expr));
                    variables = ec.Variables();
                    acts = ec.Activities();
                    // The square brackets make the Condition argument a VB expression that reads
                    // the branch's boolean variable.
                    conditionValue = "[" + condition + "]";
                }
                string body = ARef("Microsoft.Crm.Workflow.Activities.Composite", id,
                    Collection(Nodes(Kids(n))));
                // the branch body becomes the "Then" activity of the condition branch
                body = ReplaceFirst(body, "<mxswa:ActivityReference ", "<mxswa:ActivityReference x:Key=\"Then\" ");
                // Else is always null, and the Description text is appended as a sibling after the
                // Then activity inside the branch's Properties.
                body = body + "<x:Null x:Key=\"Else\" /><x:String x:Key=\"Description\">" + Text(n["description"]) + "</x:String>";
                string value = ARef("Microsoft.Crm.Workflow.Activities.ConditionBranch", id, body,
                    "<mxswa:ActivityReference.Arguments><InArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Condition\">"
                    + conditionValue + "</InArgument></mxswa:ActivityReference.Arguments>");
                // The evaluation activities come before the ConditionBranch, so the condition
                // variable is written before the branch reads it.
                activities = acts + value;
            }
        }

        /// <summary>Condition operator codes to their ConditionOperator names.</summary>
        private static readonly Dictionary<string, string> Operators = new Dictionary<string, string>
        {
            { "6", "Equal" }, { "7", "NotEqual" }, { "14", "GreaterThan" }, { "16", "LessThan" },
        };
        /// <summary>
        /// Only the not-null test is supported for single-operand conditions. Any other code is
        /// rejected by Condition.
        /// </summary>
        private static readonly Dictionary<string, string> Unary = new Dictionary<string, string> { { "1", "NotNull" } };
        /// <summary>
        /// Codes for joining two sub-conditions. Any other code on a non-attribute binary
        /// expression is rejected.
        /// </summary>
        private static readonly Dictionary<string, string> Logical = new Dictionary<string, string>
        {
            { "2", "And" }, { "3", "Or" },
        };

        /// <summary>Value type codes to the WorkflowPropertyType name, the target type literal,
        /// and any extra ", "Picklist"" argument.</summary>
        private static readonly Dictionary<string, string[]> Types = new Dictionary<string, string[]>
        {
            { "0", new[] { "Boolean", "x:Boolean", "" } },
            { "7", new[] { "Money", "mxs:Money", "" } },
            { "10", new[] { "OptionSetValue", "mxs:OptionSetValue", ", \"Picklist\"" } },
        };

        /// <summary>Pulls the step number out of a control id ending in "_Step_N".</summary>
        private static readonly Regex StepNumber = new Regex(@"_Step_(\d+)$", RegexOptions.CultureInvariant);

        /// <summary>Compiles one condition's expression tree into the EvaluateCondition /
        /// EvaluateLogicalCondition / EvaluateExpression chain that ends writing the result
        /// into a single boolean variable.</summary>
        private sealed class ExprCompiler
        {
            /// <summary>
            /// The escaped branch id, used as the prefix of every variable this instance names.
            /// </summary>
            private readonly string _bid;
            /// <summary>
            /// Counter behind the numeric suffix of each variable, shared across the whole
            /// recursive walk so that nested sub-conditions never reuse a name.
            /// </summary>
            private int _n;
            /// <summary>
            /// Variable declarations in allocation order, later emitted after the "_condition"
            /// variable.
            /// </summary>
            private readonly List<string> _vars = new List<string>();
            /// <summary>
            /// Activity markup in the order it must run. Sub-results are always appended before the
            /// activity that reads them.
            /// </summary>
            private readonly List<string> _acts = new List<string>();
            public ExprCompiler(string bid) => _bid = bid;

            /// <summary>
            /// With bid "b1", the first call declares and returns "b1_1" and the next "b1_2".
            /// Untyped variables are x:Object, and only boolean ones get Default="False".
            /// </summary>
            private string Var(string typ = null)
            {
                _n++;
                string n = _bid + "_" + _n;
                string t = typ ?? "x:Object";
                _vars.Add("<Variable x:TypeArguments=\"" + t + "\"" + (t == "x:Boolean" ? " Default=\"False\"" : "") + " Name=\"" + n + "\" />");
                return n;
            }

            /// <summary>
            /// The "_condition" variable is declared here and not through Var, so it carries no
            /// number and always comes first.
            /// </summary>
            public string Variables() =>
                "<Variable x:TypeArguments=\"x:Boolean\" Default=\"False\" Name=\"" + _bid + "_condition\" />" + string.Concat(_vars);

            public string Activities() => string.Concat(_acts);

            /// <summary>
            /// The whole tree writes its result into "&lt;bid&gt;_condition", and that name is
            /// returned for the branch's Condition argument.
            /// </summary>
            public string Top(JsonObject expr)
            {
                string conditionVariable = _bid + "_condition";
                Condition(expr, conditionVariable);
                return conditionVariable;
            }

            private void Condition(JsonObject e, string output)
            {
                if (e == null) throw new BpfCompileException("a condition is not an object");
                string typ = Cls(e);
                // The operator code is read from the "conditionOperatoroperator" field as it
                // stands, for all three expression kinds.
                object op = e["conditionOperatoroperator"];

                // The operand's attribute value is fetched into an object variable, then
                // EvaluateCondition tests it with null Parameters and writes the result to output.
                if (typ == "UnaryExpression")
                {
                    if (!Lookup(Unary, op, out string uo)) throw new BpfCompileException("condition operator " + KeyText(op) + " is not supported yet");
                    string a = Var();
                    _acts.Add(GetProp(Obj(e["operand"]), a));
                    _acts.Add(ARefArgs("Microsoft.Crm.Workflow.Activities.EvaluateCondition", "EvaluateCondition",
                        "<InArgument x:TypeArguments=\"mxsq:ConditionOperator\" x:Key=\"ConditionOperator\">" + uo
                        + "</InArgument><x:Null x:Key=\"Parameters\" /><InArgument x:TypeArguments=\"x:Object\" x:Key=\"Operand\">["
                        + a + "]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[" + output + "]</OutArgument>"));
                }
                else if (typ == "BinaryExpression")
                {
                    // Both kinds of binary expression need a left object. A non-list "right" is
                    // treated as empty.
                    JsonObject left = Obj(e["left"]);
                    if (left == null) throw new BpfCompileException("a condition has no left side");
                    var right = e["right"] as List<object> ?? new List<object>();
                    // An attribute on the left means a comparison against values. Any other left
                    // side is treated as a nested condition joined by a logical operator.
                    if (Cls(left) == "EntityAttributeExpression")
                    {
                        if (!Lookup(Operators, op, out string o)) throw new BpfCompileException("condition operator " + KeyText(op) + " is not supported yet");
                        string a = Var();
                        _acts.Add(GetProp(left, a));
                        var vs = new List<string>();
                        // Each right value gets its own variable and CreateType activity, and the
                        // variable names are joined into the VB array passed as Parameters. With
                        // bid "b1" and one value, the attribute goes to b1_1 and the value to
                        // b1_2.
                        foreach (var r in right) { string x = Var(); _acts.Add(CreateType(Obj(r), x)); vs.Add(x); }
                        _acts.Add(ARefArgs("Microsoft.Crm.Workflow.Activities.EvaluateCondition", "EvaluateCondition",
                            "<InArgument x:TypeArguments=\"mxsq:ConditionOperator\" x:Key=\"ConditionOperator\">" + o
                            + "</InArgument><InArgument x:TypeArguments=\"s:Object[]\" x:Key=\"Parameters\">[New Object() { "
                            + string.Join(", ", vs) + " }]</InArgument><InArgument x:TypeArguments=\"x:Object\" x:Key=\"Operand\">["
                            + a + "]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[" + output + "]</OutArgument>"));
                    }
                    else
                    {
                        // Trace for And over two one-value comparisons with bid "b1": a1 = b1_1,
                        // the left comparison uses b1_2 and b1_3, a2 = b1_4, the right uses b1_5
                        // and b1_6, then EvaluateLogicalCondition combines b1_1 and b1_4 into the
                        // output.
                        if (!Lookup(Logical, op, out string o)) throw new BpfCompileException("logical operator " + KeyText(op) + " is not supported yet");
                        string a1 = Var("x:Boolean");
                        Condition(left, a1);
                        string a2 = Var("x:Boolean");
                        // Only right[0] becomes the right operand. Any further items in the list
                        // are ignored.
                        if (right.Count == 0) throw new BpfCompileException("a condition has no right side");
                        Condition(Obj(right[0]), a2);
                        _acts.Add(ARefArgs("Microsoft.Crm.Workflow.Activities.EvaluateLogicalCondition", "EvaluateLogicalCondition",
                            "<InArgument x:TypeArguments=\"mxsq:LogicalOperator\" x:Key=\"LogicalOperator\">" + o
                            + "</InArgument><InArgument x:TypeArguments=\"x:Boolean\" x:Key=\"LeftOperand\">[" + a1
                            + "]</InArgument><InArgument x:TypeArguments=\"x:Boolean\" x:Key=\"RightOperand\">[" + a2
                            + "]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[" + output + "]</OutArgument>"));
                    }
                }
                else
                {
                    // Any expression class other than the two handled above stops compilation.
                    throw new BpfCompileException("expression " + typ);
                }
            }

            private static string GetProp(JsonObject left, string output)
            {
                // The operand must be an object with an "entity" object, or compilation stops.
                if (left == null) throw new BpfCompileException("a condition has no field");
                JsonObject table = Obj(left["entity"]);
                if (table == null) throw new BpfCompileException("a condition field has no table");
                // The table parameter name becomes a VB string literal inside an XML attribute.
                // Doubling &quot; gives VB quote escaping after XML decoding. For example, a"b is
                // written as &quot;a&quot;&quot;b&quot;, which VB reads as a"b.
                return "<mxswa:GetEntityProperty Attribute=\"" + Attr(Py(left["attributeName"])) + "\" Entity=\"[InputEntities(&quot;"
                    + Attr(Py(table["parameterName"])).Replace("&quot;", "&quot;&quot;") + "&quot;)]\" EntityName=\"" + Attr(Py(table["entityName"]))
                    + "\" Value=\"[" + output + "]\"><mxswa:GetEntityProperty.TargetType><InArgument x:TypeArguments=\"s:Type\">"
                    + "<mxswa:ReferenceLiteral x:TypeArguments=\"s:Type\"><x:Null /></mxswa:ReferenceLiteral></InArgument></mxswa:GetEntityProperty.TargetType></mxswa:GetEntityProperty>";
            }

            /// <summary>
            /// The value's "type" code must be a row in Types ("0", "7" or "10"). A missing or
            /// unknown code aborts with the code in the message.
            /// </summary>
            private static string CreateType(JsonObject r, string output)
            {
                if (r == null) throw new BpfCompileException("a condition value is not an object");
                object ta = r["type"];
                // The code is matched by its Py text, so the number 10 and the string "10" select
                // the same row.
                if (ta == null || !Types.TryGetValue(Py(ta), out string[] ty)) throw new BpfCompileException("condition value type " + KeyText(ta) + " is not supported yet");
                object v = r["primitiveValue"];
                // VbString XML-escapes the value and doubles its quotes, so a"b is emitted as
                // "a&quot;&quot;b". Element 2 of the type row adds the extra ", "Picklist""
                // argument only for option-set values (code "10").
                return ARefArgs("Microsoft.Crm.Workflow.Activities.EvaluateExpression", "EvaluateExpression",
                    "<InArgument x:TypeArguments=\"x:String\" x:Key=\"ExpressionOperator\">CreateCrmType</InArgument>"
                    + "<InArgument x:TypeArguments=\"s:Object[]\" x:Key=\"Parameters\">[New Object() { Microsoft.Xrm.Sdk.Workflow.WorkflowPropertyType."
                    + ty[0] + ", " + VbString(v) + ty[2] + " }]</InArgument><InArgument x:TypeArguments=\"s:Type\" x:Key=\"TargetType\">"
                    + "<mxswa:ReferenceLiteral x:TypeArguments=\"s:Type\" Value=\"" + ty[1] + "\" /></InArgument><OutArgument x:TypeArguments=\"x:Object\" x:Key=\"Result\">[" + output + "]</OutArgument>");
            }
        }
    }
}
