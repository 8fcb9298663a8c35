// Stand-in for the NuGet package Vanara.PInvoke.WinTrust, which the registry here does not serve:
// only the members that WindowsSignatureValidator uses, laid out as the Windows API documents them.
// WinVerifyTrust is the real function of wintrust.dll, so on Windows the check really runs.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vanara.Extensions;
using Vanara.InteropServices;

namespace Vanara.PInvoke;

[SupportedOSPlatform("windows")]
public static class WinTrust
{
    private const uint WTD_CHOICE_FILE = 1;

    public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    public static extern Win32Error WinVerifyTrust(HWND hwnd, in Guid pgActionID, IntPtr pWVTData);

    public enum WTD_UI : uint
    {
        WTD_UI_NONE = 2
    }

    public enum WTD_REVOKE : uint
    {
        WTD_REVOKE_NONE = 0
    }

    public enum WTD_STATEACTION : uint
    {
        WTD_STATEACTION_VERIFY = 1,
        WTD_STATEACTION_CLOSE = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public StrPtrUni pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPCallbackData;
        public WTD_UI dwUIChoice;
        public WTD_REVOKE fdwRevocationChecks;
        public uint dwUnionChoice;
        private IntPtr pUnion;
        public WTD_STATEACTION dwStateAction;
        public HANDLE hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;

        public WINTRUST_DATA()
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
        }

        /// <summary>The file to verify: kept in unmanaged memory behind the union's pointer.</summary>
        public WINTRUST_FILE_INFO pFile
        {
            set
            {
                dwUnionChoice = WTD_CHOICE_FILE;
                pUnion = value.MarshalToPtr(Marshal.AllocHGlobal, out _);
            }
        }
    }
}
