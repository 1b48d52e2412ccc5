/*
 * Enumerates four beta states, numbered zero through three.
 */
namespace IxteVia;

public enum BetaState
{
    /// <summary>
    /// Zero, so an uninitialized BetaState reads as NotBeta.
    /// </summary>
    NotBeta = 0,

    Active = 1,

    Ending = 2,

    Ended = 3,
}
