/*
 * Embedded COM interop view of a single EnvDTE property, exposing only its value, which is read
 * and written as a VARIANT through DispId 0, the default member.
 */
namespace EnvDTE
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [TypeIdentifier, DefaultMember("Value"), ComImport, Guid("7B988E06-2581-485E-9322-04881E0600D0")]
    public interface Property
    {
        object Value
        {
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispId(0)]
            [param: In, MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }
}
