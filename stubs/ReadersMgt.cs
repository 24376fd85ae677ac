// Stand-in for the vendor toolkit's reader management over PC/SC (no reader, card or toolkit can
// be had here): the readers are the virtual ones of VirtualReaders.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalreLia.AE.Exceptions;
using RalreLia.AE.PublicData;

namespace RalreLia.AE.ReadersMgt
{
    public enum CardTypeEnum
    {
        UNKNOWN_CARD,
        UAE_ID_CARD,
        UAE_ID_TEST_CARD,
        SAGEM_SAM_CARD
    }

    public class ReaderManagement
    {
        static uint lastContext = 0;

        public uint Context { get; private set; }

        public PCSCReader[] Readers { get; private set; }

        public void EstablishContext()
        {
            Context = ++lastContext;
        }

        /// <summary>Lists every virtual reader, connected to its card when it holds one.</summary>
        public void DiscoverReaders()
        {
            if (Context == 0) EstablishContext();
            var readers = new List<PCSCReader>();
            foreach (var entry in VirtualReaders.Load("reader"))
            {
                var reader = new PCSCReader { ReaderName = VirtualReaders.Get(entry, "name") };
                reader.Attach(entry);
                readers.Add(reader);
            }
            Readers = readers.ToArray();
        }

        public PCSCReader SelectReaderByName(string readerName)
        {
            return Readers == null ? null : Readers.FirstOrDefault(r => r.ReaderName == readerName);
        }
    }

    public class PCSCReader
    {
        Dictionary<string, string> entry;

        public string ReaderName { get; set; }

        public CardTypeEnum Type { get; private set; }

        public uint CardHandle { get; private set; }

        internal void Attach(Dictionary<string, string> readerEntry)
        {
            entry = readerEntry;
            string card = VirtualReaders.Get(entry, "card");
            Type = card == null ? CardTypeEnum.UNKNOWN_CARD : (CardTypeEnum)Enum.Parse(typeof(CardTypeEnum), card);
            CardHandle = card == null ? 0 : VirtualReaders.NewHandle(ReaderName);
        }

        /// <summary>Looks the reader up by name again and connects to the card it holds now.</summary>
        public void Connect(uint context)
        {
            var found = VirtualReaders.Find("reader", "name", ReaderName);
            if (found == null) throw new MiddlewareException(ErrorCodes.E_READER_NOT_FOUND);
            Attach(found);
            if (CardHandle == 0) throw new MiddlewareException(ErrorCodes.E_NO_CARD_IN_READER);
        }

        public bool IsConnected()
        {
            return CardHandle != 0;
        }

        public bool IsContactless()
        {
            return "yes".Equals(VirtualReaders.Get(entry, "contactless"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A direct-convention ATR with no interface bytes; the card type's name forms
        /// its historical bytes.</summary>
        public byte[] ExtractATR()
        {
            if (!IsConnected()) throw new MiddlewareException(ErrorCodes.E_NO_CARD_IN_READER);
            // This stub builds the ATR from the card type, whereas a physical reader returns the
            // bytes the card sent on reset.
            byte[] historical = Encoding.ASCII.GetBytes(Type.ToString()).Take(15).ToArray();
            return new byte[] { 0x3B, (byte)historical.Length }.Concat(historical).ToArray();
        }

        public CardInfo GetCardInfo()
        {
            if (!IsConnected()) throw new MiddlewareException(ErrorCodes.E_NO_CARD_IN_READER);
            return new CardInfo(entry);
        }

        public PublicDataFacade GetPublicDataFacade()
        {
            if (!IsConnected()) throw new MiddlewareException(ErrorCodes.E_NO_CARD_IN_READER);
            return new PublicDataFacade(entry);
        }
    }

    public class CardInfo
    {
        readonly Dictionary<string, string> entry;

        internal CardInfo(Dictionary<string, string> readerEntry)
        {
            entry = readerEntry;
        }

        public byte[] GetCardSerialNumber()
        {
            return VirtualReaders.Hex(VirtualReaders.Get(entry, "csn"));
        }

        public byte[] GetChipSerialNumber()
        {
            return VirtualReaders.Hex(VirtualReaders.Get(entry, "chip_sn"));
        }

        public int GetCardVersion()
        {
            return int.Parse(VirtualReaders.Get(entry, "version") ?? "0");
        }
    }
}
