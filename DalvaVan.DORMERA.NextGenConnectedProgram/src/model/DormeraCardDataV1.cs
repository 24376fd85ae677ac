/*
 * Holds holder details read from a card as strings plus a photo image, and can fill the three name
 * properties by splitting one comma-separated full name.
 */
using System;
using System.Drawing;
using System.Linq;

namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model
{
    public class DormeraCardDataV1
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleNames { get; set; }
        public string IdNumber { get; set; }
        public string IssueDate { get; set; }
        public string ExpiryDate { get; set; }
        public string Sex { get; set; }
        public string Occupation { get; set; }
        public string SponsorType { get; set; }
        public string ResidencyExpiry { get; set; }
        public string Title { get; set; }
        public string Nationality { get; set; }
        public string SponsorName { get; set; }
        public string ResidencyNumber { get; set; }
        public Image Photo { get; set; }

        /// <summary>
        /// The first part becomes FirstName, the last becomes LastName, and non-empty middle parts
        /// are joined with spaces. For example, "A,,B,C" gives A, "B" and C, and "A,B" gives an
        /// empty MiddleNames.
        /// </summary>
        public void SetNames(string fullName)
        {
            string[] names = fullName.Split(',');
            // A name with no comma makes this length -1, which throws.
            string[] middleNames = new string[names.Length - 2];
            Array.Copy(names, 1, middleNames, 0, middleNames.Length);
            FirstName = names[0];
            LastName = names[names.Length - 1];
            MiddleNames = string.Join(" ", middleNames.Where(t => !string.IsNullOrEmpty(t)));
        }
    }
}
