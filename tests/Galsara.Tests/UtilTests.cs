/*
 * Checks Util's checksum, which appends a sum in hex, and checksum_OK, which accepts a good
 * acknowledgement and refuses bad ones.
 */
using Xunit;

namespace Galsara.Tests
{
	public class UtilTests
	{
		Util util = new Util();

		[Fact]
		public void ChecksumAppendsTheByteSumInHex()
		{
			// 'A' is 0x41 and 'B' is 0x42, so the sum is 0x83.
			Assert.Equal("AB83", util.checksum("AB"));
		}

		[Fact]
		public void ChecksumOkGivesTheBodyOfAGoodReply()
		{
			string body;
			Assert.True(util.checksum_OK("A" + util.checksum("0A1B"), out body));
			Assert.Equal("0A1B", body);
		}

		[Theory]
		[InlineData("AAB84")]	// wrong checksum
		[InlineData("AZ5a")]	// lowercase checksum of "Z"
		[InlineData("NAB83")]	// not an acknowledgement
		[InlineData("A0")]	// too short
		public void ChecksumOkRefusesABadReply(string reply)
		{
			string body;
			Assert.False(util.checksum_OK(reply, out body));
		}
	}
}
