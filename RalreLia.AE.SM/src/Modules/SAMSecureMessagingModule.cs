/*
 * Represents one SAM card as a secure-messaging module and makes copies of it for callers. The
 * module keeps the reader name and a private copy of the password, so the factory can reconnect
 * and reinitialize it. CloneModule builds a new instance that takes over the inherited key and
 * reference values and shares the original's _locker and ContextCounter. The card operations, from
 * loading certificate data and opening contexts to session keys, mutual authentication and PIN
 * ciphering, pass their arguments unchanged to the base class and return its result.
 */
using System;

namespace RalreLia.AE.SM.Modules
{
    /// <summary>
    /// This implementation of the class SecureMessagingModuleInterface handles a SAM card
    /// </summary>
    public class SAMSecureMessagingModule : GenericSecureMessagingModule
    {
        /// <summary>
        /// Create an instance of SAMSecureMessagingModule
        /// </summary>
        /// <param name="sm_id"></param>
        /// <param name="type"></param>
        public SAMSecureMessagingModule(uint sm_id, int type)
        {
            // Sets the inherited id and type fields; the factory passes the reader's card handle
            // as the id and 1 as the type.
            this.sM_ID = sm_id;
            this.type = type;
        }

        /// <summary>
        /// Null until SamCashedPassword is set; CloneModule needs it to be set.
        /// </summary>
        protected byte[] samCashedPassword;
        /// <summary>
        /// Name of the reader the SAM sits in; RestartConnectionWithModule reconnects by this name.
        /// </summary>
        protected string samReaderName = "";

