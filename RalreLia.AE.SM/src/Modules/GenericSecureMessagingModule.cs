/*
 * Wraps one native secure-messaging module, addressed by SM_ID, behind the abstract module
 * interface. Every card-side operation is forwarded to IDCardWrapper along with SM_ID and the
 * caller's context handles, and each forwarding call runs under _locker, so calls through the same
 * lock object are serialized. InitializeModule must run first: it opens the module with a password
 * and fills the inherited reference-ID fields, either from the module's own labelled reference
 * list or, for type 2 with no list, from the fixed slot constants. Contexts come from OpenContext
 * and go back through CloseContext, and for type 1 a shared ContextCounter caps how many are open.
 * CloneModule hands out copies that keep the same lock and counter, so the cap and the
 * serialization span all clones.
 */
using RalreLia.AE.Exceptions;
using RalreLia.AE.SM.Common;
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace RalreLia.AE.SM.Modules
{
    public class GenericSecureMessagingModule:SecureMessagingModuleInterface
    {
        /// <summary>
        /// Shared with every clone; for type 1 it counts open contexts and records a lost
        /// connection. No constructor sets it, and OpenContext and CloseContext dereference it when
        /// type is 1, so it must be assigned before a type 1 module opens a context.
        /// </summary>
        public ContextCounter _contextCounter;
        /// <summary>
        /// Lock object around every IDCardWrapper call; CloneModule passes the same instance on, so
        /// clones serialize against each other as well.
        /// </summary>
        protected object _locker = new object();

        /// <summary>
        /// Leaves SM_ID and type at 0; CloneModule uses it and then copies the fields over.
        /// </summary>
        public GenericSecureMessagingModule()
        {
            
        }

        /// <summary>
        /// Chains to the SM_ID constructor first, so the module 3 presets apply before type is set.
        /// </summary>
        public GenericSecureMessagingModule(uint sm_id, int type):this(sm_id)
        {
            this.type = type;
        }

        public GenericSecureMessagingModule(uint sm_id)
        {
            SM_ID = sm_id;
            // Module 3 gets preset IDs of 1, 1, 4 and 4. A successful InitializeModule resets
            // ID__P101 and ID__K101 to -1, and it replaces the two family-book IDs only if
            // matching labels are found.
            if (sm_id == 3)
            {
                ID__P101 = 1;
                ID__K101 = 1;

                ID_KFB = 4;
                ID_PFB = 4;
            }
        } 

        /// <summary>
        /// Copies SM_ID, type and the ten reference IDs that InitializeModule fills. The RFU and
        /// AD/ID/FB 201 fields are not copied and stay at -1 in the copy. The lock and the context
        /// counter are shared with the copy, not duplicated.
        /// </summary>
        public override SecureMessagingModuleInterface CloneModule()
        {
            GenericSecureMessagingModule module = new GenericSecureMessagingModule();            
            module.sM_ID = this.sM_ID;
            module.type = this.type;

            module.iD__K101 = this.iD__K101;
            module.iD__P101 = this.iD__P101;
            module.mOAUTU01 = this.mOAUTU01;
            module.mOMACU01 = this.mOMACU01;
            module.pKAUTU01 = this.pKAUTU01;
            module.pKMACU01 = this.pKMACU01;
            module.pKAPIN = this.pKAPIN;
            module.iD3F02 = this.iD3F02;
            module.iD_PFB = this.iD_PFB;
            module.iD_KFB = this.iD_KFB;
            module._locker = _locker;
            module._contextCounter = _contextCounter;

            return module;

        }

        /// <summary>
        /// Returns 0 once Init reports 0 and -1 otherwise, leaving the IDs untouched on failure. On
        /// success the PIN and key IDs are cleared to -1 first, so they stay -1 unless a label or
        /// the type 2 fallback sets them.
        /// </summary>
        public int InitializeModule(byte[] password)
        {
            if (Init(password) == 0)
            {
                ID__P101 = -1;
                ID__K101 = -1;

                // Each entry in the list is a one-byte reference ID, so IDs assigned from it lie
                // in 0–255.
                byte[] refIDs = LoadRefIds();
                if (refIDs != null)
                {
                        for (int i = 0; i < refIDs.Length; i++)
                        {
                            // The info for each ID is read as UTF-8 text and compared, ignoring
                            // case, with a fixed set of labels; for example, info "pkaut_01" sets
                            // PKAUTU01 to that entry's ID. A later entry with the same label
                            // overwrites an earlier one, and unmatched labels are skipped.
                            byte[] refIDInfo = LoadRefIdInfo(refIDs[i]);
                            if (refIDInfo == null)
                            {
                                Console.WriteLine("refinfo null");
                            }
                            else
                            {
                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("ID__P101", StringComparison.OrdinalIgnoreCase))
                                {
                                    ID__P101 = refIDs[i];
                                }
                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("ID__K101", StringComparison.OrdinalIgnoreCase))
                                {
                                    ID__K101 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("MOAUTU01", StringComparison.OrdinalIgnoreCase))
                                {
                                    MOAUTU01 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("MOMACU01", StringComparison.OrdinalIgnoreCase))
                                {
                                    MOMACU01 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("PKAUT_01", StringComparison.OrdinalIgnoreCase))
                                {
                                    PKAUTU01 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("PKMAC_01", StringComparison.OrdinalIgnoreCase))
                                {
                                    PKMACU01 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("PKAPIN01", StringComparison.OrdinalIgnoreCase))
                                {
                                    PKAPIN = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("ID3F0201", StringComparison.OrdinalIgnoreCase))
                                {
                                    ID3F02 = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("FB__K101", StringComparison.OrdinalIgnoreCase))
                                {
                                    ID_KFB = refIDs[i];
                                }

                                if (System.Text.Encoding.UTF8.GetString(refIDInfo).Equals("FB__P101", StringComparison.OrdinalIgnoreCase))
                                {
                                    ID_PFB = refIDs[i];
                                }
                            }
                        }
                    
                    
                } else if (type == 2)
                {
                    // Reached only when the module gave no reference list and type is 2: every ID
                    // then comes from a fixed slot constant, for example ID__P101 = PIN1 = 6 and
                    // ID_PFB = FB__P101 = 17. With no list and any other type, only the two
                    // cleared IDs change and the rest keep their earlier values.
                    ID__P101 = PIN1;
                    ID__K101 = KPIN1_L;

                    MOAUTU01 = AUTH_KEY_L;
                    MOMACU01 = MAC_KEY_L;
                    PKAUTU01 = PKI_AUTH_KEY_L;
                    PKMACU01 = PKI_MAC_KEY_L;
                    PKAPIN = ADMINPIN_KEY_L;
                    ID3F02 = MPCOS_AUTH_KEY_L;

                    ID_KFB = FB__K101_L;
                    ID_PFB = FB__P101;
                }

                return 0;
            }

            return -1;
        }
              
        /// <summary>
        /// Opens the native module for SM_ID with the given PIN; InitializeModule treats a return
        /// of 0 as success.
        /// </summary>
        public long Init(byte[] PIN)
        {
            return IDCardWrapper.SM_Init(SM_ID, PIN);
        }
        
        /// <summary>
        /// Any result other than ID_RESULT_SUCCESS becomes null, which sends InitializeModule to
        /// the type 2 fallback branch.
        /// </summary>
        public byte[] LoadRefIds()
        {
            byte[] refIdList = null;
            IDResult result = IDCardWrapper.SM_LoadRefIds(SM_ID, out refIdList);
            if (result != IDResult.ID_RESULT_SUCCESS)
            {
                return null;
            }
            return refIdList;
        }

        /// <summary>
        /// Same pattern as LoadRefIds: a failure yields null, which InitializeModule logs and
        /// skips.
        /// </summary>
        public byte[] LoadRefIdInfo(int RefId)
        {
            byte[] refIdInfo = null;
            IDResult result = IDCardWrapper.SM_LoadRefIdInfo(SM_ID, RefId, out refIdInfo);
            if (result != IDResult.ID_RESULT_SUCCESS)
            {
                return null;
            }
            return refIdInfo;
        }

        /// <summary>
        /// For type 1 this refuses a ninth context: with _numberOfContexts at 8 it throws before
        /// calling the wrapper. The counter rises only when the wrapper returns a non-negative
        /// handle, so a negative result is passed back without being counted.
        /// </summary>
        public override long OpenContext()
        {
            try
            {
                lock (_locker)
                {
                    if (type==1 && _contextCounter._numberOfContexts >= 8)
                    {
                        throw new MiddlewareException(ErrorCodes.E_MAXIMUM_NUMBER_OF_OPEN_CONTEXTS_REACHED);
                    }

                    long context = IDCardWrapper.SM_OpenContext(SM_ID);

                    if (context >= 0)
                    {
                        EventLogger.WriteToEventLog("context returned from module " + sM_ID + " is :" + context, EventLogEntryType.Warning);
                        if (type == 1)
                        {
                            _contextCounter._numberOfContexts++;
                        }
                    }

                    return context;
                }
            }
            catch(Exception e)
            {
                // An open-context failure on a type 1 module marks the shared counter as having
                // lost its connection; the exception is rethrown in every case.
                if(e is MiddlewareException && ((MiddlewareException)e).Code == ErrorCodes.E_SM_OPENCONTEXT && type == 1)
                {
                    _contextCounter._connectionLost = true;
                }
                throw e;
            }
        }

        /// <summary>
        /// For type 1 the counter is decremented first, then the handle is closed through the
        /// wrapper and the wrapper's result is returned.
        /// </summary>
        public override long CloseContext(int Context)
        {
            lock (_locker)
            {                
                if (type == 1)
                {
                    _contextCounter._numberOfContexts--;
                }
                return IDCardWrapper.SM_CloseContext(SM_ID, Context);
            }
        }

        /// <summary>
        /// Session-key derivation for the MOC flow. It returns whatever buffer the wrapper writes
        /// out and does not consult the wrapper's status; SecureMessagingTransaction splits the
        /// buffer into keys.
        /// </summary>
        public override byte[] MocGenerateSessionKeys(int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND)
        {
            byte[] session = null;

            lock (_locker)
            {
                IDCardWrapper.SM_MOC_GenerateSessionKeys(SM_ID, Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND, out session);
            }

            return session;
        }

        /// <summary>
        /// Wraps an APDU for the MOC channel using only the session MAC key and ICV; unlike most
        /// calls here, it passes no SM_ID or context.
        /// </summary>
        public override byte[] MocBuildSMCommand(byte[] APDU_Command, byte[] APDU_Data, int SM_Command_Case, byte[] Kmac_session, byte[] ICV_session)
        {
            byte[] SM_APDUcommand = null;

            lock (_locker)
            {
                IDCardWrapper.SM_MOC_BuildSMCommand(APDU_Command, APDU_Data, SM_Command_Case, Kmac_session, ICV_session, out SM_APDUcommand);
            }

            
            return SM_APDUcommand;
        }

        /// <summary>
        /// Runs MOC mutual authentication with the given auth and MAC key reference IDs and returns
        /// the terminal data that the later session-key step consumes.
        /// </summary>
        public override Common.Terminal MocMutualAuthentication(int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            Common.Terminal terminalData;
            lock (_locker)
            {
                terminalData = IDCardWrapper.SM_MOC_MutualAuthentication(SM_ID, Context, ContextExt, RefAuthKey, RefMacKey, CSN, RNDICC, SNICC);
            }            

            return terminalData;
        }

        /// <summary>
        /// Draws a challenge within the given context; the transaction keeps it for PIN ciphering,
        /// card checks and signature verification.
        /// </summary>
        public override byte[] GetChallenge(int Context)
        {
            byte[] Challenge = null;

            lock (_locker)
            {
                IDCardWrapper.SM_GetChallenge(SM_ID, Context, out Challenge);
            }           

            return Challenge;
        }

        /// <summary>
        /// Produces a ciphered PIN bound to the card serial, the challenge and the card cryptogram,
        /// using the PIN and key reference IDs passed in.
        /// </summary>
        public override byte[] GenerateCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram)
        {
            byte[] CPIN = null;

            lock (_locker)
            {              
                IDCardWrapper.SM_GetCipheredPIN(SM_ID, Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram, out CPIN);
            }              

            return CPIN;
        }

        /// <summary>
        /// Takes the same inputs as GenerateCipheredPIN but routes them to the family-book wrapper
        /// call.
        /// </summary>
        public override byte[] GenerateFamilyBookCipheredPIN(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram)
        {
            byte[] CPIN = null;

            lock (_locker)
            {
                IDCardWrapper.SM_GetFamilyBookCipheredPIN(SM_ID, Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram, out CPIN);
            }

            return CPIN;
        }

        /// <summary>
        /// Makes the same wrapper call as GenerateCipheredPIN; the only difference is the console
        /// output of the two reference IDs.
        /// </summary>
        public override byte[] ValidateIDCryptogram(int Context, int RefId_Pin1, int RefId_Key1, byte[] CSN, byte[] SM_Challenge, byte[] CardCryptogram)
        {
            byte[] CPIN = null;
            Console.WriteLine("Id Pin :" + RefId_Pin1);
            Console.WriteLine("Id Key :" + RefId_Key1);
            lock (_locker)
            {
                IDCardWrapper.SM_GetCipheredPIN(SM_ID, Context, RefId_Pin1, RefId_Key1, CSN, SM_Challenge, CardCryptogram, out CPIN);
            }

            return CPIN;
        }

        /// <summary>
        /// Returns the wrapper's status unchanged; SecureMessagingTransaction treats any nonzero
        /// value as a card that is not genuine.
        /// </summary>
        public override long CheckCardGenuine(int Context, int RefID3F02, byte[] CSN, byte[] Crycks, byte[] SM_Challenge)
        {
            long result = 0;
            lock (_locker)
            {
                result = IDCardWrapper.SM_CheckCrycks(SM_ID, Context, RefID3F02, CSN, Crycks, SM_Challenge);                
            }            

            return result;
        }

        /// <summary>
        /// PKI counterpart of MocGenerateSessionKeys; it also passes the terminal's 8-byte random
        /// as IFDRND.
        /// </summary>
        public override byte[] PkiGenerateSessionKeys(int Context, int ContextExt, byte[] CardCryptogram, byte[] Kauth, byte[] Kmac, byte[] TRND, byte[] IFDRND)
        {
            byte[] session = null;

            lock (_locker)
            {
                IDCardWrapper.SM_PKI_GenerateSessionKeys(SM_ID, Context, ContextExt, CardCryptogram, Kauth, Kmac, TRND, IFDRND, out session);
            }            

            return session;
        }

        /// <summary>
        /// Wraps an APDU for the PKI channel with both session keys and the ICV; like
        /// MocBuildSMCommand, it uses no SM_ID or context.
        /// </summary>
        public override byte[] PkiBuildSMCommand(byte[] APDU_Command, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session)
        {
            byte[] SM_APDUcommand = null;
            
            lock (_locker)
            {                
                IDCardWrapper.SM_PKI_BuildSMCommand(APDU_Command, Kauth_session, Kmac_session, ICV_session, out SM_APDUcommand);
            }            

            return SM_APDUcommand;
        }

        /// <summary>
        /// PKI counterpart of MocMutualAuthentication; its terminal data also carries the 8-byte
        /// terminal random.
        /// </summary>
        public override Common.Terminal PkiMutualAuthentication(int Context, int ContextExt, int RefAuthKey, int RefMacKey, byte[] CSN, byte[] RNDICC, byte[] SNICC)
        {
            Common.Terminal terminalData;
            
            lock (_locker)
            {                
                terminalData = IDCardWrapper.SM_PKI_MutualAuthentication(SM_ID, Context, ContextExt, RefAuthKey, RefMacKey, CSN, RNDICC, SNICC);
            }

            return terminalData;
        }

        /// <summary>
        /// Builds a secured reset command carrying NewPIN, keyed to the admin PKI reference ID and
        /// the card serial as well as the current session keys.
        /// </summary>
        public override byte[] PkiBuildSMResetCommand(int Context, int RefAdminPKIKey, byte[] APDU_Command, byte[] CSN, byte[] NewPIN, byte[] Kauth_session, byte[] Kmac_session, byte[] ICV_session)
        {
            byte[] SM_APDUcommand = null;
            
            lock (_locker)
            {                
                IDCardWrapper.SM_PKI_BuildSMResetCommand(SM_ID, Context, RefAdminPKIKey, APDU_Command, CSN, NewPIN, Kauth_session, Kmac_session, ICV_session, out SM_APDUcommand);
            }

            return SM_APDUcommand;
        }
    }
}
