/*
 * Names the AUTOSAR version variants, each with an explicit integer value.
 */
namespace torneTec.SystemDesk.Components.OSBuilder.Internal.Plugin
{
    /// <summary>
    /// Explicit values keep integer casts fixed even if members are reordered.
    /// </summary>
    internal enum AutosarVersion
    {
        AUTOSAR_21 = 0,
        AUTOSAR_30 = 1,
        TORNETEC_SIM_32 = 2
    }
}
