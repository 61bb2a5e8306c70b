using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;
using Wrapper = PGPWrapper.PGPWrapper;

// Two key pairs, made once: A written binary, B ASCII-armored; and files holding both.
public class KeyPairs : IDisposable
{
    public const string PassA = "pass A", PassB = "pass B";
    public readonly string Dir = Directory.CreateTempSubdirectory("pgpwrapper").FullName;

    public KeyPairs()
    {
        Wrapper.GenerateKeys(PassA, "Alice <alice@example.org>", Path("a.pub"), Path("a.sec"));
        Wrapper.GenerateKeys(PassB, "Bob <bob@example.org>", Path("b.pub"), Path("b.sec"), true);
        Wrapper.AddPublicKeyRings(Path("a.pub"), Path("b.pub"), Path("ab.pub"));
        Wrapper.AddSecretKeyRings(Path("a.sec"), Path("b.sec"), Path("ab.sec"));
        File.WriteAllText(Path("plain.txt"), "some text to keep secret\n");
    }

    public string Path(string name) => System.IO.Path.Combine(Dir, name);
    public string IdA => Wrapper.GetPublicIDs(Path("a.pub")).Single();
    public string IdB => Wrapper.GetPublicIDs(Path("b.pub")).Single();

    public void Dispose() => Directory.Delete(Dir, true);
}

public class PGPWrapperTests : IClassFixture<KeyPairs>
{
    readonly KeyPairs k;
    public PGPWrapperTests(KeyPairs keyPairs) => k = keyPairs;

    string Decrypted(string encrypted, string pass, string secretKey)
    {
        Wrapper.Decrypt(pass, k.Path(encrypted), k.Path(secretKey), k.Path(encrypted + ".out"));
        return File.ReadAllText(k.Path(encrypted + ".out"));
    }

    static long RecipientKeyId(string encryptedPath)
    {
        using (Stream input = PgpUtilities.GetDecoderStream(File.OpenRead(encryptedPath)))
        {
            var list = (PgpEncryptedDataList)new PgpObjectFactory(input).NextPgpObject();
            return list.GetEncryptedDataObjects().Cast<PgpPublicKeyEncryptedData>().Single().KeyId;
        }
    }

    [Fact]
    public void GenerateKeys_WritesBinaryAndArmoredPairs()
    {
        Assert.DoesNotContain("-----BEGIN PGP", File.ReadAllText(k.Path("a.pub")));
        Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK", File.ReadAllText(k.Path("b.pub")));
        Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK", File.ReadAllText(k.Path("b.sec")));
        Assert.Equal(k.IdA, Wrapper.GetSecretIDs(k.Path("a.sec")).Single());
        Assert.Equal(k.IdB, Wrapper.GetSecretIDs(k.Path("b.sec")).Single());
    }

