/*
 * Picks one card reader through a reader-management object and copies data read from the card in
 * it into model objects supplied by the caller. SetUaeReader chooses the reader automatically: it
 * walks the discovered readers and keeps the first connected contact reader whose card type is
 * accepted. SetReader chooses one by name. Either way the choice is held in _reader. Each loading
 * method first checks that a reader is selected and connected, and otherwise logs and returns
 * without touching the model. LoadSignatureImage reads the publicDataEx field, which only
 * LoadPublicDataV2 assigns, so the V2 load has to run first.
 */
using System;

using static RalreLia.AE.Exceptions.MiddlewareException;
using static RalreLia.AE.ReadersMgt.PCSCReader;

using RalreLia.AE.Exceptions;
using RalreLia.AE.PublicData;
using RalreLia.AE.ReadersMgt;
using NLog;
using DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model;
using RalreLia.AE.Utils;
using System.Drawing;
using System.IO;

namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller
{
    public class DormeraController
    {
        /// <summary>
        /// The logger is named after this class through GetCurrentClassLogger, so its entries can
        /// be filtered by class.
        /// </summary>
        private readonly NLog.ILogger _log = NLog.LogManager.GetCurrentClassLogger();


        //ID Card Managenet
        public ReaderManagement readerMgr = new ReaderManagement();
        /// <summary>
        /// Null until SetReader finds a reader by name. SetReader stores the result even when that
        /// reader is not connected, so code that uses it still checks IsConnected.
        /// </summary>
        private PCSCReader _reader = null;

        /// <summary>
        /// Cached by LoadPublicDataV2 so LoadSignatureImage can read from it later. It stays null
        /// until that call succeeds.
        /// </summary>
        protected CardHolderPublicDataEx publicDataEx;


        /// <summary>
        /// //DormeraController CTOR
        /// </summary>
        public DormeraController()
        {
            _log.Debug("DormeraController CTOR");
        }

        public bool LoadedReaders()
        {
            // Returns true only when the manager holds a readers array and a reader has been
            // selected. Whether that reader is connected is not checked.
            if (readerMgr != null && readerMgr.Readers != null)
            {
                if (_reader == null) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets  Selected Reader.
        /// </summary>
        public PCSCReader GetSelectedReader
        {
            // Hands back the same reference held in _reader, so the result is null when nothing is
            // selected.
            get { return _reader; }
        }

        /// <summary>
        /// Will scan connected PC/SC readers and automatically test and set the 
        /// first Contact PC/SC reader with UAE ID Card inserted
        /// </summary>
        public void SetUaeReader()
        {
            _log.Debug("Trying to auto-bind UAE Reader");

            //try to connect to PCSC and discover readers

            //establish and discover
            try
            {
                // Both calls share one try block. If EstablishContext throws, DiscoverReaders is
                // skipped and the error only goes to the console. The Readers check below then
                // decides whether anything happens.
                readerMgr.EstablishContext();
                readerMgr.DiscoverReaders();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);

            }

            //check if there are readers and if so set the first connected
            if (readerMgr.Readers != null && readerMgr.Readers.Length > 0)
            {
                // Readers are tried in array order, so the first one that matches wins.
                foreach (PCSCReader reader in readerMgr.Readers)
                {
                    if (reader.IsConnected())
                    {
                        try
                        {
                            // The contact check comes first, so IsUAECard is evaluated only for
                            // contact readers. An exception from either check is logged and the
                            // loop moves on to the next reader.
                            if (!reader.IsContactless() && IsUAECard(reader))
                            {
                                // Selection goes back through the lookup by name, so the automatic
                                // path and the manual path end in the same state.
                                SetReader(reader.ReaderName);
                                break; //Break after first connected Contact reader      
                            }
                        }
                        catch (Exception me)
                        {
                            _log.Error(me);
                        }
                    }

                }
            }

        }



        /// <summary>
        ///  Start Id Card API Manualy, by establishing the PC/SC context and discovering connected readers
        /// </summary>
        public void InitReaderManager()
        {
            _log.Debug("INIT Reader Manager");

            //try to connect and discover
            readerMgr.EstablishContext();
            // Unlike SetUaeReader, this method lets exceptions from these two calls reach the
            // caller.
            readerMgr.DiscoverReaders();

            //check if there are readers
            if (readerMgr.Readers == null || readerMgr.Readers.Length == 0)
            {
                _log.Debug("There are no PCSC readers found.");
                return;
            }

          
        }

        /// <summary>
        /// Attempt to find reader by name and get references
        /// </summary>
        /// <param name="readerName"></param>
        public void SetReader(String readerName)
        {
            // A null or empty name leaves the current selection unchanged.
            if (string.IsNullOrEmpty(readerName))
            {
                _log.Debug("Trying to set reader wit name null or empty");
                return;
            }
            _log.Debug("Attempting to set Reader " + readerName);

            // _reader is overwritten before the connection check. A failed lookup therefore
            // replaces any earlier selection with null or with a disconnected reader.
            _reader = readerMgr.SelectReaderByName(readerName);
            if (_reader == null || !_reader.IsConnected())
            {
                _log.Debug("Setting reader was unsuccessful");
                return;
            }
            _log.Debug("Reader was set");
        }




        /// <summary>
        /// Check if UAE ID Card connected to a reader attached to PCSC
        /// </summary>
        /// <param name="reader"></param>
        public Boolean IsUAECard(PCSCReader reader)
        {
            _log.Debug(string.Format("Check if reader {0} has a UAD ID Card connected", reader));
            // Two card types are accepted, UAE_ID_CARD and UAE_ID_TEST_CARD. Any other Type gives
            // false.
            if (reader.Type == CardTypeEnum.UAE_ID_CARD)
            {
                _log.Debug("UAD ID Card Connected");
                return true;
            }
            else if (reader.Type == CardTypeEnum.UAE_ID_TEST_CARD)
            {
                _log.Debug("UAD ID Card Connected");
                return true;
            }
            else
            {
                _log.Debug("NO UAD ID Card is Connected");
                return false;
            }
        }


        /// <summary>
        /// Attempt to reconnect to reader
        /// </summary>
        /// <param name="reader"></param>
        public bool RetryConnection(PCSCReader reader)
        {
            _log.Debug(String.Format("Retry reader connection on {0}", reader));
            try
            {
                // The reader connects with the manager's Context, and the result is whatever
                // IsConnected reports afterwards. Only MiddlewareException is caught, and it
                // yields false. Any other exception reaches the caller.
                reader.Connect(readerMgr.Context);
                reader.ExtractATR();
                return reader.IsConnected();
            }
            catch (MiddlewareException e)
            {
                _log.Error(e);
            }
            return false;
        }



        /// <summary>
        /// Loads CSN, ChipSN, Version Number from API to the card's chip data.
        /// </summary>
        public void LoadCardInfo(DormeraCard dormeraCard)
        {
            _log.Debug("Attempting to load Card Info");
            // Contactless readers are rejected here, while both public-data loaders accept them.
            if (dormeraCard == null || _reader == null || !_reader.IsConnected() || _reader.IsContactless())
            {
                _log.Debug("Loading Card Info FAILED, Card or Reader NULL");
                return;
            }
            try
            {
                // The two serial numbers become hex strings and the version is stored through
                // ToString. If an exception is thrown partway through, fields already written keep
                // their new values.
                CardInfo cardInfo = _reader.GetCardInfo();
                dormeraCard.Chip.CsnValue = Utils.ByteArrayToHex(cardInfo.GetCardSerialNumber());
                dormeraCard.Chip.ChipSnValue = Utils.ByteArrayToHex(cardInfo.GetChipSerialNumber());
                dormeraCard.Chip.CardVersion = cardInfo.GetCardVersion().ToString();

            }
            catch (MiddlewareException e)
            {
                _log.Error(e);

                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }



        /// <summary>
        /// Loads public V1 holder data
        /// </summary>
        public void LoadPublicDataV1(DormeraCardDataV1 data, Boolean readPhoto)
        {
            _log.Debug("Load Public V1 data");
            if (data == null || _reader == null || !_reader.IsConnected())
            {
                _log.Debug("Loading Card Info FAILED, Card or Reader NULL");
                return;
            }

            try
            {
                // Only the second argument varies; it comes from readPhoto. The other flags are
                // fixed.
                CardHolderPublicData publicDataV1 = _reader.GetPublicDataFacade().ReadPublicData(true, readPhoto, true, true, false);


                // The full name is decoded as UTF-8 and then handed to SetNames to be split.
                data.SetNames(Utils.ByteArrayToUTF8String(publicDataV1.FullName));

                // Commas are stripped from the decoded ID number.
                data.IdNumber = dictionaries.PublicDataUtils.RemoveCommas(Utils.ByteArrayToUTF8String(publicDataV1.IdNumber));

                data.IssueDate = Utils.ByteArrayToStringDate(publicDataV1.IssueDate);
                data.ExpiryDate = Utils.ByteArrayToStringDate(publicDataV1.ExpiryDate);

                data.ResidencyNumber = Utils.ByteArrayToUTF8String(publicDataV1.ResidencyNumber);
                data.ResidencyExpiry = Utils.ByteArrayToStringDate(publicDataV1.ResidencyExpiryDate);

                data.Nationality = Utils.ByteArrayToUTF8String(publicDataV1.Nationality);
                data.Sex = dictionaries.PublicDataUtils.GetSex(Utils.ByteArrayToUTF8String(publicDataV1.Sex));

                byte[] photoBytes = publicDataV1.Photography;
                // The photo is set only when bytes come back; otherwise the existing data.Photo is
                // kept. The stream stays open because System.Drawing needs the source stream of
                // Image.FromStream for the image's lifetime. A decode failure there is not a
                // MiddlewareException, so it is not caught by the handler below.
                if (photoBytes != null)
                {
                    MemoryStream photoStream = new MemoryStream(photoBytes);
                    data.Photo = Image.FromStream(photoStream);
                }//No need to read signature -> publicDataEx.HolderSignatureImage

            }
            catch (MiddlewareException e)
            {
                _log.Error(e);
                Console.WriteLine(e.Message);

            }
        }


        /// <summary>
        /// Loads public V2 holder data
        /// </summary>
        public void LoadPublicDataV2(DormeraCardDataV2 data)
        {
            _log.Debug("Load Public V2 data");

            if (data == null || _reader == null || !_reader.IsConnected())
            {
                _log.Debug("Loading Card Info FAILED, Card or Reader NULL");
                return;
            }

            try
            {
                PublicDataFacade  publicDataFacadeV2 = _reader.GetPublicDataFacade();

                // The result goes into the field rather than a local so that LoadSignatureImage
                // can use it later. All eight flags are fixed values.
                publicDataEx = publicDataFacadeV2.ReadPublicDataEx(true, false, true, true, false, true, false, false);

                // The English variants are used for both the company name and the passport country
                // description.
                data.CompanyName = Utils.ByteArrayToUTF8String(publicDataEx.CompanyNameEnglish);
                
                //passport
                data.PassportCountry = Utils.ByteArrayToUTF8String(publicDataEx.PassportCountry);
                
                data.PassportCountryDescription = Utils.ByteArrayToUTF8String(publicDataEx.PassportCountryDescriptionEnglish);

                data.PassportIssueDate = Utils.ByteArrayToStringDate(publicDataEx.PassportIssueDate);
                data.PassportExpiryDate = Utils.ByteArrayToStringDate(publicDataEx.PassportExpiryDate);

            }
            catch (MiddlewareException e)
            {
                _log.Error(e);
                Console.WriteLine(e.Message);
            }
        }


        public void LoadSignatureImage()
        {
            // Depends on publicDataEx from an earlier successful LoadPublicDataV2 call.
            Image image = publicDataEx.HolderSignatureImage;
        }



        /// <summary>
        /// Gets Selected Card Reader Name
        /// </summary>
        /// <returns></returns>
        public String GetReaderName()
        {
            // Returns an empty string, not null, when no reader is selected.
            return _reader != null ? _reader.ReaderName : "";
        }





    }
}
