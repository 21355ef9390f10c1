/*
 * Embedded COM interop view of an EnvDTE property collection, enumerable and indexed through its
 * default Item member.
 */
namespace EnvDTE
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [ComImport, DefaultMember("Item"), Guid("4CC8CCF5-A926-4646-B17F-B4940CAED472"), TypeIdentifier]
    public interface Properties : IEnumerable
    {
        /// <summary>
        /// The index is marshaled as a VARIANT, so callers pass any boxed value as the key.
        /// </summary>
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Property Item([In, MarshalAs(UnmanagedType.Struct)] object index);
    }
}
