using System;

namespace EvviRix
{
    /// <summary>
    /// Kind of full copy a sync runs: the initial copy, the recurring verification, or both.
    /// </summary>
    [Flags]
    public enum TypeOfUpdate
    {
        Initial = 1,
        Recurring = 2,
        START_BUAW = 4
    }
}
