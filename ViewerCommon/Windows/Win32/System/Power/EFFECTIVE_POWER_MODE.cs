/*
 * Effective power modes delivered to EFFECTIVE_POWER_MODE_CALLBACK; this is not a flags enum, so
 * each value names exactly one mode.
 */
namespace Windows.Win32.System.Power;

/// <content>The <see cref="EFFECTIVE_POWER_MODE"/> enum declaration.</content>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.298+e4a7320acd.RR")]
public enum EFFECTIVE_POWER_MODE : int
{
    EffectivePowerModeBatterySaver = 0,

    /// <summary>
    /// Shares the value 0 with EffectivePowerModeBatterySaver, so converting 0 to a name may yield
    /// either one.
    /// </summary>
    EffectivePowerModeEnergySaverHighSavings = 0,

    EffectivePowerModeBetterBattery = 1,

    EffectivePowerModeEnergySaverStandard = 1,

    EffectivePowerModeBalanced = 2,

    EffectivePowerModeHighPerformance = 3,

    EffectivePowerModeMaxPerformance = 4,

    EffectivePowerModeGameMode = 5,

    EffectivePowerModeMixedReality = 6,
}
