/*
 * Verifies an Authenticode signature through WinVerifyTrust with the generic verify action and no
 * UI. IsDigitallySigned copies the trust data to unmanaged memory and runs a verify call. It then
 * runs a close call using the state data read back from that memory, and frees each buffer it
 * allocated. ParseVerifyTrustResult turns the status into a result and a message.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vanara.Extensions;
using Vanara.InteropServices;
using Vanara.PInvoke;
using static Vanara.PInvoke.WinTrust;
using static Vanara.PInvoke.Win32Error;


namespace lorviNia.LiveUpdate;

[SupportedOSPlatform("windows")]
public class WindowsSignatureValidator : ISignatureValidator
{
    /// <summary>
    /// These are trust HRESULTs stored as int constants so they can serve as switch labels against
    /// the int-cast status.
    /// </summary>
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_SUBJECT_NOT_TRUSTED = unchecked((int)0x800B0004);
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_EXPLICIT_DISTRUST = unchecked((int)0x800B0111);
    private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
    private const int CRYPT_E_SECURITY_SETTINGS = unchecked((int)0x80092026);

    public static bool IsDigitallySigned(string filePath, out string? errorMessage)
    {
        // Initialize the WINTRUST_FILE_INFO structure.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = new StrPtrUni(filePath),
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        //Verify file

        var data = new WINTRUST_DATA
        {
            pPolicyCallbackData = IntPtr.Zero,
            pSIPCallbackData = IntPtr.Zero,
            dwUIChoice = WTD_UI.WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE.WTD_REVOKE_NONE,
            dwStateAction = WTD_STATEACTION.WTD_STATEACTION_VERIFY,
            hWVTStateData = HANDLE.NULL,
            dwUIContext = 0,
            pFile = fileInfo
        };

        // WinVerifyTrust takes the data by pointer and writes its state handle into that memory,
        // so the struct is copied to an unmanaged buffer.
        var pData = data.MarshalToPtr(Marshal.AllocHGlobal, out _);
        var verifyTrustResult = WinVerifyTrust(HWND.NULL, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
        var result = ParseVerifyTrustResult(verifyTrustResult, out errorMessage);

        // Reading the struct back picks up the state handle set during verification, which the
        // close call needs to release that state.
        data = pData.ToStructure<WINTRUST_DATA>();
        Marshal.FreeHGlobal(pData);
        data.dwStateAction = WTD_STATEACTION.WTD_STATEACTION_CLOSE;
        pData = data.MarshalToPtr(Marshal.AllocHGlobal, out _);
        WinVerifyTrust(HWND.NULL, WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
        Marshal.FreeHGlobal(pData);
        // Frees the unmanaged copy of the path string allocated by StrPtrUni.
        fileInfo.pcwszFilePath.Free();
        return result;
    }

    /// <summary>
    /// On success, errorMessage holds a success note rather than an error. Otherwise a non-blank
    /// status text from Win32Error is used as is, and the switch below runs only when that text is
    /// blank.
    /// </summary>
    private static bool ParseVerifyTrustResult(Win32Error lStatus, out string? errorMessage)
    {
        if (lStatus.Succeeded)
        {
            errorMessage = "The file is signed and the signature was verified.\n";

            return true;
        }

        string returnMessage = lStatus.ToString();

        if (!string.IsNullOrWhiteSpace(returnMessage))
        {
            errorMessage = returnMessage;
            return false;
        }
        
        // For example, TRUST_E_BAD_DIGEST maps to "The signature is present, but invalid", and
        // unlisted statuses fall back to the status text.
        var message = (int)lStatus.ToHRESULT() switch
        {
            TRUST_E_BAD_DIGEST => "The signature is present, but invalid.",
            TRUST_E_NOSIGNATURE => GetNotSignedError(lStatus.ToHRESULT()),
            TRUST_E_EXPLICIT_DISTRUST => "The signature is present, but specifically disallowed.",
            TRUST_E_SUBJECT_NOT_TRUSTED => "The signature is present, but not trusted.",
            CRYPT_E_SECURITY_SETTINGS =>
                "CRYPT_E_SECURITY_SETTINGS - The hash representing the subject or the publisher wasn't explicitly trusted by the admin and admin policy has disabled user trust. No signature, publisher or timestamp errors.",
            _ => $"Error is: {lStatus}"
        };

        errorMessage = message;

        return false;
    }

    /// <summary>
    /// Its only caller here passes a TRUST_E_NOSIGNATURE status, which yields "The file is not
    /// signed."
    /// </summary>
    internal static string GetNotSignedError(HRESULT lStatus)
    {
        return (int)lStatus switch
        {
            TRUST_E_NOSIGNATURE => "The file is not signed.",
            TRUST_E_SUBJECT_FORM_UNKNOWN => "The file is not signed.",
            TRUST_E_PROVIDER_UNKNOWN => "The file is not signed.",
            _ => "TRUST_E_NOSIGNATURE - An unknown error occurred trying to verify the signature of the file."
        };
    }
}
