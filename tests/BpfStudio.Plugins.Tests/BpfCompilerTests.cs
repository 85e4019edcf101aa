/*
 * Checks BpfCompiler.CompileXaml against one hand-built clientdata flow by searching its output
 * for exact XAML fragments. Flow holds a JS marker before its condition step. Each test replaces
 * the marker with nothing or with a custom JavaScript step, so the same flow compiles with and
 * without that step. The last test checks that unsupported input throws BpfCompileException with
 * an exact message.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BpfStudio.Plugins.Compiler;
using Xunit;

namespace BpfStudio.Plugins.Tests
{
    public class BpfCompilerTests
    {
        /// <summary>Single quotes stand for double quotes, to keep the clientdata readable.</summary>
        private static string Compile(string clientData)
        {
            // Every single quote becomes a double quote, including any inside a value, so no value
            // in these constants may contain an apostrophe.
            return BpfCompiler.CompileXaml(clientData.Replace('\'', '"'), "x");
        }

        /// <summary>
        /// Field and Value are the operands each comparison in Flow reuses: the account's name
        /// attribute and a primitive of type 0 holding 'true'.
        /// </summary>
        private const string Field = "{'__class':'EntityAttributeExpression:#a','attributeName':'name','entity':{'parameterName':'primaryEntity','entityName':'account'}}";
        private const string Value = "{'__class':'PrimitiveExpression:#a','type':0,'primitiveValue':'true'}";

        /// <summary>
        /// The flow has one stage holding a plain step and three action steps whose triggerEvents
        /// have one entry, are absent, and are empty. It then has a flow step, a next-stage step,
        /// and a condition whose single branch combines two comparisons with operator 2.
        /// </summary>
        private const string Flow = "{'steps':{'list':[{'__class':'StageStep:#a','id':'s1','stageId':'st1',"
            + "'stepLabels':{'list':[{'description':'Stage','labelId':'l1','languageCode':1033}]},'steps':{'list':["
            + "{'__class':'StepStep:#a','id':'p1','stepLabels':{'list':[]}},"
            + "{'__class':'ActionStep:#a','id':'a1','triggerEvents':[{'eventName':'e1','filterId':'f1','pipelineStageId':'ps1'}],"
            + "'actionControl':{'__class':'ControlStep:#a','id':'c1','controlId':'x_Step_12'}},"
            + "{'__class':'ActionStep:#a','id':'a2'},"
            + "{'__class':'ActionStep:#a','id':'a3','triggerEvents':[]},"
            + "{'__class':'FlowStep:#a','id':'f1','flowControl':{'__class':'ControlStep:#a','id':'fc','controlId':'y_Step_3'}},"
            + "{'__class':'SetNextStageStep:#a','id':'n1','parentStageId':'st1','stageId':'st2'},"
            + "JS{'__class':'ConditionStep:#a','id':'c','steps':{'list':[{'__class':'ConditionBranchStep:#a','id':'b1','conditionExpression':"
            + "{'__class':'BinaryExpression:#a','conditionOperatoroperator':2,"
            + "'left':{'__class':'BinaryExpression:#a','conditionOperatoroperator':6,'left':" + Field + ",'right':[" + Value + "]},"
            + "'right':[{'__class':'BinaryExpression:#a','conditionOperatoroperator':7,'left':" + Field + ",'right':[" + Value + "]}]}}]}}"
            + "]}}]}}";

        [Fact]
        public void Declares_the_namespaces_that_steps_use()
        {
            // A stage with no stageId and no inner steps, used as the case that needs no extra
            // namespaces.
            string bare = Compile("{'steps':{'list':[{'__class':'StageStep:#a','stepLabels':{'list':[]}}]}}");
            string full = Compile(Flow.Replace("JS", ""));

            // Each prefix must be declared only when steps that use it are present.
            foreach (string prefix in new[] { "mcwb", "mcwc", "mxsq", "s" })
            {
                Assert.DoesNotContain("xmlns:" + prefix + "=", bare);
                Assert.Contains("xmlns:" + prefix + "=", full);
            }
            // A stage without stageId writes StageId as x:Null. The full flow's stage writes it as
            // a string.
            Assert.Contains("<x:Null x:Key=\"StageId\" />", bare);
            Assert.Contains("<x:String x:Key=\"StageId\">st1</x:String>", full);
        }

        [Fact]
        public void Writes_action_steps_and_their_control_names()
        {
            string xaml = Compile(Flow.Replace("JS", ""));

            // The one-entry triggerEvents list becomes an x:Array holding one ProcessTriggerData
            // with all three fields.
            Assert.Contains("<x:Array x:Key=\"TriggerEvents\" Type=\"mcwo:ProcessTriggerData\"><mcwo:ProcessTriggerData Event=\"e1\" FilterId=\"f1\" PipelineStageId=\"ps1\" /></x:Array>", xaml);
            // a2 has no triggerEvents and comes before a3, whose list is empty.
            int missing = xaml.IndexOf("<x:Null x:Key=\"TriggerEvents\" />");
            int empty = xaml.IndexOf("<x:Array x:Key=\"TriggerEvents\" Type=\"mcwo:ProcessTriggerData\" />");
            // IndexOf gives -1 when a fragment is absent. So this proves the x:Null exists, the
            // empty array exists, and the x:Null comes first, matching the order of a2 and a3.
            Assert.InRange(missing, 0, empty);

            // The action control's DisplayName is built from controlId 'x_Step_12', giving
            // ControlStep12. The flow step's control is named by its id 'fc' instead.
            Assert.Contains("<Sequence x:Key=\"ActionControl\" DisplayName=\"ControlStep12\">", xaml);
            Assert.Contains("<Sequence x:Key=\"FlowControl\" DisplayName=\"fc\">", xaml);
            string normalized = BpfCompiler.NormalizeControlNames(xaml);
            // Normalizing drops the number from ControlStep names, so XAML that differs only in
            // these numbers compares equal.
            Assert.Contains("<Sequence x:Key=\"ActionControl\" DisplayName=\"ControlStep\">", normalized);
            Assert.DoesNotContain("ControlStep12", normalized);
        }

        [Fact]
        public void Numbers_branch_variables_depth_first_and_skips_custom_javascript()
        {
            string xaml = Compile(Flow.Replace("JS", ""));

            // Collects, in declaration order, the names of variables starting with b1_.
            // Default="False" is optional in the pattern.
            string[] names = Regex.Matches(xaml, "<Variable x:TypeArguments=\"[^\"]+\"(?: Default=\"False\")? Name=\"(b1_[^\"]+)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // b1_condition holds the branch result. The left comparison uses 1 to 3 (result,
            // operand, values) and the right uses 4 to 6, so numbering goes depth first, left
            // before right.
            Assert.Equal(new[] { "b1_condition", "b1_1", "b1_2", "b1_3", "b1_4", "b1_5", "b1_6" }, names);
            Assert.Contains("[New Object() { b1_3 }]</InArgument><InArgument x:TypeArguments=\"x:Object\" x:Key=\"Operand\">[b1_2]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[b1_1]", xaml);
            Assert.Contains("[New Object() { b1_6 }]</InArgument><InArgument x:TypeArguments=\"x:Object\" x:Key=\"Operand\">[b1_5]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[b1_4]", xaml);
            // The outer operator combines the two comparison results, b1_1 and b1_4, into
            // b1_condition.
            Assert.Contains("x:Key=\"LeftOperand\">[b1_1]</InArgument><InArgument x:TypeArguments=\"x:Boolean\" x:Key=\"RightOperand\">[b1_4]</InArgument><OutArgument x:TypeArguments=\"x:Boolean\" x:Key=\"Result\">[b1_condition]", xaml);

            // Adding the JavaScript step leaves the XAML identical, so such steps are not
            // compiled.
            Assert.Equal(xaml, Compile(Flow.Replace("JS", "{'__class':'CustomJavascriptStep:#a','id':'js'},")));
        }

        [Theory]
        [InlineData("{'__class':'Bogus:#a'}", "step type Bogus is not supported")]
        [InlineData("{'__class':'StageStep:#a'}", "a step has no stepLabels")]
        [InlineData("{'__class':'ConditionStep:#a','steps':{'list':[1]}}", "a step is not an object")]
        [InlineData("{'__class':'ConditionStep:#a','steps':{'list':[{'conditionExpression':{'__class':'BinaryExpression','conditionOperatoroperator':99,'left':" + Field + "}}]}}",
            "condition operator 99 is not supported yet")]
        [InlineData("{'__class':'ConditionStep:#a','steps':{'list':[{'conditionExpression':{'__class':'BinaryExpression','conditionOperatoroperator':6,'left':" + Field + ",'right':[{'type':99}]}}]}}",
            "condition value type 99 is not supported yet")]
        public void Refuses_what_it_cannot_compile(string step, string expected)
        {
            // Each case is the single step of an otherwise empty flow. Assert.Throws requires
            // exactly BpfCompileException, not a subtype.
            BpfCompileException ex = Assert.Throws<BpfCompileException>(() => Compile("{'steps':{'list':[" + step + "]}}"));
            Assert.Equal(expected, ex.Message);
        }
    }
}
