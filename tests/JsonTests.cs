/*
 * Checks JSON.JsonDecode on one text holding every kind of value and escape, a
 * JsonEncode-then-JsonDecode round trip, and a set of malformed inputs that must each give null.
 */
using System.Collections;
using K7JSONParser;
using Xunit;

namespace Tests
{
    public class JsonTests
    {
        [Fact]
        public void DecodesNestedObjectsArraysAndEscapes()
        {
            Hashtable htData = (Hashtable)JSON.JsonDecode(" {\"sts\":1,\"neg\":-42,\"big\":1797189146,\"f\":2.5e1,\"ok\":true,\"no\":false,\"none\":null,"
                + "\"txt\":\"a\\\"b\\\\c\\/d\\b\\f\\n\\r\\t\\u00e9\",\"pkgs\":[{\"pkgid\":\"p1\"},[],{}]} ");

            // The parser boxes integers as long, so they are compared through ToString.
            Assert.Equal("1", htData["sts"].ToString());
            Assert.Equal("-42", htData["neg"].ToString());
            Assert.Equal(1797189146L, long.Parse(htData["big"].ToString()));
            // 2.5e1 fails the long parse and arrives as the double 25.0.
            Assert.Equal(25.0, htData["f"]);
            Assert.Equal(true, htData["ok"]);
            Assert.Equal(false, htData["no"]);
            Assert.True(htData.ContainsKey("none") && htData["none"] == null);
            Assert.Equal("a\"b\\c/d\b\f\n\r\t\u00e9", htData["txt"]);
            ArrayList alPackages = (ArrayList)htData["pkgs"];
            Assert.Equal("p1", ((Hashtable)alPackages[0])["pkgid"]);
            Assert.Empty((ArrayList)alPackages[1]);
            Assert.Empty((Hashtable)alPackages[2]);
        }

        [Fact]
        public void EncodeThenDecodeGivesTheSameValues()
        {
            Hashtable htUpdate = new Hashtable();
            htUpdate["url"] = "http://host/a \"b\"\\\n\u0001";
            htUpdate["list"] = new ArrayList { 1, 9000000000L, 0.1, true, null, new Hashtable(), new ArrayList() };
            Hashtable htPolicy = new Hashtable();
            htPolicy["update"] = htUpdate;

            Hashtable htBack = (Hashtable)JSON.JsonDecode(JSON.JsonEncode(htPolicy));

            Hashtable htUpdateBack = (Hashtable)htBack["update"];
            Assert.Equal(htUpdate["url"], htUpdateBack["url"]);
            ArrayList alBack = (ArrayList)htUpdateBack["list"];
            // The int 1 comes back as 1L because every integer decodes to long; 0.1 survives
            // because doubles are written with the "R" format.
            Assert.Equal(new object[] { 1L, 9000000000L, 0.1, true, null }, alBack.GetRange(0, 5).ToArray());
            Assert.Empty((Hashtable)alBack[5]);
            Assert.Empty((ArrayList)alBack[6]);
        }

        /// <summary>
        /// Each input fails a different check: nothing to read, text ending inside an object, a
        /// trailing comma, a missing comma, an unquoted name, an unknown escape, a cut-off literal,
        /// text after the value, a sign without digits.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"ver\":3")]
        [InlineData("{\"ver\":3,}")]
        [InlineData("[1 2]")]
        [InlineData("{ver:3}")]
        [InlineData("\"\\x\"")]
        [InlineData("tru")]
        [InlineData("{} x")]
        [InlineData("-")]
        public void InvalidTextGivesNull(string json)
        {
            Assert.Null(JSON.JsonDecode(json));
        }
    }
}
