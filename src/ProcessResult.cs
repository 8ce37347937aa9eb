namespace KeyReverse
{
    /// <summary>
    /// Решение по набранному слову; null вместо него — «оставить как есть». NewText — слово целиком,
    /// со знаками вокруг; у подсказки NewText — набранное, а варианты (до трёх) — в Hints.
    /// </summary>
    internal sealed class ProcessResult
    {
        public string NewText;
        public ChangeKind Kind;
        public Lang SwitchTo;            // None — раскладку не менять
        public bool Autoswitched;
        public double Score = double.NaN;
        public double Margin = double.NaN;
        public string Feat;
        public bool IsHint;
        public string[] Hints;
        public bool IsSnippet;           // автозамена: дальше не правится
    }

    /// <summary>Пороги исправления по соседнему слову (переопределяются KR_CTX_MIN, KR_REAL_MIN, KR_REAL_RATIO).</summary>
    internal static class ContextFix
    {
        /// <summary>Сколько раз пара должна встретиться, чтобы слово перед ним решило выбор.</summary>
        public static double MinPair = 20d;
        /// <summary>Настоящее, но не то слово: вариант заменяет набранное, если его пара встречается
        /// не реже RealMin и в RealRatio раз чаще пары с набранным; пары с набранным в корпусе нет —
        /// не реже RealRatio·RealMin (иначе ни исправления, ни подсказки). RealMin 10 — пара, встреченная
        /// в русском корпусе раз (счёт ×10).</summary>
        public static double RealMin = 10d;
        public static double RealRatio = 10d;
    }
}
