namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// .NET Framework 4.8 lacks this attribute. The C# compiler matches it by full name, so a local
    /// declaration is enough.
    /// </summary>
    [global::System.AttributeUsage(global::System.AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ModuleInitializerAttribute : global::System.Attribute
    {
        public ModuleInitializerAttribute()
        {
        }
    }
}
