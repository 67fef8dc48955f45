using System;

namespace Administration.Data.Utility
{
    // A property that is not a column of the import and export spreadsheets.
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    {
    }
}
