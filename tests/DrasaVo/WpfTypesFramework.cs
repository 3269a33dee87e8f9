using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("Tests.DrasaVo.WpfTypesFramework", "Tests")]

namespace Tests.DrasaVo
{
    /// <summary>
    /// xunit's test framework, made before any test is discovered or run: it answers Mono's
    /// look-ups of PresentationFramework (WPF, absent here) with an assembly made in this process
    /// that holds only the WPF types that the interface's classes under test name in signatures:
    /// FrameworkElement (IOverlayLayer's overloads) and the three enums of MessageBox
    /// (InstallTapIpcMessageHandler's message box after a failed install, a call of user32 that Mono
    /// does not have). Mono compiles no method and lays out no class that names a type it cannot
    /// load, and does not retry a reference it once failed to load; code that uses any other WPF
    /// type fails as before.
    /// </summary>
    public sealed class WpfTypesFramework : XunitTestFramework
    {
        private const string PresentationFrameworkName = "PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35";

        public static readonly Lazy<Assembly> PresentationFramework = new Lazy<Assembly>(() =>
        {
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(PresentationFrameworkName), AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule("PresentationFramework");
            module.DefineType("System.Windows.FrameworkElement", TypeAttributes.Public).CreateType();
            foreach (var name in new[] { "MessageBoxButton", "MessageBoxImage", "MessageBoxResult" })
                module.DefineEnum("System.Windows." + name, TypeAttributes.Public, typeof(int)).CreateType();
            return assembly;
        });

        public WpfTypesFramework(IMessageSink messageSink) : base(messageSink)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => args.Name == PresentationFrameworkName ? PresentationFramework.Value : null;
        }
    }
}
