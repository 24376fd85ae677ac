/*
 * Exercises the secure messaging modules against one readers file that holds three SAM readers, a
 * reader with an ID card and two module entries. The tests check discovery, hand-out in turn,
 * shared context limits, restarting a lost connection, and the bytes each transaction builds.
 * Expected cryptograms are rebuilt here from the module's secret: CardKey derives a key per
 * reference with HMAC-SHA256, and CardMac keys a second HMAC-SHA256 with it over the joined data.
 * Module type 1 is a SAM found through the readers, type 2 a platform module needing a password
 * and type 3 an emulator with none; error cases are checked by the MiddlewareException code they
 * raise.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Exceptions;
using RalreLia.AE.SM.Modules;
using RalreLia.AE.SM.Transactions;
using Xunit;

namespace Security.Tests
{
    public class SecureMessagingTests
    {
        /// <summary>
        /// SAM A and SAM B share password 1234 and so are found together, while SAM C has 9999; the
        /// ID card reader is no SAM, and the two module entries come back for types 2 and 3, module
        /// 2 with a password and module 3 with none.
        /// </summary>
        const string Modules = @"
[reader]
name = SAM A
card = SAGEM_SAM_CARD
password = 1234
secret = secret-a

[reader]
name = Reader With ID Card
card = UAE_ID_CARD
csn = 01

[reader]
name = SAM B
card = SAGEM_SAM_CARD
password = 1234
secret = secret-b

[reader]
name = SAM C
card = SAGEM_SAM_CARD
password = 9999
secret = secret-c

[module]
id = 2
password = pin-2
secret = secret-2

[module]
id = 3
secret = secret-3
";
        /// <summary>
        /// An eight-byte card serial number used by every transaction test.
        /// </summary>
        static readonly byte[] Csn = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

        /// <summary>
        /// Rewrites the readers file on each call, so every test starts from the full list; the
        /// password goes in as UTF-8 bytes or null, and the return value is either a count of
        /// modules found or an error code.
        /// </summary>
        static SecureMessagingModulesFactory Discover(int type, string password, out int count)
        {
            TestReaders.Use(Modules);
            var factory = new SecureMessagingModulesFactory();
            count = factory.DiscoverSecureMessagingModules(true, type, password == null ? null : Encoding.UTF8.GetBytes(password));
            return factory;
        }

        static SecureMessagingModuleInterface Module(int type, string password)
        {
            int count;
            // Takes the first module handed out, which for type 1 is SAM A.
            return Discover(type, password, out count).GetAvailableModule(type);
        }

        /// <summary>The key a card holding the module's secret has for a reference.</summary>
        static byte[] CardKey(string secret, int reference)
        {
            // Example: reference 8 is hashed as the one-character text 8 under the secret's bytes.
            return new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes(reference.ToString()));
        }

        static byte[] CardMac(string secret, int reference, params byte[][] data)
        {
            // All data arrays are joined in order before hashing, so CardMac(s, r, a, b) equals an
            // HMAC over a followed by b.
            return new HMACSHA256(CardKey(secret, reference)).ComputeHash(data.SelectMany(d => d).ToArray());
        }

        static byte[] Sample(string name)
        {
            // Sample files sit in the stubs data folder beside the sources.
            return File.ReadAllBytes(Path.Combine(TestReaders.SampleData, name));
        }

        static int ErrorOf(Action action)
        {
            // Fails the test unless the action throws exactly a MiddlewareException, and gives
            // back its code.
            return Assert.Throws<MiddlewareException>(action).Code;
        }

        [Fact]
        public void DiscoveryListsInitialisedSamsAndHandsThemOutInTurn()
        {
            int count;
            var factory = Discover(1, "1234", out count);
            // Only SAM A and SAM B take 1234, so two modules are counted; with two, the third
            // hand-out comes round to the first again.
            Assert.Equal(2, count);
            var first = factory.GetAvailableModule(1);
            var second = factory.GetAvailableModule(1);
            var third = factory.GetAvailableModule(1);
            Assert.IsType<SAMSecureMessagingModule>(first);
            Assert.NotEqual(first.SM_ID, second.SM_ID);
            Assert.Equal(first.SM_ID, third.SM_ID);
            // The SAM is expected to report 3 and 8 here, while the platform module reports 7 for
            // ID3F02.
            Assert.Equal(3, first.MOAUTU01);
            Assert.Equal(8, first.ID3F02);
            Assert.Equal(second.SM_ID, factory.GetModuleById(second.SM_ID).SM_ID);
            // An unknown identifier gives null rather than an error.
            Assert.Null(factory.GetModuleById(12345));
            Assert.Equal("SAM A", Assert.IsType<SAMSecureMessagingModule>(factory.GetModuleById(first.SM_ID)).SamReaderName);

            factory.GetAvailableModule(1);
            // Discovering again with 9999 finds only SAM C, and the next hand-out is SAM C, not A
            // or B from the earlier discovery.
            Assert.Equal(1, factory.DiscoverSecureMessagingModules(true, 1, Encoding.UTF8.GetBytes("9999")));
            Assert.Equal("SAM C", Assert.IsType<SAMSecureMessagingModule>(factory.GetAvailableModule(1)).SamReaderName);
        }

        [Fact]
        public void DiscoveryOfPlatformAndEmulatorModules()
        {
            int count;
            var platform = Discover(2, "pin-2", out count).GetAvailableModule(2);
            Assert.Equal(1, count);
            // Module ids come from the module entry: 2 here and 3 for the emulator.
            Assert.Equal(2u, platform.SM_ID);
            Assert.Equal(7, platform.ID3F02);
            Assert.True(platform.OpenContext() > 0);

            var emulator = Module(3, null);
            Assert.Equal(3u, emulator.SM_ID);
            Assert.True(emulator.OpenContext() > 0);

            // With a wrong password the platform module is still handed out, but asking it for a
            // challenge gives null.
            Assert.Null(new SecureMessagingTransaction(Module(2, "wrong")).GenerateChallenge());
        }

        [Fact]
        public void SamDiscoveryWithoutPasswordIsRefused()
        {
            int count;
            // An empty or a null password for SAMs returns the error code in place of a count.
            Discover(1, "", out count);
            Assert.Equal(ErrorCodes.E_SM_PASSWORD_IS_EMPTY, count);
            Discover(1, null, out count);
            Assert.Equal(ErrorCodes.E_SM_PASSWORD_IS_EMPTY, count);
        }

        [Fact]
        public void SamCopiesShareEightContexts()
        {
            int count;
            var factory = Discover(1, "1234", out count);
            var module = factory.GetAvailableModule(1);
            var copy = factory.GetModuleById(module.SM_ID);
            // Four contexts from the module and four from the copy fetched by id are all distinct;
            // both draw on one limit of eight, so a ninth open throws.
            var contexts = Enumerable.Range(0, 4).Select(i => module.OpenContext()).Concat(Enumerable.Range(0, 4).Select(i => copy.OpenContext())).ToList();
            Assert.Equal(8, contexts.Distinct().Count());
            Assert.Equal(ErrorCodes.E_MAXIMUM_NUMBER_OF_OPEN_CONTEXTS_REACHED, ErrorOf(() => module.OpenContext()));
            // Closing through the copy frees a slot the original can use again, which shows that
            // the count is shared.
            Assert.Equal(0, copy.CloseContext((int)contexts[0]));
            Assert.True(module.OpenContext() > 0);
        }

        [Fact]
        public void LostSamConnectionIsRestarted()
        {
            // The path is kept so the file can be rewritten mid-test.
            string path = TestReaders.Use(Modules);
            var factory = new SecureMessagingModulesFactory();
            factory.DiscoverSecureMessagingModules(true, 1, Encoding.UTF8.GetBytes("1234"));
            var module = (GenericSecureMessagingModule)factory.GetAvailableModule(1);
            module.OpenContext();

            // Drops the card line of SAM A; the verbatim text carries the line endings of this
            // source file, so both the LF and the CRLF form are replaced.
            File.WriteAllText(path, Modules.Replace("name = SAM A\ncard = SAGEM_SAM_CARD", "name = SAM A").Replace("name = SAM A\r\ncard = SAGEM_SAM_CARD", "name = SAM A"));
            // The failed open marks the shared counter as lost, and restarting gives null while
            // the reader still has no card.
            Assert.Equal(ErrorCodes.E_SM_OPENCONTEXT, ErrorOf(() => module.OpenContext()));
            Assert.True(module._contextCounter._connectionLost);
            Assert.Null(factory.RestartConnectionWithModule(module.SM_ID));

            File.WriteAllText(path, Modules);
            // Once the card is back, the restart yields a module with a new id and clears the old
            // counter's lost flag and context count.
            var restarted = factory.RestartConnectionWithModule(module.SM_ID);
            Assert.NotEqual(module.SM_ID, restarted.SM_ID);
            Assert.False(module._contextCounter._connectionLost);
            Assert.Equal(0, module._contextCounter._numberOfContexts);
            Assert.True(restarted.OpenContext() > 0);
        }

        [Fact]
        public void MocSessionBuildsMacedCommandsAndClosesItsContexts()
        {
            var module = (GenericSecureMessagingModule)Module(1, "1234");
            var transaction = new SecureMessagingTransaction(module);
            // Mutual authentication returns a 32-byte cryptogram and leaves two contexts open
            // until CloseSMContexts.
            byte[] smCryptogram = transaction.MocMutualAuthentication(Csn, new byte[8], new byte[] { 1, 2 });
            Assert.Equal(32, smCryptogram.Length);
            Assert.Equal(2, module._contextCounter._numberOfContexts);

            // The test reads the 40-byte session this way: bytes 16 to 31 key the MAC and bytes 32
            // to 39 go in front of the MACed data.
            byte[] session = transaction.MocGenerateSessionKeys(new byte[] { 9, 9, 9, 9, 9, 9, 9, 9 });
            Assert.Equal(40, session.Length);
            byte[] command = transaction.BuildSMCommand(new byte[] { 0x00, 0xB0, 0x00, 0x00 }, new byte[] { 0xAA, 0xBB }, 1);
            // Layout is CLA 0x0C, INS and P1 P2 kept, Lc 14, then tag 0x81 with the two data bytes
            // and tag 0x8E with an eight-byte MAC; 14 is 4 bytes of data object plus 2 of MAC
            // header plus 8 of MAC.
            Assert.Equal(new byte[] { 0x0C, 0xB0, 0x00, 0x00, 14, 0x81, 2, 0xAA, 0xBB, 0x8E, 8 }, command.Take(11).ToArray());
            // MAC input is session bytes 32 to 39, the four header bytes and the 81 02 AA BB data
            // object, skipping Lc; the command ends with the first eight bytes of the HMAC.
            byte[] mac = new HMACSHA256(session.Skip(16).Take(16).ToArray()).ComputeHash(session.Skip(32).Concat(command.Take(4)).Concat(command.Skip(5).Take(4)).ToArray());
            Assert.Equal(mac.Take(8).ToArray(), command.Skip(11).ToArray());
            // The Moc variant must give the same bytes for the same header and data.
            Assert.Equal(command, transaction.MocBuildSMCommand(new byte[] { 0x00, 0xB0, 0x00, 0x00 }, new byte[] { 0xAA, 0xBB }, 2));

            // Closing returns 0 and brings the open context count back to zero.
            Assert.Equal(0, transaction.CloseSMContexts());
            Assert.Equal(0, module._contextCounter._numberOfContexts);
        }

        [Fact]
        public void PkiSessionEnciphersCommandsUnderItsSessionKey()
        {
            var transaction = new SecureMessagingTransaction(Module(2, "pin-2"));
            // Before mutual authentication no card serial number is known, so a reset command is
            // refused with that error.
            Assert.Equal(ErrorCodes.E_REMOTE_SM_CARD_CSN_NOT_FOUND, ErrorOf(() => transaction.PkiBuildSMResetCommand(new byte[] { 0, 0x2C, 0, 0 }, new byte[] { 1, 2, 3, 4 })));

            transaction.PkiMutualAuthentication(Csn, new byte[8], new byte[8]);
            // The test reads the session's first 16 bytes as the AES key, and its eight bytes from
            // offset 32, doubled, as the IV.
            byte[] session = transaction.PkiGenerateSessionKeys(new byte[] { 5, 5, 5, 5 });
            byte[] command = transaction.PkiBuildSMCommand(new byte[] { 0x00, 0x22, 0x41, 0xB6, 3, 0x80, 0x01, 0x02 });
            Assert.Equal(new byte[] { 0x0C, 0x22, 0x41, 0xB6 }, command.Take(4).ToArray());
            // Byte 5 is tag 0x87 and byte 6 its length; the length counts one byte ahead of the
            // cipher text, so the cipher starts at offset 8 and is one byte shorter.
            Assert.Equal(0x87, command[5]);
            using (var aes = Aes.Create())
            {
                aes.Key = session.Take(16).ToArray();
                aes.IV = session.Skip(32).Concat(session.Skip(32)).ToArray();
                byte[] cipher = command.Skip(8).Take(command[6] - 1).ToArray();
                // Aes.Create defaults to CBC with PKCS7 padding, so decrypting gives back the
                // three data bytes 80 01 02 of the plain command.
                Assert.Equal(new byte[] { 0x80, 0x01, 0x02 }, aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
            }
            // After authentication the same reset call that failed before now builds a command
            // with CLA 0x0C.
            byte[] reset = transaction.PkiBuildSMResetCommand(new byte[] { 0x00, 0x2C, 0x02, 0x81 }, new byte[] { 1, 2, 3, 4 });
            Assert.Equal(new byte[] { 0x0C, 0x2C, 0x02, 0x81 }, reset.Take(4).ToArray());
            Assert.Equal(0, transaction.CloseSMContexts());
        }

        [Fact]
        public void CipheredPinIsThePinKeyUnderTheChallengeKey()
        {
            var transaction = new SecureMessagingTransaction(Module(2, "pin-2"));
            // A fresh eight-byte challenge is needed because it goes into the key that enciphers
            // the PIN.
            byte[] challenge = transaction.GenerateChallenge();
            Assert.Equal(8, challenge.Length);
            byte[] cryptogram = { 7, 7, 7, 7 };
            byte[] pin = transaction.GenerateCipheredPIN(Csn, cryptogram);
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                // The key is the first 16 bytes of the MAC for reference 4 over CSN, challenge and
                // cryptogram; the PIN's first block must decrypt to the first 16 bytes of the key
                // for reference 6.
                aes.Key = CardMac("secret-2", 4, Csn, challenge, cryptogram).Take(16).ToArray();
                Assert.Equal(CardKey("secret-2", 6).Take(16).ToArray(), aes.CreateDecryptor().TransformFinalBlock(pin, 0, 16));
            }
            // ValidateIDCryptogram gives the same bytes, while the family book PIN differs.
            Assert.Equal(pin, transaction.ValidateIDCryptogram(Csn, cryptogram));
            Assert.NotEqual(pin, transaction.GenerateFamilyBookCipheredPIN(Csn, cryptogram));

            // A null serial number or a null cryptogram gives null from these two, but the family
            // book call throws instead.
            Assert.Null(transaction.GenerateCipheredPIN(null, cryptogram));
            Assert.Null(transaction.ValidateIDCryptogram(Csn, null));
            Assert.Equal(ErrorCodes.E_REMOTE_SM_MODULE_NOT_AVAILABLE, ErrorOf(() => transaction.GenerateFamilyBookCipheredPIN(Csn, null)));
        }

        [Fact]
        public void CardStatusAcceptsOnlyGenuineCardData()
        {
            var transaction = new SecureMessagingTransaction(Module(1, "1234"));
            byte[] challenge = transaction.GenerateChallenge();
            // The first hand-out is SAM A, so its secret with reference 8 over CSN and challenge
            // gives the eight bytes the card would send.
            byte[] crycks = CardMac("secret-a", 8, Csn, challenge).Take(8).ToArray();
            Assert.Equal("SUCCESS", transaction.CheckCardStatus(Csn, crycks));

            // Flipping one bit must make the check fail as not genuine, and missing data fails as
            // module not available.
            crycks[0] ^= 1;
            Assert.Equal(ErrorCodes.E_REMOTE_SM_CARD_NOT_GENUINE, ErrorOf(() => transaction.CheckCardStatus(Csn, crycks)));
            Assert.Equal(ErrorCodes.E_REMOTE_SM_MODULE_NOT_AVAILABLE, ErrorOf(() => transaction.CheckCardStatus(Csn, null)));
        }

        [Fact]
        public void CompleteAuthenticationChecksTheSignatureOverTheChallenge()
        {
            var transaction = new SecureMessagingTransaction(Module(3, null));
            byte[] challenge = transaction.GenerateChallenge();
            // The private key comes from the sample PFX with its password; the certificate file is
            // the matching public part.
            var key = new X509Certificate2(Sample("sample-key.pfx"), "sample").GetRSAPrivateKey();
            byte[] certificate = Sample("sample-cert.cer");

            // An RSA PKCS#1 v1.5 SHA-256 signature over the challenge is accepted, and the
            // certificate's subject is returned.
            byte[] signature = key.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            Assert.Equal("CN=Sample Card Holder", transaction.CompleteAuthentication(signature, certificate));

            byte[] other = key.SignData(new byte[] { 1, 2, 3 }, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A signature over other data, or bytes that are no certificate, give null instead of
            // throwing.
            Assert.Null(transaction.CompleteAuthentication(other, certificate));
            Assert.Null(transaction.CompleteAuthentication(signature, new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void MatchOnServerScoresCapturedImagesAndTemplates()
        {
            var transaction = new SecureMessagingTransaction(Module(3, null));
            byte[] fingerprints = Sample("fingerprints.bin");
            // Scores come back as decimal text: the captured finger must reach 13000, another
            // finger's image gives a low score, and bytes that are no image fail conversion.
            Assert.True(int.Parse(transaction.MatchOnServer(fingerprints, new FTP_Image { ImageData = Sample("finger-captured.png") })) >= 13000);
            Assert.Equal(ErrorCodes.E_REMOTE_SM_LOW_MATCH_SCORE, ErrorOf(() => transaction.MatchOnServer(fingerprints, new FTP_Image { ImageData = Sample("finger-other.png") })));
            Assert.Equal(ErrorCodes.E_BIOMETRICS_CONVERSION, ErrorOf(() => transaction.MatchOnServer(fingerprints, new FTP_Image { ImageData = new byte[] { 1, 2, 3 } })));

            // A template made from the captured image matches with FingerIndex 1 but not with 6.
            byte[] captured = new BiometricFacade().ConvertImage(new FTP_Image { ImageData = Sample("finger-captured.png") }, 0).Data;
            Assert.True(int.Parse(transaction.MatchOnServer(fingerprints, new FTP_Template { FingerIndex = 1, Data = captured })) >= 13000);
            Assert.Equal(ErrorCodes.E_REMOTE_SM_LOW_MATCH_SCORE, ErrorOf(() => transaction.MatchOnServer(fingerprints, new FTP_Template { FingerIndex = 6, Data = captured })));
            // Cut to ten bytes, the stored fingerprint data gives an internal server error.
            Assert.Equal(ErrorCodes.E_REMOTE_SM_INTERNAL_SERVER_ERROR, ErrorOf(() => transaction.MatchOnServer(fingerprints.Take(10).ToArray(), new FTP_Template { Data = captured })));
        }

        [Fact]
        public void OpenedContextsAreWrittenToTheEventLog()
        {
            string setting = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? "";
            // The event log must be set to write files under the folder after local:, and
            // Substring(6) drops those six characters.
            Assert.StartsWith("local:", setting);
            // Start is taken a second early, so a file stamped at the start of the same second
            // still counts.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            long context = Module(3, null).OpenContext();

            // Some file written since the start must hold the line naming module 3 and the context
            // number.
            string entry = "context returned from module 3 is :" + context;
            Assert.Contains(Directory.GetFiles(setting.Substring(6), "*", SearchOption.AllDirectories), file => File.GetLastWriteTimeUtc(file) >= start && File.ReadAllText(file).Contains(entry));
        }
    }
}
