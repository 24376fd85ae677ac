/*
 * Example caller of the secure-messaging library: discovers the modules of a type, takes one and
 * runs the transaction's steps against a card whose CSN and secret are given, printing each result
 * in hex or as text, and a MiddlewareException as its error code. The certificate, its key and the
 * fingerprints file are the samples beside the readers file that VIRTUAL_READERS_FILE names.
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

namespace RalreLia.AE.SM.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // All six arguments are needed; any other count prints the usage and exits with 1
            // before a module is touched.
            if (args.Length != 6)
            {
                Console.WriteLine("Usage: RalreLia.AE.SM.Example <type> <password> <CSN hex> <card secret> <APDU hex> <captured image>");
                return 1;
            }
            int type = int.Parse(args[0]);
            // Bad input here throws outside Step, so it ends the program: int.Parse and Hex throw
            // FormatException on non-digits.
            byte[] csn = Hex(args[2]);
            string cardSecret = args[3];
            byte[] apdu = Hex(args[4]);
            // The samples folder is the readers file's folder, so /data/readers.txt gives /data.
            // With the variable unset, the full path of "." is the working folder, and its parent
            // is taken.
            string samples = Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable("VIRTUAL_READERS_FILE") ?? "."));

            SecureMessagingModulesFactory factory = SecureMessagingModulesFactory.GetInstance();
            int count = factory.DiscoverSecureMessagingModules(true, type, Encoding.UTF8.GetBytes(args[1]));
            Console.WriteLine("Modules discovered: " + count);
            if (count <= 0) return 1;
            SecureMessagingModuleInterface module = factory.GetAvailableModule(type);
            Console.WriteLine("Module SM_ID: " + module.SM_ID);
            var transaction = new SecureMessagingTransaction(module);

            // The Challenge step must run first because the later lambdas read challenge. If that
            // step fails, challenge stays null, Card hashes the CSN alone, and the signing step is
            // given null.
            byte[] challenge = null;
            Step("Challenge", () => challenge = transaction.GenerateChallenge());
            Step("Ciphered PIN", () => transaction.GenerateCipheredPIN(csn, Card(cardSecret, module.ID__K101, csn, challenge)));
            // Card answers HMAC(K(ID3F02), CSN || challenge) cut to 8 bytes, the value the module
            // recomputes, so the status holds only when cardSecret equals the module's secret.
            Step("Card status", () => transaction.CheckCardStatus(csn, Card(cardSecret, module.ID3F02, csn, challenge)));

            // RNDICC is computed once and reused as the card random of both mutual authentications
            // and as the data the card MACs for both session-key steps. The CSN also serves as
            // SNICC.
            byte[] rndicc = Card(cardSecret, module.MOAUTU01, csn);
            Step("MOC SM cryptogram", () => transaction.MocMutualAuthentication(csn, rndicc, csn));
            Step("MOC session keys", () => transaction.MocGenerateSessionKeys(Card(cardSecret, module.MOMACU01, rndicc)));
            // The Lc byte is skipped: 00A4040002 3F00 gives header 00A40400 and data 3F00. The PKI
            // builder below takes the whole APDU.
            Step("MOC SM command", () => transaction.MocBuildSMCommand(apdu.Take(4).ToArray(), apdu.Skip(5).ToArray(), 3));
            Step("MOC contexts closed", () => transaction.CloseSMContexts());

            Step("PKI SM cryptogram", () => transaction.PkiMutualAuthentication(csn, rndicc, csn));
            Step("PKI session keys", () => transaction.PkiGenerateSessionKeys(Card(cardSecret, module.PKMACU01, rndicc)));
            Step("PKI SM command", () => transaction.PkiBuildSMCommand(apdu));
            Step("PKI reset PIN command", () => transaction.PkiBuildSMResetCommand(new byte[] { 0x00, 0x2C, 0x02, 0x81 }, Encoding.ASCII.GetBytes("1234")));
            Step("PKI contexts closed", () => transaction.CloseSMContexts());

            Step("Certificate subject", () =>
            {
                // The sample key signs the challenge with SHA-256 and PKCS#1 v1.5, the scheme that
                // PKIFacade.Verify checks.
                var key = new X509Certificate2(Path.Combine(samples, "sample-key.pfx"), "sample").GetRSAPrivateKey();
                byte[] signature = key.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return transaction.CompleteAuthentication(signature, File.ReadAllBytes(Path.Combine(samples, "sample-cert.cer")));
            });
            Step("Match score", () => transaction.MatchOnServer(File.ReadAllBytes(Path.Combine(samples, "fingerprints.bin")), new FTP_Image { ImageData = File.ReadAllBytes(args[5]) }));
            // Exit code 0 means only that the run reached the end, because Step reports a
            // MiddlewareException and goes on.
            return 0;
        }

        /// <summary>What a card holding the secret answers: 8 bytes of HMAC-SHA256 of the data under the reference's key.</summary>
        static byte[] Card(string secret, int reference, params byte[][] data)
        {
            // K(reference) is HMAC-SHA256 of the reference's decimal text under the UTF-8 secret.
            // Null parts are dropped before the data is joined, and only 8 bytes of the MAC are
            // kept.
            byte[] key = new HMACSHA256(Encoding.UTF8.GetBytes(secret)).ComputeHash(Encoding.UTF8.GetBytes(reference.ToString()));
            return new HMACSHA256(key).ComputeHash(data.Where(d => d != null).SelectMany(d => d).ToArray()).Take(8).ToArray();
        }

        static void Step(string name, Func<object> step)
        {
            try
            {
                object result = step();
                // A byte[] prints as uppercase hex, so {0x0A, 0xFF} shows as 0AFF. A null prints
                // as (null), and anything else, such as the long from CloseSMContexts, prints
                // through ToString.
                Console.WriteLine(name + ": " + (result is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", "") : result ?? "(null)"));
            }
            catch (MiddlewareException e)
            {
                // Only MiddlewareException is caught here; any other exception leaves Main.
                Console.WriteLine(name + ": error " + e.Code);
            }
        }

        static byte[] Hex(string text)
        {
            // Bytes are read two digits at a time; an odd last digit is dropped, so ABC gives
            // {0xAB}.
            return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
