/*
 * Checks a file's Authenticode signature through WinVerifyTrust in Wintrust.dll and throws when
 * the file is not trusted. IsTrusted builds managed mirrors of the native file-info and trust-data
 * structures, copies them and the action GUID into unmanaged memory, and frees all of it through
 * using blocks once the call returns. Verification runs without UI and without revocation checks.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sylalix.Desktop.Host
{
    public static class SignatureChecker
    {
        /// <summary>
        /// Conditional means calls to this method are compiled only where the RELEASE symbol is
        /// defined at the call site; in other builds neither the check nor its exception happens.
        /// </summary>
        [Conditional("RELEASE")]
        public static void ValidateAssemblyTrusted(string path)
        {
            if (!AuthenticodeTools.IsTrusted(path))
            {
                throw new Exception($"Assembly {path} could not be verified.");
            }
        }

        internal static class AuthenticodeTools
        {
            [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
            private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionId, IntPtr pWinTrustData);

            /// <summary>
            /// Only a zero result counts as trusted; any nonzero return, whatever its cause, yields
            /// false. The three unmanaged blocks are released in reverse order as the using blocks
            /// end, after the native call has finished with them.
            /// </summary>
            public static bool IsTrusted(string fileName)
            {
                uint result;

                var wintrustFileInfo = new WintrustFileInfo(fileName);
                using (var guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)))))
                using (var wvtDataPointer =
                    new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustData)))))
                using (var wvtData = new WintrustData(wintrustFileInfo))
                {
                    // The action identifier WinVerifyTrust takes by pointer, which is why it is
                    // copied into unmanaged memory below.
                    var guidAction = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
                    IntPtr pGuid = guidPtr.Pointer;
                    IntPtr pWvtData = wvtDataPointer.Pointer;
                    Marshal.StructureToPtr(guidAction, pGuid, true);
                    Marshal.StructureToPtr(wvtData, pWvtData, true);
                    result = WinVerifyTrust(IntPtr.Zero, pGuid, pWvtData);
                }

                return result == 0;
            }

            /// <summary>
            /// Managed mirror of the native file-info structure. Field order is the marshaled
            /// order, and CbStruct carries the struct's marshaled size for the native side.
            /// </summary>
            public struct WintrustFileInfo
            {
                internal uint CbStruct;

                /// <summary>
                /// Marshaled as a pointer to a platform-dependent string that StructureToPtr
                /// allocates and DestroyStructure later frees.
                /// </summary>
                [MarshalAs(UnmanagedType.LPTStr)]
                internal string PcwszFilePath;

                internal IntPtr HFile;

                public WintrustFileInfo(string fileName)
                {
                    CbStruct = (uint) Marshal.SizeOf(typeof(WintrustFileInfo));
                    PcwszFilePath = fileName;
                    // No open handle is passed, so the file is identified by its path alone.
                    HFile = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Owns one unmanaged block holding the marshaled file info; pInfoStruct points to it
            /// and Dispose releases it.
            /// </summary>
            internal struct WintrustData : IDisposable
            {
                /// <summary>
                /// The constructor asks for a file-based check with no UI, no revocation checks,
                /// the Ignore state action, the Safer provider flag and the execute context.
                /// </summary>
                public WintrustData(WintrustFileInfo fileInfo)
                {
                    cbStruct = (uint) Marshal.SizeOf(typeof(WintrustData));
                    pInfoStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
                    Marshal.StructureToPtr(fileInfo, pInfoStruct, false);
                    dwUnionChoice = UnionChoice.File;
                    pPolicyCallbackData = IntPtr.Zero;
                    pSIPCallbackData = IntPtr.Zero;
                    dwUIChoice = UiChoice.NoUi;
                    fdwRevocationChecks = RevocationCheckFlags.None;
                    dwStateAction = StateAction.Ignore;
                    hWVTStateData = IntPtr.Zero;
                    pwszUrlReference = IntPtr.Zero;
                    dwProvFlags = TrustProviderFlags.Safer;
                    dwUIContext = UiContext.Execute;
                }

                /// <summary>
                /// Structs default to sequential layout, so the order these fields are declared in,
                /// not the constructor's assignment order, is the layout WinVerifyTrust reads;
                /// reordering them changes what the native code sees.
                /// </summary>
                public readonly uint cbStruct;

                public readonly IntPtr pPolicyCallbackData;

                public readonly IntPtr pSIPCallbackData;

                public readonly UiChoice dwUIChoice;
                public readonly RevocationCheckFlags fdwRevocationChecks;

                public readonly UnionChoice dwUnionChoice;

                public readonly IntPtr
                    pInfoStruct;

                public readonly StateAction dwStateAction;

                public readonly IntPtr hWVTStateData;

                public readonly IntPtr pwszUrlReference;

                public readonly TrustProviderFlags dwProvFlags;

                public readonly UiContext dwUIContext;

                /// <summary>
                /// DestroyStructure frees the string marshaled inside the file info before the
                /// block itself is freed; freeing only the block would leak that string.
                /// </summary>
                public void Dispose()
                {
                    if (pInfoStruct != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(pInfoStruct, typeof(WintrustFileInfo));
                        Marshal.FreeHGlobal(pInfoStruct);
                    }
                }

                public enum RevocationCheckFlags
                {
                    None = 0x00000000,
                    WholeChain = 0x00000001
                }

                public enum StateAction
                {
                    Ignore = 0x00000000,
                    Verify = 0x00000001,
                    Close = 0x00000002,
                    AutoCache = 0x00000003,
                    AutoCacheFlush = 0x00000004
                }

                [Flags]
                public enum TrustProviderFlags
                {
                    UseIe4Trust = 0x00000001,
                    NoIe4Chain = 0x00000002,
                    NoPolicyUsage = 0x00000004,
                    RevocationCheckNone = 0x00000010,
                    RevocationCheckEndCert = 0x00000020,
                    RevocationCheckChain = 0x00000040,
                    RecovationCheckChainExcludeRoot = 0x00000080,
                    Safer = 0x00000100,
                    HashOnly = 0x00000200,
                    UseDefaultOsVerCheck = 0x00000400,
                    LifetimeSigning = 0x00000800
                }

                public enum UiChoice
                {
                    All = 1,
                    NoUi = 2,
                    NoBad = 3,
                    NoGood = 4
                }

                public enum UiContext
                {
                    Execute = 0,
                    Install = 1
                }

                public enum UnionChoice
                {
                    File = 1,
                    Catalog = 2,
                    Blob = 3,
                    Signer = 4,
                    Cert = 5
                }
            }

            /// <summary>
            /// Owns one HGlobal block; Dispose frees it and zeroes Pointer, so a second Dispose
            /// does nothing.
            /// </summary>
            private sealed class UnmanagedPointer : IDisposable
            {
                public UnmanagedPointer(IntPtr ptr)
                {
                    Pointer = ptr;
                }

                public IntPtr Pointer { get; private set; }

                public void Dispose()
                {
                    if (Pointer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(Pointer);
                        Pointer = IntPtr.Zero;
                    }
                }
            }
        }
    }
}
