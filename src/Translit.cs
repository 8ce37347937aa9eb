using System.Text;

namespace KeyReverse
{
    /// <summary>Транслитерация «привет» ↔ «privet»: направление — по письму текста.</summary>
    internal static class Translit
    {
        private const string Ru = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        /// <summary>
        /// This array is parallel to Ru. Both е and э map to "e", and both й and ы map to "y", so
        /// the reverse lookup by IndexOf gives the first match: е for "e". ъ maps to "", which a
        /// single letter never matches, so ъ does not come back.
        /// </summary>
        private static readonly string[] Lat = { "a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
            "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "", "y", "'", "e", "yu", "ya" };
        // латиница → кириллица: сначала длинные сочетания; y после гласной — й, иначе ы
        private static readonly string[] Back = { "shch:щ", "yo:ё", "zh:ж", "kh:х", "ts:ц", "ch:ч", "sh:ш", "yu:ю", "ya:я", "':ь", "x:кс", "h:х", "c:ц", "w:в", "q:к", "j:дж" };

        public static string Convert(string text)
        {
            // The script is chosen once for the whole text. Characters outside that script's
            // tables pass through unchanged.
            Lang from = LayoutConverter.ScriptOf(text);
            if (from == Lang.None) return text;
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i], lc = char.ToLowerInvariant(c);
                string piece = null;
                int len = 1;
                if (from == Lang.Ru) { int k = Ru.IndexOf(lc); if (k >= 0) piece = Lat[k]; }
                else
                {
                    foreach (var b in Back)
                    {
                        string key = b.Substring(0, b.IndexOf(':'));
                        // The comparison ignores case and matches at position i. A key longer than
                        // the remaining text does not match.
                        if (string.Compare(text, i, key, 0, key.Length, true) == 0) { piece = b.Substring(key.Length + 1); len = key.Length; break; }
                    }
                    if (piece == null && lc == 'y') piece = i > 0 && "aeiouy".IndexOf(char.ToLowerInvariant(text[i - 1])) >= 0 ? "й" : "ы";
                    if (piece == null) { int k = System.Array.IndexOf(Lat, lc.ToString()); if (k >= 0) piece = Ru[k].ToString(); }
                }
                if (piece == null) { sb.Append(c); i++; continue; }
                // регистр: заглавная буква — заглавное начало; слово капсом — всё заглавными
                bool upper = char.IsUpper(c), allUp = upper && (i + len < text.Length ? char.IsUpper(text[i + len]) : i > 0 && char.IsUpper(text[i - 1]));
                if (allUp) piece = piece.ToUpperInvariant();
                else if (upper && piece.Length > 0) piece = char.ToUpperInvariant(piece[0]) + piece.Substring(1);
                sb.Append(piece);
                i += len;
            }
            return sb.ToString();
        }
    }
}
