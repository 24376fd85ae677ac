// Stand-in for the native SM engine (no SAM, SM engine or vendor toolkit can be had here): a
// software security module per SM_ID, with only the members that RalreLia.AE.SM calls. SM_ID 2 and 3 are the
// software modules, whose "[module]" entries (id, password, secret) are in the readers file; any
// other SM_ID is the card handle of a connected SAM reader, whose entry holds the SAM's password
// and secret, and stops answering when that reader loses its card.
// Keys: K(ref) = HMAC-SHA256(UTF8(secret), UTF8(ref as decimal text)). A card that knows the
// secret computes the genuine-card data ("crycks") as HMAC-SHA256(K(ID3F02 ref), CSN || challenge),
// first 8 bytes. Every output is computed from the inputs and these keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalreLia.AE.Exceptions;

namespace RalreLia.AE.SM.Common
{
    public enum IDResult
    {
        ID_RESULT_SUCCESS = 0,
        ID_RESULT_ERROR = 1
    }

    public class Terminal
    {
        public byte[] DaughterKeyAuth { get; set; }
        public byte[] DaughterKeyMac { get; set; }
        public byte[] TerminalRandom32Bytes { get; set; }
        public byte[] TerminalRandom8Bytes { get; set; }
        public byte[] SmCryptogram { get; set; }
    }

    public static class IDCardWrapper
    {
        /// <summary>The SAM's key references 1..10 by the names that InitializeModule looks for.</summary>
        static readonly string[] samReferences = { "ID__P101", "ID__K101", "MOAUTU01", "MOMACU01", "PKAUT_01", "PKMAC_01", "PKAPIN01", "ID3F0201", "FB__K101", "FB__P101" };
        static readonly HashSet<uint> initialised = new HashSet<uint>();
        static readonly Dictionary<int, uint> openContexts = new Dictionary<int, uint>();
        static int lastContext = 0;
        static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        static bool IsSoftwareModule(uint smId)
        {
            return smId == 2 || smId == 3;
        }

        static Dictionary<string, string> Module(uint smId)
        {
            return IsSoftwareModule(smId) ? VirtualReaders.Find("module", "id", smId.ToString()) : VirtualReaders.ReaderOfHandle(smId);
        }

        /// <summary>The module's secret while it answers and, when it has a password, after SM_Init.</summary>
        static string Secret(uint smId)
        {
            return Secret(smId, Module(smId));
        }

        static string Secret(uint smId, Dictionary<string, string> entry)
        {
            if (entry == null) return null;
            lock (initialised)
            {
                if (VirtualReaders.Get(entry, "password") != null && !initialised.Contains(smId)) return null;
            }
            return VirtualReaders.Get(entry, "secret");
        }

        /// <summary>The module's secret when every given context is open on this module.</summary>
        static string Secret(uint smId, params int[] contexts)
        {
            lock (openContexts)
            {
                uint owner;
                if (contexts.Any(c => !openContexts.TryGetValue(c, out owner) || owner != smId)) return null;
            }
            return Secret(smId);
        }

        static byte[] Join(params byte[][] parts)
        {
            return parts.Where(p => p != null).SelectMany(p => p).ToArray();
        }

        static byte[] Mac(byte[] key, params byte[][] parts)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(Join(parts));
        }

        static byte[] Key(string secret, int reference)
        {
            return Mac(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(reference.ToString()));
        }

        static byte[] Take(byte[] bytes, int offset, int count)
        {
            return bytes.Skip(offset).Take(count).ToArray();
        }

        static byte[] Random(int length)
        {
            byte[] bytes = new byte[length];
            random.GetBytes(bytes);
            return bytes;
        }

        static byte[] Aes(byte[] key, byte[] iv, byte[] data)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = key;
                if (iv == null) { aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; }
                else aes.IV = iv;
                using (var encryptor = aes.CreateEncryptor()) return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static long SM_Init(uint SM_ID, byte[] PIN)
        {
            string password = VirtualReaders.Get(Module(SM_ID), "password");
            bool right = password != null && PIN != null && password == Encoding.UTF8.GetString(PIN);
            lock (initialised)
            {
                if (right) initialised.Add(SM_ID);
                else initialised.Remove(SM_ID);
            }
            return right ? 0 : -1;
        }

        public static IDResult SM_LoadRefIds(uint SM_ID, out byte[] RefIds)
        {
            RefIds = null;
            if (IsSoftwareModule(SM_ID) || Secret(SM_ID) == null) return IDResult.ID_RESULT_ERROR;
            RefIds = Enumerable.Range(1, samReferences.Length).Select(i => (byte)i).ToArray();
            return IDResult.ID_RESULT_SUCCESS;
        }

