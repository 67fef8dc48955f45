/*
 * Connection strings bound from options; ConnectionProvider reads only
 * AdministrationConnectionString.
 */
namespace Administration.Data.Models.Options
{
    public class DynamicConnectionStringOptions
    {
        public string AdministrationConnectionString { get; set; }
        public string ReportConnectionString { get; set; }
    }
}
