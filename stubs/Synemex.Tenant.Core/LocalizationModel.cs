// Stand-in for the maker's own package Synemex.Tenant.Core, which no registry serves:
// only the one model that Administration.Data reads, a language of a tenant.
namespace Synemex.Tenant.Core.Models
{
    public class LocalizationModel
    {
        public string Name { get; set; }
        public bool Default { get; set; }
    }
}