        public static IDResult SM_LoadRefIdInfo(uint SM_ID, int RefId, out byte[] RefIdInfo)
        {
            RefIdInfo = null;
            if (IsSoftwareModule(SM_ID) || Secret(SM_ID) == null || RefId < 1 || RefId > samReferences.Length) return IDResult.ID_RESULT_ERROR;
            RefIdInfo = Encoding.UTF8.GetBytes(samReferences[RefId - 1]);
            return IDResult.ID_RESULT_SUCCESS;
        }

        /// <summary>A new context number; -1 before SM_Init; MiddlewareException when the module does not answer.</summary>
        public static long SM_OpenContext(uint SM_ID)
        {
            var entry = Module(SM_ID);
            if (entry == null) throw new MiddlewareException(ErrorCodes.E_SM_OPENCONTEXT);
            if (Secret(SM_ID, entry) == null) return -1;
            lock (openContexts)
            {
                openContexts[++lastContext] = SM_ID;
                return lastContext;
            }
        }

        public static long SM_CloseContext(uint SM_ID, int Context)
        {
            lock (openContexts)
            {
                uint owner;
                if (!openContexts.TryGetValue(Context, out owner) || owner != SM_ID) return -1;
                openContexts.Remove(Context);
                return 0;
            }
        }

        public static IDResult SM_GetChallenge(uint SM_ID, int Context, out byte[] Challenge)
        {
            Challenge = Secret(SM_ID, Context) == null ? null : Random(8);
            return Challenge == null ? IDResult.ID_RESULT_ERROR : IDResult.ID_RESULT_SUCCESS;
        }

        static Terminal MutualAuthentication(uint smId, int context, int contextExt, int refAuthKey, int refMacKey, byte[] csn, byte[] rndicc, byte[] snicc, bool pki)
        {
            string secret = Secret(smId, context, contextExt);
            if (secret == null || csn == null) return null;
            var terminal = new Terminal
            {
                DaughterKeyAuth = Take(Mac(Key(secret, refAuthKey), csn), 0, 16),
                DaughterKeyMac = Take(Mac(Key(secret, refMacKey), csn), 0, 16),
                TerminalRandom32Bytes = Random(32),
                TerminalRandom8Bytes = Random(8)
            };
            terminal.SmCryptogram = Mac(terminal.DaughterKeyAuth, rndicc, snicc, terminal.TerminalRandom32Bytes, pki ? terminal.TerminalRandom8Bytes : null);
            return terminal;
        }

        public static Terminal SM_MOC_MutualAuthentication(uint SM_ID, int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            return MutualAuthentication(SM_ID, Context, ContextExt, RefAuthKey, RefMacKey, CSN, RNDICC, SNICC, false);
        }

        public static Terminal SM_PKI_MutualAuthentication(uint SM_ID, int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            return MutualAuthentication(SM_ID, Context, ContextExt, RefAuthKey, RefMacKey, CSN, RNDICC, SNICC, true);
        }

        /// <summary>Kauth_session (16) || Kmac_session (16) || ICV_session (8).</summary>
        static IDResult SessionKeys(uint smId, int context, int contextExt, byte[] cardCryptogram, byte[] kauth, byte[] kmac, byte[] trnd, byte[] ifdrnd, out byte[] session)
        {
            session = null;
            if (Secret(smId, context, contextExt) == null || cardCryptogram == null || kauth == null || kmac == null || trnd == null) return IDResult.ID_RESULT_ERROR;
            byte[] macPart = Mac(kmac, trnd, ifdrnd, cardCryptogram);
            session = Join(Take(Mac(kauth, trnd, ifdrnd, cardCryptogram), 0, 16), Take(macPart, 0, 24));
            return IDResult.ID_RESULT_SUCCESS;
        }

        public static IDResult SM_MOC_GenerateSessionKeys(uint SM_ID, int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND, out byte[] Session)
        {
            return SessionKeys(SM_ID, Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND, null, out Session);
        }

        public static IDResult SM_PKI_GenerateSessionKeys(uint SM_ID, int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND, byte[] IFDRND, out byte[] Session)
        {
            if (IFDRND == null) { Session = null; return IDResult.ID_RESULT_ERROR; }
            return SessionKeys(SM_ID, Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND, IFDRND, out Session);
        }

        /// <summary>Secured header (CLA | 0x0C), Lc, the data object, then 8E 08 and the MAC of ICV, header and data object.</summary>
        static byte[] Wrap(byte[] apdu, byte[] dataObject, byte[] kmacSession, byte[] icvSession)
        {
            byte[] header = Take(apdu, 0, 4);
            header[0] |= 0x0C;
            byte[] mac = Take(Mac(kmacSession, icvSession, header, dataObject), 0, 8);
            return Join(header, new[] { (byte)(dataObject.Length + 10) }, dataObject, new byte[] { 0x8E, 0x08 }, mac);
        }

