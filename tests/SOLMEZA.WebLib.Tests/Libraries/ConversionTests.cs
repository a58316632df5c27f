using System;
using Valtania;
using Valtania.Encode;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Libraries
{
    public class ConversionTests
    {
        public enum Color { Red = 1, Green = 2 }

        [Fact]
        public void TransformConvertsDatabaseValues()
        {
            Assert.Equal("", Transform.To<string>(DBNull.Value));
            Assert.Equal(0, Transform.To<int>(DBNull.Value));
            Assert.Equal(7, Transform.To<int>(7.0m));
            Assert.Equal(3u, Transform.To<uint>(3));
            Assert.True(Transform.To<bool>("Yes"));
            Assert.False(Transform.To<bool>("off"));
            Assert.True(Transform.To<bool>(1));
            Assert.Equal(Color.Green, Transform.To<Color>("Green"));
            Assert.Equal(Color.Red, Transform.To<Color>(1));
            Assert.Equal(DateTime.MinValue, Transform.To<DateTime>(DBNull.Value));
            Assert.Null(Transform.To<DateTime?>(DBNull.Value));
            Guid g = Guid.NewGuid();
            Assert.Equal(g, Transform.To<Guid?>(g.ToString()));
            Assert.Throws<Transform.Failed>(() => Transform.To<Version>("1.2"));
        }

        [Fact]
        public void HexCodecRoundTripsAndRejectsOddLength()
        {
            Assert.Equal("00AB10FF", HexCodec.HexEncode(new byte[] { 0x00, 0xAB, 0x10, 0xFF }));
            Assert.Equal(new byte[] { 0x00, 0xAB, 0x10, 0xFF }, HexCodec.HexDecode("00ab10FF"));
            Assert.Throws<ArgumentOutOfRangeException>(() => HexCodec.HexDecode("ABC"));
        }
    }
}
