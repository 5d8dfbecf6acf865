using System.Collections.Generic;
using InstUniPacker;
using Xunit;

namespace SupportLib.Tests
{
    public class RsaUniPackerTests
    {
        private static string[] NewPair()
        {
            // The same separator GenKeysPair writes: [0] is private, [1] public.
            return new RsaUniPacker().GenKeysPair().Split(new[] { "\n\r" }, System.StringSplitOptions.None);
        }

        [Fact]
        public void PacketOpensInThePeerSignedOnlyFromAPeerKey()
        {
            string[] a = NewPair(), b = NewPair(), stranger = NewPair();
            var packerA = new RsaUniPacker(a[0], new List<string> { b[1] });
            var packerB = new RsaUniPacker(b[0], new List<string> { a[1] });
            // The stranger encrypts for B but is not in B's peer list.
            var packerStranger = new RsaUniPacker(stranger[0], new List<string> { b[1] });

            RsaUniPackerResult fromPeer = packerB.DecryptData(packerA.EncryptData("привет"));
            Assert.False(fromPeer.IsErrorDecryption);
            Assert.True(fromPeer.IsSigned);
            Assert.Equal("привет", fromPeer.DecriptionResult);

            RsaUniPackerResult fromStranger = packerB.DecryptData(packerStranger.EncryptData("hello"));
            Assert.False(fromStranger.IsErrorDecryption);
            // It opens because it was encrypted to B, but the signing key isn't one B trusts.
            Assert.False(fromStranger.IsSigned);
            Assert.Equal("hello", fromStranger.DecriptionResult);

            // The first length prefix claims more bytes than follow.
            Assert.True(packerB.DecryptData(new byte[] { 1, 2, 3, 4, 5 }).IsErrorDecryption);
            // A packet for another peer doesn't open with this key.
            Assert.True(packerA.DecryptData(packerStranger.EncryptData("hello")).IsErrorDecryption);
        }
    }
}
