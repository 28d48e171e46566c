using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("Embedded.Tests.WpfMetadata", "Embedded.Tests")]

namespace Embedded.Tests
{
    /// <summary>
    /// Test stand-in for WPF's PresentationFramework. The linked sources name WPF types: App and
    /// ucDownloadPort derive from Application and UserControl, which test discovery loads, and the
    /// FirmwareFile reader calls MessageBox in a catch block, which the JIT resolves. Before
    /// discovery this framework emits an assembly with just those types, empty; no WPF code is
    /// loaded or run in a test.
    /// </summary>
    public class WpfMetadata : XunitTestFramework
    {
        public WpfMetadata(IMessageSink messageSink) : base(messageSink)
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "PresentationFramework" ? context.LoadFromAssemblyPath(Emit(name)) : null;
        }

        static string Emit(AssemblyName name)
        {
            var asm = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
            ModuleBuilder module = asm.DefineDynamicModule(name.Name);
            EnumBuilder result = module.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int));
            TypeBuilder box = module.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            ILGenerator il = box.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, result, new[] { typeof(string) }).GetILGenerator();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            result.CreateType();
            box.CreateType();
            module.DefineType("System.Windows.Application", TypeAttributes.Public).CreateType();
            module.DefineType("System.Windows.Controls.UserControl", TypeAttributes.Public).CreateType();
            string file = Path.Combine(Path.GetTempPath(), $"{name.Name}-{Guid.NewGuid():N}.dll");
            asm.Save(file);
            return file;
        }
    }
}
