using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace KeyReverse
{
    /// <summary>
    /// История буфера обмена (TrayApp.Clips): новые сверху, без повторов (сравнение — PinnedStore.Norm),
    /// не длиннее ClipboardMax. На диске — зашифрованный JSON, как у закреплённого, и только если ClipboardPersist.
    /// </summary>
    internal sealed class ClipHistory
    {
        private readonly List<ClipItem> _items = new List<ClipItem>();
        private readonly object _lock = new object();

        private static string FilePath { get { return Path.Combine(SettingsStore.DataDir, "clips.dat"); } }

        public ClipHistory()
        {
            if (!SettingsStore.Current.ClipboardPersist) return;
            try
            {
                if (!File.Exists(FilePath)) return;
                string payload = Secure.Unprotect(File.ReadAllText(FilePath, System.Text.Encoding.ASCII));
                var list = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<ClipItem>>(payload);
                // JavaScriptSerializer отдаёт время в UTC — для показа нужно местное
                if (list != null)
                    _items.AddRange(list.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text))
                                        .Select(x => new ClipItem { Text = x.Text, Time = x.Time.ToLocalTime() }));
                Trim();
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        /// <summary>Копия списка: окно настроек перебирает её, пока буфер пополняется.</summary>
        public List<ClipItem> Items { get { lock (_lock) return _items.ToList(); } }

        // Новое — наверх; такой же текст, что уже был, переезжает наверх, а не повторяется.
        public void Push(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            lock (_lock)
            {
                RemoveLocked(text);
                _items.Insert(0, new ClipItem { Text = text, Time = DateTime.Now });
            }
            Trim();
        }

        public void Remove(string text)
        {
            lock (_lock) RemoveLocked(text);
            SaveNow();
        }

        // Закреплённое живёт в PinnedStore и остаётся.
        public void Clear()
        {
            lock (_lock) _items.Clear();
            SaveNow();
        }

        public void Trim()
        {
            int max = Math.Max(0, SettingsStore.Current.ClipboardMax);
            lock (_lock) if (_items.Count > max) _items.RemoveRange(max, _items.Count - max);
        }

        public void SaveNow()
        {
            try
            {
                if (!SettingsStore.Current.ClipboardPersist) { File.Delete(FilePath); return; }
                string payload = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Items);
                File.WriteAllText(FilePath, Secure.Protect(payload), System.Text.Encoding.ASCII);
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        private void RemoveLocked(string text)
        {
            string n = PinnedStore.Norm(text);
            _items.RemoveAll(x => PinnedStore.Norm(x.Text) == n);
        }
    }
}
