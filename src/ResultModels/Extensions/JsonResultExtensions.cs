using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Administration.Data.ResultModels.Extensions
{
    public static class JsonResultExtensions
    {
        // SQL Server returns a FOR JSON result in several rows: their first column joined is the JSON text.
        // No rows is no result.
        public static T ReadJson<T>(this List<object> rows, JsonSerializerOptions jsonSerializerOptions)
        {
            if (rows.Count == 0)
            {
                return default;
            }

            return JsonSerializer.Deserialize<T>(string.Concat(rows), jsonSerializerOptions);
        }
    }
}
