namespace BoplModKit.Status
{
    /// <summary>
    /// The timed per-player effects that StatusEffects counts down and StatusVisuals draws.
    /// </summary>
    internal enum Effect
    {
        Shield,
        Freeze,
        Speed,
        Hover,
        Goo,
        BatSwing
    }
}
