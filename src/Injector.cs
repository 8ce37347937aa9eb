using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace KeyReverse
{
    /// <summary>
    /// Ввод от имени программы: стирание, текст, клавиши. Одна пачка — одна правка: в реальном режиме
    /// SendInput, в симуляции — в поле Sim.Field. Ловушка пропускает весь программный ввод, свой и чужой.
    /// </summary>
    internal static class Injector
    {
        private static DateTime _lastSent = DateTime.MinValue;
        private static int _sending;

        /// <summary>Обещана проверка поля после правки (не осталась ли первая буква старого слова).</summary>
        public static bool StrayPending { get; set; }

        /// <summary>Ничего не отправляется и последняя пачка ушла не меньше ms назад.</summary>
        public static bool SettledFor(int ms)
        {
            return _sending == 0 && (DateTime.UtcNow - _lastSent).TotalMilliseconds >= ms;
        }

        public static void Reset() { StrayPending = false; }

        public static void Send(List<Native.INPUT> batch)
        {
            if (batch.Count == 0) return;
            _sending++;
            try
            {
                if (Sim.On) { Sim.Field.Apply(batch); return; }
                var arr = batch.ToArray();
                uint n = Native.SendInput((uint)arr.Length, arr, Marshal.SizeOf(typeof(Native.INPUT)));
                // окно, запущенное от имени администратора, ввод не принимает
                if (n != arr.Length) Diag.Write("ввод: отправлено " + n + " из " + arr.Length + " событий");
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
            finally { _sending--; _lastSent = DateTime.UtcNow; }
        }

        public static void Key(List<Native.INPUT> b, int vk, bool up)
        {
            uint f = up ? Native.KEYEVENTF_KEYUP : 0;
            // стрелки, Home, End, Delete — расширенные клавиши
            if (vk >= 0x21 && vk <= 0x2E) f |= Native.KEYEVENTF_EXTENDEDKEY;
            b.Add(Make((ushort)vk, 0, f));
        }

        public static void Tap(List<Native.INPUT> b, int vk) { Key(b, vk, false); Key(b, vk, true); }

        public static void Backspaces(List<Native.INPUT> b, int n) { for (int i = 0; i < n; i++) Tap(b, 0x08); }

        // Текст — символами Unicode; перевод строки — клавишей Enter (символ LF многие окна не берут).
        public static void Text(List<Native.INPUT> b, string s)
        {
            foreach (char ch in (s ?? "").Replace("\r\n", "\n"))
            {
                if (ch == '\r') continue;
                if (ch == '\n') { Tap(b, 0x0D); continue; }
                b.Add(Make(0, ch, Native.KEYEVENTF_UNICODE));
                b.Add(Make(0, ch, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP));
            }
        }

        private static Native.INPUT Make(ushort vk, ushort scan, uint flags)
        {
            var i = new Native.INPUT { type = Native.INPUT_KEYBOARD };
            if (vk != 0 && scan == 0) try { scan = (ushort)Native.MapVirtualKey(vk, 0); } catch { }
            i.U.ki = new Native.KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags };
            return i;
        }
    }
}
