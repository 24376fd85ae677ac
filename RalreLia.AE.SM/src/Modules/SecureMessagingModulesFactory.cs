/*
 * Keeps one process-wide list of secure-messaging modules and hands out copies of them. A
 * discovery call rebuilds the list for one module type. Types 2 and 3 get a single platform or
 * emulator module. Type 1 gets one module per smart-card reader that holds a SAM card and
 * initializes with the given password. Callers then take copies by id or by type, with SAM copies
 * handed out in turn, and ask for a reconnect when a SAM's card connection was lost. Each SAM
 * module and its copies share one ContextCounter, which the reconnect resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RalreLia.AE.Exceptions;
using RalreLia.AE.ReadersMgt;
using RalreLia.AE.SM.Common;
using System.Diagnostics;

namespace RalreLia.AE.SM.Modules
{
    /// <summary>
    /// A SAM module and every copy made by its CloneModule hold this same object, so the context
    /// count and lost-connection flag read through any copy are shared; RestartConnectionWithModule
    /// sets them back to 0 and false.
    /// </summary>
    public class ContextCounter
    {
        public int _numberOfContexts = 0;
        public bool _connectionLost = false;
    }

    //////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// This factory manages the different secure messaging module
    /// It handles three different secure messaging implementations
    /// </summary>
    /// <remarks>
    /// The implementation of the secure messaging module is a singleton,
    /// </remarks>
    public class SecureMessagingModulesFactory
    {
        /// <summary>
        /// Null until the first DiscoverSecureMessagingModules call creates it; after a refreshing
        /// discovery it holds only modules of the type passed to that call.
        /// </summary>
        protected ArrayList genericSecureMessagingModules;
        /// <summary>
        /// Static reader manager whose reader list feeds type 1 discovery and whose Context is
        /// reused when a SAM is reconnected.
        /// </summary>
        static ReaderManagement readermgt = new ReaderManagement();

        /// <summary>
        /// One slot per reader found by the latest type 1 discovery, indexed like the reader array;
        /// slots for readers without a SAM stay null.
        /// </summary>
        static ContextCounter[] _ContextCounterArray;


        static SecureMessagingModulesFactory factory = null;

        /// <summary>
        /// This Get an instance of the SecureMessaging modules factory
        /// </summary>
        /// <returns></returns>
        public static SecureMessagingModulesFactory GetInstance()
        {
            // Created on the first call and returned on every later one.
            if (factory == null)
            {
                factory = new SecureMessagingModulesFactory();
            }
            return factory;
        }

        /// <summary>
        /// This method returns the generic list of discovered modules. This array is internal to the module and must not be manipulated by the application.
        /// For security reasons, you must clone any item needed from this list.
        /// </summary>
        /// <returns></returns>
        public ArrayList List()
        {
            return genericSecureMessagingModules;
        }

        /// <summary>
        /// This methods discovers all suppoted physical secure messaging modules
        /// </summary>
        /// <param name="refresh"></param>
        /// <param name="type"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public int DiscoverSecureMessagingModules(bool refresh, int type, byte[] password)
        {

            // The first call always discovers, whatever refresh says; later calls with refresh
            // false skip straight to returning the current count.
            if (genericSecureMessagingModules == null)
            {
                refresh = true;
                genericSecureMessagingModules = new ArrayList();
            }

            if (refresh)
            {
                // Discards all earlier modules before looking for the new type, so an unknown type
                // leaves the list empty and the method returns 0.
                genericSecureMessagingModules.Clear();
                Console.WriteLine("Discovering list of modules with type : " + type);

                if (type == 2)
                {
                    // The type 2 module takes id 2 and is initialized with the password before it
                    // is listed.
                    GenericSecureMessagingModule genericSecureMessagingModule = new GenericSecureMessagingModule(2u, 2);

                    // Initialize the secure element
                    genericSecureMessagingModule.InitializeModule(password);
                    genericSecureMessagingModules.Add(genericSecureMessagingModule);

                }
                else if (type == 3)
                {
                    // The type 3 module takes id 3 and is listed without initialization.
                    genericSecureMessagingModules.Add(new GenericSecureMessagingModule(3u, 3));
                }
                else if (type == 1)
                {
                    // A SAM needs a password, so null or empty input returns this error code
                    // instead of a module count, after the list has already been cleared.
                    if (password == null || password.Length == 0)
                    {

                        return ErrorCodes.E_SM_PASSWORD_IS_EMPTY;

                    }



                    readermgt.DiscoverReaders();
                    PCSCReader[] _readers = readermgt.Readers;
                    // Recreated on each type 1 discovery, which drops the counters of earlier SAM
                    // modules.
                    _ContextCounterArray = new ContextCounter[_readers.Length];
                    for (int i = 0; i < _readers.Length; i++)
                    {
                        if (_readers[i].Type == CardTypeEnum.SAGEM_SAM_CARD)
                        {
                            _ContextCounterArray[i] = new ContextCounter();
                            // The reader's card handle becomes the module's SM_ID, the value that
                            // GetModuleById and RestartConnectionWithModule search by.
                            SAMSecureMessagingModule _SAMSecureMessagingModule = new SAMSecureMessagingModule(_readers[i].CardHandle, 1);
                            _SAMSecureMessagingModule.SamReaderName = _readers[i].ReaderName;
                            // The setter stores a copy of the password; together with the reader
                            // name it lets RestartConnectionWithModule reconnect and reinitialize
                            // this SAM later.
                            _SAMSecureMessagingModule.SamCashedPassword = password;
                            _SAMSecureMessagingModule._contextCounter = _ContextCounterArray[i];
                            int rv = _SAMSecureMessagingModule.InitializeModule(password);
                            // Only SAMs that initialize with E_OK are listed. Example: three
                            // readers, two holding SAM cards of which one fails initialization,
                            // give a returned count of 1.
                            if (rv == ErrorCodes.E_OK)
                            {
                                genericSecureMessagingModules.Add(_SAMSecureMessagingModule);
                            }
                        }
                    }
                }

            }
            return genericSecureMessagingModules.Count;
        }
        /// <summary>
        /// This method restarts the connection with the module when it connection with card is lost
        /// </summary>
        /// <param name="sm_id"></param>
        /// <returns></returns>
        public SecureMessagingModuleInterface RestartConnectionWithModule(uint sm_id)
        {
            try
            {
                SecureMessagingModuleInterface module = null;
                // The loop does not stop at a match, so if ids repeat, the last matching entry is
                // used.
                for (int i = 0; i < genericSecureMessagingModules.Count; i++)
                {
                    if (((SecureMessagingModuleInterface)genericSecureMessagingModules[i]).SM_ID == sm_id)
                    {
                        module = (SecureMessagingModuleInterface)genericSecureMessagingModules[i];
                    }
                }
                // Only a SAM module can be reconnected; other module types and unknown ids give
                // null.
                if (module != null && module is SAMSecureMessagingModule)
                {

                    EventLogger.WriteToEventLog("Open Context Error Returned, trying to RestartConnectionWithModule... ", EventLogEntryType.Warning);
                    // Opens a fresh connection to the reader by its stored name within the reader
                    // manager's context, and puts the new card handle into the listed module's
                    // SM_ID. Copies handed out earlier keep their old SM_ID but share the counter
                    // reset below.
                    PCSCReader _PCSCReader = new PCSCReader();
                    _PCSCReader.ReaderName = ((SAMSecureMessagingModule)module).SamReaderName;
                    _PCSCReader.Connect(readermgt.Context);
                    module.SM_ID = _PCSCReader.CardHandle;
                    ((SAMSecureMessagingModule)module)._contextCounter._numberOfContexts = 0;
                    ((SAMSecureMessagingModule)module)._contextCounter._connectionLost = false;
                    // On success the listed module itself is returned rather than a copy, unlike
                    // GetModuleById and GetAvailableModule.
                    int _rv = ((SAMSecureMessagingModule)module).InitializeModule(((SAMSecureMessagingModule)module).SamCashedPassword);
                    if (_rv == ErrorCodes.E_OK)
                        return module;
                    else
                        return null;
                }
                else
                    return null;

            }
            catch (Exception e)
            {
                // Any failure during lookup, connect or initialization ends in null after its
                // message is passed to the logger.
                EventLogger.WriteToEventLog(e.Message, EventLogEntryType.Error);
                return null;
            }

        }

        /// <summary>
        /// Index of the module handed out last by GetAvailableModule for type 1; -1 means the next
        /// pick starts from the first entry.
        /// </summary>
        protected int lastIndex = -1;
        /// <summary>
        /// This function return a module by its SM_ID
        /// </summary>
        /// <param name="SM_ID"></param>
        /// <returns></returns>
        public SecureMessagingModuleInterface GetModuleById(uint SM_ID)
        {
            for (int i = 0; i < genericSecureMessagingModules.Count; i++)
            {

                // Each entry is cast to GenericSecureMessagingModule to read its id, and a copy of
                // the first match is returned, not the listed instance.
                if (((GenericSecureMessagingModule)genericSecureMessagingModules[i]).SM_ID == SM_ID)
                {

                    return ((SecureMessagingModuleInterface)genericSecureMessagingModules[i]).CloneModule();
                }
            }
            return null;
        }
        /// <summary>
        /// This function return any available module with requested type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public SecureMessagingModuleInterface GetAvailableModule(int type)
        {
            // If requested type is SAM card  , return any module from the list , parallel work
            if (type == 1)
            {
                for (int i = 0; i < genericSecureMessagingModules.Count; i++)
                {
                    // Round robin: with three modules and lastIndex at -1, successive calls return
                    // copies of entries 0, 1 and 2. lastIndex is then 2, so it is reset to -1 and
                    // entry 0 comes next; so it is too when a rediscovery left fewer modules.
                    if (lastIndex >= (genericSecureMessagingModules.Count - 1))
                    {
                        lastIndex = -1;
                    }
                    if (lastIndex < i)
                    {
                        lastIndex = i;
                        EventLogger.WriteToEventLog("The module " + lastIndex + " is available.", EventLogEntryType.Information);
                        return ((SecureMessagingModuleInterface)genericSecureMessagingModules[i]).CloneModule();
                    }
                }


                // Reached when the list is empty.
                return null;


            }
            // If requested type is s undefined or Platform emulator or any other future modules ,
            //then  return the first module from the list , even if the location is embedded
            //since it acts as a singleton factory, all call on this method, returns a clone of the module, and the module will be discarded once the caller,
            // finished using it
            else if (type == 2)
            {
                // Types 2 and 3 both copy the first entry, whatever its type; on an empty list the
                // indexer throws.
                return ((SecureMessagingModuleInterface)genericSecureMessagingModules[0]).CloneModule();
            }
            else if (type == 3)
            {
                return ((SecureMessagingModuleInterface)genericSecureMessagingModules[0]).CloneModule();
            }

            // Any other type gives null.
            return null;

        }

    }
}
