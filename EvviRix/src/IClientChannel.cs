using System;
using System.IO;

namespace EvviRix
{
    public interface IClientChannel : IDisposable
    {
        /// <summary>
        /// Requests come as text, a stream, or an object, and each overload returns a response of
        /// the matching kind.
        /// </summary>
        string HandleRequest(string request);
        string HandleRequest(Stream request);
        object HandleRequest(object request);
        /// <summary>
        /// Makes a new channel of the same kind.
        /// </summary>
        IClientChannel Create();
    }
    /// <summary>
    /// Records where a setting came from.
    /// </summary>
    public enum FKSOURCE
    {
        Unknown = 0,
        None = 1,
        Default = 2,
        HardCoded = 3,
        Policy = 4,
        Custom = 5,
        CFP = 6                 // an open file group's exclusion taken from the global exclusions
    }
    // Types of time-based policies
    public enum FKTYPE
    {
        /// <summary>
        /// The values are ASCII letter codes: 'A', 'D', 'H', 'M', 'N', 'K', 'W', 'X' and 'R'.
        /// </summary>
        All = 65,
        Days = 68,
        Hours = 72,
        Months = 77,
        None = 78,
        Keep = 75,
        Weeks = 87,
        Unknown = 88,
        Removed = 82
    }
    // Pattern matching types
    public enum FKPATTERNTYPE
    {
         /// <summary>
         /// Values 0 to 8 are the older numbering; Undefined shares 0 with STARTS_WITH.
         /// </summary>
         STARTS_WITH = 0,
         ENDS_WITH = 1,
         CONTAINS = 2,
         WILDCARDS = 3,
         CONTAINS2 = 4,
         STARTS_CONTAINS = 5,
         CONTAINS_ENDS = 6,
         STARTS_ENDS = 7,
         END_OF_OBSOLETE = 8,

        Undefined = 0,
        /// <summary>
        /// The current values start at 32, so they do not overlap the older 0 to 8 range.
        /// </summary>
        StartsWith = 32,
        EndsWith = 33,
        Contains = 34,
        Exact = 35,
        Wildcards = 36,
        MultiplePatterns = 64,
        Contains2 = 65,
        StartsWithAndContains = 66,
        ContainsAndEndsWith = 67,
        StartsWithAndEndsWith = 68
    }
}
