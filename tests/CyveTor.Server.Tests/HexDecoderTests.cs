/*
 * Checks that each pair of hex digits makes one byte in either letter case, that null gives null,
 * and that non-hex characters throw.
 */
namespace CyveTor.Server.Tests;

public class HexDecoderTests
{
  [Fact]
  public void DecodesTwoDigitsToAByte_AndRefusesOtherCharacters()
  {
    Assert.Equal(new byte[] { 0x00, 0xff, 0x1a, 0xB0 }, HexDecoder.Decode("00fF1ab0"));
    Assert.Null(HexDecoder.Decode(null!));
    Assert.Throws<ArgumentException>(() => HexDecoder.Decode("0G"));
  }
}
