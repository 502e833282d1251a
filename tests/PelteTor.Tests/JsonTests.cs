/*
 * Tests the program's own JSON reader and writer, its language table, the machine-information and
 * screenshot helpers, and settings storage. Parallel runs are turned off for the whole assembly
 * because the tests change shared process state: the language of Loc.I and the XDG_CONFIG_HOME
 * variable.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteTor.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesWhatTheBackendSends()
        {
            // The array mixes objects with a number and a string, and Arr keeps only the objects,
            // so two items remain. A JSON null read with Str gives "", and -1.5e2 read with Str
            // gives "-150".
            var d = Json.Parse(" { \"ok\" : true, \"id\": 42, \"token\": \"a\\\"b\\\\c\\u00e9\\n\", \"x\": null, \"f\": false,"
                + " \"messages\": [ {\"id\": 7, \"dir\": \"out\", \"image\": false}, 3, \"s\", {\"id\": 8} ], \"latest\": {\"version\": \"1.2.0\"}, \"n\": -1.5e2 } ");
            Assert.True(d.Bool("ok"));
            Assert.Equal(42L, d.Num("id"));
            Assert.Equal("a\"b\\c\u00e9\n", d.Str("token"));
            Assert.Equal("", d.Str("x"));
            Assert.Equal("-150", d.Str("n"));
            Assert.Equal("1.2.0", d.Obj("latest").Str("version"));
            var msgs = d.Arr("messages");
            Assert.Equal(2, msgs.Count);
            Assert.Equal("out", msgs[0].Str("dir"));
            Assert.Equal(8L, msgs[1].Num("id"));
        }

        /// <summary>
        /// Each case is either broken JSON or valid JSON whose top level is not an object, such as
        /// an HTML error page from a proxy. Every one of them must parse to an empty object rather
        /// than throw.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\":\"open")]
        [InlineData("[1,2]")]
        [InlineData("\"text\"")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{\"a\":tru}")]
        [InlineData("<html>502 Bad Gateway</html>")]
        public void BadOrNonObjectInputGivesAnEmptyObject(string text)
        {
            Assert.Empty(Json.Parse(text));
        }

        [Fact]
        public void StringifyRoundTripsRequestBodies()
        {
            var body = new Dictionary<string, object>
            {
                { "body", "line1\nline2 \"quoted\" \\ \t\u0001" },
                { "id", 1234567L },
                { "rate", 0.1 },
                { "attach_sysinfo", true },
                { "none", null },
                { "sysinfo", new Dictionary<string, object> { { "cpu", "x" } } },
                { "list", new List<object> { 1, "two" } },
            };
            string s = Json.Stringify(body);
            Assert.Contains("\"id\":1234567,", s);
            Assert.Contains("\"rate\":0.1,", s);
            Assert.Contains("\\u0001", s);
            var back = Json.Parse(s);
            Assert.Equal(body["body"], back.Str("body"));
            Assert.Equal(1234567L, back.Num("id"));
            Assert.True(back.Bool("attach_sysinfo"));
            // The indexer would throw on a missing key, so this passing shows that the key
            // survives with a null value.
            Assert.Null(back["none"]);
            Assert.Equal("x", back.Obj("sysinfo").Str("cpu"));
            // Numbers inside a parsed list come back as doubles, so the int 1 returns as 1.0.
            Assert.Equal(new List<object> { 1.0, "two" }, (List<object>)back["list"]);
        }

        [Fact]
        public void LookupHelpersFollowTheirDocumentedRules()
        {
            var d = Json.Parse("{\"t\":\"true\",\"one\":1,\"yes\":true,\"pos\":2.9,\"neg\":-2.9,\"s\":\"17\",\"junk\":\"x\",\"arr\":[1],\"obj\":{},\"dup\":1,\"dup\":2}");
            // Bool is true only for a JSON true, never for the string "true" or the number 1. Num
            // truncates toward zero, so 2.9 gives 2 and -2.9 gives -2. It parses numeric strings
            // and gives 0 for anything else. For a duplicated key the last value wins.
            Assert.False(d.Bool("t"));
            Assert.False(d.Bool("one"));
            Assert.False(d.Bool("missing"));
            Assert.True(d.Bool("yes"));
            Assert.Equal(2L, d.Num("pos"));
            Assert.Equal(-2L, d.Num("neg"));
            Assert.Equal(17L, d.Num("s"));
            Assert.Equal(0L, d.Num("junk"));
            Assert.Equal(0L, d.Num("missing"));
            Assert.Equal(2L, d.Num("dup"));
            Assert.Equal("2.9", d.Str("pos"));
            Assert.Equal("true", d.Str("yes"));
            Assert.Null(d.Obj("missing"));
            Assert.Null(d.Obj("arr"));
            Assert.NotNull(d.Obj("obj"));
            Assert.Empty(d.Arr("obj"));
            Assert.Empty(d.Arr("arr"));
            // Arr gives an empty list even when called on a null dictionary.
            Assert.Empty(((Dictionary<string, object>)null).Arr("x"));
        }
    }
}
