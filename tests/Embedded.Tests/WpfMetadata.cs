using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Embedded.Tests
{
    /// <summary>
    /// Test stand-in for WPF's PresentationFramework: the linked FirmwareFile reader names
    /// System.Windows.MessageBox in a catch block, so the JIT must resolve that type to compile
    /// the reader. This emits an assembly with just that type; no WPF is loaded in a test.
    /// </summary>
    static class WpfMetadata
    {
        [ModuleInitializer]
        internal static void Init()
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                name.Name == "PresentationFramework" ? context.LoadFromAssemblyPath(Emit(name)) : null;
        }

        static string Emit(AssemblyName name)
        {
            var asm = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
            ModuleBuilder module = asm.DefineDynamicModule(name.Name);
            EnumBuilder result = module.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int));
            result.DefineLiteral("None", 0);
            TypeBuilder box = module.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            MethodBuilder show = box.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, result, new[] { typeof(string) });
            ILGenerator il = show.GetILGenerator();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            result.CreateType();
            box.CreateType();
            string file = Path.Combine(Path.GetTempPath(), $"{name.Name}-{Guid.NewGuid():N}.dll");
            asm.Save(file);
            return file;
        }
    }
}
