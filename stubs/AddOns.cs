// Stand-ins for the add-ons that the plug-in looks for: ImprovedMagicShield, older and current,
// and SubtleShield. Each is only what the plug-in reads of it: its entry among the plug-ins, its
// config and, for the current ImprovedMagicShield, the method that hands shield stages over.
using System;
using BepInEx;
using BepInEx.Configuration;

/// <summary>An older ImprovedMagicShield, without the method: only its config.</summary>
[BepInPlugin("Belbevel.ImprovedMagicShield", "ImprovedMagicShield", "1.0.0")]
public class OlderImprovedMagicShield : BaseUnityPlugin
{
    public readonly ConfigEntry<bool> Enabled;
    public readonly ConfigEntry<bool> MagicShield;
    public readonly ConfigEntry<bool> NorthernVengeance;

    public OlderImprovedMagicShield()
    {
        Enabled = Config.Bind("1 - General", "Enabled", true);
        MagicShield = Config.Bind("3 - Magic Shield", "Magic Shield Effect", true);
        NorthernVengeance = Config.Bind("4 - Northern Vengeance", "Northern Vengeance Effect",
            true);
    }

    /// <summary>The shield bits its config takes: 1 magic shield, 2 Northern Vengeance.</summary>
    protected int Held()
    {
        return !Enabled.Value ? 0 : (MagicShield.Value ? 1 : 0) | (NorthernVengeance.Value ? 2 : 0);
    }
}

public class ImprovedMagicShield : OlderImprovedMagicShield
{
    /// <summary>
    /// Returns a reader of the bits this add-on holds. When a config change makes it take a bit
    /// that the caller requests, the caller is told to release those bits.
    /// </summary>
    public Func<int> ConnectShieldAppearancePriority(int priority, Action<int> release,
        Func<int> requested)
    {
        var held = Held();
        Config.SettingChanged += (sender, args) =>
        {
            var taken = Held() & ~held & requested();
            held = Held();
            if (taken != 0)
                release(taken);
        };
        return Held;
    }
}

[BepInPlugin("SubtleShield", "SubtleShield", "1.0.0")]
public class SubtleShield : BaseUnityPlugin
{
}
