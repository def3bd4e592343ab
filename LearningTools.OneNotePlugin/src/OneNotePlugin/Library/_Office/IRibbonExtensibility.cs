/*
 * Declares Office's ribbon callback interface by its fixed GUID. The host passes a ribbon ID to
 * GetCustomUI and receives the ribbon markup back as a BSTR string.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [Guid("000C0396-0000-0000-C000-000000000046")]
    [TypeIdentifier]
    [ComImport]
    public interface IRibbonExtensibility
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetCustomUI([In][MarshalAs(UnmanagedType.BStr)] string RibbonID);
    }
}
