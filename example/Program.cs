using System;
using System.IO;
using Wrapper = PGPWrapper.PGPWrapper;

// Usage: Example <file to encrypt> [key folder]
// Generates a key pair into the folder, encrypts the file, decrypts it again and prints where each part is.
class Program
{
    static void Main(string[] args)
    {
        string input = args[0];
        string folder = args.Length > 1 ? args[1] : "keys";
        const string passPhrase = "example passphrase";
        Directory.CreateDirectory(folder);
        string publicKey = Path.Combine(folder, "pub.asc"), privateKey = Path.Combine(folder, "priv.asc");

        Wrapper.GenerateKeys(passPhrase, "Example <example@example.org>", publicKey, privateKey, true);
        Wrapper.Encrypt(publicKey, input, input + ".pgp");
        Wrapper.Decrypt(passPhrase, input + ".pgp", privateKey, input + ".decrypted");

        foreach (var key in Wrapper.GetPublicIdsAndIdentities(publicKey))
            Console.WriteLine($"key {key.ID}: {key.Identity}");
        Console.WriteLine($"encrypted: {input}.pgp");
        Console.WriteLine($"decrypted: {input}.decrypted");
    }
}
