/*
 * A ConnectionProvider subclass that overrides neither virtual read. It therefore runs the same
 * commands on the same AdministrationConnectionString and differs from the base only in its type.
 */
using Administration.Data.Models.Options;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Administration.Data.Providers
{
    public class NoHierachyRLSConnectionProvider : ConnectionProvider
    {
        public NoHierachyRLSConnectionProvider(IOptions<DynamicConnectionStringOptions> options, JsonSerializerOptions jsonSerializerOptions)
            : base(options, jsonSerializerOptions)
        {
        }
    }
}
