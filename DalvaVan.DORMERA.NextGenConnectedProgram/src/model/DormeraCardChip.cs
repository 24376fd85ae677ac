/*
 * Holds a card's chip identifiers and version as plain strings, which stay null until assigned.
 */
namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model
{
    public class DormeraCardChip
    {
        public string CsnValue { get; set; }
        public string ChipSnValue { get; set; }
        public string CardVersion { get; set; }
    }
}
