/*
 * Drives one card session against a secure-messaging module and keeps the state that the protocol
 * steps hand to each other: two context handles, the challenge, the card serial, the daughter keys
 * and terminal randoms from mutual authentication, and the session keys derived from them. Two
 * paths use this state. The challenge path calls GenerateChallenge first, followed by
 * ciphered-PIN, card-status or signature checks that all reuse Challenge and Context. The
 * secure-messaging path runs MocMutualAuthentication or PkiMutualAuthentication, then the matching
 * session-key call, then command building, with each step reading the fields the previous one set.
 * Fingerprint matching uses none of this state.
 */
using RalreLia.AE.SM.Client;
using System;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RalreLia.AE.PKI;
using RalreLia.AE.SM.Modules;
using RalreLia.AE.Exceptions;
using RalreLia.AE.Biometrics;
using RalreLia.AE.Biometrics.Exceptions;

namespace RalreLia.AE.SM.Transactions
{
    public class SecureMessagingTransaction : SecureMessagingInterface
    {
        /// <summary>
        /// Supplied once by the constructor; every protocol call goes through it and uses its
        /// reference-ID properties.
        /// </summary>
        private SecureMessagingModuleInterface module = null;
        private byte[] Kauth = null;
        private byte[] Kmac = null;
        /// <summary>
        /// TRND and TRND8 hold the 32-byte and 8-byte terminal randoms from mutual authentication;
        /// only PKI key derivation uses TRND8.
        /// </summary>
        private byte[] TRND = null;
        private byte[] TRND8 = null;
        /// <summary>
        /// The session keys and ICV are filled only when key generation returns exactly 40 bytes;
        /// otherwise the previous values stay.
        /// </summary>
        private byte[] Kmac_session = null;
        private byte[] Kauth_session = null;
        private byte[] ICV_session = null;
        private bool _bioAuthFlag;
        public bool BioAuthFlag
        {
            get
            {
                return _bioAuthFlag;
            }
            set
            {
                _bioAuthFlag = value;
            }
        }
        /// <summary>
        /// Set by GenerateChallenge and read by the PIN, card-status and signature steps, so those
        /// steps must come after it.
        /// </summary>
        public byte[] Challenge = null;
     
        private byte[] CSN = null;
        public void SetCSN(byte[] CSN)
        {
            this.CSN = CSN;
        }
        /// <summary>
        /// -1 means no context is held; CloseSMContexts skips closing such a handle and resets
        /// handles to this value.
        /// </summary>
        private int Context = -1;
        private int ContextExt = -1;

        public SecureMessagingTransaction(SecureMessagingModuleInterface module)
        {
            this.module = module;
        }

        public byte[] MocGenerateSessionKeys(byte[] CardCryptogram)
        {
            // A 40-byte result is split by offset: bytes 16–31 become Kmac_session and bytes 32–39
            // become ICV_session, while the first 16 bytes are not kept here. The whole buffer is
            // returned in either case.
            byte[] ICV_SessionPlusKms = module.MocGenerateSessionKeys(Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND);
            if (ICV_SessionPlusKms != null && ICV_SessionPlusKms.Length == 40)
            {
                Kmac_session = new byte[16];
                ICV_session = new byte[8];

                Array.Copy(ICV_SessionPlusKms, 16, Kmac_session, 0, 16);
                Array.Copy(ICV_SessionPlusKms, 32, ICV_session, 0, 8);
            }

            return ICV_SessionPlusKms;
        }

        public byte[] BuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case)
        {
            return module.MocBuildSMCommand(APDU_Command, APDU_Data, 3, Kmac_session, ICV_session);
        }

        /// <summary>
        /// Closes any contexts still held, opens two fresh ones, then authenticates with the MOC
        /// key IDs. The daughter keys and 32-byte random it stores are the inputs
        /// MocGenerateSessionKeys needs next.
        /// </summary>
        public byte[] MocMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            CloseSMContexts();
            Context = (int)module.OpenContext();
            ContextExt = (int)module.OpenContext();
            RalreLia.AE.SM.Common.Terminal terminalData = module.MocMutualAuthentication(Context, ContextExt, module.MOAUTU01, module.MOMACU01, CSN, RNDICC, SNICC);

            Kauth = terminalData.DaughterKeyAuth;
            Kmac = terminalData.DaughterKeyMac;
            TRND = terminalData.TerminalRandom32Bytes;

