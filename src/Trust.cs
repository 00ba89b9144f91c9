/*
 * Checks a file's Authenticode signature with WinVerifyTrust and then checks who signed it.
 * IsValidlySigned marshals the file and trust structures to unmanaged memory, runs the generic
 * verify action without UI, and frees that memory. Only on success does it read the signing
 * certificate and compare its subject.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DermaOS {
  // Windows Authenticode check plus a match on the signer's certificate subject.
  static class Trust {
    static readonly Guid GenericVerifyV2=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct FILE_INFO { public uint cbStruct; public string path; public IntPtr hFile,known; }
    struct TRUST_DATA {
      public uint cbStruct; public IntPtr policy,sip;
      public uint uiChoice,revoke,unionChoice;
      public IntPtr file;
      public uint stateAction; public IntPtr state,url;
      public uint provFlags,uiContext; public IntPtr sig;
    }
    [DllImport("wintrust.dll",SetLastError=false,CharSet=CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr hwnd,[MarshalAs(UnmanagedType.LPStruct)] Guid action,IntPtr data);

    /// <summary>
    /// Returns true only when the signature verifies and the signer matches; subject stays empty if
    /// verification fails.
    /// </summary>
    public static bool IsValidlySigned(string path,string expectedSubject,out string subject){
      subject="";
      var fi=new FILE_INFO{ cbStruct=(uint)Marshal.SizeOf(typeof(FILE_INFO)),path=path };
      IntPtr pFile=Marshal.AllocHGlobal(Marshal.SizeOf(fi));
      Marshal.StructureToPtr(fi,pFile,false);
      var td=new TRUST_DATA{
        cbStruct=(uint)Marshal.SizeOf(typeof(TRUST_DATA)),uiChoice=2/*none*/,revoke=0,unionChoice=1/*file*/,
        file=pFile,stateAction=0,provFlags=0x80/*revocation check*/
      };
      IntPtr pTd=Marshal.AllocHGlobal(Marshal.SizeOf(td));
      Marshal.StructureToPtr(td,pTd,false);
      int code;
      // A window handle of -1 means no user interface is shown; the finally block frees both
      // buffers, and DestroyStructure also frees the marshaled path string.
      try{ code=WinVerifyTrust(new IntPtr(-1),GenericVerifyV2,pTd); }
      finally{ Marshal.FreeHGlobal(pTd); Marshal.DestroyStructure(pFile,typeof(FILE_INFO)); Marshal.FreeHGlobal(pFile); }
      // Any nonzero status, whether untrusted, unsigned or revoked, rejects the file before the
      // certificate is read.
      if(code!=0) return false;
      string name;
      try{
        // A failure reading the signer certificate also rejects the file.
        var cert=X509Certificate.CreateFromSignedFile(path);
        subject=cert.Subject; name=new X509Certificate2(cert).GetNameInfo(X509NameType.SimpleName,false);
      }catch{ return false; }
      // The expected subject must be the signer's whole subject or its common name, compared
      // case-insensitively; text found elsewhere in the subject does not pin the signer.
      return string.Equals(subject,expectedSubject,StringComparison.OrdinalIgnoreCase)
        || string.Equals(name,expectedSubject,StringComparison.OrdinalIgnoreCase);
    }
  }
}
