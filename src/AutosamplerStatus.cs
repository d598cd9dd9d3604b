/*
 * Enumerates the autosampler states, each with an explicit numeric value.
 */
namespace AutosamplerControl
{
    public enum AutosamplerStatus
    {
        Ready = 0,
        Busy = 1,
        Calibrating = 2,
        Fault = 3,
    }
}
