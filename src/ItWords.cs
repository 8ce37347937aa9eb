using System;
using System.Collections.Generic;
using System.Linq;

namespace KeyReverse
{
    /// <summary>
    /// IT-слова и названия сервисов: их не превращают в обычные слова, а названия пишут с нужными
    /// заглавными («GitHub», «WhatsApp»). Список на язык; сравнение без регистра и без «ё».
    /// Не зовёт FreqModel, SpellService и WordProcessor: они сами спрашивают этот список.
    /// </summary>
    internal static class ItWords
    {
        private static readonly string[] En =
        {
            "KeyReverse", "GitHub", "GitLab", "Bitbucket", "WhatsApp", "Telegram", "Viber", "Skype",
            "Discord", "YouTube", "TikTok", "Instagram", "Facebook", "LinkedIn", "Twitter", "Reddit", "Google", "Gmail",
            "Yandex", "Microsoft", "Linux", "Ubuntu", "Debian", "macOS", "iPhone", "iPad", "iOS", "Android",
            "ChatGPT", "OpenAI", "GPT", "Gigachat", "Deepseek", "Qwen", "Claude", "Midjourney",
            "Perplexity", "JavaScript", "TypeScript", "Python", "Kotlin", "Golang", "PHP",
            "SQL", "MySQL", "PostgreSQL", "SQLite", "MongoDB", "Redis", "Docker", "Kubernetes", "Nginx",
            "Jenkins", "Jira", "Confluence", "Trello", "Figma", "Photoshop", "PowerPoint",
            "OneDrive", "Dropbox", "VSCode", "IntelliJ", "PyCharm", "WebStorm", "Xcode", "npm", "Node.js",
            "jQuery", "Django", "Laravel", "DevOps", "API", "URL", "HTML", "CSS", "JSON", "XML",
            "YAML", "HTTP", "HTTPS", "PDF", "USB", "Wi-Fi", "Bluetooth", "backend", "frontend", "fullstack", "deploy", "commit",
            "merge", "rebase", "refactoring", "repository", "pull", "push", "branch", "debug", "debugger", "framework", "runtime",
            "middleware", "microservice", "serverless", "localhost", "login", "logout", "email", "online", "offline", "startup",
            "dashboard", "workflow", "prompt", "chatbot", "blockchain", "bitcoin", "atomicity", "idempotent", "async", "await",
            "endpoint", "webhook", "token", "plugin", "browser", "Firefox", "Wildberries",
            "Avito", "Tinkoff", "gosuslugi", "Bitrix", "Mail.ru", "Rutube",
        };

        private static readonly string[] Ru =
        {
            "коммит", "коммитить", "закоммитить", "промпт", "промт", "промпты", "деплой", "задеплоить", "бэкенд", "бекенд",
            "фронтенд", "фронт", "бэк", "фулстек", "фреймворк", "репозиторий", "репа", "мердж", "смержить", "ребейз", "пуш",
            "запушить", "пулл", "бранч", "ветка", "дебаг", "отладчик", "рефакторинг", "баг", "багфикс", "фича", "фичи",
            "релиз", "билд", "сборка", "тестировщик", "тимлид", "девопс", "скрам", "спринт", "бэклог", "таскер", "таска",
            "тикет", "апишка", "эндпоинт", "вебхук", "токен", "плагин", "браузер", "логин", "логиниться", "разлогиниться",
            "аккаунт", "юзер", "юзать", "гуглить", "загуглить", "погуглить", "скриншот", "скрин", "стартап", "дашборд",
            "чат-бот", "чатбот", "нейросеть", "нейронка", "датасет", "блокчейн", "биткоин", "криптовалюта", "смартфон",
            "гаджет", "девайс", "апдейт", "апгрейд", "лайк", "лайкнуть", "репост", "сторис", "хештег", "вайфай", "телеграм",
            "ватсап", "вотсап", "ютуб", "гитхаб", "гигачат", "дипсик", "яндекс", "госуслуги", "вайбер", "инстаграм", "тикток",
            "кофе", "онлайн", "офлайн", "оффлайн", "хостинг", "сервер", "админ", "админка", "кэш", "кеш", "лог", "логи",
            "сервисы", "сервисов", "трей", "трее",
        };

        private static readonly HashSet<string> EnSet = new HashSet<string>(En.Select(Fold), StringComparer.Ordinal);
        private static readonly HashSet<string> RuSet = new HashSet<string>(Ru.Select(Fold), StringComparer.Ordinal);
        private static readonly Dictionary<string, string> Canon = En.Concat(Ru).Where(w => w.Any(char.IsUpper))
            .GroupBy(Fold).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        private static string Fold(string w) { return w.ToLowerInvariant().Replace('ё', 'е'); }

        public static bool Is(string word, Lang lang)
        {
            if (!Features.ItList || string.IsNullOrEmpty(word)) return false;
            return (lang == Lang.Ru ? RuSet : lang == Lang.En ? EnSet : null)?.Contains(Fold(word)) == true;
        }

        /// <summary>Слова списка строчными, «ё» как «е».</summary>
        public static IEnumerable<string> Words(Lang lang)
        {
            return lang == Lang.Ru ? RuSet : lang == Lang.En ? EnSet : Enumerable.Empty<string>();
        }

        /// <summary>Написание названия с его заглавными («GitHub»); null, если слово не из списка или пишется строчными.</summary>
        public static string CanonOf(string word, Lang lang)
        {
            string c;
            return Is(word, lang) && Canon.TryGetValue(Fold(word), out c) ? c : null;
        }
    }
}
