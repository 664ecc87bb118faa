namespace EffectsControl
{
    /// <summary>
    /// Where an effect belongs. The values index Plugin's options, so they stay 0 to 4 in order.
    /// </summary>
    public enum EffectStage
    {
        Launch,
        Flight,
        Impact,
        Shield,
        NorthernVengeance
    }
}
