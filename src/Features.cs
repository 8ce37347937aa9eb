/*
 * Keeps process-wide feature switches, each a public static bool that starts true, together with a
 * loader that reads KR_* environment variables. ApplyEnvironment first copies numeric and path
 * overrides into static settings on Bigrams, ContextFix, Chooser, Ranker and WordProcessor, then
 * turns off the switches named in KR_OFF. It only ever writes false to a switch, so calling it
 * again cannot turn a switch back on. Code that reads a switch or setting before ApplyEnvironment
 * runs sees only the default. Describe reports four of the switches as a line of Russian text.
 */
using System;

namespace KeyReverse
{
    /// <summary>
    /// Индивидуальные выключатели фич (для аблации). Дефолт = всё включено.
    /// Переопределение: env KR_OFF=yo,stray,gender (или all).
    /// </summary>
    internal static class Features
    {
        /// <summary>
        /// Switched off by the KR_OFF token "it". Tokens are compared whole, so "it" never touches
        /// PositionalSplit, whose token is "itak".
        /// </summary>
        public static bool ItList=true;
        /// <summary>
        /// Token "ctx". Describe shows this switch as the "пары слов" entry.
        /// </summary>
        public static bool Context=true;
        /// <summary>
        /// Token "rules".
        /// </summary>
        public static bool SpellRules=true;
        /// <summary>
        /// Token "list". Describe shows this one as the "список ошибок" entry.
        /// </summary>
        public static bool Misspellings=true;
        /// <summary>
        /// Token "split", which is distinct from "splittypo", the token that clears SplitTypo.
        /// </summary>
        public static bool SplitGuard=true;
        /// <summary>
        /// Token "uni". The token "realuni" clears RealUni instead.
        /// </summary>
        public static bool Unified=true;
        /// <summary>
        /// Token "tech". The separate token "techru" clears TechRuParts.
        /// </summary>
        public static bool Tech=true;
        /// <summary>
        /// Token "hint". "close" clears CloseHint, not this one.
        /// </summary>
        public static bool Hint=true;
        /// <summary>
        /// Token "short". "enshort" and "shorttop" clear EnShort and ShortTop and leave this switch
        /// on.
        /// </summary>
        public static bool ShortWords=true;
        /// <summary>
        /// Token "rank".
        /// </summary>
        public static bool Ranker=true;
        /// <summary>
        /// Token "form".
        /// </summary>
        public static bool WordForm=true;
        /// <summary>
        /// Token "exact". "exactuser" clears ExactOverUser instead.
        /// </summary>
        public static bool ExactLayout=true;
        /// <summary>
        /// Token "learn". "learnask" clears LearnAsk.
        /// </summary>
        public static bool LearnGuard=true;
        /// <summary>
        /// Token "frag". "fragwhole" clears FragWhole.
        /// </summary>
        public static bool Fragments=true;
        /// <summary>
        /// Token "edge". "edgedrop" clears NoEdgeDrop, not this switch.
        /// </summary>
        public static bool EdgeLetters=true;
        public static bool Agree3=true;
        /// <summary>
        /// Token "itak".
        /// </summary>
        public static bool PositionalSplit=true;
        public static bool UpperTypos=true;
        /// <summary>
        /// Token "two5".
        /// </summary>
        public static bool TwoTypos5=true;
        public static bool SplitTypo=true;
        /// <summary>
        /// Token "addr". "addronly" and "enteraddr" clear AddressOnlyLayout and EnterAddrOnly.
        /// </summary>
        public static bool AddressField=true;
        /// <summary>
        /// Token "close".
        /// </summary>
        public static bool CloseHint=true;
        /// <summary>
        /// Token "dot".
        /// </summary>
        public static bool TrailDot=true;
        public static bool EnShort=true;
        /// <summary>
        /// Token "surelayout". "surefreq" clears SureFreq.
        /// </summary>
        public static bool SureLayout=true;
        /// <summary>
        /// The tokens "hyphen" and "ortho" each clear one of these two switches, independently of
        /// the other.
        /// </summary>
        public static bool Hyphen=true, Ortho = true;
        /// <summary>
        /// Token "real".
        /// </summary>
        public static bool RealWord = true;
        public static bool RealUni = true;
        public static bool ShortTop = true;
        public static bool NextWord = true;
        /// <summary>
        /// Token "caps" clears only this switch. "capsru" clears CapsImpossible, and "capsructx"
        /// clears CapsRuCtx.
        /// </summary>
        public static bool CapsAcronym=true;
        public static bool CapsImpossible=true;
        public static bool OwnSwitch=true;
        public static bool Units=true;
        public static bool RareBest=true;
        /// <summary>
        /// Token "addronly".
        /// </summary>
        public static bool AddressOnlyLayout=true;
        public static bool FragWhole=true;
        public static bool ClipProbe = true;
        public static bool ItNoTrim = true;
        public static bool GluedLast = true;
        /// <summary>
        /// The tokens "techru" and "orgtypo" each clear one of these two switches.
        /// </summary>
        public static bool TechRuParts = true, OrgTypo = true;
        public static bool YoMerge = true;
        /// <summary>
        /// Cleared by "edgedrop", not by "edge".
        /// </summary>
        public static bool NoEdgeDrop = true;
        public static bool SureFreq = true;
        public static bool TooCase = true;
        public static bool CapsRuCtx = true;
        public static bool Confuse = true;
        /// <summary>
        /// Token "nocaplatin".
        /// </summary>
        public static bool NoCapLatinStart = true;
        public static bool ExtSpace = true;
        /// <summary>
        /// Token "slashru".
        /// </summary>
        public static bool SlashShortRu = true;
        public static bool BackKeepsShorts = true;
        public static bool TwoKeepCtx = true;
        public static bool UndoAfterSpaces = true;
        public static bool BackKeepsLast = true;
        public static bool LearnAsk = true;
        public static bool EnterAddrOnly = true;
        /// <summary>
        /// Token "pairzero".
        /// </summary>
        public static bool PairZero=true;
        public static bool ExactOverUser=true;
        public static bool RuComma=true;
        /// <summary>
        /// Token "yo". "yomerge" clears YoMerge.
        /// </summary>
        public static bool KeepYo = true;
        public static bool WeakKeep = true;
        /// <summary>
        /// Token "glued1". "gluedlast" clears GluedLast.
        /// </summary>
        public static bool GluedOne = true;
        /// <summary>
        /// Token "impru".
        /// </summary>
        public static bool ImpossibleRu = true;
        /// <summary>
        /// Token "trunc".
        /// </summary>
        public static bool Truncated = true;
        public static bool EndForms = true;
        public static bool StrayFirst = true;
        /// <summary>
        /// Token "autocomplete".
        /// </summary>
        public static bool AutoCompleteSel = true;
        public static bool Gender = true;
        /// <summary>
        /// Token "names".
        /// </summary>
        public static bool ProperNames = true;

