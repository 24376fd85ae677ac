/*
 * Declares the contract every secure-messaging module fulfils, along with the fixed key-slot
 * numbers a module can fall back on. The slot constants run from 0 to 35. Most keys take an _L and
 * _R pair of consecutive numbers, while PIN-style entries take a single slot.
 * GenericSecureMessagingModule.InitializeModule assigns the _L halves and single slots to its
 * reference IDs for type 2 modules that report no reference list.
 */
using RalreLia.AE.Exceptions;
using RalreLia.AE.SM.Common;

namespace RalreLia.AE.SM.Modules
{
    /// <summary>
    /// Inherits the reference-ID fields and properties from SecureMessagingModuleType, so callers
    /// read IDs such as MOAUTU01 directly off the module.
    /// </summary>
    public abstract class SecureMessagingModuleInterface : SecureMessagingModuleType
    {

        /// <summary>
        /// In the type 2 fallback, MAC_KEY_L feeds MOMACU01 and AUTH_KEY_L feeds MOAUTU01.
        /// </summary>
        public const int MAC_KEY_L = 0;
        public const int MAC_KEY_R = 1;
        public const int AUTH_KEY_L = 2;
        public const int AUTH_KEY_R = 3;
        public const int KPIN1_L = 4;
        public const int KPIN1_R = 5;
        public const int PIN1 = 6;
        public const int MPCOS_AUTH_KEY_L = 7;
        public const int MPCOS_AUTH_KEY_R = 8;
        public const int PKI_AUTH_KEY_L = 9;
        public const int PKI_AUTH_KEY_R = 10;
        public const int PKI_MAC_KEY_L = 11;
        public const int PKI_MAC_KEY_R = 12;
        public const int ADMINPIN_KEY_L = 13;
        public const int ADMINPIN_KEY_R = 14;
        public const int FB__K101_L = 15;
        public const int FB__K101_R = 16;
        public const int FB__P101 = 17;

        public const int MKRFU2_KEY_L = 18;
        public const int MKRFU2_KEY_R = 19;
        public const int MKRFU3_KEY_L = 20;
        public const int MKRFU3_KEY_R = 21;
        public const int MKRFU4_KEY_L = 22;
        public const int MKRFU4_KEY_R = 23;
        public const int AD_K101_KEY_L = 24;
        public const int AD_K101_KEY_R = 25;
        public const int AD_K201_KEY_L = 26;
        public const int AD_K201_KEY_R = 27;
        public const int AD_P101_key = 28;
        public const int AD_P201_key = 29;
        public const int ID_K201_KEY_L = 30;
        public const int ID_K201_KEY_R = 31;
        public const int ID_P201_key = 32;
        public const int FB_K201_KEY_L = 33;
        public const int FB_K201_KEY_R = 34;
        public const int FB_P201_key = 35;

        /// <summary>
        /// The generic implementation returns a copy that shares its lock and context counter with
        /// the original.
        /// </summary>
        public abstract SecureMessagingModuleInterface CloneModule();
        /// <summary>
        /// Returns a context handle, where a negative value means no context was opened;
        /// SecureMessagingTransaction.GenerateChallenge checks for this.
        /// </summary>
        public abstract long OpenContext();
        public abstract long CloseContext(int Context);
        public abstract byte[] MocGenerateSessionKeys(int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND);
        public abstract Common.Terminal MocMutualAuthentication(int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC);
        public abstract byte[] GetChallenge(int Context);
        /// <summary>
        /// Each ciphered-PIN call takes the context and reference IDs explicitly; the transaction
        /// supplies them from its own state and from the module's properties.
        /// </summary>
        public abstract byte[] GenerateCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram);
        public abstract byte[] GenerateFamilyBookCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram);
        public abstract byte[] ValidateIDCryptogram(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram);
        public abstract byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case, byte[] Kmac_session, byte[] ICV_session);

        /// <summary>
        /// The PKI calls mirror the MOC ones but carry an auth session key alongside the MAC key
        /// and ICV.
        /// </summary>
        public abstract byte[] PkiGenerateSessionKeys(int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND, byte[] IFDRND);
        public abstract byte[] PkiBuildSMCommand(byte[] APDU_Command, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session);
        public abstract byte[] PkiBuildSMResetCommand(int Context, int RefAdminPKIKey, byte[] APDU_Command, byte[] CSN, byte[] NewPIN, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session);
        /// <summary>
        /// Returns 0 for a genuine card; the transaction reports any other value as not genuine.
        /// </summary>
        public abstract long CheckCardGenuine(int Context, int RefID3F02, byte[] CSN, byte[] Crycks, byte[] SM_Challenge);
        public abstract Common.Terminal PkiMutualAuthentication(int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC);

    }
}