    [Fact]
    public void GenerateKeys_OverExistingFiles_ReplacesThem()
    {
        string pub = k.Path("again.pub"), sec = k.Path("again.sec");
        Wrapper.GenerateKeys("again", "Again", pub, sec, true);
        Wrapper.GenerateKeys("again", "Again", pub, sec);

        Wrapper.Encrypt(pub, k.Path("plain.txt"), k.Path("again.pgp"));
        Assert.Equal(File.ReadAllText(k.Path("plain.txt")), Decrypted("again.pgp", "again", "again.sec"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EncryptThenDecrypt_GivesBackTheSameBytes(bool withId)
    {
        string encrypted = "plain" + withId + ".pgp";
        Wrapper.Encrypt(k.Path("b.pub"), k.Path("plain.txt"), k.Path(encrypted), withId ? k.IdB : "");

        Assert.Equal(long.Parse(k.IdB, System.Globalization.NumberStyles.HexNumber), RecipientKeyId(k.Path(encrypted)));
        Assert.Equal(File.ReadAllText(k.Path("plain.txt")), Decrypted(encrypted, KeyPairs.PassB, "b.sec"));
    }

    [Fact]
    public void EncryptWithSignature_ThenDecrypt()
    {
        Wrapper.EncryptWithSignature(KeyPairs.PassA, k.Path("b.pub"), k.Path("a.sec"), k.Path("plain.txt"), k.Path("signed.pgp"));

        Assert.Equal(File.ReadAllText(k.Path("plain.txt")), Decrypted("signed.pgp", KeyPairs.PassB, "b.sec"));

        // The signature verifies with A's signing key, names that key's algorithm and is not made with SHA-1.
        using (Stream input = PgpUtilities.GetDecoderStream(File.OpenRead(k.Path("signed.pgp"))))
        using (Stream secret = PgpUtilities.GetDecoderStream(File.OpenRead(k.Path("b.sec"))))
        using (Stream signerKeys = File.OpenRead(k.Path("a.pub")))
        {
            var data = ((PgpEncryptedDataList)new PgpObjectFactory(input).NextPgpObject()).GetEncryptedDataObjects().Cast<PgpPublicKeyEncryptedData>().Single();
            var key = new PgpSecretKeyRingBundle(secret).GetSecretKey(data.KeyId).ExtractPrivateKey(KeyPairs.PassB.ToCharArray());
            var compressed = (PgpCompressedData)new PgpObjectFactory(data.GetDataStream(key)).NextPgpObject();
            var objects = new PgpObjectFactory(compressed.GetDataStream());
            var onePass = ((PgpOnePassSignatureList)objects.NextPgpObject())[0];
            var signer = new PgpPublicKeyRingBundle(signerKeys).GetPublicKey(onePass.KeyId);
            onePass.InitVerify(signer);
            byte[] literal = Org.BouncyCastle.Utilities.IO.Streams.ReadAll(((PgpLiteralData)objects.NextPgpObject()).GetInputStream());
            onePass.Update(literal);
            var signature = ((PgpSignatureList)objects.NextPgpObject())[0];

            Assert.True(onePass.Verify(signature));
            Assert.Equal(signer.Algorithm, signature.KeyAlgorithm);
            Assert.Equal(Org.BouncyCastle.Bcpg.HashAlgorithmTag.Sha256, signature.HashAlgorithm);
        }
    }

    [Fact]
    public void IdsAndIdentities_NameTheSubkeyAndTheIdentity()
    {
        foreach (var listed in new[] { Wrapper.GetPublicIdsAndIdentities(k.Path("b.pub")), Wrapper.GetSecretIdsAndIdentities(k.Path("b.sec")) })
        {
            Assert.Equal(k.IdB, listed.Single().ID);
            Assert.Equal("Bob <bob@example.org>", listed.Single().Identity);
        }
    }

    [Fact]
    public void GetKeyById_FindsTheSubkey()
    {
        Assert.Equal(k.IdB, Wrapper.GetPublicKey(k.IdB, k.Path("ab.pub")).KeyId.ToString("X"));
        Assert.Equal(k.IdB, Wrapper.GetSecretKey(k.IdB, k.Path("ab.sec")).KeyId.ToString("X"));
    }

    [Fact]
    public void AddKeyRings_WritesBothPairs()
    {
        Assert.Equal(new[] { k.IdA, k.IdB }.OrderBy(id => id), Wrapper.GetPublicIDs(k.Path("ab.pub")).OrderBy(id => id));
        Assert.Equal(new[] { k.IdA, k.IdB }.OrderBy(id => id), Wrapper.GetSecretIDs(k.Path("ab.sec")).OrderBy(id => id));
    }

    [Fact]
    public void RemoveKey_DropsItFromTheWrittenFile()
    {
        Assert.True(Wrapper.RemovePublicKey(k.IdA, k.Path("ab.pub"), k.Path("b-only.pub")));
        Assert.True(Wrapper.RemoveSecretKey(k.IdA, k.Path("ab.sec"), k.Path("b-only.sec")));

        Assert.Equal(new[] { k.IdB }, Wrapper.GetPublicIDs(k.Path("b-only.pub")));
        Assert.Equal(new[] { k.IdB }, Wrapper.GetSecretIDs(k.Path("b-only.sec")));
    }

    [Fact]
    public void EncryptAndDecrypt_RefuseWrongKeys()
    {
        Assert.Throws<Exception>(() => Wrapper.Encrypt(k.Path("b.pub"), k.Path("plain.txt"), k.Path("x.pgp"), k.IdA));

        Wrapper.Encrypt(k.Path("b.pub"), k.Path("plain.txt"), k.Path("forB.pgp"));
        Assert.Throws<ArgumentException>(() => Decrypted("forB.pgp", KeyPairs.PassA, "a.sec"));
        Assert.ThrowsAny<PgpException>(() => Decrypted("forB.pgp", KeyPairs.PassA, "b.sec"));
    }

    [Fact]
    public void RemoveAndAdd_RefuseSamePathAndExistingKeys()
    {
        var samePath = Assert.Throws<Exception>(() => Wrapper.RemovePublicKey(k.IdA, k.Path("ab.pub"), k.Path("ab.pub")));
        Assert.EndsWith(k.Path("ab.pub"), samePath.Message);
        Assert.Throws<Exception>(() => Wrapper.RemoveSecretKey(k.IdA, k.Path("ab.sec"), k.Path("ab.sec")));

        Assert.Throws<Exception>(() => Wrapper.AddPublicKeyRings(k.Path("ab.pub"), k.Path("a.pub"), k.Path("x.pub")));
        var existing = Assert.Throws<Exception>(() => Wrapper.AddSecretKeyRings(k.Path("ab.sec"), k.Path("b.sec"), k.Path("x.sec")));
        Assert.Matches(@"\S: -?\d+$", existing.Message);
    }
}
