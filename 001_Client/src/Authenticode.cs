using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Seamless.Client;

/// <summary>
/// Authenticode verification via <c>WinVerifyTrust</c>. Returns the signer's SHA-1
/// thumbprint when the file is signed and its signature verifies; <c>null</c> otherwise.
/// </summary>
public static class Authenticode
{
    /// <summary>A signature whose root is not trusted. Only accepted through
    /// <see cref="SignerForPinning"/>.</summary>
    private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800b0109);

    /// <summary>The signer's SHA-1 thumbprint, or <c>null</c> if the file is unsigned or its
    /// signature doesn't verify against a trusted root.</summary>
    public static string? ValidSigner(string path) => Signer(path, allowUntrustedRoot: false);

    /// <summary>The signer's SHA-1 thumbprint, also accepting a chain whose root is not
    /// trusted; the caller pins the thumbprint. <c>null</c>: not signed, or signature broken.</summary>
    public static string? SignerForPinning(string path) => Signer(path, allowUntrustedRoot: true);

    /// <summary>Whether a <see cref="Verify"/> result is acceptable.</summary>
    internal static bool Accepts(int result, bool allowUntrustedRoot) =>
        result == 0 || (allowUntrustedRoot && result == CERT_E_UNTRUSTEDROOT);

    private static string? Signer(string path, bool allowUntrustedRoot)
    {
        if (!Accepts(Verify(path), allowUntrustedRoot)) return null;
        try {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.Thumbprint;
        } catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    // WINTRUST_DATA (wintrust.h).
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = false)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref System.Guid action, ref WINTRUST_DATA data);

    /// <summary>The raw HRESULT of <c>WinVerifyTrust</c> for the file.</summary>
    internal static int Verify(string path)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path
        };
        IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try {
            Marshal.StructureToPtr(info, pInfo, fDeleteOld: false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = pInfo,
                dwStateAction = 0, // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00001000,
            };
            Guid code = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(new IntPtr(-1), ref code, ref data);
        } finally { Marshal.FreeHGlobal(pInfo); }
    }
}
