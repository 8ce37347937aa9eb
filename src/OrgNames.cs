/*
 * Fixes the spelling of organisation and person names while the user types, one word at a time.
 * CaseFix turns a known abbreviation typed in a single case into its fixed spelling, for example
 * «инн» into «ИНН». Apply is a state machine driven by a State object that the caller keeps
 * between words. After a legal form such as ООО it wraps and capitalises the name in «…» quotes,
 * and after ИП or «индивидуальный предприниматель» it capitalises the surname, first name and
 * patronymic. Resolve decides whether a pending typo fix or the typed word is fed to Apply, and
 * rolls back a trial run on a copy of the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace KeyReverse
{
    /// <summary>Имена организаций и лиц</summary>
    internal static class OrgNames
    {
        /// <summary>Форма, которая идёт за закрывающей кавычкой: ООО «…»</summary>
        private static readonly string[] QuoteForms =
        {
            "ООО","ОАО","ЗАО","ПАО","АО","НАО","ТОО","ОДО","ЧУП","НПО","НПП","НПФ",
            "ЧОП","ЧОО","ГУП","МУП","ФГУП","ГБУ","МБУ","ФГБУ","ГАУ","МАУ","ГКУ","МКУ",
            "ГБУЗ","ГАУЗ","ГБУК","МБУК","ГБОУ","МБОУ","МАОУ","МКОУ","ГКОУ","МБДОУ","МАДОУ",
            "ГБДОУ","ФГБОУ","ФГАОУ","ЧОУ","АНОО","ГБПОУ","ГАПОУ","АНО","НКО","НП","ОО","РОО",
            "БФ","ТСЖ","ТСН","СНТ","ДНТ","ДНП","ЖСК","ГСК","СПК",
        };

        /// <summary>Форма, за которой ставится фамилия: ИП Иванов</summary>
        private static readonly string[] PersonForms = { "ИП", "ФОП", "ИЧП" };

        /// <summary>Аббревиатуры и сокращения, пишутся всегда</summary>
        private static readonly string[] Common =
        {
            // страны, организации
            "РФ","СССР","США","СНГ","ООН","НАТО","ЕАЭС","ЮНЕСКО","ЮНИСЕФ","ОПЕК","МВФ","ФИФА","УЕФА",
            "ВТО","МАГАТЭ","ОБСЕ","ЕСПЧ","ОДКБ","ШОС","БРИКС","АСЕАН","ВАДА","РУСАДА","ФРГ","ГДР","КНР",
            "КНДР","ОАЭ","ЮАР","ДНР","ЛНР","РСФСР","УССР","БССР","КПСС","ВЛКСМ","ЦК","ВЧК","ОГПУ","ГУЛАГ",
            // госорганы и службы
            "МВД","МЧС","МИД","ФСБ","ФСО","ФНС","ФТС","ФСИН","ФССП","ПФР","СФР","ФСС","ФОМС","ЦБ","ГИБДД","ГАИ",
            "ДПС","МФЦ","ЗАГС","УФМС","ФМС","ГУВД","УВД","ОВД","РОВД","ОМВД","СИЗО","ЦРУ","ФБР","КГБ","НКВД",
            "НИИ","ФСТЭК","РКН","ФАНО","ФСТ","МНС","ЦИК","СКР","ОМОН","СВО","ВСУ","ВКС","РВСН","ВДВ","ВМФ","ВВС",
            "ПВО","ЛДПР","КПРФ","Госдума","ГРУ",
            // финансы, налоги, реквизиты
            "НДС","НДФЛ","УСН","АУСН","ОСНО","ЕНВД","ПСН","ЕСХН","НПД","ИНН","КПП","ОГРН","ОГРНИП","ОКПО","ОКВЭД",
            "ОКТМО","ОКАТО","ОКОПФ","ОКФС","ОКОГУ","ОКПД","БИК","СНИЛС","ЕГРЮЛ","ЕГРИП","ЕГРН","ЭЦП","КЭП","УКЭП",
            "МЧД","ЭДО","ЕНС","ЕНП","РСВ","ФИО","ПТС","СТС","ЕПТС","ОСАГО","КАСКО","ОМС","ДМС","ПМЖ","ВНЖ","РВП",
            "ИЖС","ЛПХ","КФХ",
            // стандарты, кодексы, документы
            "ГОСТ","СНиП","СанПиН","КоАП","ГК","НК","ГПК","УПК","АПК","ЖК","ТЗ","ЧТЗ","УК","ФЗ","ФКЗ","КАС","НПА","ЛНА",
            "ПВТР","ГПХ","ДКП","ДДУ","ТД","ПДн","ЕСИА","ЕПГУ","РПГУ","СМЭВ","ЕФРСБ","БТИ","ПЗЗ","ГПЗУ","РНС","РНВ",
            // площадки, банки
            "ВК","СБП","НСПК","ФРС","ЕЦБ","ММВБ","РТС","ОФЗ","ИИС","ЗПИФ","АСВ","МФО","КПК","РКО","ККТ","ККМ","ОФД",
            "ЕГАИС","БСО","УПД","ТТН","ЭТрН","ЭТП","ЕИС","НМЦК","ЛКК","СМЗ","ТМЦ","НМА","ОСВ","РСБУ","МСФО","ФСБУ",
            "ПБУ","МРОТ","ВВП","ВРП","ИПЦ","ТПП","РСПП","МСП","ЗП","КП","ЛК","ЛС","ДГУ","ДЭС","ВР",
            // электротехника
            "ГРЩ","ЩО","ЩС","ЩУ","ЩАП","ЩРО","ЩРН","ЩЭ","ЩСН","ГЩУ","АВР","УЗО","АВДТ","КЗ","ПУЭ","ПТЭЭП","ПОТЭУ","ПТЭ",
            "ВЛИ","ВЛЗ","СИП","КРУ","КРУН","КРУЭ","КСО","ЗРУ","КТП","КТПН","БКТП","СТП","МТП","ТП","РТП","ЦРП","НКУ",
            "РЗА","РЗиА","АСКУЭ","АИИС","АСТУЭ","УСПД","АСДУ","АСУТП","СКУД","ОПС","АПС","СОУЭ","АУПТ","АУПС",
            "СКС","ЛВС","ИБП","ЧРП","ЭМС","ОПН","ВНА","ПКТ","ЭТЛ","ППР","ИРД","ПСД","ТКП",
            // энергетика
            "ЕЭС","ЕНЭС","ФСК","МРСК","РЭС","ПЭС","ТСО","ЭСО","ЭСК","РДУ","ГПУ","ГТУ","ПГУ","ТЭС","ГРЭС","ВЭС",
            "СЭС","ГАЭС","ТЭЦ","АЭС","ГЭС","ЛЭП","АКБ","УКРМ","КРМ","ЭЦН","ОИК","ССПИ","ЦППС","КИП","КИПиА",
            "ДПТ","ТТ","ТН","ВН","ЯРП","ЯТП","ВНР","ТВЭЛ","ЕСКД","ЕСТД","СПДС","ППБ","СИЗ","СИЗОД","ЭЗС","ВИЭ",
            "ОЭЗ","ДВС","ГСМ",
            // жкх
            "ЖКХ","ЖКУ","ИПУ","ОДПУ","ОДН","ГВС","ХВС","ИТП","ЦТП","МКД","ЕПД","ЕИРЦ","ЖЭК","ЖЭУ","ДЕЗ","РЭУ",
            // дороги
            "ДТП","ПДД","РЖД","МЦК","МЦД","ЦКАД","МКАД","ТТК","КАД","ЗСД","ВСМ","АЗС","АГЗС","АКПП","МКПП","ЭУР",
            "КАМАЗ","УАЗ","ЗИЛ","ЛиАЗ","ФПК","ЦППК","ТЭК","НПЗ","ГПЗ","НПС","ГРС","ГРП","ШРП","ГРПШ",
            // медицина
            "ЦРБ","ГКБ","РКБ","ОКБ","ДГБ","НМИЦ","ЭКГ","УЗИ","МРТ","КТ","ОРВИ","ОРЗ","ВИЧ","СПИД","ЖКТ","ЦНС","ЛФК","ИВЛ",
            "ДНК","РНК","ПЦР","ИФА","СОЭ","ЧСС","ЧДД","ИМТ","МКБ","ЛПУ","СМП","ВТЭК","МСЭ","ЭЭГ","ЭхоКГ","ФГДС","КТГ","ОАК","ОАМ","ГБО",
            // образование
            "ЕГЭ","ОГЭ","ГИА","ВПР","МГУ","СПбГУ","МГТУ","МФТИ","МИФИ","ВШЭ","РУДН","МГИМО","МАИ","МЭИ","МИСиС","РАМН","РАО","ВАК",
            "НИР","НИОКР","ЦНИИ","ФГОС","ДОУ","ДОО","СОШ","ООШ","ЦДО","ДЮСШ","СДЮШОР","ПТУ","СПО","ВПО","ВКР","КДН",
            // массмедиа и торговля
            "ТЦ","ТРЦ","БЦ","ПВЗ","СМИ","ТАСС","РИА","ВГТРК","НТВ","ТНТ","ОТР","МТС","МГТС","ВТБ","ЦУМ","ГУМ",
            // ит
            "ПК","ИИ","ЦОД","ЧП","ЭВМ","СУБД","ИТ","ИБ","СКЗИ","ЦП","ЦТО","ПМИ","ППО","АРМ","СЭД","УЦ",
            "ТВ","ЗОЖ","НЛО",
            // латиница
            "USA","UK","EU","UAE","NATO","NASA","FBI","CIA","NSA","KGB","WTO","IMF","OPEC","FIFA","UEFA","BBC","CNN",
            "NBC","CBS","HBO","NYC","UCLA","NYU","CEO","CTO","CFO","CMO","CIO","VIP","DIY","FYI","ASAP","TBD","TBA",
            "RSVP","FAQ","GMT","UTC","PST","CST","BMW","VW","IBM","AMD","NVIDIA","GPS","GDP","CPI","IPO","ROI","KPI",
            "SaaS","LLC","LLP","GmbH","PhD","MBA","BSc","MSc","NGO","PTO","DUI","DNA","RNA","HIV","MRI","ECG","EKG",
            "ICU","COVID",
        };

        /// <summary>Общие сокращения, которые пишутся строчными и не бывают частью имени: вуз</summary>
        private static readonly string[] Free = { "вуз", "смс", "ммс" };

        /// <summary>
        /// Maps each lowercase form to its fixed spelling, which may be mixed case such as «СНиП»;
        /// the static constructor fills it. Words in Free are not in it, so CanonOf never returns
        /// them.
        /// </summary>
        private static readonly Dictionary<string, string> Canon = new Dictionary<string, string>();
        /// <summary>
        /// Lowercase legal forms: in Apply, a previous word found here starts quoted-name handling,
        /// and one found in PersonSet starts person-name handling.
        /// </summary>
        private static readonly HashSet<string> QuoteSet = new HashSet<string>();
        private static readonly HashSet<string> PersonSet = new HashSet<string>();
        private static readonly HashSet<string> FreeSet = new HashSet<string>(Free);
        /// <summary>Сокращения, которые перед кавычкой встречаются только с запятой: мама, ООО «…»</summary>
        private static readonly HashSet<string> AloneAmbiguous = new HashSet<string> { "ооо", "оо" };
        /// <summary>Слова, которые чаще всего идут в названии компании сразу за кавычкой</summary>
        private static readonly HashSet<string> NameWords = new HashSet<string>
        {
            "альянс", "групп", "груп", "плюс", "центр", "сервис", "трейд", "холдинг", "инвест", "проект", "профи", "мастер",
            "стиль", "дизайн", "медиа", "капитал", "финанс", "систем", "системс", "системы", "технологии", "технолоджи", "логистик",
            "логистика", "консалт", "консалтинг", "девелопмент", "менеджмент", "маркет", "строй", "энерго", "агро", "авто", "транс",
            "торг", "снаб", "комплект", "пром", "тех", "софт", "лаб", "лайн", "сити", "хаус", "люкс", "эксперт", "партнер", "партнёр",
            "партнеры", "партнёры", "ресурс", "инжиниринг", "монтаж", "электро", "недвижимость", "развитие", "регион", "интернешнл",
            "интернэшнл", "рус", "компани", "экспресс", "принт", "фуд", "фарм", "мед", "клиник", "норд", "вест", "ист", "голд", "стар",
            "лайт", "про", "нева", "урал", "сибирь", "юг", "север", "восток", "запад",
            "group", "plus", "trade", "invest", "service", "holding", "center", "centre", "systems", "tech", "soft", "lab", "line",
            "city", "house", "lux", "expert", "partners", "consulting", "development", "management", "market", "media", "capital",
            "finance", "logistics", "international", "rus", "express", "print", "food", "pharm", "med", "gold", "star", "pro", "alliance",
        };
        /// <summary>Окончания слов, по которым можно угадать часть названия компании</summary>
        private static readonly string[] NameStems =
        {
            "инвест", "трейд", "сервис", "групп", "холдинг", "строй", "проект", "торг", "снаб", "пром",
            "софт", "логистик", "консалт", "маркет", "монтаж", "комплект", "энерго", "систем",
        };
        /// <summary>
        /// One letter and a dot, then optionally a second letter with an optional dot, then only
        /// punctuation. Group 2 holds the second letter and group 3 the punctuation, so «п.В.»
        /// matches with both filled, while «Ив.» does not match.
        /// </summary>
        private static readonly Regex Initials = new Regex(@"^([А-ЯЁа-яёA-Za-z])\.(?:([А-ЯЁа-яёA-Za-z])\.?)?([.,;:]*)$", RegexOptions.Compiled);
        /// <summary>
        /// Used only for the surname slot, and a word needs at least two letters before the ending:
        /// «иванов» matches «ов», «нов» does not.
        /// </summary>
        private static readonly string[] SurnameEnds =
        {
            "ов", "ова", "ев", "ева", "ёв", "ёва", "ин", "ина", "ын", "ына", "ский", "ская", "цкий", "цкая", "ской", "енко",
            "ук", "юк", "чук", "ян", "янц", "дзе", "швили", "их", "ых", "ец", "ак", "ич", "ко",
        };
        /// <summary>
        /// A patronymic needs more than two letters before the ending, so «ович» matches only words
        /// of seven or more letters.
        /// </summary>
        private static readonly string[] PatronymicEnds =
        {
            "ович", "евич", "ьич", "ич", "овна", "евна", "ична", "инична",
        };
        /// <summary>
        /// Lookup is on the lowercased word without folding ё, so both the ё and е spellings are
        /// listed.
        /// </summary>
        private static readonly HashSet<string> FirstNames = new HashSet<string>
        {
            "александр", "алексей", "анатолий", "андрей", "антон", "аркадий", "арсений", "артём", "артем", "артур", "богдан",
            "борис", "вадим", "валентин", "валерий", "василий", "виктор", "виталий", "владимир", "владислав", "всеволод",
            "вячеслав", "геннадий", "георгий", "глеб", "григорий", "даниил", "данил", "денис", "дмитрий", "евгений", "егор",
            "емельян", "захар", "иван", "игорь", "илья", "кирилл", "константин", "лев", "леонид", "макар", "максим", "марк",
            "матвей", "михаил", "никита", "николай", "олег", "павел", "пётр", "петр", "роман", "руслан", "святослав", "семён",
            "семен", "сергей", "станислав", "степан", "тимофей", "тимур", "фёдор", "федор", "филипп", "эдуард", "юрий", "ярослав",
            "ринат", "рустам", "ильдар",
            "александра", "алёна", "алена", "алина", "алла", "анастасия", "ангелина", "анна", "антонина", "валентина", "валерия",
            "варвара", "вера", "вероника", "виктория", "галина", "дарья", "диана", "ева", "евгения", "екатерина", "елена", "елизавета",
            "жанна", "зоя", "инна", "ирина", "карина", "кира", "кристина", "ксения", "лариса", "лидия", "любовь", "людмила",
            "маргарита", "марина", "мария", "милана", "надежда", "наталья", "наталия", "нина", "оксана", "ольга", "полина", "раиса",
            "светлана", "софия", "софья", "таисия", "тамара", "татьяна", "ульяна", "юлия", "яна", "эльвира", "гульнара", "диляра",
            "регина", "снежана", "злата", "василиса", "есения", "алиса", "арина", "майя", "лилия", "олеся", "эвелина",
        };
        /// <summary>Частые русские слова: не считаются частью имени, даже если выглядят как фамилия (дорого)</summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>
        {
            "и", "или", "а", "но", "да", "в", "во", "на", "с", "со", "к", "ко", "у", "о", "об", "обо", "от", "до", "по", "за",
            "из", "изо", "для", "без", "при", "про", "через", "над", "под", "перед", "после", "между", "не", "ни", "же", "ли", "бы",
            "то", "это", "этот", "эта", "эти", "этого", "тот", "та", "те", "его", "её", "ее", "их", "им", "мы", "вы", "он", "она",
            "оно", "они", "я", "ты", "мой", "моё", "мое", "моя", "наш", "наша", "наше", "ваш", "ваша", "ваше", "свой", "своё", "свое",
            "своя", "который", "которая", "которое", "которые", "которого", "которой", "где", "когда", "как", "что", "чтобы", "чем",
            "если", "уже", "ещё", "еще", "тоже", "также", "был", "была", "было", "были", "будет", "будут", "есть", "является",
            "являются", "нет", "так", "там", "тут", "здесь", "все", "всё", "весь", "вся", "только", "очень", "сейчас", "теперь",
            "тогда", "можно", "нужно", "надо", "может", "могу", "хочу", "либо", "сам", "сама", "само", "сами", "любой", "каждый",
            "такой", "такое", "какой", "какое", "чей", "and", "or", "the", "in", "of", "for", "to", "is", "was", "with",
        };
        /// <summary>Окончания глаголов: «подключение ТП», «банк работает»</summary>
        private static readonly string[] VerbEnds =
        {
            "ть", "ться", "тся", "лся", "лась", "лось", "лись", "ает", "яет", "ует", "еет", "ают", "яют", "уют",
            "ено", "ано", "ены", "аны", "ован", "ована", "овано", "ованы",
        };
        /// <summary>
        /// Checked only on words of seven or more letters, so short words ending in «или» or «ала»
        /// are not taken for verbs.
        /// </summary>
        private static readonly string[] PastEnds = { "ала", "яла", "ила", "ыла", "ало", "яло", "ило", "ыло", "али", "яли", "или", "ыли" };

        /// <summary>
        /// Lists are loaded in order with the indexer, so a form repeated in a later list
        /// overwrites the earlier entry instead of throwing. Keys are invariant-lowercase.
        /// </summary>
        static OrgNames()
        {
            foreach (string f in QuoteForms) { Canon[f.ToLowerInvariant()] = f; QuoteSet.Add(f.ToLowerInvariant()); }
            foreach (string f in PersonForms) { Canon[f.ToLowerInvariant()] = f; PersonSet.Add(f.ToLowerInvariant()); }
            foreach (string f in Common) Canon[f.ToLowerInvariant()] = f;
        }

        /// <summary>
        /// Expects an already lowercased word: «Инн» misses. ExtendName and PersonWord use it to
        /// refuse abbreviations as name words.
        /// </summary>
        public static bool IsKnown(string lower) { return lower != null && (Canon.ContainsKey(lower) || FreeSet.Contains(lower)); }

        /// <summary>Правильное написание аббревиатуры или null</summary>
        public static string CanonOf(string core)
        {
            if (string.IsNullOrEmpty(core)) return null;
            string lw = core.ToLowerInvariant();
            // «ооо» and «оо» typed alone are also ordinary words, so they get no spelling here.
            // Apply still fixes them when a quoted name follows.
            if (AloneAmbiguous.Contains(lw)) return null;
            string c;
            return Canon.TryGetValue(lw, out c) ? c : null;
        }

        /// <summary>Написание уже набранной аббревиатуры: мвд, инн → МВД, ИНН</summary>
        public static ProcessResult CaseFix(string word, Lang cur, AppSettings s, string prevWord)
        {
            if (!s.OrgNames || string.IsNullOrEmpty(word)) return null;
            int a, b;
            string core = Core(word, out a, out b);
            // A core with a digit or hyphen, such as «гост-7», is left alone, and so is a
            // one-letter core.
            if (core == null || core.Length < 2 || !core.All(char.IsLetter)) return null;
            // строчную и заглавную букву набирают нарочно; смешанный регистр (иДЕТ) — нет
            if (core != core.ToLowerInvariant() && core != core.ToUpperInvariant()) return null;
            string canon = CanonOf(core);
            // A word already spelt correctly, or not in Canon, gives no change.
            if (canon == null || canon == core) return null;
            // Words in the user's own dictionary keep the case the user typed.
            if (WordProcessor.IsUserWord(core, s)) return null;
            // дубль буквы двигается только у частых слов: «группа» не трогаем
            if (Features.TooCase && core == core.ToLowerInvariant() && DoubledTypoOfFrequent(core.ToLowerInvariant(), cur)) return null;
            // drg после «и» — ошибка раскладки, а не аббревиатура
            if (cur != default(Lang) && !string.IsNullOrEmpty(prevWord))
            {
                // When the same keys read in the other language give a word ranked 1..1500 there,
                // and the previous word is in that language's script, the word is taken as a
                // layout mistake and not an abbreviation.
                Lang z = LayoutConverter.Other(cur);
                int zr = FreqModel.Rank(LayoutConverter.Convert(core.ToLowerInvariant(), cur), z);
                if (zr > 0 && zr <= 1500 && LayoutConverter.ScriptOf(WordProcessor.TrimNonLetters(prevWord)) == z) return null;
            }
            // Example: «(инн),» gives a=1, b=4 and canon «ИНН», so the result is «(ИНН),».
            return new ProcessResult { NewText = word.Substring(0, a) + canon + word.Substring(b), Kind = ChangeKind.Case, Feat = "аббревиатура" };
        }

        /// <summary>Есть ли среди вариантов слово, где одну букву набрали дважды (группа → групаа)</summary>
        private static bool DoubledTypoOfFrequent(string lw, Lang lang)
        {
            // Each pair of equal neighbouring letters is tried by deleting one of them. For «ттн»
            // the probe is «тн», and the method returns true as soon as a probe ranks 1..300 in
            // the given language.
            for (int i = 1; i < lw.Length; i++)
                if (lw[i] == lw[i - 1])
                {
                    int r = FreqModel.Rank(lw.Remove(i, 1), lang);
                    if (r > 0 && r <= 300) return true;
                }
            return false;
        }

        /// <summary>
        /// Mode 0 is idle, 1 waits for the closing quote of a name typed with an opening quote, 2
        /// walks a person's name, and 3 may extend a name that was auto-closed with ». Index is the
        /// name slot (0 surname, 1 first name, 2 patronymic), and Left is how many more words the
        /// current mode may consume.
        /// </summary>
        internal sealed class State { public int Mode; public int Index; public int Left; }

        /// <summary>Что слово типа «Толстой» из Хотфиксов пишется как название компании</summary>
        public static string Resolve(State st, string prev, string prev2, bool adjacent, string typed, ProcessResult r,
            AppSettings s, out string prevFix, out bool dropFix)
        {
            dropFix = false;
            // Only a plain typo fix (no layout switch, not a snippet) that SafeNameTypo does not
            // accept is doubted: the raw typed word may itself be part of a name.
            if (r != null && r.Kind == ChangeKind.Typo && r.SwitchTo == default(Lang) && !r.IsSnippet && !SafeNameTypo(typed, r.NewText))
            {
                // лишняя пробельная буква внутри фамилии — спорный хотфикс
                State t = new State { Mode = st.Mode, Index = st.Index, Left = st.Left };
                bool trialTaken;
                // The trial runs on a copy, so the real state changes only if the raw word was
                // taken. If it was not, its prevFix is overwritten by the second Apply below.
                string trialText = Apply(t, prev, prev2, adjacent, typed, s, out prevFix, out trialTaken);
                if (trialTaken)
                {
                    st.Mode = t.Mode; st.Index = t.Index; st.Left = t.Left;
                    // dropFix tells the caller to discard r, because the typed word was used as a
                    // name part.
                    dropFix = true;
                    return trialText == typed && prevFix == null ? null : trialText;
                }
            }
            // Without a doubtful fix, the fixed text (or the typed word when there is no fix) is
            // what enters the name logic.
            string basis = r != null ? r.NewText : typed;
            bool f;
            string result = Apply(st, prev, prev2, adjacent, basis, s, out prevFix, out f);
            // null means neither the word nor the previous word changes.
            return result == basis && prevFix == null ? null : result;
        }

        /// <summary>Опечатка в части названия компании: просто разные буквы трогать нельзя — лишняя буква разбивает фамилию</summary>
        public static bool SafeNameTypo(string typed, string fix)
        {
            if (!Features.OrgTypo || typed == null || fix == null) return false;
            // Both words are compared without surrounding punctuation, lowercased, with ё folded
            // to е.
            string w = WordProcessor.TrimNonLetters(typed).ToLowerInvariant().Replace('ё', 'е');
            string f = WordProcessor.TrimNonLetters(fix).ToLowerInvariant().Replace('ё', 'е');
            // Only words of seven or more letters with the same first letter qualify, so short
            // surnames are never «fixed».
            if (w.Length < 7 || f.Length < 7 || w == f || w[0] != f[0]) return false;
            if (!w.All(ch => ch >= 'а' && ch <= 'я') || !f.All(ch => ch >= 'а' && ch <= 'я')) return false;
            bool swap = w.Length == f.Length && SpellService.IsTransposition(w, f);
            // A missing letter counts only when the typed word has eight or more letters and
            // deleting one letter of the fix gives it. Example: «девелопмнт» against
            // «девелопмент».
            bool drop = f.Length == w.Length + 1 && w.Length >= 8 && Enumerable.Range(0, f.Length).Any(i => f.Remove(i, 1) == w);
            if (!swap && !drop) return false;
            // The fix is safe only if the typed word is judged invalid Russian and the fix valid.
            return WordProcessor.Validity(w, Lang.Ru) == false && WordProcessor.Validity(f, Lang.Ru) == true;
        }

        /// <summary>Предположение без смены раскладки перед названием компании становится её написанием</summary>
        public static ProcessResult HintToNameFix(string typed, ProcessResult hint)
        {
            // Only a spelling hint in the same layout qualifies; its first variant is the
            // candidate.
            if (hint == null || !hint.IsHint || hint.Hints == null || hint.Hints.Length == 0 || hint.SwitchTo != default(Lang)) return null;
            if (!SafeNameTypo(typed, hint.Hints[0])) return null;
            // The hint becomes a real typo fix, so the name logic can use the corrected spelling.
            return new ProcessResult { NewText = hint.Hints[0], Kind = ChangeKind.Typo };
        }

        /// <summary>prev — это prevWord, word — новое</summary>
        public static string Apply(State st, string prev, string prev2, bool adjacent, string word, AppSettings s, out string prevFix, out bool taken)
        {
            prevFix = null; taken = false;
            // Turning the feature off or an empty word always resets the mode.
            if (!s.OrgNames || string.IsNullOrEmpty(word)) { st.Mode = 0; return null; }
            // Any break between words, such as a new line, ends the current name.
            if (!adjacent) st.Mode = 0;

            if (st.Mode == 1)
            {
                // Inside an open quote, each word spends one of the six allowed words and is
                // always taken, even when unchanged.
                st.Left--;
                taken = true;
                string close = CloseQuote(word);
                // The quote state ends when this word closes the quote, the budget runs out, or
                // the word ends a sentence.
                if (close != null || st.Left <= 0 || EndsSentence(word)) st.Mode = 0;
                return close;
            }
            if (st.Mode == 3)
            {
                st.Left--;
                // The word is appended to the previous name by moving its closing »: prev «Вектор»
                // and word «групп» give prevFix «Вектор» without » and «Групп».
                string ext = ExtendName(prev, word, s);
                if (ext == null) { st.Mode = 0; return null; }
                taken = true;
                prevFix = prev.Substring(0, prev.Length - 1);
                // Left starts at 2, so at most two words are added. Trailing punctuation after »
                // also stops extension, because » is then not the last character.
                if (st.Left <= 0 || ext[ext.Length - 1] != '»') st.Mode = 0;
                return ext;
            }
            if (st.Mode == 2)
            {
                bool more;
                string w = PersonWord(word, st.Index, s, out more);
                // A name word that already has a capital still counts as taken, so other fixes
                // leave it alone.
                taken = w != null || more || LooksNamePart(word);
                st.Index++;
                // Person mode ends after the patronymic (Index goes past 2) or at the first word
                // that does not expect another name part.
                if (!more || st.Index > 2) st.Mode = 0;
                return w;
            }

            if (!adjacent || string.IsNullOrEmpty(prev)) return null;
            int pa, pb;
            string pCore = Core(prev, out pa, out pb);
            // The legal form must stand alone, with no quotes or punctuation around it; «ООО,»
            // starts nothing.
            if (pCore == null || pa != 0 || pb != prev.Length) return null;
            string lw = pCore.ToLowerInvariant();

            if (QuoteSet.Contains(lw))
            {
                // soft is set when the ambiguous «ооо» or «оо» was not typed in capitals.
                // QuoteName then refuses common lowercase words after it.
                bool soft = AloneAmbiguous.Contains(lw) && pCore != Canon[lw];
                string q = QuoteName(word, s, soft, st);
                if (q == null) return null;
                taken = true;
                // The legal form itself is fixed only when a name was accepted: «ооо вектор»
                // becomes «ООО «Вектор»».
                if (pCore != Canon[lw]) prevFix = Canon[lw];
                return q;
            }
            bool person = PersonSet.Contains(lw);
            // The two-word form needs «индивидуальн…» right before «предпринимател…», with no
            // trailing punctuation on it.
            if (!person && lw.StartsWith("предпринимател") && !string.IsNullOrEmpty(prev2))
            {
                int pa2, pb2;
                string p2 = Core(prev2, out pa2, out pb2);
                person = p2 != null && pb2 == prev2.Length && p2.ToLowerInvariant().StartsWith("индивидуальн");
            }
            if (person)
            {
                bool more;
                string w = PersonWord(word, 0, s, out more);
                taken = w != null || more || LooksNamePart(word);
                // A surname with no trailing punctuation leads on to the first name at slot 1.
                if (more) { st.Mode = 2; st.Index = 1; }
                return w;
            }
            return null;
        }

        /// <summary>word может начинаться с кавычки</summary>
        private static string QuoteName(string word, AppSettings s, bool soft, State st)
        {
            // A straight quote, apostrophe, „, “ or « all count as an opening quote; the result
            // always uses «.
            bool open = word[0] == '"' || word[0] == '«' || word[0] == '„' || word[0] == '“' || word[0] == '\'';
            string body = open ? word.Substring(1) : word;
            if (body.Length == 0) return null;
            int tail = body.Length;
            while (tail > 0 && ".,!?:;…»\"')”".IndexOf(body[tail - 1]) >= 0) tail--;
            string core = body.Substring(0, tail), after = body.Substring(tail);
            // A name must start with a letter and may hold digits, hyphens, dots and &, as in
            // «Альфа-2» or «M&M».
            if (core.Length == 0 || !char.IsLetter(core[0]) || !core.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '&')) return null;
            if (!open)
            {
                // без открывающей кавычки берём только то, что похоже на имя
                if (!core.All(ch => char.IsLetter(ch) || ch == '-')) return null;
                string lwc = core.ToLowerInvariant();
                if (StopWords.Contains(lwc) || LooksLikeVerb(lwc)) return null;
                if (WordProcessor.IsUserWord(core, s) && char.IsLower(core[0])) return null;
                // With a soft form, a lowercase word ranked 1..2000 is an ordinary word, not a
                // name.
                if (soft && char.IsLower(core[0]) && Rank(lwc) > 0 && Rank(lwc) <= 2000) return null;
            }
            // Only the first letter is raised, so «вЕКТОР» becomes «ВЕКТОР».
            string word2 = char.ToUpper(core[0]) + core.Substring(1);
            if (open)
            {
                // за закрывающей кавычкой может стоять знак препинания: ООО «Вектор».»
                bool closed = after.IndexOfAny(new[] { '"', '»', '”', '\'' }) >= 0;
                string fixedAfter = closed ? ReplaceCloseQuote(after) : after;
                // Without a closing quote, up to six more words may be read while waiting for it.
                if (!closed) { st.Mode = 1; st.Left = 6; }
                return "«" + word2 + fixedAfter;
            }
            // Without an opening quote, the name is closed right away: «вектор,» becomes «Вектор»,
            // and mode stays idle. A bare «вектор» gives «Вектор» and mode 3, so a following name
            // word can be drawn inside.
            if (after.Length == 0) { st.Mode = 3; st.Left = 2; }
            return "«" + word2 + "»" + after;
        }

        /// <summary>Второе слово названия в кавычках: «Комплект аренды» — слово после Комплект: Аренда»</summary>
        private static string ExtendName(string prev, string word, AppSettings s)
        {
            // Works only while the previous word still ends with the » added by QuoteName or a
            // previous extension.
            if (string.IsNullOrEmpty(prev) || prev[prev.Length - 1] != '»') return null;
            int tail = word.Length;
            while (tail > 0 && ".,!?:;…»\"')”".IndexOf(word[tail - 1]) >= 0) tail--;
            string core = word.Substring(0, tail), after = word.Substring(tail);
            if (core.Length < 2 || !core.All(ch => char.IsLetter(ch) || ch == '-')) return null;
            string lw = core.ToLowerInvariant();
            if (StopWords.Contains(lw) || IsKnown(lw) || LooksLikeVerb(lw)) return null;
            // A word counts as part of a name if it is listed in NameWords, or has six or more
            // letters and ends with a stem such as «строй» or «инвест».
            bool name = NameWords.Contains(lw) || (lw.Length >= 6 && NameStems.Any(x => lw.EndsWith(x)));
            // A capitalised word (rest lowercase) or an all-caps word is also taken, for instance
            // «Вектор Альфа».
            bool caps = char.IsUpper(core[0]) && (core.Skip(1).All(char.IsLower) || core.All(char.IsUpper));
            if (!name && !caps) return null;
            return char.ToUpper(core[0]) + core.Substring(1) + "»" + after;
        }

        /// <summary>Слово, по которому видно конец названия: было «Вектор.,» — стало «Вектор».»</summary>
        private static string CloseQuote(string word)
        {
            int tail = word.Length;
            while (tail > 0 && ".,!?:;…»\"')”".IndexOf(word[tail - 1]) >= 0) tail--;
            string after = word.Substring(tail);
            // Only a straight quote, curly ” or apostrophe ends the name; a word made only of
            // punctuation is not changed. Example: «плюс".» becomes «плюс».»
            if (tail == 0 || after.IndexOfAny(new[] { '"', '”', '\'' }) < 0) return null;
            return word.Substring(0, tail) + ReplaceCloseQuote(after);
        }

        private static string ReplaceCloseQuote(string tail)
        {
            // Only the first closing quote is replaced; a tail without one is returned unchanged.
            int i = tail.IndexOfAny(new[] { '"', '”', '\'' });
            return i >= 0 ? tail.Substring(0, i) + "»" + tail.Substring(i + 1) : tail;
        }

        private static string PersonWord(string word, int index, AppSettings s, out bool more)
        {
            more = false;
            Match m = Initials.Match(word);
            // Initials are recognised only after the surname. A single initial with no punctuation
            // after its dot, such as «в.», expects another initial. «в.п.» is the last part.
            if (m.Success && index >= 1)
            {
                // инициалы пишутся заглавными: С. Толстой. ИП Соболев п.В.
                more = m.Groups[2].Value.Length == 0 && m.Groups[3].Value.Length == 0;
                string up = word.ToUpperInvariant();
                // An initial already in capitals gives null, so the caller sees no change.
                return up == word ? null : up;
            }
            int a, b;
            string core = Core(word, out a, out b);
            // A word starting with a quote or bracket, or holding digits, is not a name part; more
            // stays false, which ends person mode.
            if (core == null || a != 0 || core.Length < 2 || !core.All(ch => char.IsLetter(ch) || ch == '-')) return null;
            string after = word.Substring(b);
            // Trailing punctuation such as a comma ends the name after this word.
            bool clean = after.Length == 0;
            string lw = core.ToLowerInvariant();
            if (StopWords.Contains(lw) || IsKnown(lw)) return null;
            bool caps = char.IsUpper(core[0]);
            bool ok;
            if (index == 0)
            {
                bool sur = SurnameEnds.Any(x => lw.Length > x.Length + 1 && lw.EndsWith(x));
                // A surname is accepted if it is capitalised, or if it is not a verb form and
                // either has a surname ending or ranks as rare (unranked or beyond 3000). Example:
                // «иванов» matches «ов» and becomes «Иванов».
                ok = caps || (!LooksLikeVerb(lw) && (sur || Rank(lw) == 0 || Rank(lw) > 3000));
            }
            else if (index == 1) ok = caps || FirstNames.Contains(lw) ||
                    (WordProcessor.Validity(lw, Lang.Ru) == false && WordProcessor.Validity(char.ToUpper(core[0]) + core.Substring(1), Lang.Ru) == true);
            else ok = caps || PatronymicEnds.Any(x => lw.Length > x.Length + 2 && lw.EndsWith(x));
            if (!ok) return null;
            // more is set before the early returns, so a correct capitalised word still lets the
            // name go on.
            more = clean;
            if (caps) return null; // уже пишется с заглавной
            // A surname in the user's own dictionary stays lowercase and ends person mode.
            if (WordProcessor.IsUserWord(core, s)) { more = false; return null; } // свое слово, обычная фамилия
            return char.ToUpper(core[0]) + core.Substring(1) + after;
        }

        /// <summary>Имя, отчество с заглавной без предпринимательской формы — уже установившийся порядок слов</summary>
        private static bool LooksNamePart(string word)
        {
            int a, b;
            string c = Core(word, out a, out b);
            // Example: «Иван» and «Анна-Мария» pass; «ИВАН» and «(Иван» do not.
            return c != null && a == 0 && c.Length >= 2 && char.IsUpper(c[0]) && c.Skip(1).All(ch => char.IsLower(ch) || ch == '-');
        }

        /// <summary>«договор аренды», «банк дает» — слова, после которых не стоит фамилия и название компании</summary>
        private static bool LooksLikeVerb(string lw)
        {
            // Example: «работает» ends with «ает» and has at least five letters, so it is a verb.
            if (lw.Length >= 5 && VerbEnds.Any(x => lw.EndsWith(x))) return true;
            return lw.Length >= 7 && PastEnds.Any(x => lw.EndsWith(x));
        }

        /// <summary>Частота по лучшему словарю: частотность не зависит от языка</summary>
        private static int Rank(string lw) { return FreqModel.Rank(lw, Lang.Ru); }

        /// <summary>
        /// Strips leading «"'(„“[ and trailing punctuation, closing quotes and ]. Example:
        /// «(Вектор»,» gives a=1, b=7, «Вектор». Returns null when nothing is left.
        /// </summary>
        private static string Core(string word, out int a, out int b)
        {
            a = 0; b = word.Length;
            while (a < b && "«\"'(„“[".IndexOf(word[a]) >= 0) a++;
            while (b > a && ".,!?:;…»\"')”]".IndexOf(word[b - 1]) >= 0) b--;
            return b > a ? word.Substring(a, b - a) : null;
        }

        private static bool EndsSentence(string word)
        {
            // Closing quotes and brackets are trimmed first, so «Вектор».» and «конец!)» both end
            // a sentence.
            string t = word.TrimEnd('»', '"', '\'', ')', '”');
            return t.Length > 0 && ".!?…".IndexOf(t[t.Length - 1]) >= 0;
        }
    }
}