        /// <summary>
        /// Reads every tuning override from the environment, then applies KR_OFF. A variable that
        /// is unset or does not parse as a number leaves its default untouched, so a bad value is
        /// silently ignored rather than reported.
        /// </summary>
        public static void ApplyEnvironment()
        {
            // The raw string is stored even when the variable is unset, so in that case these two
            // settings become null and any earlier value is replaced. Unlike the numeric settings,
            // they have no path that keeps the default.
            Bigrams.OverrideRu = Environment.GetEnvironmentVariable("KR_BIGRAMS_RU");
            Bigrams.OverrideEn = Environment.GetEnvironmentVariable("KR_BIGRAMS_EN");
            // Invariant culture makes "0.5" parse the same on every system locale; under a Russian
            // locale the current culture would expect a comma and reject the dot.
            double v; var inv = System.Globalization.CultureInfo.InvariantCulture;
            // NumberStyles.Float accepts surrounding whitespace, a leading sign, a decimal point
            // and an exponent, so " 1e-3 " gives 0.001. "1,000" fails to parse and keeps the
            // default.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CTX_MIN"), System.Globalization.NumberStyles.Float, inv, out v))
                ContextFix.MinPair = v;
            // The same v is reused for every setting. Each assignment runs only when its own
            // TryParse succeeds, so a value parsed for one variable never reaches a later setting.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CTX_SCALE"), System.Globalization.NumberStyles.Float, inv, out v))
                Bigrams.Scale = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_SUF3_MIN"), System.Globalization.NumberStyles.Float, inv, out v))
                Bigrams.Suf3Min = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CTX_UNIT"), System.Globalization.NumberStyles.Float, inv, out v))
                Bigrams.Unit = v;
            // The KR_CH_* variables feed Chooser's thresholds. Each one is read on its own, so any
            // subset may be set and the rest keep their defaults.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CH_MARGIN"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.Margin = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CH_GAIN"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.MinGain = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CH_SHORTMARGIN"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.ShortMargin = v;
            // Parsed values are stored as given, with no range check here, so a negative or very
            // large number reaches the setting unchanged.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CH_SHORTMAX"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.ShortMaxScore = v;
            // Integer settings are parsed as double and truncated by the cast, so "3.9" becomes 3
            // and "-0.5" becomes 0.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_CH_SHORTRANK"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.ShortRankLimit = (int)v;
            // The KR_H_* variables also write to Chooser. They follow the same rule as the KR_CH_*
            // group: each variable is independent of the others.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_AUTO"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.AutoMax = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_MAX"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.HintMax = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_SHORTMAX"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.ShortHintMax = v;
            // The cast truncates toward zero, so "4.99" sets RareRank to 4 and "-1.5" sets it to
            // -1.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_RANK"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.RareRank = (int)v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_LEN"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.RareLen = (int)v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_COST2"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.Rare2Cost = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_H_RANK2"), System.Globalization.NumberStyles.Float, inv, out v))
                Chooser.Rare2Rank = (int)v;
            // The type is written in full as KeyReverse.Ranker because this class has a bool field
            // named Ranker. Inside the class, that field would be found first, and Budget5 could
            // not be resolved on a bool.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_B5"), System.Globalization.NumberStyles.Float, inv, out v))
                KeyReverse.Ranker.Budget5 = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_REAL_MIN"), System.Globalization.NumberStyles.Float, inv, out v))
                ContextFix.RealMin = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_REAL_RATIO"), System.Globalization.NumberStyles.Float, inv, out v))
                ContextFix.RealRatio = v;
            // The KR_NEXT_* trio sets WordProcessor's thresholds. Each setting is independent,
            // like the Chooser settings.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_NEXT_MIN"), System.Globalization.NumberStyles.Float, inv, out v))
                WordProcessor.NextMin = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_NEXT_OTHER"), System.Globalization.NumberStyles.Float, inv, out v))
                WordProcessor.NextOtherRatio = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_NEXT_RATIO"), System.Globalization.NumberStyles.Float, inv, out v))
                WordProcessor.NextRatio = v;
            // SureLen receives the truncated integer, in the same way as the other int settings.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_SURE_LEN"), System.Globalization.NumberStyles.Float, inv, out v))
                KeyReverse.Ranker.SureLen = (int)v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_ST_MARGIN"), System.Globalization.NumberStyles.Float, inv, out v))
                KeyReverse.Ranker.SplitTypoMargin = v;
            // KR_WEAK and KR_ENDFORM_AGREE are plain doubles copied straight into Ranker.
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_WEAK"), System.Globalization.NumberStyles.Float, inv, out v))
                KeyReverse.Ranker.WeakKeepProb = v;
            if (double.TryParse(Environment.GetEnvironmentVariable("KR_ENDFORM_AGREE"), System.Globalization.NumberStyles.Float, inv, out v))
                KeyReverse.Ranker.EndFormAgree = v;
            // The weights file is loaded only when the path names an existing file; a missing path
            // keeps the built-in weights.
            string rw = Environment.GetEnvironmentVariable("KR_RANKER_W");
            // IsNullOrEmpty is checked before File.Exists. The weights load before KR_OFF is read,
            // so turning off the "rank" switch does not prevent the load.
            if (!string.IsNullOrEmpty(rw) && System.IO.File.Exists(rw))
                KeyReverse.Ranker.LoadWeights(rw);
            // Tokens are lowercased before matching, so "Slash" and "slash" are the same; an
            // unknown token matches no branch and is ignored.
            string off = (Environment.GetEnvironmentVariable("KR_OFF") ?? "").ToLowerInvariant();
            // Empty or unset KR_OFF leaves every feature at its default of true.
            if (off.Length == 0) return;
            // Commas, semicolons and spaces all separate tokens, and empty pieces from doubled
            // separators are dropped.
            foreach (var t in off.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // "all" is checked per token, so "all" alongside other names still switches
                // everything it covers off, whatever the order.
                if (t == "all")
                {
                    // A single local false is assigned through the long chains below. Each chained
                    // assignment stores false in every switch it names.
                    bool f = false;
                    // This list does not cover every flag: ClipProbe, ItNoTrim, GluedLast,
                    // TechRuParts, OrgTypo, YoMerge, NoEdgeDrop, SureFreq, TooCase, CapsRuCtx,
                    // Confuse, NoCapLatinStart, ExtSpace, SlashShortRu, BackKeepsShorts,
                    // TwoKeepCtx, UndoAfterSpaces, BackKeepsLast, LearnAsk and EnterAddrOnly stay
                    // on after "all" unless named separately. A flag added to the class needs
                    // adding here as well for "all" to reach it.
                    Misspellings = SpellRules = Context = ItList = f; SplitGuard = Unified = Tech = Hint = f; ShortWords = Ranker = f; WordForm = ExactLayout = LearnGuard = f; Fragments = EdgeLetters = Agree3 = f; PositionalSplit = UpperTypos = TwoTypos5 = SplitTypo = AddressField = CloseHint = TrailDot = f; EnShort = SureLayout = f; Hyphen = Ortho = RealWord = RealUni = ShortTop = NextWord = f; CapsAcronym = CapsImpossible = OwnSwitch = Units = RareBest = AddressOnlyLayout = FragWhole = PairZero = ExactOverUser = RuComma = KeepYo = WeakKeep = GluedOne = ImpossibleRu = Truncated = EndForms = StrayFirst = AutoCompleteSel = Gender = ProperNames = f;
                }
                else if (t == "rucomma") RuComma = false;
                else if (t == "yo") KeepYo = false;
                else if (t == "weakkeep") WeakKeep = false;
                else if (t == "glued1") GluedOne = false;
                else if (t == "impru") ImpossibleRu = false;
                else if (t == "trunc") Truncated = false;
                else if (t == "endforms") EndForms = false;
                else if (t == "stray") StrayFirst = false;
                else if (t == "autocomplete") AutoCompleteSel = false;
                else if (t == "gender") Gender = false;
                else if (t == "names") ProperNames = false;
                else if (t == "exactuser") ExactOverUser = false;
                else if (t == "rank") Ranker = false;
                else if (t == "caps") CapsAcronym = false;
                else if (t == "capsru") CapsImpossible = false;
                else if (t == "ownswitch") OwnSwitch = false;
                else if (t == "units") Units = false;
                else if (t == "rarebest") RareBest = false;
                else if (t == "addronly") AddressOnlyLayout = false;
                else if (t == "fragwhole") FragWhole = false;
                else if (t == "clipprobe") ClipProbe = false;
                else if (t == "itnotrim") ItNoTrim = false;
                else if (t == "gluedlast") GluedLast = false;
                else if (t == "techru") TechRuParts = false;
                else if (t == "orgtypo") OrgTypo = false;
                else if (t == "yomerge") YoMerge = false;
                else if (t == "edgedrop") NoEdgeDrop = false;
                else if (t == "surefreq") SureFreq = false;
                else if (t == "toocase") TooCase = false;
                else if (t == "capsructx") CapsRuCtx = false;
                else if (t == "confuse") Confuse = false;
                else if (t == "nocaplatin") NoCapLatinStart = false;
                else if (t == "extspace") ExtSpace = false;
                else if (t == "slashru") SlashShortRu = false;
                else if (t == "backshorts") BackKeepsShorts = false;
                else if (t == "twoctx") TwoKeepCtx = false;
                else if (t == "undospaces") UndoAfterSpaces = false;
                else if (t == "backlast") BackKeepsLast = false;
                else if (t == "learnask") LearnAsk = false;
                else if (t == "enteraddr") EnterAddrOnly = false;
                else if (t == "pairzero") PairZero = false;
                else if (t == "addr") AddressField = false;
                else if (t == "close") CloseHint = false;
                else if (t == "dot") TrailDot = false;
                else if (t == "hyphen") Hyphen = false;
                else if (t == "ortho") Ortho = false;
                else if (t == "real") RealWord = false;
                else if (t == "realuni") RealUni = false;
                else if (t == "shorttop") ShortTop = false;
                else if (t == "next") NextWord = false;
                else if (t == "enshort") EnShort = false;
                else if (t == "surelayout") SureLayout = false;
                else if (t == "two5") TwoTypos5 = false;
                else if (t == "splittypo") SplitTypo = false;
                else if (t == "form") WordForm = false;
                else if (t == "exact") ExactLayout = false;
                else if (t == "learn") LearnGuard = false;
                else if (t == "frag") Fragments = false;
                else if (t == "edge") EdgeLetters = false;
                else if (t == "agree3") Agree3 = false;
                else if (t == "itak") PositionalSplit = false;
                else if (t == "upper") UpperTypos = false;
                else if (t == "hint") Hint = false;
                else if (t == "tech") Tech = false;
                else if (t == "short") ShortWords = false;
                else if (t == "split") SplitGuard = false;
                else if (t == "uni") Unified = false;
                else if (t == "it") ItList = false;
                else if (t == "ctx") Context = false;
                else if (t == "rules") SpellRules = false;
                else if (t == "list") Misspellings = false;
            }
        }

        /// <summary>
        /// Reports only four of the flags; the rest are not shown in this summary.
        /// </summary>
        public static string Describe()
        {
            // Reads the switches at call time. After ApplyEnvironment with KR_OFF=ctx it returns
            // "пары слов=нет" while the other three entries stay "да". With KR_OFF=all, all four
            // read "нет", because "all" covers each of them.
            return "IT-слова=" + (ItList ? "да" : "нет") + ", пары слов=" + (Context ? "да" : "нет") + ", правила=" + (SpellRules ? "да" : "нет") + ", список ошибок=" + (Misspellings ? "да" : "нет");
        }
    }
}
