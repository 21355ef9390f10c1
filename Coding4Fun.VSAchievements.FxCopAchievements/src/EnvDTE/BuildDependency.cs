/*
 * Embedded COM interop view of one EnvDTE build dependency, exposing only the project it refers
 * to.
 */
namespace EnvDTE
{
    using System;
    using System.Runtime.InteropServices;
    [TypeIdentifier, Guid("9C5CEAAC-062F-4434-A2ED-78AB4D6134FE")]
    [ComImport]
    public interface BuildDependency
    {
        void _VtblGap1_2();

        Project Project { [DispId(3)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
