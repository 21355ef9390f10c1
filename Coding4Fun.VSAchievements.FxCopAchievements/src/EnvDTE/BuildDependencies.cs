/*
 * Declares the EnvDTE build-dependency collection as an embedded COM interop interface that
 * exposes only enumeration.
 */
namespace EnvDTE
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [Guid("EAD260EB-1E5B-450A-B628-4CFADA11B4A1"), TypeIdentifier]
    [DefaultMember("Item")]
    [ComImport]
    public interface BuildDependencies : IEnumerable
    {
        /// <summary>
        /// Reserves the vtable slots ahead of GetEnumerator so that it lands at its COM position;
        /// the suffix counts the skipped slots.
        /// </summary>
        void _VtblGap1_2();

        /// <summary>
        /// DispId -4 is the standard COM enumerator id; the marshaler adapts the returned
        /// IEnumVARIANT to IEnumerator.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        IEnumerator GetEnumerator();
    }
}
