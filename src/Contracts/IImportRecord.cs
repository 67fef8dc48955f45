/*
 * Gives the organisation reference that a spreadsheet row names.
 */
namespace Administration.Data.Contracts
{
    public interface IImportRecord
    {
        string GetOrganisationReference();
    }
}
