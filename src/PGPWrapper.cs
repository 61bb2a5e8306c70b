/*
 * Wraps BouncyCastle OpenPGP to create an RSA key pair, encrypt a file to a public key with or
 * without a signature, decrypt it with a secret key, and list, look up, remove or merge keys held
 * in key files. Each path-taking overload only opens or creates the files and passes streams to
 * its stream-taking twin, which does the work. Encryption nests three packet layers, encrypted
 * then compressed then literal, and the signing variant adds a one-pass header before and a
 * signature after the literal data inside the compressed layer. Decrypt unwraps those same layers
 * in reverse. Subkey ids travel as uppercase hex strings made with ToString("X") and are parsed
 * back with NumberStyles.HexNumber; master keys are skipped by every id listing, lookup and
 * removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;

namespace PGPWrapper
{
    public partial class PGPWrapper
    {
        /// <summary>
        /// 0x10000 is 65536 bytes. It serves as the partial-packet buffer handed to the
        /// encrypted-data generator and as the chunk size when plaintext is copied in WriteOutput
        /// and WriteOutputAndSign.
        /// </summary>
        const int BufferSize = 0x10000;

        /// <summary>
        /// FileInfo.Create creates or truncates both files before any key is made. The nested
        /// usings keep both open while the stream overload writes, and close them afterwards.
        /// </summary>
        public static void GenerateKeys(string passPhrase, string identity, string publicKeyOutputPath, string privateKeyOutputPath, bool armor_base64_PEM_file = false)
        {
            // The catch rethrows with a bare throw, so callers receive the original exception
            // unchanged.
            try
            {
                using (Stream publicOut = new FileInfo(publicKeyOutputPath).Create())
                {
                    using (Stream privateOut = new FileInfo(privateKeyOutputPath).Create())
                    {
                        GenerateKeys(passPhrase, identity, publicOut, privateOut, armor_base64_PEM_file);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The public and secret rings are both taken from one PgpKeyRingGenerator, so they
        /// describe the same master key and subkey. Output is binary OpenPGP packets by default, or
        /// ASCII armor when the flag is set; either form is accepted later, because every reader
        /// here goes through PgpUtilities.GetDecoderStream.
        /// </summary>
        public static void GenerateKeys(string passPhrase, string identity, Stream publicOut, Stream privateOut, bool armor_base64_PEM_file = false)
        {
            try
            {
                //Pgp key ring generator (https://stackoverflow.com/questions/28307143/generating-rsa-key-with-bouncycastle)
                PgpKeyRingGenerator pgpKeyRingGenerator = generateKeyRingGenerator(identity, passPhrase);

                // Generate public key
                PgpPublicKeyRing pubKeyRing = pgpKeyRingGenerator.GeneratePublicKeyRing();

                // Generate private key (secret)
                PgpSecretKeyRing privateKeyRing = pgpKeyRingGenerator.GenerateSecretKeyRing();

                // End encoding the files
                // https://bouncy-castle.1462172.n4.nabble.com/PGP-key-binary-or-ascii-armored-td2275217.html
                // https://github.com/bcgit/bc-java/blob/master/pg/src/test/java/org/bouncycastle/openpgp/test/PGPKeyRingGenerationTest.java
                // https://github.com/PHPMailer/PHPMailer/issues/1475
                if(armor_base64_PEM_file)
                {
                    // Disposing an ArmoredOutputStream is what writes the closing armor line, so
                    // both Encode calls must run inside this using block and not after it.
                    using (ArmoredOutputStream keysStreamArmored = new ArmoredOutputStream(publicOut))       // pub.gpg
                    using (ArmoredOutputStream secretStreamArmored = new ArmoredOutputStream(privateOut))   // priv.gpg
                    {
                        privateKeyRing.Encode(secretStreamArmored);
                        pubKeyRing.Encode(keysStreamArmored);
                    }
                }
                else
                {
                    // Binary mode writes the raw packet bytes straight into the caller's streams,
                    // with no armor header or footer.
                    privateKeyRing.Encode(privateOut);
                    pubKeyRing.Encode(publicOut); 
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// idToUse is an optional hex subkey id. Left empty, the first encryption-capable key found
        /// is used instead; see the stream overload for the matching rules.
        /// </summary>
        public static void Encrypt(string publicKeyPath, string inputFileTobeEncryptedPath, string outputFileEncryptPath, string idToUse = "")
        {
            try
            {                
                using (Stream publicKey = File.OpenRead(publicKeyPath))
                {
                    // A FileInfo is passed on, not a stream, because the literal-data generator
                    // takes the file's name, length and last-write time from it.
                    FileInfo unencryptedFileInfo = new FileInfo(inputFileTobeEncryptedPath);                    
                    using (Stream outputStream = File.Create(outputFileEncryptPath))
                    {
                        Encrypt(publicKey, unencryptedFileInfo, outputStream, idToUse);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Picks one recipient key, then streams the file through literal, compression and
        /// encryption layers into outputStream. With an empty id, each ring is asked for its first
        /// key whose IsEncryptionKey is true. With an id, only a subkey whose KeyId equals the
        /// parsed value is taken, so giving a master key's id ends in the no-key exception. Rings
        /// are visited in bundle order and the first hit wins.
        /// </summary>
        public static void Encrypt(Stream keyInPublic, FileInfo unencryptedFileInfo, Stream outputStream, string idToUse = "")
        {
            try
            {               
                // GetDecoderStream detects ASCII armor and strips it, so armored and binary key
                // files both work here.
                using (Stream publicKeyRingBundleStream = PgpUtilities.GetDecoderStream(keyInPublic))
                {
                    PgpPublicKeyRingBundle pgpPub = new PgpPublicKeyRingBundle(publicKeyRingBundleStream);
                    // Read the public key
                    PgpPublicKey pgpPubKey = null;                    
                    foreach (PgpPublicKeyRing keyRing in pgpPub.GetKeyRings())
                    {
                        if (idToUse == "")
                            pgpPubKey = keyRing.GetPublicKeys().Cast<PgpPublicKey>().Where(k => k.IsEncryptionKey).FirstOrDefault();
                        else
                        {
                            // The hex string is parsed again for every ring. Example: "1A2B"
                            // parses to 6699. Sixteen digits with the top bit set, such as
                            // "FFFFFFFFFFFFFFFF", parse to a negative long (here -1), which
                            // matches the negative KeyId that ToString("X") printed. Text that is
                            // not hex throws a FormatException.
                            long id = long.Parse(idToUse, System.Globalization.NumberStyles.HexNumber);
                            foreach (var keyObj in keyRing.GetPublicKeys())
                            {
                                if (keyObj is PgpPublicKey key)
                                {
                                    if(key.IsMasterKey == false && key.KeyId == id)
                                    {
                                        pgpPubKey = key;
                                        break;
                                    }
                                }
                            }
                        }
                                                    
                       // Stopping at the first ring that yields a key matters. In the empty-id
                       // branch a later ring with no encryption key would set pgpPubKey back to
                       // null through FirstOrDefault.
                       if(pgpPubKey != null)
                            break;
                    }

                    if (pgpPubKey == null)
                    {
                        throw new Exception(Properties.Resources.NoPublicKeyFound);
                    }

                    // The session key is AES-256. The true argument adds an integrity-protection
                    // packet that Decrypt later checks with Verify, and SecureRandom supplies the
                    // random session key.
                    PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
                    {
                        // Registers the recipient; the session key is encrypted to this public key
                        // inside the output.
                        encryptedDataGenerator.AddMethod(pgpPubKey);
                        // Passing a buffer makes the generator write partial-length packets, so
                        // output can be streamed without knowing the final size. The nested usings
                        // close from the inside out: literal, then compressed, then encrypted.
                        // Each layer is finished before its outer layer writes its own trailer.
                        using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[BufferSize]))
                        {
                            // Everything written to compressedOut is Zip-compressed before it
                            // reaches the encryption layer.
                            using (Stream compressedOut = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(encryptedOut))
                            {
                                // The literal packet is marked binary, so bytes pass through with
                                // no line-ending conversion. Its header records the file name,
                                // length and modification time from unencryptedFileInfo.
                                using (Stream literalOut = new PgpLiteralDataGenerator().Open(compressedOut, PgpLiteralData.Binary, unencryptedFileInfo))
                                {
                                    using (FileStream inputFile = unencryptedFileInfo.OpenRead())
                                    {
                                        // Only literalOut receives the file bytes; they flow down
                                        // through compression and encryption by themselves.
                                        WriteOutput(compressedOut, literalOut, inputFile);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        

        /// <summary>
        /// Same file handling as the plain Encrypt path overload, plus a secret key file for
        /// signing; passPhrase unlocks that secret key.
        /// </summary>
        public static void EncryptWithSignature(string passPhrase, string publicKeyPath, string privateKeyPath, string inputFileTobeEncryptedPath, string outputFileEncryptPath)
        {
            try
            {
                using (Stream publicKey = File.OpenRead(publicKeyPath))
                {
                    using (Stream privateKey = File.OpenRead(privateKeyPath))
                    {
                        FileInfo unencryptedFileInfo = new FileInfo(inputFileTobeEncryptedPath);
                        using (Stream outputStream = File.Create(outputFileEncryptPath))
                        {
                            EncryptWithSignature(passPhrase, publicKey, privateKey, unencryptedFileInfo, outputStream);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Encrypts to the first encryption-capable public key, as Encrypt does with no id, and
        /// signs with the first signing-capable secret key. Each key is the first match in bundle
        /// order; no id can be chosen here. The signature is hashed over the literal bytes and
        /// written inside the compressed layer. The packet order is therefore one-pass signature
        /// header, literal data, then signature, which Decrypt recognises as the signed, compressed
        /// case.
        /// </summary>
        public static void EncryptWithSignature(string passPhrase, Stream keyInPublic, Stream keyInPrivate, FileInfo unencryptedFileInfo, Stream outputStream)
        {
            try
            {                
                using (Stream publicKeyRingBundleStream = PgpUtilities.GetDecoderStream(keyInPublic))
                {
                    PgpPublicKeyRingBundle pgpPub = new PgpPublicKeyRingBundle(publicKeyRingBundleStream);
                    // Read the public key
                    PgpPublicKey pgpPubKey = null;
                    foreach (PgpPublicKeyRing keyRing in pgpPub.GetKeyRings())
                    {
                        pgpPubKey = keyRing.GetPublicKeys().Cast<PgpPublicKey>().Where(k => k.IsEncryptionKey).FirstOrDefault();
                        if (pgpPubKey != null)
                            break;
                    }

                    if (pgpPubKey == null)
                    {
                        throw new Exception(Properties.Resources.NoPublicKeyFound);
                    }
                    // The secret key stream is read only after a recipient key was found, so a
                    // missing public key fails before the private key file is parsed.
                    using (Stream privateKeyRingBundleStream = PgpUtilities.GetDecoderStream(keyInPrivate))
                    {
                        PgpSecretKeyRingBundle pgpSec = new PgpSecretKeyRingBundle(privateKeyRingBundleStream);

                        // Read the private key
                        PgpSecretKey pgpSecKey = null;
                        foreach (PgpSecretKeyRing keyRing in pgpSec.GetKeyRings())
                        {
                            pgpSecKey = keyRing.GetSecretKeys().Cast<PgpSecretKey>().Where(k => k.IsSigningKey).FirstOrDefault();
                            if (pgpSecKey != null)
                                break;
                        }

                        

                        // ExtractPrivateKey decrypts the secret key material with the passphrase;
                        // a passphrase that does not match makes it throw.
                        PgpPrivateKey privateKey = pgpSecKey.ExtractPrivateKey(passPhrase.ToCharArray());
                        PgpEncryptedDataGenerator encryptedDataGenerator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, new SecureRandom());
                        {
                            encryptedDataGenerator.AddMethod(pgpPubKey);
                            using (Stream encryptedOut = encryptedDataGenerator.Open(outputStream, new byte[BufferSize]))
                            {
                                using (Stream compressedOut = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip).Open(encryptedOut))
                                {
                                    // Must run before the literal packet is opened, because it
                                    // writes the one-pass signature header into compressedOut, and
                                    // readers expect that header ahead of the data it covers.
                                    var signatureGenerator = InitSignatureGenerator(compressedOut, privateKey, pgpSecKey);

                                    // The literal packet is opened with the file's length taken
                                    // from FileInfo. Its header therefore states the full size,
                                    // and once that many bytes are written the packet is complete.
                                    // That is why WriteOutputAndSign can append the signature to
                                    // compressedOut while literalOut is still undisposed.
                                    using (Stream literalOut = new PgpLiteralDataGenerator().Open(compressedOut, PgpLiteralData.Binary, unencryptedFileInfo))
                                    {
                                        using(FileStream inputFile = unencryptedFileInfo.OpenRead())
                                        {
                                            // Copies the file and feeds every chunk to the
                                            // signature generator, then appends the finished
                                            // signature after the literal data.
                                            WriteOutputAndSign(compressedOut, literalOut, inputFile, signatureGenerator);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Opens both files and hands them to the stream overload; the output path is passed
        /// through as a path, because the stream overload creates that file itself.
        /// </summary>
        public static void Decrypt(string passPhrase, string encryptedFilePath, string privateKeyPath, string outputFile)
        {
            using (Stream encryptedFile = File.OpenRead(encryptedFilePath))
            {
                using (Stream privateKey = File.OpenRead(privateKeyPath))
                {
                    Decrypt(passPhrase, encryptedFile, privateKey, outputFile);
                }
            }
        }

        // Decrypt file using ID and not PubKey
        public static void Decrypt(string passPhrase, Stream inputStream, Stream privateKeyStream, string outputFile)
        {
            // Reads the encrypted-data list from the message and finds the first entry whose key
            // id has a secret key in the bundle. It unlocks that key with the passphrase,
            // decrypts, and writes the literal content to outputFile. Every secret key ring in
            // privateKeyStream is searched by key id, so both master and subkeys can match.
            try
            {
                PgpObjectFactory pgpF = null;
                PgpEncryptedDataList enc = null;
                PgpObject o = null;                                
                PgpPrivateKey privateKey = null;
                PgpPublicKeyEncryptedData encryptedData = null;                                
                PgpSecretKeyRingBundle pgpSec = null;

                // Both inputs go through GetDecoderStream, so armored and binary messages and key
                // files are all accepted.
                pgpF = new PgpObjectFactory(PgpUtilities.GetDecoderStream(inputStream));
                pgpSec = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(privateKeyStream));

                // factory
                if (pgpF != null)
                    o = pgpF.NextPgpObject();

                // If the first object is something else, such as a marker packet, the next object
                // is taken as the encrypted-data list. The cast throws InvalidCastException if
                // that is not one either.
                if (o is PgpEncryptedDataList)
                    enc = (PgpEncryptedDataList)o;
                else
                    enc = (PgpEncryptedDataList)pgpF.NextPgpObject();


                //find the secret key
                foreach (PgpPublicKeyEncryptedData pked in enc.GetEncryptedDataObjects())
                {
                    // FindSecretKey returns null only when the bundle has no key with this id. If
                    // a key is found but the passphrase does not unlock it, an exception leaves
                    // the loop instead of the next entry being tried.
                    privateKey = FindSecretKey(pgpSec, pked.KeyId, passPhrase.ToCharArray());

                    if(privateKey != null)
                    {
                        encryptedData = pked;
                        break;
                    }
                }

                if(privateKey == null)
                {
                    throw new ArgumentException(Properties.Resources.SecretKeyForMessageNotFound);
                }
                
                // GetDataStream uses the private key to recover the session key and returns the
                // decrypted packet stream, which is read with a fresh object factory.
                PgpObjectFactory pgpFact = new PgpObjectFactory(encryptedData.GetDataStream(privateKey));
                PgpObject message = pgpFact.NextPgpObject();


                // compressed message, optionally signed
                if (message is PgpCompressedData)
                {                    
                    // Compressed content is unpacked with another factory, whose first object is
                    // either a one-pass signature list or the literal data.
                    PgpCompressedData cData = (PgpCompressedData)message;
                    PgpObjectFactory pgpF1 = new PgpObjectFactory(cData.GetDataStream());

                    message = pgpF1.NextPgpObject();
                    // In the signed layout produced by EncryptWithSignature, the one-pass header
                    // is stepped over and only the literal packet that follows is written out. The
                    // trailing signature packet is not read.
                    if (message is PgpOnePassSignatureList)
                    {
                        message = pgpF1.NextPgpObject();
                        PgpLiteralData Ld = (PgpLiteralData)message;
                        // File.Create overwrites any existing file at outputFile.
                        using (Stream fout = File.Create(outputFile))
                        {
                            // PipeAll copies until the literal stream ends. Reading to the end is
                            // also what lets the integrity check further down run over the full
                            // plaintext.
                            Streams.PipeAll(Ld.GetInputStream(), fout);
                        }
                    }
                    else
                    {
                        PgpLiteralData Ld = (PgpLiteralData)message;
                        using (Stream fout = File.Create(outputFile))
                        {
                            Streams.PipeAll(Ld.GetInputStream(), fout);
                        }

                    }
                }
                else if (message is PgpLiteralData)
                {                    
                    // An uncompressed message whose first packet is literal data is written out
                    // directly.
                    PgpLiteralData ld = (PgpLiteralData)message;
                    using (Stream fOut = File.Create(outputFile))
                    {
                        Streams.PipeAll(ld.GetInputStream(), fOut);
                    }
                }
                else if (message is PgpOnePassSignatureList)
                {
                    // A signed message with no compression layer is rejected; only the compressed,
                    // signed layout is unwrapped.
                    throw new PgpException(Properties.Resources.EncryptedMessageContainsSignedMessage);
                }
                else
                {                    
                    throw new PgpException(Properties.Resources.MessageIsNotSimpleEncryptedFile);
                }
                // The integrity packet can only be checked after the whole decrypted stream has
                // been read, so this follows the copy. When Verify fails, the file just written is
                // deleted before the exception, so no unverified plaintext is left behind.
                // Messages without integrity protection skip the check.
                if (encryptedData.IsIntegrityProtected())
                {
                    if (!encryptedData.Verify())
                    {                        
                        File.Delete(outputFile);
                        throw new PgpException(Properties.Resources.MessageFailedIntegrityCheck);
                    }                    
                }                                
            }
            catch(PgpException)
            {
                throw;
            }
            
        }

        /// <summary>
        /// Opens the key file and returns the subkey ids that the stream overload lists.
        /// </summary>
        public static List<string> GetPublicIDs(string keyPath)
        {
            try
            {
                using (Stream keyInStream = File.OpenRead(keyPath))
                {
                    return GetPublicIDs(keyInStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
        

        // Gets the IDs of the keys in the given file
        public static List<string> GetPublicIDs(Stream keyPathStream)
        {
            try
            {
                // Collects the id of every non-master key in every ring, in bundle order, as
                // uppercase hex with no leading zeros. Example: KeyId 0x00AB12 becomes "AB12",
                // which long.Parse with HexNumber turns back into 43794. A negative KeyId prints
                // as all 16 digits. A ring that holds only a master key adds nothing, and an empty
                // bundle returns an empty list.
                List<string> IDs = new List<string>();
                PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {                    
                    PgpPublicKeyRing ring = keyObj as PgpPublicKeyRing;
                    if (ring != null)
                    {
                        foreach (object rKeyObj in ring.GetPublicKeys())
                        {
                            PgpPublicKey key = rKeyObj as PgpPublicKey;
                            if (key != null)
                            {
                                if(key.IsMasterKey == false)
                                    IDs.Add(key.KeyId.ToString("X"));
                            }
                        }
                    }
                }
                return IDs;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        /// <summary>
        /// Opens the key file and returns the stream overload's id and identity pairs.
        /// </summary>
        public static List<IDandIdentity> GetPublicIdsAndIdentities(string keyPath)
        {
            try
            {
                using (Stream keyInStream = File.OpenRead(keyPath))
                {
                    return GetPublicIdsAndIdentities(keyInStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        // Gets the IDs of the keys in the given file
        public static List<IDandIdentity> GetPublicIdsAndIdentities(Stream keyPathStream)
        {
            try
            {
                // Pairs each subkey id with the first user id of its ring's master key. identity
                // is reset to an empty string for each ring and set when the master key is met. It
                // relies on the master key coming before its subkeys in ring order, as in a
                // standard OpenPGP key ring. A master key with no user ids leaves the identity
                // empty.
                List<IDandIdentity> idsAndIdentities = new List<IDandIdentity>();
                PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {
                    if (keyObj is PgpPublicKeyRing ring)
                    {
                        string identity = "";
                        foreach (var rKeyObj in ring.GetPublicKeys())
                        {
                            if (rKeyObj is PgpPublicKey key)
                            {
                                if (key.IsMasterKey == true)
                                {
                                    foreach (var userId in key.GetUserIds())
                                    {
                                        // Only the first user id is kept; the break ignores any
                                        // others on the master key.
                                        identity = userId.ToString();
                                        break;
                                    }
                                }
                                else
                                {
                                    idsAndIdentities.Add(new IDandIdentity(key.KeyId.ToString("X"), identity));
                                }
                            }
                        }
                    }
                }
                return idsAndIdentities;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        /// <summary>
        /// Opens the key file and delegates; the file is closed when the stream overload returns.
        /// </summary>
        public static PgpPublicKey GetPublicKey(string ID, string keyPath)
        {
            try
            {
                using(Stream publicKeyStream = File.OpenRead(keyPath))
                {
                    return GetPublicKey(ID, publicKeyStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        /// <summary>
        /// Returns the first subkey, in bundle order, whose KeyId equals the parsed hex ID, or null
        /// when none matches. A master key's id is never matched, so it also yields null. An ID
        /// that is not hex throws a FormatException from long.Parse.
        /// </summary>
        public static PgpPublicKey GetPublicKey(string ID, Stream keyPathStream)
        {
            try
            {
                long longId = long.Parse(ID, System.Globalization.NumberStyles.HexNumber);
                PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {                    
                    PgpPublicKeyRing ring = keyObj as PgpPublicKeyRing;

                    if (ring != null)
                    {
                        foreach(object rKeyObj in ring.GetPublicKeys())
                        {
                            
                            PgpPublicKey key = rKeyObj as PgpPublicKey;
                            if (key != null)
                            {
                                if (key.IsMasterKey == false && key.KeyId == longId)
                                {
                                    return key;
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }



        /// <summary>
        /// Secret-key counterpart of GetPublicIDs for a key file path.
        /// </summary>
        public static List<string> GetSecretIDs(string keyPath)
        {
            try
            {
                using (Stream keyInStream = File.OpenRead(keyPath))
                {
                    return GetSecretIDs(keyInStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
        public static List<string> GetSecretIDs(Stream keyPathStream)
        {
            try
            {
                // Same listing as GetPublicIDs, over secret key rings: the non-master key ids,
                // uppercase hex, in bundle order. No passphrase is needed, because key ids are
                // readable without unlocking the keys.
                List<string> IDs = new List<string>();
                PgpSecretKeyRingBundle bundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {                    
                    PgpSecretKeyRing ring = keyObj as PgpSecretKeyRing;
                    if (ring != null)
                    {
                        foreach(object rkeyObj in ring.GetSecretKeys())
                        {
                            
                            PgpSecretKey key = rkeyObj as PgpSecretKey;
                            if(key != null)
                            {
                                if(key.IsMasterKey == false)
                                    IDs.Add(key.KeyId.ToString("X"));
                            }
                        }
                    }
                }
                return IDs;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        // Gets the IDs of the keys in the given file
        public static List<IDandIdentity> GetSecretIdsAndIdentities(string keyPath)
        {
            // Opens the secret key file and returns the stream overload's pairs.
            try
            {
                using (Stream keyInStream = File.OpenRead(keyPath))
                {
                    return GetSecretIdsAndIdentities(keyInStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
        
        // Gets the IDs of the keys in the given file
        public static List<IDandIdentity> GetSecretIdsAndIdentities(Stream keyPathStream)
        {
            try
            {
                // Same pairing as GetPublicIdsAndIdentities, but read from secret key rings, where
                // the master key's user ids come from the UserIds property. The identity is again
                // reset per ring and depends on the master key coming first.
                List<IDandIdentity> idsAndIdentities = new List<IDandIdentity>();
                PgpSecretKeyRingBundle bundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {
                    if (keyObj is PgpSecretKeyRing ring)
                    {
                        string identity = "";
                        foreach (var rKeyObj in ring.GetSecretKeys())
                        {
                            if (rKeyObj is PgpSecretKey key)
                            {
                                if (key.IsMasterKey == true)
                                {
                                    foreach (var userId in key.UserIds)
                                    {
                                        identity = userId.ToString();
                                        break;
                                    }
                                }
                                else
                                {
                                    idsAndIdentities.Add(new IDandIdentity(key.KeyId.ToString("X"), identity));
                                }
                            }
                        }
                    }
                }
                return idsAndIdentities;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        // Gets the private key for the given ID using the given key file
        public static PgpSecretKey GetSecretKey(string ID, string keyPath)
        {
            // Opens the secret key file and delegates to the stream overload.
            try
            {
                using (Stream privateKeyStream = File.OpenRead(keyPath))
                {
                    return GetSecretKey(ID, privateKeyStream);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        /// <summary>
        /// Returns the matching secret subkey still locked. A caller needs ExtractPrivateKey with
        /// the passphrase before it can decrypt or sign. It returns null when no subkey has the
        /// parsed id, including when the id belongs to a master key.
        /// </summary>
        public static PgpSecretKey GetSecretKey(string ID, Stream keyPathStream)
        {
            try
            {
                long longId = long.Parse(ID, System.Globalization.NumberStyles.HexNumber);
                PgpSecretKeyRingBundle bundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(keyPathStream));
                foreach (object keyObj in bundle.GetKeyRings())
                {                    
                    PgpSecretKeyRing ring = keyObj as PgpSecretKeyRing;
                    if (ring != null)
                    {
                        foreach (object rkeyObj in ring.GetSecretKeys())
                        {
                            
                            PgpSecretKey key = rkeyObj as PgpSecretKey;
                            if (key != null)
                            {
                                if (key.IsMasterKey == false && key.KeyId == longId)
                                {
                                    return key;
                                }
                            }
                        }
                    }
                }
                return null;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        public static bool RemovePublicKey(string ID, string keyInputPath, string keyOuptputPath)
        {
            // The two paths are compared as exact strings, and the check runs before any file is
            // opened.
            if (keyInputPath == keyOuptputPath)
            {
                throw new Exception(Properties.Resources.InputPathIsSameAsOutputPath + keyInputPath);
            }
            try
            {
                // removed records whether any ring lost a key; the output file is written only
                // when it is true.
                bool removed = false;
                List<PgpPublicKeyRing> ringsLeftArm = new List<PgpPublicKeyRing>();
                using (Stream input = File.OpenRead(keyInputPath))
                {
                    using (Stream publicKeyRingBundleStream = PgpUtilities.GetDecoderStream(input))
                    {
                        // Create the bundle
                        PgpPublicKeyRingBundle bundle = new PgpPublicKeyRingBundle(publicKeyRingBundleStream);

                        // Get the key
                        long longId = long.Parse(ID, System.Globalization.NumberStyles.HexNumber);
                        // Every ring is searched, so if several rings hold a subkey with this id,
                        // each ring loses its own match.
                        foreach (PgpPublicKeyRing ring in bundle.GetKeyRings())
                        {
                            // Get the rings
                            PgpPublicKey key = null;
                            foreach (object keyObj in ring.GetPublicKeys())
                            {
                                PgpPublicKey keyFromKeyObj = keyObj as PgpPublicKey;
                                if (keyFromKeyObj != null)
                                {
                                    if (keyFromKeyObj.IsMasterKey == false && keyFromKeyObj.KeyId == longId)
                                    {
                                        key = keyFromKeyObj;
                                        break;
                                    }
                                }
                            }

                            // Reappend well ones
                            if (key != null)
                            {
                                // Counts the keys left after removal. A ring that now holds only
                                // its master key is dropped from the output. Example: master plus
                                // one encryption subkey leaves a count of 1, so the whole ring is
                                // left out; master plus two subkeys leaves 2, so the shorter ring
                                // is kept.
                                PgpPublicKeyRing leftRing = PgpPublicKeyRing.RemovePublicKey(ring, key);
                                int i = 0;
                                foreach (object rKeyObj in leftRing.GetPublicKeys())
                                {
                                    i++;
                                }
                                // Atleast 1 is a master key                                
                                if (i > 1)
                                {
                                    ringsLeftArm.Add(leftRing);
                                }

                                removed = true;
                            }
                            else
                            {
                                // Rings without the id are carried over unchanged, keeping their
                                // bundle order.
                                ringsLeftArm.Add(ring);
                            }
                        }
                    }
                }


                // Encode the key rings if removed                
                if (removed)
                {
                    // The output bundle is built only from the kept rings. If every ring was
                    // dropped, the list is empty and an empty bundle is written.
                    PgpPublicKeyRingBundle pgpPublicBundle = new PgpPublicKeyRingBundle(ringsLeftArm);

                    // The input file is already closed here. FileMode.Create truncates or creates
                    // the output file.
                    using (Stream output = File.Open(keyOuptputPath, FileMode.Create))
                    {
                        pgpPublicBundle.Encode(output);
                    }
                    return true;
                }

                // Nothing matched, so no output file is created or touched.
                return false;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        public static bool RemoveSecretKey(string ID, string keyInputPath, string keyOuptputPath)
        {
            // Same exact-string path check as RemovePublicKey.
            if (keyInputPath == keyOuptputPath)
            {
                throw new Exception(Properties.Resources.InputPathIsSameAsOutputPath + keyInputPath);
            }
            try
            {
                List<PgpSecretKeyRing> ringsLeftSecArm = new List<PgpSecretKeyRing>();
                bool removed = false;

                using (Stream input = File.OpenRead(keyInputPath))
                {
                    // Mirrors RemovePublicKey over secret key rings. No passphrase is needed,
                    // because only ring structure changes and no key material is decrypted.
                    PgpSecretKeyRingBundle bundleSec = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input));
                    long longId = long.Parse(ID, System.Globalization.NumberStyles.HexNumber);
                    foreach (PgpSecretKeyRing ring in bundleSec.GetKeyRings())
                    {
                        // Get rings
                        PgpSecretKey key = null;
                        foreach (object keyObj in ring.GetSecretKeys())
                        {
                            PgpSecretKey keyFromKeyObj = keyObj as PgpSecretKey;
                            if (keyFromKeyObj != null)
                            {
                                if (keyFromKeyObj.IsMasterKey == false && keyFromKeyObj.KeyId == longId)
                                {
                                    key = keyFromKeyObj;
                                    break;
                                }
                            }
                        }

                        if (key != null)
                        {
                            // A ring reduced to its master key alone is dropped, exactly as in
                            // RemovePublicKey; the count of 1 check applies.
                            PgpSecretKeyRing leftRing = PgpSecretKeyRing.RemoveSecretKey(ring, key);
                            int i = 0;
                            foreach (object keyObj in leftRing.GetSecretKeys())
                            {
                                i++;        // If 1, means is the master key
                            }
                            if (i > 1)
                            {
                                ringsLeftSecArm.Add(leftRing);
                            }

                            removed = true;
                        }
                        else
                        {
                            ringsLeftSecArm.Add(ring);
                        }
                    }
                }

                // Encoding
                if (removed)
                {
                    // The output is written only when something was removed; false means no file
                    // was written.
                    PgpSecretKeyRingBundle leftBundleSec = new PgpSecretKeyRingBundle(ringsLeftSecArm);
                    using (Stream output = File.Open(keyOuptputPath, FileMode.Create))
                    {
                        leftBundleSec.Encode(output);
                    }

                    return true;
                }

                return false;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        public static void AddPublicKeyRings(string keyInputPathExisting, string keyInputPathToAdd, string keyOuptputPath)
        {
            try
            {
                // The result lists every existing ring first, then every new ring, in their bundle
                // orders.
                List<PgpPublicKeyRing> ringsLeftArm = new List<PgpPublicKeyRing>();
                PgpPublicKeyRingBundle bundle;
                using (Stream input = File.OpenRead(keyInputPathExisting))
                {
                    using (Stream publicKeyRingBundleStream = PgpUtilities.GetDecoderStream(input))
                    {
                        PgpPublicKeyRingBundle existingBundle = new PgpPublicKeyRingBundle(publicKeyRingBundleStream);

                        using (Stream inputNew = File.OpenRead(keyInputPathToAdd))
                        {
                            using (Stream publicKeyRingBundleStreamNew = PgpUtilities.GetDecoderStream(inputNew))
                            {
                                PgpPublicKeyRingBundle newBundle = new PgpPublicKeyRingBundle(publicKeyRingBundleStreamNew);

                                foreach (PgpPublicKeyRing existingRing in existingBundle.GetKeyRings())
                                {
                                    ringsLeftArm.Add(existingRing);
                                }

                                // Reappend well ones
                                foreach (PgpPublicKeyRing ring in newBundle.GetKeyRings())
                                {
                                    // Get existing key
                                    foreach (var keyObj in ring.GetPublicKeys())
                                    {
                                        // Every key of each new ring, master and subkeys alike, is
                                        // looked up in the existing bundle by KeyId. Any hit
                                        // aborts the whole merge before the output file is opened.
                                        // The id in that message is printed in decimal by
                                        // ToString(), unlike the hex ids listed elsewhere.
                                        if (keyObj is PgpPublicKey key)
                                        {
                                            PgpPublicKey existingKey = existingBundle.GetPublicKey(key.KeyId);
                                            if (existingKey != null)
                                            {
                                                throw new Exception(Properties.Resources.KeyAlreadyExists + key.KeyId.ToString());
                                            }
                                        }
                                    }
                                    

                                    ringsLeftArm.Add(ring);
                                }
                            }
                        }
                    }
                }

                // Both inputs are closed by this point, so the output is opened only after all
                // reading is done.
                bundle = new PgpPublicKeyRingBundle(ringsLeftArm);

                using (Stream output = File.Open(keyOuptputPath, FileMode.Create))
                {
                    bundle.Encode(output);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        public static void AddSecretKeyRings(string keyInputPathExisting, string keyInputPathToAdd, string keyOuptputPath)
        {
            try
            {
                // Same merge as AddPublicKeyRings, over secret key rings: existing rings first,
                // then new ones, with an abort on any shared key id. Key material stays encrypted,
                // so no passphrase is involved.
                List<PgpSecretKeyRing> ringsLeftArm = new List<PgpSecretKeyRing>();
                PgpSecretKeyRingBundle bundle;
                using (Stream input = File.OpenRead(keyInputPathExisting))
                {
                    PgpSecretKeyRingBundle existingBundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input));

                    using (Stream inputNew = File.OpenRead(keyInputPathToAdd))
                    {
                        PgpSecretKeyRingBundle newBundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(inputNew));

                        foreach (PgpSecretKeyRing existingRing in existingBundle.GetKeyRings())
                        {
                            ringsLeftArm.Add(existingRing);
                        }

                        // Reappend well ones
                        foreach (PgpSecretKeyRing ring in newBundle.GetKeyRings())
                        {
                            // Get existing key
                            foreach (var keyObj in ring.GetSecretKeys())
                            {
                                if (keyObj is PgpSecretKey key)
                                {
                                    PgpSecretKey existingKey = existingBundle.GetSecretKey(key.KeyId);
                                    if (existingKey != null)
                                    {
                                        // As in the public variant, the reported id is decimal,
                                        // and nothing has been written when this is thrown.
                                        throw new Exception(Properties.Resources.KeyAlreadyExists + key.KeyId.ToString());
                                    }
                                }
                            }                            

                            ringsLeftArm.Add(ring);
                        }

                    }
                }
                // The merged list becomes a new bundle, written to the output path with
                // FileMode.Create.
                bundle = new PgpSecretKeyRingBundle(ringsLeftArm);

                using (Stream output = File.Open(keyOuptputPath, FileMode.Create))
                {
                    bundle.Encode(output);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }


        // Search a secret key ring collection for a secret key corresponding to keyId if it exists.
        private static PgpPrivateKey FindSecretKey(PgpSecretKeyRingBundle pgpSec, long keyId, char[] pass)
        {
            // The bundle lookup searches all its rings by key id, master keys included. Null means
            // no such key. Otherwise the key is unlocked with pass, which throws on a passphrase
            // that does not match.
            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyId);
            if (pgpSecKey == null)
            {
                return null;
            }

            return pgpSecKey.ExtractPrivateKey(pass);
        }

        /// <summary>
        /// Reads the input in chunks of up to BufferSize bytes until Read returns 0. Each chunk
        /// goes to literalOut, and the layers under it compress and encrypt it. An empty file
        /// writes no bytes and produces an empty literal packet.
        /// </summary>
        private static void WriteOutput(Stream compressedOut, Stream literalOut, FileStream inputFile)
        {
            int ch = 0;
            byte[] buf = new byte[BufferSize];
            while ((ch = inputFile.Read(buf, 0, buf.Length)) > 0)
            {
                literalOut.Write(buf, 0, ch);
            }
        }

        /// <summary>
        /// Each chunk is written to literalOut and then hashed with the same offset and count, so
        /// the signature covers exactly the literal content. After end of file the finished
        /// signature packet is encoded into compressedOut, where it follows the literal packet.
        /// </summary>
        private static void WriteOutputAndSign(Stream compressedOut, Stream literalOut, FileStream inputFile, PgpSignatureGenerator signatureGenerator)
        {
            int ch = 0;
            byte[] buf = new byte[BufferSize];
            while ((ch = inputFile.Read(buf, 0, buf.Length)) > 0)
            {
                literalOut.Write(buf, 0, ch);
                signatureGenerator.Update(buf, 0, ch);
            }

            signatureGenerator.Generate().Encode(compressedOut);
        }

        private static PgpSignatureGenerator InitSignatureGenerator(Stream compressedOut, PgpPrivateKey privateKey, PgpSecretKey secretKey)
        {
            // The signature algorithm follows the signer's public key algorithm, and SHA-256 is
            // the hash. BinaryDocument means the bytes are hashed exactly as given, matching the
            // binary literal packet.
            PgpSignatureGenerator signatureGenerator = new PgpSignatureGenerator(secretKey.PublicKey.Algorithm, HashAlgorithmTag.Sha256);
            signatureGenerator.InitSign(PgpSignature.BinaryDocument, privateKey);


            // Only the first user id is recorded as the signer's user id, in a hashed subpacket; a
            // key with no user ids gets no subpackets.
            foreach (string userId in secretKey.PublicKey.GetUserIds())
            {
                var subPacketGenerator = new PgpSignatureSubpacketGenerator();
                subPacketGenerator.SetSignerUserId(false, userId);
                signatureGenerator.SetHashedSubpackets(subPacketGenerator.Generate());
                break;
            }
            // The one-pass header, carrying hash algorithm, key algorithm and key id, is written
            // now so a reader can start hashing before the data arrives.
            signatureGenerator.GenerateOnePassVersion(false).Encode(compressedOut);

            return signatureGenerator;
        }


        /// <summary>
        /// Result row for the IdsAndIdentities listings: a subkey id in uppercase hex and the first
        /// user id of its ring's master key, empty when the master key has none.
        /// </summary>
        public class IDandIdentity
        {
            public string ID { get; set; }
            public string Identity { get; set; }

            public IDandIdentity()
            {

            }

            public IDandIdentity(string id, string identity)
            {
                ID = id;
                Identity = identity;
            }
        }








        // Master key (sign and certify, with the identity) and one encryption subkey, secret keys protected with the passphrase
        private static PgpKeyRingGenerator generateKeyRingGenerator(string identity, string password)
        {
            // Collects the settings for the generator below. The passphrase protects both the
            // master key and the subkey.
            KeyRingParams keyRingParams = new KeyRingParams();
            keyRingParams.Identity = identity;
            keyRingParams.Password = password;
            // The secret key material in the secret ring is encrypted with AES-256 under the
            // passphrase.
            keyRingParams.PrivateKeyEncryptionAlgorithm = SymmetricKeyAlgorithmTag.Aes256;
            // Preference lists are ordered most preferred first, and both the master and the
            // subkey self-signatures advertise them.
            keyRingParams.SymmetricAlgorithms = new SymmetricKeyAlgorithmTag[] { SymmetricKeyAlgorithmTag.Aes256, SymmetricKeyAlgorithmTag.Aes192, SymmetricKeyAlgorithmTag.Aes128 };
            keyRingParams.HashAlgorithms = new HashAlgorithmTag[] { HashAlgorithmTag.Sha256, HashAlgorithmTag.Sha384, HashAlgorithmTag.Sha512, HashAlgorithmTag.Sha1 };

            // One RSA generator built from RsaParams makes both pairs; each GenerateKeyPair call
            // yields a new, independent 2048-bit key.
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("RSA");
            generator.Init(keyRingParams.RsaParams);

            // RSA sign-only master, so that the IsEncryptionKey lookups in Encrypt pick the encryption subkey
            PgpKeyPair masterKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaSign, generator.GenerateKeyPair(), DateTime.UtcNow);
            // RsaGeneral allows encryption, so this subkey is the one that IsEncryptionKey finds.
            PgpKeyPair encKeyPair = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);

            // The master self-signature is a positive certification binding the identity to the
            // master key, with sign and certify flags. The true argument selects a SHA-1 checksum
            // over the protected secret key data.
            PgpKeyRingGenerator keyRingGenerator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, masterKeyPair, keyRingParams.Identity,
                keyRingParams.PrivateKeyEncryptionAlgorithm.Value, keyRingParams.GetPassword(), true,
                generateSubpackets(keyRingParams, PgpKeyFlags.CanSign | PgpKeyFlags.CanCertify), null, new SecureRandom());
            // The subkey gets its own binding signature with the encrypt-communications and
            // encrypt-storage flags and the same algorithm preferences.
            keyRingGenerator.AddSubKey(encKeyPair, generateSubpackets(keyRingParams, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage), null);

            return keyRingGenerator;
        }

        // Hashed subpackets of a self-signature: key flags and the preferred algorithms
        private static PgpSignatureSubpacketVector generateSubpackets(KeyRingParams keyRingParams, int keyFlags)
        {
            // All three subpackets are marked non-critical, which is the false argument. The enum
            // tags are cast to their OpenPGP numbers. Example: the symmetric list becomes 9, 8, 7
            // for AES-256, AES-192 and AES-128, and the hash list becomes 8, 9, 10, 2 for SHA-256,
            // SHA-384, SHA-512 and SHA-1.
            PgpSignatureSubpacketGenerator subpacketGenerator = new PgpSignatureSubpacketGenerator();
            subpacketGenerator.SetKeyFlags(false, keyFlags);
            subpacketGenerator.SetPreferredSymmetricAlgorithms(false, keyRingParams.SymmetricAlgorithms.Select(a => (int)a).ToArray());
            subpacketGenerator.SetPreferredHashAlgorithms(false, keyRingParams.HashAlgorithms.Select(a => (int)a).ToArray());
            return subpacketGenerator.Generate();
        }

        // https://stackoverflow.com/questions/28307143/generating-rsa-key-with-bouncycastle
        private class KeyRingParams
        {
            /// <summary>
            /// Nullable, so generateKeyRingGenerator reads it through .Value; it must be set before
            /// that call.
            /// </summary>
            public SymmetricKeyAlgorithmTag? PrivateKeyEncryptionAlgorithm { get; set; }
            public SymmetricKeyAlgorithmTag[] SymmetricAlgorithms { get; set; }
            public HashAlgorithmTag[] HashAlgorithms { get; set; }
            public RsaKeyGenerationParameters RsaParams { get; set; }

            public string Identity { get; set; }
            public string Password { get; set; }

            /// <summary>
            /// Returns a new char array on every call, built from Password; Password must not be
            /// null.
            /// </summary>
            public char[] GetPassword()
            {
                return Password.ToCharArray();
            }

            public KeyRingParams()
            {
                // RSA settings: public exponent 0x10001 (65537), a 2048-bit modulus, and a
                // prime-test certainty of 12. Each KeyRingParams gets its own SecureRandom.
                RsaParams = new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), new SecureRandom(), 2048, 12);
            }
        }
    }
}