        public static IDResult SM_MOC_BuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case, byte[] Kmac_session, byte[] ICV_session, out byte[] SM_APDUcommand)
        {
            SM_APDUcommand = null;
            // SM_Command_Case is not read in this stub, so every case number gives the same
            // layout. In ISO 7816-4 the case says whether a command carries data and an expected
            // length (Le).
            if (APDU_Command == null || APDU_Command.Length < 4 || Kmac_session == null || ICV_session == null) return IDResult.ID_RESULT_ERROR;
            byte[] dataObject = APDU_Data == null || APDU_Data.Length == 0 ? new byte[0] : Join(new byte[] { 0x81, (byte)APDU_Data.Length }, APDU_Data);
            SM_APDUcommand = Wrap(APDU_Command, dataObject, Kmac_session, ICV_session);
            return IDResult.ID_RESULT_SUCCESS;
        }

        /// <summary>The command's data (after CLA INS P1 P2 Lc) goes AES-CBC enciphered under Kauth_session, IV = ICV || ICV, in a 87 object.</summary>
        public static IDResult SM_PKI_BuildSMCommand(byte[] APDU_Command, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session, out byte[] SM_APDUcommand)
        {
            SM_APDUcommand = null;
            if (APDU_Command == null || APDU_Command.Length < 4 || Kauth_session == null || Kmac_session == null || ICV_session == null) return IDResult.ID_RESULT_ERROR;
            byte[] data = APDU_Command.Length > 5 ? Take(APDU_Command, 5, APDU_Command[4]) : new byte[0];
            byte[] dataObject = new byte[0];
            if (data.Length > 0)
            {
                byte[] cipher = Aes(Kauth_session, Join(ICV_session, ICV_session), data);
                dataObject = Join(new byte[] { 0x87, (byte)(cipher.Length + 1), 0x01 }, cipher);
            }
            SM_APDUcommand = Wrap(APDU_Command, dataObject, Kmac_session, ICV_session);
            return IDResult.ID_RESULT_SUCCESS;
        }

        /// <summary>The new PIN, enciphered under the admin key's daughter key for the CSN, sent as a PKI SM command.</summary>
        public static IDResult SM_PKI_BuildSMResetCommand(uint SM_ID, int Context, int RefAdminPKIKey, byte[] APDU_Command, byte[] CSN, byte[] NewPIN, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session, out byte[] SM_APDUcommand)
        {
            SM_APDUcommand = null;
            string secret = Secret(SM_ID, Context);
            if (secret == null || CSN == null || NewPIN == null || APDU_Command == null || APDU_Command.Length < 4 || ICV_session == null) return IDResult.ID_RESULT_ERROR;
            byte[] pin = Aes(Take(Mac(Key(secret, RefAdminPKIKey), CSN), 0, 16), Join(ICV_session, ICV_session), NewPIN);
            return SM_PKI_BuildSMCommand(Join(Take(APDU_Command, 0, 4), new[] { (byte)pin.Length }, pin), Kauth_session, Kmac_session, ICV_session, out SM_APDUcommand);
        }

        /// <summary>The PIN value K(RefId_Pin1) enciphered (AES) under a key of K(RefId_Key1), CSN, challenge and card cryptogram.</summary>
        public static IDResult SM_GetCipheredPIN(uint SM_ID, int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram, out byte[] CPIN)
        {
            CPIN = null;
            string secret = Secret(SM_ID, Context);
            if (secret == null || CSN == null || CardCryptogram == null) return IDResult.ID_RESULT_ERROR;
            CPIN = Aes(Take(Mac(Key(secret, RefId_Key1), CSN, SM_Challenge, CardCryptogram), 0, 16), null, Take(Key(secret, RefId_Pin1), 0, 16));
            return IDResult.ID_RESULT_SUCCESS;
        }

        public static IDResult SM_GetFamilyBookCipheredPIN(uint SM_ID, int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram, out byte[] CPIN)
        {
            return SM_GetCipheredPIN(SM_ID, Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram, out CPIN);
        }

        /// <summary>0 when Crycks is the first 8 bytes of HMAC(K(RefID3F02), CSN || challenge); -1 otherwise.</summary>
        public static long SM_CheckCrycks(uint SM_ID, int Context, int RefID3F02, byte[] CSN, byte[] Crycks, byte[] SM_Challenge)
        {
            string secret = Secret(SM_ID, Context);
            if (secret == null || CSN == null || Crycks == null) return -1;
            return Take(Mac(Key(secret, RefID3F02), CSN, SM_Challenge), 0, 8).SequenceEqual(Crycks) ? 0 : -1;
        }
    }
}
