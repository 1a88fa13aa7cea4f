using Valnovo.Util.String;
using Xunit;

namespace Connector.Tests
{
    public class CodecTests
    {
        [Fact]
        public void ListCodecEncodesAndDecodesWithEscapesAndNull()
        {
            var codec = new ListCodec(',', '\\', '#');
            string encoded = codec.EncodeList("a,b", null, "#", "c\\d");
            Assert.Equal("a\\,b,#,\\#,c\\\\d", encoded);
            Assert.Equal(new[] { "a,b", null, "#", "c\\d" }, codec.DecodeList(encoded));
        }
    }
}
