namespace EnvDTE
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [DefaultMember("Name")]
    [TypeIdentifier, Guid("866311E6-C887-4143-9833-645F5B93F6F1")]
    [ComImport]
    public interface Project
    {
        void _VtblGap1_10();

        /// <summary>
        /// Project-level settings; DispId must match the COM interface, and each _VtblGap method
        /// holds the vtable slots of the members left out.
        /// </summary>
        Properties Properties { [DispId(0xcb)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        void _VtblGap2_8();

        /// <summary>
        /// Entry point to the project's configurations.
        /// </summary>
        ConfigurationManager ConfigurationManager { [DispId(0xd5)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
