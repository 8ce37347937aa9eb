namespace KeyReverse
{
    /// <summary>Язык слова и раскладка, в которой его набрали. Unknown — то же, что None.</summary>
    internal enum Lang { None = 0, Ru = 1, En = 2, Auto = 3, Unknown = None }

    /// <summary>Что сделано со словом: смена раскладки, правка букв или только регистр.</summary>
    internal enum ChangeKind { None = 0, Switch, Typo, Case }

    /// <summary>Режимы самообучения — значения AppSettings.LearnMode.</summary>
    internal enum Learn { Ask = 0, Always = 1, Never = 2 }
}