        /// <summary>
        /// Create an instance of SAM secure messaging module
        /// </summary>
        public SAMSecureMessagingModule()
        {
        }
        /// <summary>
        /// This method gets or sets the cashed password used to connect to  SAM card.
        /// </summary>
        public byte[] SamCashedPassword
        {
            // Returns the stored array itself, so changes a caller makes to it alter the module's
            // copy.
            get
            {
                return samCashedPassword;
            }
            set
            {
                // Stores a copy, so later changes to the caller's array have no effect; a null
                // value throws when its Length is read.
                this.samCashedPassword = new byte[value.Length];
                Array.Copy(value, this.samCashedPassword, value.Length);
            }
        }
        /// <summary>
        /// This method gets or sets the pcsc reader name connected with SAM card
        /// </summary>
        public string SamReaderName
        {
            get { return this.samReaderName; }
            set { this.samReaderName = value; }
        }
        /// <summary>
        /// This methods clones a copy of SAMSecureMessagingModule
        /// </summary>
        /// <returns>SAMSecureMessagingModule</returns>
        public override SecureMessagingModuleInterface CloneModule()
        {
            // The copy is built with the parameterless constructor and then filled field by field
            // from this instance.
            SAMSecureMessagingModule _SAMSecureMessagingModule = new SAMSecureMessagingModule();
            _SAMSecureMessagingModule.sM_ID = this.sM_ID;
            _SAMSecureMessagingModule.type = this.type;
            // The inherited key and reference values are assigned, not rebuilt, so any
            // reference-type values among them are shared with the original.
            _SAMSecureMessagingModule.iD__K101 = this.ID__K101;
            _SAMSecureMessagingModule.iD__P101 = this.ID__P101;
            _SAMSecureMessagingModule.mOAUTU01 = this.MOAUTU01;
            _SAMSecureMessagingModule.mOMACU01 = this.MOMACU01;
            _SAMSecureMessagingModule.pKAUTU01 = this.PKAUTU01;
            _SAMSecureMessagingModule.pKMACU01 = this.PKMACU01;
            _SAMSecureMessagingModule.pKAPIN = this.PKAPIN;
            _SAMSecureMessagingModule.iD3F02 = this.ID3F02;
            _SAMSecureMessagingModule.iD_KFB = this.ID_KFB;
            _SAMSecureMessagingModule.iD_PFB = this.ID_PFB;
            // The same _locker and ContextCounter objects are shared with the original, so every
            // copy of one SAM refers to one lock object and one context count.
            _SAMSecureMessagingModule._locker = this._locker;
            _SAMSecureMessagingModule._contextCounter = this._contextCounter;
            _SAMSecureMessagingModule.samReaderName = this.samReaderName;
            // Only the password is copied into a new array; a module whose password was never set
            // throws here.
            _SAMSecureMessagingModule.samCashedPassword = new byte[this.samCashedPassword.Length];
            Array.Copy(this.samCashedPassword, _SAMSecureMessagingModule.samCashedPassword, this.samCashedPassword.Length);
            return _SAMSecureMessagingModule;
        }
        /// <summary>
        ///  This method returns the requested certificate content from personalization data
        /// </summary>
        /// <param name="RefId">Id of the requested certificate</param>
        /// <returns></returns>
        public new byte[] LoadRefIdInfo(int RefId)
        {
            // Like the other card operations below, passes its argument to the base implementation
            // and returns the result unchanged.
            return base.LoadRefIdInfo(RefId);
        }
        /// <summary>
        /// This method loads the indexes of all personalized certificates
        /// </summary>
        /// <returns>Indexes of certificates</returns>
        public new byte[] LoadRefIds()
        {
            // Adds nothing to the base result; the index bytes are returned as they come.
            return base.LoadRefIds();
        }
        /// <summary>
        /// This method initializes personalization data for a  given PIN
        /// </summary>
        /// <param name="PIN">PIN or pcscReaderName</param>
        /// <returns>Response code</returns>
        public new long Init(byte[] PIN)
        {
            // Returns the base class's response code as it is.
            return base.Init(PIN);
        }
        /// <summary>
        /// This method opens a context with the SAM card
        /// </summary>
        /// <returns>Response code</returns>
        public override long OpenContext()
        {
            // Opens the context through the base class and returns its response code unchanged.
            return base.OpenContext();
        }
        /// <summary>
        /// This method closes a context. It also cleares the session parameters associated with the context .
        /// </summary>
        /// <param name="Context">Context of the session</param>
        /// <returns>Response code</returns>
        public override long CloseContext(int Context)
        {
            // Clearing the session parameters is left to the base class; this method only forwards
            // Context.
            return base.CloseContext(Context);
        }
        /// <summary>
        /// This method generates the session keys. It control authentication with the card also.
        ///  session keys are used for the actual session with the current card.
        /// session keys are used for signing and authenticating messages that are following this call.
        /// </summary>
        /// <param name="Context">SM Context</param>
        /// <param name="ContextExt">Context Ext</param>
        /// <param name="CardCryptogram">Card cryptogram that has been requested by GetChallenge call</param>
        /// <param name="Kauth">Base authentication key</param>
        /// <param name="Kmac">Base signature key</param>
        /// <param name="TRND">Transaction nonce</param>
        /// <returns>Session signing key</returns>
        public override byte[] MocGenerateSessionKeys(int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND)
        {
            // Forwards all six arguments in the same order to the base class and returns the base
            // result as the session signing key.
            return base.MocGenerateSessionKeys(Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND);
        }
        /// <summary>
        /// This method mutually authenticates the remote host with the card host.It should always be called after MocGenerateSessionKeys method
        /// </summary>
        /// <param name="Context"> Context of SAM card at the moment</param>
        /// <param name="ContextExt">Context of ext of SAM card at the moment</param>
        /// <param name="RefAuthKey">Reference key to load the authentication key</param>
        /// <param name="RefMacKey">Reference key to load the signature key</param>
        /// <param name="CSN">Card identifier</param>
        /// <param name="RNDICC">Card nonce</param>
        /// <param name="SNICC">Card sequence number</param>
        /// <returns>Returns an object of the type Terminal.</returns>
        public override Common.Terminal MocMutualAuthentication(int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            // The Terminal object is the base class's result, returned without changes.
            return base.MocMutualAuthentication(Context, ContextExt, RefAuthKey, RefMacKey, CSN, RNDICC, SNICC);
        }
        /// <summary>
        /// This method to get a challenge from the  SAM card in order to calculate a  cryptogram
        /// </summary>
        /// <param name="Context">Context of session</param>
        /// <returns></returns>
        public override byte[] GetChallenge(int Context)
        {
            // Returns the base class's challenge bytes as they come.
            return base.GetChallenge(Context);
        }
        /// <summary>
        /// This method computes the cryptogram according to the challenge and generate the crypted PIN
        /// </summary>
        /// <param name="Context">Context of session</param>
        /// <param name="RefId_Pin1">Reference of the PIN</param>
        /// <param name="RefId_Key1">Reference of the Pin Key</param>
        /// <param name="CSN">CSN</param>
        /// <param name="SM_Challenge">SM_Challenge</param>
        /// <param name="CardCryptogram">CardCryptogram</param>
        /// <returns>Cyphered PIN</returns>
        public override byte[] GenerateCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram)
        {
            // Forwards the context, the PIN and key references, the CSN, the challenge and the
            // cryptogram to the base class, and returns its ciphered PIN.
            return base.GenerateCipheredPIN(Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram);
        }
        /// <summary>
        /// This method computes the cryptogram according to the challenge and generate the crypted family book PIN
        /// </summary>
        /// <param name="Context">Context of session</param>
        /// <param name="RefId_Pin1">Reference of the PIN</param>
        /// <param name="RefId_Key1">Reference of the Pin Key</param>
        /// <param name="CSN">CSN</param>
        /// <param name="SM_Challenge">SM_Challenge</param>
        /// <param name="CardCryptogram">CardCryptogram</param>
        /// <returns>Cyphered PIN</returns>
        public override byte[] GenerateFamilyBookCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram)
        {
            // Forwards to the base family book routine and returns its ciphered PIN.
            return base.GenerateFamilyBookCipheredPIN(Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram);
        }
    }
}
