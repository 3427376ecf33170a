/*
 * Holds the trial cap on designs as a compile-time constant.
 */
namespace telmerel.PantographManager
{
    public static class TrialLimits
    {
        public const int MaxDesigns = 5;
    }
}
