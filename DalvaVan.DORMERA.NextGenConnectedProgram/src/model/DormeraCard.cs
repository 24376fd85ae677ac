/*
 * Bundles a card's chip identifiers with two sets of holder data; each part is created on
 * construction, so it starts non-null.
 */
namespace DalvaVan.DORMERA.NextGenConnectedProgram.CredentialValidation.Controller.model
{
    public class DormeraCard
    {
        public DormeraCardChip Chip { get; set; } = new DormeraCardChip();
        public DormeraCardDataV1 DataV1 { get; set; } = new DormeraCardDataV1();
        public DormeraCardDataV2 DataV2 { get; set; } = new DormeraCardDataV2();
    }
}
