/*
 * Declares an embedded COM interop view of the automation configuration manager that exposes only
 * the active build configuration and can be enumerated.
 */
namespace EnvDTE
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [TypeIdentifier]
    [DefaultMember("Item")]
    [Guid("9043FDA1-345B-4364-900F-BC8598EB8E4F")]
    [ComImport]
    public interface ConfigurationManager : IEnumerable
    {
        /// <summary>
        /// Reserves 14 vtable slots so ActiveConfiguration maps to its real slot; removing or
        /// reordering this would call the wrong member.
        /// </summary>
        void _VtblGap1_14();

        /// <summary>
        /// Gives the configuration currently selected for building.
        /// </summary>
        Configuration ActiveConfiguration { [DispId(13)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
