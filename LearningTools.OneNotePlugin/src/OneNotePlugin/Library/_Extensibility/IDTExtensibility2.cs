/*
 * Declares the COM add-in lifecycle interface by its fixed GUID and dispatch IDs, so the host can
 * call the connect, update, startup-complete and shutdown callbacks on an implementing class. The
 * TypeIdentifier attribute lets this local declaration match the host's type by identity, not by
 * assembly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Extensibility
{
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [TypeIdentifier]
    [ComImport]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Application and AddInInst cross as IDispatch objects, and ConnectMode tells which of the
        /// ext_ConnectMode cases started the load.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void OnConnection([In][MarshalAs(UnmanagedType.IDispatch)] object Application, [In] ext_ConnectMode ConnectMode, [In][MarshalAs(UnmanagedType.IDispatch)] object AddInInst, [In] ref Array custom);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void OnDisconnection([In] ext_DisconnectMode RemoveMode, [In] ref Array custom);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        void OnAddInsUpdate([In] ref Array custom);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        void OnStartupComplete([In] ref Array custom);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        void OnBeginShutdown([In] ref Array custom);
    }
}
