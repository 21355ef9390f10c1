/*
 * Embedded COM interop view of an EnvDTE configuration, exposing only its Properties collection
 * after six reserved vtable slots.
 */
namespace EnvDTE
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier, Guid("90813589-FE21-4AA4-A2E5-053FD274E980")]
    [ComImport]
    public interface Configuration
    {
        void _VtblGap1_6();

        Properties Properties { [DispId(7)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
