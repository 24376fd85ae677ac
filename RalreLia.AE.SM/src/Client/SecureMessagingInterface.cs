/*
 * Declares the secure-messaging operations a transaction offers: MOC and PKI mutual
 * authentication, session keys and command wrapping, PIN ciphering, card and ID cryptogram checks,
 * server-side authentication and fingerprint matching. A caller such as the example runs them in
 * sessions that end with CloseSMContexts.
 */
using RalreLia.AE.Biometrics;

namespace RalreLia.AE.SM.Client
{
    /// <summary>
    /// The secure-messaging operations that a transaction offers its callers
    /// </summary>
    public interface SecureMessagingInterface
    {
        void SetCSN(byte[] CSN);
        /// <summary>
        /// The example runs a MutualAuthentication first, then GenerateSessionKeys with the card's
        /// answer to RNDICC, then the matching BuildSMCommand, and then CloseSMContexts.
        /// </summary>
        byte[] MocMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC);
        byte[] MocGenerateSessionKeys(byte[] CardCryptogram);
        byte[] BuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case);
        byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case);
        byte[] GenerateChallenge();
        byte[] GenerateCipheredPIN(byte[] CSN, byte[] CardCryptogram);
        byte[] GenerateFamilyBookCipheredPIN(byte[] CSN, byte[] CardCryptogram);
        byte[] ValidateIDCryptogram(byte[] CSN, byte[] CardCryptogram);
        string CheckCardStatus(byte[] CSN, byte[] Crycks);
        string CompleteAuthentication(byte[] signature, byte[] certificate);
        string CompleteAuthenticationWithSPChallenge(byte[] signature, byte[] certificate, byte[] spChallenge);
        string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Template capturedTemplate);
        string MatchOnServer(byte[] fingerprintsBinaryData, FTP_Image capturedImage);
        byte[] PkiMutualAuthentication(byte[] CSN, byte[] RNDICC, byte[] SNICC);
        byte[] PkiGenerateSessionKeys(byte[] CardCryptogram);
        byte[] PkiBuildSMCommand(byte[] APDU_Command);
        byte[] PkiBuildSMResetCommand(byte[] APDU_Command, byte[] NewPIN);
        byte[] VerifyMac(byte[] CardResponse);
        long CloseSMContexts();
    }
}
