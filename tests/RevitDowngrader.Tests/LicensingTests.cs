/*
 * Tests Licensing.Parse against keys signed with key pairs the test makes itself, covering one
 * valid key and four kinds of refusal.
 */
using System;
using System.Security.Cryptography;
using RevitDowngrader.Shared;
using Xunit;

namespace RevitDowngrader.Tests
{
    /// <summary>Отказы ключу — с парой ключей, которую делает сам тест; ключ не сохраняется как лицензия.</summary>
    public class LicensingTests
    {
        [Fact]
        public void Parse_RefusesMalformedBadlySignedForeignAndExpiredKeys()
        {
            string priv, pub, otherPriv;
            // One 2048-bit pair signs the good keys; the public half is what Parse checks against.
            using (var rsa = new RSACryptoServiceProvider(2048)) { priv = rsa.ToXmlString(true); pub = rsa.ToXmlString(false); }
            // A second pair's private key gives correctly formed keys with a signature the first
            // public key rejects.
            using (var rsa = new RSACryptoServiceProvider(2048)) otherPriv = rsa.ToXmlString(true);
            const string machine = "RDG-1111-2222-3333-4444";
            string Key(string m, DateTime expires, string key = null)
                => Licensing.Sign(Licensing.Payload("7", "ООО Тест", m, DateTime.Today.AddDays(-10), expires), key ?? priv);

            // The machine code is passed lower-cased and padded with spaces, yet the key is
            // accepted, so the comparison must ignore case and surrounding blanks.
            var ok = Licensing.Parse(Key(machine, DateTime.Today), pub, " rdg-1111-2222-3333-4444 ");
            Assert.True(ok.Valid, ok.Error);
            Assert.Equal(("7", "ООО Тест"), (ok.Id, ok.Customer));

            Assert.Equal("неверный формат ключа", Licensing.Parse("abc", pub, machine).Error);
            Assert.StartsWith("ключ повреждён", Licensing.Parse(Key(machine, DateTime.Today, otherPriv), pub, machine).Error);
            Assert.Equal("ключ выдан для другого компьютера", Licensing.Parse(Key("RDG-9999-2222-3333-4444", DateTime.Today), pub, machine).Error);
            // A key that expires today was accepted above, while one that expired yesterday is
            // refused.
            var expired = Licensing.Parse(Key(machine, DateTime.Today.AddDays(-1)), pub, machine);
            Assert.False(expired.Valid);
            Assert.StartsWith("срок лицензии истёк", expired.Error);
        }
    }
}
