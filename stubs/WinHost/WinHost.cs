// Stand-in for Windows' list of installed keyboard layouts, which Mono cannot give (it lists one invariant entry
// with handle 0): fills Mono's InputLanguage list with en-US (HKL 0x04090409) and ru-RU (0x04190419), then runs
// KeyReverse.exe's Main with the same arguments. Built on non-Windows only.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace KeyReverse
{
    internal static class WinHost
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Mono's private static InputLanguage.all and its internal constructors
            const BindingFlags inst = BindingFlags.NonPublic | BindingFlags.Instance;
            var ctor = typeof(InputLanguage).GetConstructor(inst, null, new[] { typeof(IntPtr), typeof(CultureInfo), typeof(string) }, null);
            var langs = new[]
            {
                (InputLanguage)ctor.Invoke(new object[] { (IntPtr)0x04090409, new CultureInfo("en-US"), "US" }),
                (InputLanguage)ctor.Invoke(new object[] { (IntPtr)0x04190419, new CultureInfo("ru-RU"), "Russian" }),
            };
            object all = Activator.CreateInstance(typeof(InputLanguageCollection), inst, null, new object[] { langs }, null);
            typeof(InputLanguage).GetField("all", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, all);

            MethodInfo main = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyReverse.exe")).EntryPoint;
            try
            {
                return (int)main.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
