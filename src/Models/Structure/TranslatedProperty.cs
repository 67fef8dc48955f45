using System.Collections.Generic;

namespace Administration.Data.Models.Structure
{
    // A text in each of a tenant's languages: language name to text.
    public class TranslatedProperty : Dictionary<string, string>
    {
    }
}
