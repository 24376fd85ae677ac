/*
 * Holds the per-module settings shared by the secure-messaging modules: the module number, a type
 * code, and a set of integer reference IDs naming the keys and PINs used in each protocol step.
 * Each field sits behind a plain get/set property with no checks, so any value, negative ones
 * included, is stored as given. Most IDs default to -1 until a module fills them, while ID__P101
 * and ID__K101 start at 1. GenericSecureMessagingModule.InitializeModule writes the first ten IDs,
 * and SecureMessagingTransaction reads them when it calls into the module.
 */
namespace RalreLia.AE.SM.Modules
{
    public class SecureMessagingModuleType
    {
        /// <summary>
        /// Number of the native module that every IDCardWrapper call is addressed to; the generic
        /// constructor gives module 3 preset IDs.
        /// </summary>
        protected uint sM_ID;
        /// <summary>
        /// Type 1 turns on context counting with its limit of eight, and type 2 selects the
        /// fixed-slot fallback when no reference list is loaded.
        /// </summary>
        protected int type;
        /// <summary>
        /// These start at 1 rather than -1; a successful InitializeModule sets both to -1 before
        /// assigning them.
        /// </summary>
        protected int iD__P101 = 1;
        protected int iD__K101 = 1;
        /// <summary>
        /// -1 marks an ID that no initialization step has set yet; SecureMessagingTransaction
        /// passes such values to the module without checking them.
        /// </summary>
        protected int mOAUTU01 = -1;
        protected int mOMACU01 = -1;
        protected int pKAUTU01 = -1;
        protected int pKMACU01 = -1;
        protected int pKAPIN = -1;
        protected int iD3F02 = -1;
        protected int iD_KFB = -1;
        protected int iD_PFB = -1;
        /// <summary>
        /// InitializeModule does not fill these IDs and CloneModule does not copy them, so they
        /// stay -1 unless set through their properties.
        /// </summary>
        protected int mKRFU2_KEY = -1;
        protected int mKRFU3_KEY = -1;
        protected int mKRFU4_KEY = -1;
        protected int aD_K101_KEY = -1;
        protected int aD_K201_KEY = -1;
        protected int aD_P101_KEY = -1;
        protected int aD_P201_KEY = -1;
        protected int iD_K201_KEY = -1;
        protected int iD_P201_KEY = -1;
        protected int fB_K201_KEY = -1;
        protected int fB_P201_KEY = -1;

        public int Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public uint SM_ID
        {
            get
            {
                return sM_ID;
            }
            set
            {
                sM_ID = value;
            }
        }

        /// <summary>
        /// PIN reference ID, used with ID__K101 for ciphered-PIN generation and ID cryptogram
        /// validation.
        /// </summary>
        public int ID__P101
        {
            get
            {
                return iD__P101;
            }
            set
            {
                iD__P101 = value;
            }
        }

        public int ID__K101
        {
            get
            {
                return iD__K101;
            }
            set
            {
                iD__K101 = value;
            }
        }

        /// <summary>
        /// MOC auth and MAC key IDs given to MocMutualAuthentication; PKAUTU01 and PKMACU01 play
        /// the same role in the PKI flow.
        /// </summary>
        public int MOAUTU01
        {
            get
            {
                return mOAUTU01;
            }
            set
            {
                mOAUTU01 = value;
            }
        }

        public int MOMACU01
        {
            get
            {
                return mOMACU01;
            }
            set
            {
                mOMACU01 = value;
            }
        }

        public int PKAUTU01
        {
            get
            {
                return pKAUTU01;
            }
            set
            {
                pKAUTU01 = value;
            }
        }

        public int PKMACU01
        {
            get
            {
                return pKMACU01;
            }
            set
            {
                pKMACU01 = value;
            }
        }

        /// <summary>
        /// Admin PIN key ID used when a PKI reset command is built.
        /// </summary>
        public int PKAPIN
        {
            get
            {
                return pKAPIN;
            }
            set
            {
                pKAPIN = value;
            }
        }

        /// <summary>
        /// Reference ID handed to CheckCardGenuine when the card status is checked.
        /// </summary>
        public int ID3F02
        {
            get
            {
                return iD3F02;
            }
            set
            {
                iD3F02 = value;
            }
        }

        /// <summary>
        /// Family-book IDs: ID_KFB is passed as the key argument and ID_PFB as the PIN argument of
        /// GenerateFamilyBookCipheredPIN.
        /// </summary>
        public int ID_KFB
        {
            get
            {
                return iD_KFB;
            }
            set
            {
                iD_KFB = value;
            }
        }

        public int ID_PFB
        {
            get
            {
                return iD_PFB;
            }
            set
            {
                iD_PFB = value;
            }
        }

        public int MKRFU2_KEY
        {
            get
            {
                return mKRFU2_KEY;
            }
            set
            {
                mKRFU2_KEY = value;
            }
        }

        public int MKRFU3_KEY
        {
            get
            {
                return mKRFU3_KEY;
            }
            set
            {
                mKRFU3_KEY = value;
            }
        }

        public int MKRFU4_KEY
        {
            get
            {
                return mKRFU4_KEY;
            }
            set
            {
                mKRFU4_KEY = value;
            }
        }

        public int AD_K101_KEY
        {
            get
            {
                return aD_K101_KEY;
            }
            set
            {
                aD_K101_KEY = value;
            }
        }

        public int AD_K201_KEY
        {
            get
            {
                return aD_K201_KEY;
            }
            set
            {
                aD_K201_KEY = value;
            }
        }

        public int AD_P101_KEY
        {
            get
            {
                return aD_P101_KEY;
            }
            set
            {
                aD_P101_KEY = value;
            }
        }

        public int AD_P201_KEY
        {
            get
            {
                return aD_P201_KEY;
            }
            set
            {
                aD_P201_KEY = value;
            }
        }

        public int ID_K201_KEY
        {
            get
            {
                return iD_K201_KEY;
            }
            set
            {
                iD_K201_KEY = value;
            }
        }

        public int ID_P201_KEY
        {
            get
            {
                return iD_P201_KEY;
            }
            set
            {
                iD_P201_KEY = value;
            }
        }

        public int FB_K201_KEY
        {
            get
            {
                return fB_K201_KEY;
            }
            set
            {
                fB_K201_KEY = value;
            }
        }

        public int FB_P201_KEY
        {
            get
            {
                return fB_P201_KEY;
            }
            set
            {
                fB_P201_KEY = value;
            }
        }
    }
}
