namespace BoplModKit.Abilities
{
    /// <summary>
    /// The symbol IconLoader draws on an added ability's icon when no icon file is found.
    /// </summary>
    internal enum Glyph
    {
        Chevron,
        Ring,
        Snowflake,
        DoubleChevron,
        Bat,
        Goo,
        Ban,
        Split
    }
}
