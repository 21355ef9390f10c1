using System.Reflection;
using System.Runtime.InteropServices;

namespace EnvDTE
{
    /// <summary>
    /// TypeIdentifier makes this an embedded interop type matched to EnvDTE by Guid, so each DispId
    /// must match the COM interface, and each _VtblGap method holds the vtable slots of the members
    /// left out, so that each member keeps its slot.
    /// </summary>
    [ComImport]
    [TypeIdentifier, Guid("866311E6-C887-4143-9833-645F5B93F6F1")]
    [DefaultMember("Name")]
    public interface Project
    {
        void _VtblGap1_8();

        string Kind
        {
            [DispId(201)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        void _VtblGap2_3();

        /// <summary>
        /// This is marshalled as IDispatch, so callers must cast it.
        /// </summary>
        object Object
        {
            [DispId(205)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            get;
        }
    }
}
