/*
 * Embedded COM interop view of EnvDTE solution build settings, exposing only BuildDependencies,
 * which follows three reserved vtable slots.
 */
namespace EnvDTE
{
    using System;
    using System.Runtime.InteropServices;
    [Guid("A3C1C40C-9218-4D4C-9DAA-075F64F6922C"), TypeIdentifier]
    [ComImport]
    public interface SolutionBuild
    {
        void _VtblGap1_3();

        BuildDependencies BuildDependencies { [DispId(4)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
