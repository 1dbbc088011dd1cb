namespace ItemStats
{
    /// <summary>The overlay's language. Auto follows the game's locale; the rest are the languages of Translations.Codes.</summary>
    internal enum UiLanguage
    {
        Auto,
        English,
        Czech,
        ChineseSimplified,
        ChineseTraditional,
        Danish,
        Finnish,
        French,
        German,
        Italian,
        Japanese,
        Korean,
        Polish,
        PortugueseBrazil,
        PortuguesePortugal,
        Russian,
        Spanish,
        Swedish,
        Thai,
        Turkish,
        Ukrainian,
    }
}
