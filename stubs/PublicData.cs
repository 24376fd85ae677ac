// Stand-in for the vendor toolkit's public data reader (no card or toolkit can be had here): the
// fields come from the reader's entry in the virtual readers file, as the card holds them.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace RalreLia.AE.PublicData
{
    public class CardHolderPublicData
    {
        public byte[] FullName, IdNumber, Sex, IssueDate, ExpiryDate, ResidencyNumber, ResidencyExpiryDate, Nationality, Photography;
    }

    public class CardHolderPublicDataEx
    {
        public byte[] CompanyNameEnglish, PassportCountry, PassportCountryDescriptionEnglish, PassportIssueDate, PassportExpiryDate;
        public Image HolderSignatureImage;
    }

    public class PublicDataFacade
    {
        readonly Dictionary<string, string> entry;

        internal PublicDataFacade(Dictionary<string, string> readerEntry)
        {
            entry = readerEntry;
        }

        /// <summary>
        /// Each flag reads one group of fields; a group not asked for stays null. The stand-in
        /// holds no signed data, so validateSignature changes nothing.
        /// </summary>
        public CardHolderPublicData ReadPublicData(bool readIdentity, bool readPhotography, bool readCardDates, bool readResidency, bool validateSignature)
        {
            var data = new CardHolderPublicData();
            if (readIdentity)
            {
                data.FullName = Text("full_name");
                data.IdNumber = Text("id_number");
                data.Sex = Text("sex");
            }
            if (readPhotography) data.Photography = VirtualReaders.ReadFile(VirtualReaders.Get(entry, "photo"));
            if (readCardDates)
            {
                data.IssueDate = Date("issue_date");
                data.ExpiryDate = Date("expiry_date");
            }
            if (readResidency)
            {
                data.ResidencyNumber = Text("residency_number");
                data.ResidencyExpiryDate = Date("residency_expiry");
                data.Nationality = Text("nationality");
            }
            return data;
        }

        /// <summary>
        /// Each flag reads one group of the extended fields; a group not asked for stays null.
        /// The stand-in holds no photo, address, occupation or sponsor data, so those flags
        /// change nothing.
        /// </summary>
        public CardHolderPublicDataEx ReadPublicDataEx(bool readWorkData, bool readPhotography, bool readPassportData, bool readSignatureImage,
            bool readAddress, bool readPassportDates, bool readOccupation, bool readSponsor)
        {
            var data = new CardHolderPublicDataEx();
            if (readWorkData) data.CompanyNameEnglish = Text("company_name");
            if (readPassportData)
            {
                data.PassportCountry = Text("passport_country");
                data.PassportCountryDescriptionEnglish = Text("passport_country_description");
            }
            if (readPassportDates)
            {
                data.PassportIssueDate = Date("passport_issue_date");
                data.PassportExpiryDate = Date("passport_expiry_date");
            }
            byte[] signature = readSignatureImage ? VirtualReaders.ReadFile(VirtualReaders.Get(entry, "signature")) : null;
            if (signature != null) data.HolderSignatureImage = Image.FromStream(new MemoryStream(signature));
            return data;
        }

        byte[] Text(string key)
        {
            string value = VirtualReaders.Get(entry, key);
            return value == null ? null : Encoding.UTF8.GetBytes(value);
        }

        /// <summary>A yyyy-MM-dd date from the file as the card's four packed BCD bytes.</summary>
        byte[] Date(string key)
        {
            string value = VirtualReaders.Get(entry, key);
            return value == null ? null : VirtualReaders.Hex(value.Replace("-", ""));
        }
    }
}
