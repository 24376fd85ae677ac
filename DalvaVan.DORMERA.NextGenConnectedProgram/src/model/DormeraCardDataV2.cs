/*
 * Holds the second set of holder data, covering occupation, employer, passport and birthplace, all
 * as strings.
 */
namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model
{
    public class DormeraCardDataV2
    {
        public string Occupation { get; set; }
        public string OccupationType { get; set; }
        public string OccupationField { get; set; }
        public string CompanyName { get; set; }
        public string PassportNumber { get; set; }
        public string PassportType { get; set; }
        public string PassportCountry { get; set; }
        public string PassportCountryDescription { get; set; }
        public string BirthPlace { get; set; }
        /// <summary>
        /// Passport dates are kept as unparsed strings, like the dates in the first data set.
        /// </summary>
        public string PassportIssueDate { get; set; }
        public string PassportExpiryDate { get; set; }
    }
}
