/*
 * Checks that Json.Parse names the fault and its position for malformed text, reads members and
 * numbers as documented, and that ClientData.Dump writes compact JSON that dumps back to the same
 * text after reparsing.
 */
using System;
using BpfStudio.Plugins.Compiler;
using Xunit;

namespace BpfStudio.Plugins.Tests
{
    public class JsonTests
    {
        [Theory]
        [InlineData("", "a value is missing at position 0")]
        [InlineData("{\"a\":1,}", "a member name is expected at position 7")]
        [InlineData("[1 2]", "',' or ']' is expected at position 3")]
        [InlineData("{\"a\" 1}", "':' is expected at position 5")]
        [InlineData("\"abc", "a string is not closed at position 4")]
        [InlineData("\"\\x\"", "unknown escape '\\x' at position 2")]
        [InlineData("\"\\u12G4\"", "\\u needs four hex digits at position 3")]
        [InlineData("-.5", "a digit is expected at position 1")]
        [InlineData("1e", "a digit is expected in the exponent at position 2")]
        [InlineData("tru", "unexpected character 't' at position 0")]
        [InlineData("01", "unexpected text after the value at position 1")]
        [InlineData("{} x", "unexpected text after the value at position 3")]
        public void Parse_refuses_malformed_text_saying_what_and_where(string text, string message)
        {
            FormatException ex = Assert.Throws<FormatException>(() => Json.Parse(text));
            // Contains is used because the full message adds a prefix and a final period.
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void Parse_reads_members_and_keeps_number_text()
        {
            // "s" is written twice, so the later true must win. The extra spaces check that
            // whitespace around every token is skipped.
            JsonObject o = (JsonObject)Json.Parse(" { \"n\" : -6.50e+2 , \"s\" : \"a\\u00e9\\n\", \"s\" : true, \"x\" : null } ");
            Assert.Null(o["absent"]);
            Assert.Null(o["x"]);
            Assert.Equal(true, o["s"]);
            JsonNumber n = Assert.IsType<JsonNumber>(o["n"]);
            Assert.Equal("-6.50e+2", n.ToString());
            // The kept text "-6.50e+2" parses to -650 only when Value is read.
            Assert.Equal(-650d, n.Value);
            Assert.Equal("6", Json.Parse("6").ToString());
        }

        [Fact]
        public void Dump_writes_compact_json_that_parses_back()
        {
            string nested = "[ {\"n\": 1, \"q\" : \"say \\\"hi\\\"\\\\ \\/ \\t\\b\\f\\r\\n\\u0001 \\u00e9\", \"n\": 2.50} ]";
            string compact = ClientData.Dump(Json.Parse(nested));
            Assert.Equal("[{\"n\":2.50,\"q\":\"say \\\"hi\\\"\\\\ / \\t\\b\\f\\r\\n\\u0001 é\"}]", compact);
            // Dumping the parsed compact text again must give the same text.
            Assert.Equal(compact, ClientData.Dump(Json.Parse(compact)));
        }
    }
}
