namespace ConfigManettesRA
{
    /// <summary>
    /// Where a binding is saved: the game's override, the console's override, or the
    /// collection's own .cfg.
    /// </summary>
    internal enum Level
    {
        Game,
        Console,
        Collection
    }
}
