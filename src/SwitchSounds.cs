using System;
using System.IO;
using System.Media;

namespace KeyReverse
{
    /// <summary>
    /// Звук автоматической смены раскладки: шесть оформлений (AppSettings.SoundTheme), WAV собирается в памяти.
    /// Только SoundPlayer.Play: PlaySync без звукового устройства зависает.
    /// </summary>
    internal static class SwitchSounds
    {
        public static readonly string[] Names = { "Щелчок", "Капля", "Два тона", "Колокольчик", "Мягкий", "Пузырь" };

        // Тоны оформления: частота (Гц; 0 — шум), длительность (мс)
        static readonly int[][] Themes =
        {
            new[] { 0, 12 },
            new[] { 1400, 60 },
            new[] { 880, 60, 1320, 70 },
            new[] { 2093, 220 },
            new[] { 440, 120 },
            new[] { 600, 40, 900, 40 },
        };

        static readonly byte[][] Wavs = new byte[Themes.Length][];
        static SoundPlayer _player;     // живёт, пока звучит

        /// <summary>После автоматической смены раскладки — если звук включён в настройках.</summary>
        public static void Play(AppSettings s)
        {
            if (s != null && s.SoundOnSwitch) Preview(s.SoundTheme);
        }

        /// <summary>Кнопка «Прослушать» и Play: играет оформление сразу, не ждёт конца.</summary>
        public static void Preview(int theme)
        {
            try
            {
                theme = Math.Max(0, Math.Min(Themes.Length - 1, theme));
                if (Wavs[theme] == null) Wavs[theme] = Wav(Themes[theme]);
                _player?.Dispose();
                _player = new SoundPlayer(new MemoryStream(Wavs[theme]));
                _player.Play();
            }
            catch { /* нет звука — не беда */ }
        }

        // 16-бит моно 22050 Гц; у каждого тона короткая атака и затухание
        static byte[] Wav(int[] tones)
        {
            const int rate = 22050;
            var rnd = new Random(7);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int n = 0;
            for (int i = 1; i < tones.Length; i += 2) n += rate * tones[i] / 1000;
            w.Write(0x46464952); w.Write(36 + n * 2); w.Write(0x45564157);           // RIFF, WAVE
            w.Write(0x20746d66); w.Write(16); w.Write((short)1); w.Write((short)1);  // fmt, PCM, моно
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(0x61746164); w.Write(n * 2);                                     // data
            for (int i = 0; i < tones.Length; i += 2)
            {
                int len = rate * tones[i + 1] / 1000;
                for (int k = 0; k < len; k++)
                {
                    double t = (double)k / rate, env = Math.Min(1, k / (rate * 0.003)) * Math.Exp(-5.0 * k / len);
                    double v = tones[i] == 0 ? rnd.NextDouble() * 2 - 1 : Math.Sin(2 * Math.PI * tones[i] * t);
                    w.Write((short)(v * env * 9000));
                }
            }
            w.Flush();
            return ms.ToArray();
        }
    }
}