            return terminalData.SmCryptogram;
        }

        /// <summary>
        /// Returns null if the module, serial or cryptogram is missing. Otherwise it ciphers the
        /// PIN with the module's ID__P101 and ID__K101 and the Challenge held from
        /// GenerateChallenge.
        /// </summary>
        public byte[] GenerateCipheredPIN(byte[] CSN, byte[] CardCryptogram)
        {
            if (module == null || CSN == null || CardCryptogram == null)
            {
                Console.WriteLine("getcipheredpin.module is null");
                return null;
            }
           
            return module.GenerateCipheredPIN(Context, module.ID__P101, module.ID__K101, CSN, Challenge, CardCryptogram);
        }

        public byte[] ValidateIDCryptogram(byte[] CSN, byte[] CardCryptogram)
        {
            if (module == null || CSN == null || CardCryptogram == null)
            {
                Console.WriteLine("getcipheredpin.module is null");
                return null;
            }

            return module.ValidateIDCryptogram(Context, module.ID__P101, module.ID__K101, CSN, Challenge, CardCryptogram);
        }

        /// <summary>
        /// Verifies the signature over the held Challenge with the given certificate and returns
        /// the certificate's subject name on success. A failed check, or any exception such as
        /// unparsable certificate bytes, yields null.
        /// </summary>
        public string CompleteAuthentication(byte[] signature, byte[] certificate)
        {
            try
            {
                X509Certificate2 x509 = new X509Certificate2(certificate);
                PKIFacade pkiFacade = new PKIFacade();
                bool result = pkiFacade.Verify(Challenge, x509, signature);
                if (result) return x509.SubjectName.Name;
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Closes whichever of the two handles is non-negative and resets it to -1, so a second
        /// call does nothing; it returns 0 in every case.
        /// </summary>
        public long CloseSMContexts()
        {
            if (module == null)
            {
                Console.WriteLine("closesmcontexts.module is null");
            }
            if (Context >= 0)
            {
                module.CloseContext(Context);
                Context = -1;
            }
            if (ContextExt >= 0)
            {
                module.CloseContext(ContextExt);
                ContextExt = -1;
            }

            return 0;
        }             

        public byte[] VerifyMac(byte[] CardResponse)
        {
            return null;
        }

        public byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case)
        {
            return module.MocBuildSMCommand(APDU_Command, APDU_Data, 3, Kmac_session, ICV_session);
        }

        /// <summary>
        /// Opens a new context and stores the challenge drawn in it. If the handle is negative it
        /// returns null and leaves Challenge as it was.
        /// </summary>
        public byte[] GenerateChallenge()
        {
            Context = (int)module.OpenContext();
            if (Context < 0)
            {
                Console.WriteLine("getchallenge.opencontext error");
                return null;
            }

            Challenge = module.GetChallenge(Context);

            return Challenge;
        }

        /// <summary>
        /// Unlike GenerateCipheredPIN, missing inputs throw instead of returning null. It uses the
        /// family-book ID_PFB as the PIN reference and ID_KFB as the key reference.
        /// </summary>
        public byte[] GenerateFamilyBookCipheredPIN(byte[] CSN, byte[] CardCryptogram)
        {
            if (module == null || CSN == null || CardCryptogram == null)
            {
                throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_MODULE_NOT_AVAILABLE);
            }

            return module.GenerateFamilyBookCipheredPIN(Context, module.ID_PFB, module.ID_KFB, CSN, Challenge, CardCryptogram);
        }

        /// <summary>
        /// Records the serial, then checks the card against the held Challenge and Context. It
        /// returns "SUCCESS" only when the module reports 0 and throws otherwise.
        /// </summary>
        public string CheckCardStatus(byte[] CSN, byte[] Crycks)
        {
            if (module == null || CSN == null || Crycks == null)
            {
                throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_MODULE_NOT_AVAILABLE);
            }
            this.CSN = CSN;
            long result = module.CheckCardGenuine(Context, module.ID3F02, CSN, Crycks, Challenge);
            if (result != 0)
            {
                throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_CARD_NOT_GENUINE);
            }


            return "SUCCESS";
        }

        public string CompleteAuthenticationWithSPChallenge(byte[] signature, byte[] certificate, byte[] spChallenge)
        {
            return null;
        }

        public string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Template capturedTemplate)
        {
            try
            {
                FingerprintsParser parser = new FingerprintsParser();
                parser.parse(fingerprintsBinaryData);

                BiometricFacade facade = new BiometricFacade();

                capturedTemplate.Format = FormatType.ISO_19794_CS.Format;

                int result = -1;
                // A captured FingerIndex of 0 is matched against any stored finger; otherwise only
                // the template with the same index is tried, and result stays -1 if neither fits.
                if (capturedTemplate.FingerIndex == 0 ||
                        capturedTemplate.FingerIndex == parser.getFirstTemplate().FingerIndex)
                    result = facade.Match(parser.getFirstTemplate(), capturedTemplate);

                // 13000 is the acceptance score. For example, if the first template scores 12000,
                // the second is tried: a score of 14000 returns "14000", while skipping it or
                // scoring below 13000 throws the low-score error.
                if (result < 13000)
                {
                    if (capturedTemplate.FingerIndex == 0 ||
                            capturedTemplate.FingerIndex == parser.getSecondTemplate().FingerIndex)
                        result = facade.Match(parser.getSecondTemplate(), capturedTemplate);
                }

                if (result < 13000)
                {
                    throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_LOW_MATCH_SCORE);
                }

                return "" + result;
            }
            catch (Exception ex)
            {
                // Middleware errors, including the low-score one, pass through unchanged; any
                // other failure, such as a parse error, becomes an internal server error.
                if (ex is MiddlewareException)
                    throw ex;

                throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_INTERNAL_SERVER_ERROR);
            }
        }
        public byte[] PkiGenerateSessionKeys(byte[] CardCryptogram)
        {
            // A 40-byte result holds Kauth_session in bytes 0–15, Kmac_session in bytes 16–31 and
            // ICV_session in bytes 32–39; any other length leaves the session fields unchanged.
            byte[] ICV_session_Kauth_sessionPlusKmacsession = module.PkiGenerateSessionKeys(Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND, TRND8);
            if (ICV_session_Kauth_sessionPlusKmacsession != null && ICV_session_Kauth_sessionPlusKmacsession.Length == 40)
            {
                Kmac_session = new byte[16];
                Kauth_session = new byte[16];
                ICV_session = new byte[8];

                Array.Copy(ICV_session_Kauth_sessionPlusKmacsession, 0, Kauth_session, 0, 16);
                Array.Copy(ICV_session_Kauth_sessionPlusKmacsession, 16, Kmac_session, 0, 16);
                Array.Copy(ICV_session_Kauth_sessionPlusKmacsession, 32, ICV_session, 0, 8);
            }

            return ICV_session_Kauth_sessionPlusKmacsession;
        }

        public byte[] PkiBuildSMCommand(byte[] APDU_Command)
        {
            return module.PkiBuildSMCommand(APDU_Command, Kauth_session, Kmac_session, ICV_session);
        }

        /// <summary>
        /// Needs the serial recorded by PkiMutualAuthentication, CheckCardStatus or SetCSN, and
        /// throws if there is none. The command is keyed to the module's admin PIN key ID.
        /// </summary>
        public byte[] PkiBuildSMResetCommand(byte[] APDU_Command, byte[] NewPIN)
        {
            if (CSN == null)
            {
                Console.WriteLine("The CSN is NULL");
                throw new MiddlewareException(ErrorCodes.E_REMOTE_SM_CARD_CSN_NOT_FOUND);
            }

            return module.PkiBuildSMResetCommand(Context, module.PKAPIN, APDU_Command, CSN, NewPIN, Kauth_session, Kmac_session, ICV_session);
        }

        /// <summary>
        /// Same as the MOC flow but with the PKI key IDs. It also stores the 8-byte random and the
        /// card serial for later key derivation and reset commands.
        /// </summary>
        public byte[] PkiMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            CloseSMContexts();
            Context = (int)module.OpenContext();
            ContextExt = (int)module.OpenContext();
            RalreLia.AE.SM.Common.Terminal terminalData = module.PkiMutualAuthentication(Context, ContextExt, module.PKAUTU01, module.PKMACU01, CSN, RNDICC, SNICC);

            Kauth = terminalData.DaughterKeyAuth;
            Kmac = terminalData.DaughterKeyMac;
            TRND = terminalData.TerminalRandom32Bytes;
            TRND8 = terminalData.TerminalRandom8Bytes;
            this.CSN = CSN;
            return terminalData.SmCryptogram;
        }


        /// <summary>
        /// Converts the captured image to a template in the ISO_19794_CS format and matches it
        /// through the template overload; a conversion failure becomes a biometrics conversion
        /// error.
        /// </summary>
        public string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Image capturedImage)
        {
            try
            {
                BiometricFacade facade = new BiometricFacade();
                FTP_Template capturedTemplate = facade.ConvertImage(capturedImage, FormatType.ISO_19794_CS.Format);
                return MatchOnServer(fingerprintsBinaryData, capturedTemplate);
            }
            catch (ImageConversionException)
            {
                throw new MiddlewareException(ErrorCodes.E_BIOMETRICS_CONVERSION);
            }
        }
    }
}
