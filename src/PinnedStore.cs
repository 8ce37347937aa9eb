using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    internal sealed class PinnedItem
    {
        public string Text { get; set; }
        public string Tag { get; set; }                    // группа, если нет — null
        public PinnedItem Copy() { return new PinnedItem { Text = Text, Tag = Tag }; }
    }

    /// <summary>
    /// Закрепилка: фразы, которые нужно держать под рукой — подпись, адрес,
    /// несколько стандартных ответов. Хранится зашифрованной в отдельном файле, не в настройках.
    /// </summary>
    internal static class PinnedStore
    {
        /// <summary>
        /// The cap applies on load, on Toggle and on Replace.
        /// </summary>
        public const int MaxItems = 60;

        static List<PinnedItem> _items;

        static string FilePath
        {
            get { return Path.Combine(SettingsStore.DataDir, "pinned.dat"); }
        }

        // одно правило сравнения — иначе закреплённое и то же из истории не сходятся по хвостовому переносу
        public static string Norm(string text)
        {
            // A null text becomes empty. CRLF becomes LF before trimming, so an entry saved with a
            // trailing newline matches the same text from history.
            return (text ?? "").Replace("\r\n", "\n").Trim();
        }

        public static List<PinnedItem> Items
        {
            get
            {
                // The list loads lazily on first access, and every mutator goes through Items, so
                // a load always comes before a change.
                if (_items == null) Load();
                return _items;
            }
        }

        static void Load()
        {
            _items = new List<PinnedItem>();
            try
            {
                if (!File.Exists(FilePath)) return;
                // The encrypted payload is kept as ASCII text on disk; Save writes it with the
                // same encoding.
                string payload = Secure.Unprotect(File.ReadAllText(FilePath, System.Text.Encoding.ASCII));
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                try
                {
                    List<PinnedItem> list = json.Deserialize<List<PinnedItem>>(payload);
                    if (list != null)
                        _items = list.Where(x => x != null && !string.IsNullOrEmpty(x.Text))
                                     .Take(MaxItems).ToList();
                }
                catch
                {
                    // формат до тегов — обычный список строк
                    List<string> old = json.Deserialize<List<string>>(payload);
                    if (old != null)
                        _items = old.Where(x => !string.IsNullOrEmpty(x))
                                    .Select(x => new PinnedItem { Text = x })
                                    .Take(MaxItems).ToList();
                }
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        public static void Save()
        {
            try
            {
                string payload = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Items);
                // в открытом виде не храню — шифрую, как прочие данные
                File.WriteAllText(FilePath, Secure.Protect(payload), System.Text.Encoding.ASCII);
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        public static int IndexOf(string text)
        {
            string n = Norm(text);
            // The first match wins; Replace is the only path that removes duplicates.
            return Items.FindIndex(x => Norm(x.Text) == n);
        }

        public static bool IsPinned(string text)
        {
            return IndexOf(text) >= 0;
        }

        /// <summary>Закрепить / открепить. Возвращает: теперь закреплено?</summary>
        public static bool Toggle(string text)
        {
            int i = IndexOf(text);
            if (i >= 0)
            {
                Items.RemoveAt(i);
                Save();
                return false;
            }
            Items.Add(new PinnedItem { Text = Norm(text) });
            // At the cap, the oldest entry (index 0) is dropped to make room for the new one.
            if (Items.Count > MaxItems) Items.RemoveAt(0);
            Save();
            return true;
        }

        /// <summary>Перенести запись вверх (-1) или вниз (+1).</summary>
        public static bool Move(string text, int delta)
        {
            int i = IndexOf(text), j = i + delta;
            // A text that is not pinned, or a move past either end, changes nothing and returns
            // false.
            if (i < 0 || j < 0 || j >= Items.Count) return false;
            PinnedItem t = Items[i];
            Items[i] = Items[j];
            Items[j] = t;
            Save();
            return true;
        }

        /// <summary>Дать фразе группу (пусто — без неё).</summary>
        public static void SetTag(string text, string tag)
        {
            int i = IndexOf(text);
            if (i < 0) return;
            Items[i].Tag = string.IsNullOrWhiteSpace(tag) ? null : tag.Trim();
            Save();
        }

        /// <summary>Все группы, встречающиеся в закрепилке.</summary>
        public static List<string> Tags()
        {
            return Items.Select(x => x.Tag).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        }

        public static void Replace(IEnumerable<PinnedItem> newItems)
        {
            // пустые и повторы отбрасываю
            var list = new List<PinnedItem>();
            foreach (PinnedItem x in newItems)
            {
                if (x == null || string.IsNullOrWhiteSpace(x.Text)) continue;
                string n = Norm(x.Text);
                // Checking duplicates against the whole kept list is quadratic, which stays small
                // under the 60-item cap.
                if (list.Any(y => Norm(y.Text) == n)) continue;
                list.Add(new PinnedItem { Text = n, Tag = string.IsNullOrWhiteSpace(x.Tag) ? null : x.Tag.Trim() });
                if (list.Count >= MaxItems) break;
            }
            _items = list;
            Save();
        }
    }
}
