using System;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// Adds nothing; it only gives a term set copy its own type.
    /// </summary>
    [Serializable]
    public class SPTermSet : SPTerm
    {

    }
}
