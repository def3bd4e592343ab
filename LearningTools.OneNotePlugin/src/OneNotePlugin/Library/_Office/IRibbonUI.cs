/*
 * Exposes only the ribbon's InvalidateControl call, at dispatch ID 2, which makes the host refresh
 * the control with the given ID.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    [TypeIdentifier]
    [Guid("000C03A7-0000-0000-C000-000000000046")]
    [ComImport]
    public interface IRibbonUI
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void InvalidateControl([In][MarshalAs(UnmanagedType.BStr)] string ControlID);
    }
}
