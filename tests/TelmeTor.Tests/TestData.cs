using System;
using System.IO;
using System.Runtime.CompilerServices;

// The tests share one data folder and the program's static state (the account, the theme, the language).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace TelmeTor.Tests
{
    /// <summary>
    /// Keeps every test off the real data folder: the stores write under LocalApplicationData,
    /// which Mono takes from XDG_DATA_HOME, so it points at a fresh temp folder before any store loads.
    /// </summary>
    internal static class TestData
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "telmetor-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Isolate()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
