/*
 * An Entity Framework Core context with no sets of its own, passed to ImportExportService.
 */
using Microsoft.EntityFrameworkCore;

namespace Administration.Data
{
    public class EFCoreODataProvider : DbContext
    {
    }
}
