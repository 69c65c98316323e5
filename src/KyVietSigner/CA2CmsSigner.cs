/*
 * Builds a detached CMS signature over content by hashing and signing through the legacy Win32
 * crypto API with a certificate's private key, then wrapping the raw signature in a hand-assembled
 * DER structure. Supports checks the certificate's key provider before Sign is used. Sign obtains
 * the raw signature and checks it against the certificate's public key. It then calls Encode,
 * which uses the Der, Integer, Hex and Join helpers, and decodes the result with SignedCms to
 * confirm it before returning it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

internal static class Ca2CmsSigner
{
    /// <summary>
    /// Laid out sequentially with Unicode strings so Marshal.PtrToStructure can read the buffer
    /// filled by the property query in Supports.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct KeyInfo
    {
        public IntPtr container, provider;
        public uint type, flags, count;
        public IntPtr parameters;
        public uint spec;
    }

    [DllImport("crypt32.dll", SetLastError=true)]
    private static extern bool CertGetCertificateContextProperty(IntPtr c,uint id,IntPtr p,ref uint size);
    [DllImport("crypt32.dll", SetLastError=true)]
    private static extern bool CryptAcquireCertificatePrivateKey(IntPtr c,uint flags,IntPtr p,out IntPtr h,out uint spec,out bool free);
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool CryptReleaseContext(IntPtr h,uint flags);
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool CryptCreateHash(IntPtr h,uint alg,IntPtr key,uint flags,out IntPtr hash);
    [DllImport("advapi32.dll", SetLastError=true)]
    private static extern bool CryptHashData(IntPtr h,byte[] data,uint len,uint flags);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern bool CryptSignHash(IntPtr h,uint spec,string description,uint flags,byte[] signature,ref uint length);
    [DllImport("advapi32.dll")]
    private static extern bool CryptDestroyHash(IntPtr h);
    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(IntPtr h);
    private static void Check(bool ok) { if(!ok) throw new CryptographicException(Marshal.GetLastWin32Error()); }

    internal static bool Supports(X509Certificate2 cert)
    {
        uint size = 0;
        // The first call passes a null buffer only to learn the needed size, and the second call
        // fills the allocated buffer.
        if(!CertGetCertificateContextProperty(cert.Handle, 2, IntPtr.Zero, ref size)) return false;
        IntPtr p = Marshal.AllocHGlobal((int)size);
        // True only when the key type is 1 and the provider name matches exactly; any failed query
        // returns false instead of throwing.
        try { if(!CertGetCertificateContextProperty(cert.Handle, 2, p, ref size)) return false; var k=(KeyInfo)Marshal.PtrToStructure(p,typeof(KeyInfo)); return k.type==1 && Marshal.PtrToStringUni(k.provider)=="CA2 Token CSP v2.0"; }
        finally { Marshal.FreeHGlobal(p); }
    }

    internal static byte[] Sign(byte[] content, X509Certificate2 cert, X509Certificate2[] chain)
    {
        IntPtr key; uint spec; bool free;
        // The out flag free reports whether this method owns the handle, and the outer finally
        // releases it only in that case.
        Check(CryptAcquireCertificatePrivateKey(cert.Handle, 0x4, IntPtr.Zero, out key, out spec, out free));
        try
        {
            if(spec!=1 && spec!=2) throw new CryptographicException("CA2 did not return a CAPI signing key.");
            IntPtr hash; Check(CryptCreateHash(key,0x800c,IntPtr.Zero,0,out hash));
            try
            {
                Check(CryptHashData(hash,content,(uint)content.Length,0));
                // A null buffer first asks for the signature length; lengths outside 128 to 16384
                // bytes are rejected before allocating.
                uint len=0; Check(CryptSignHash(hash,spec,null,0,null,ref len));
                if(len < 128 || len > 16384) throw new CryptographicException("Unexpected RSA signature size.");
                // CryptSignHash writes the signature in little-endian byte order, so it is
                // reversed into the big-endian order that RSA.VerifyData and CMS expect.
                var sig=new byte[len]; Check(CryptSignHash(hash,spec,null,0,sig,ref len)); Array.Resize(ref sig,(int)len); Array.Reverse(sig);
                // Checked as SHA-256 with PKCS#1 padding against the certificate's public key, so
                // a wrong key or hash is caught before encoding.
                using(var pub=cert.GetRSAPublicKey())
                    if(!pub.VerifyData(content,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
                        throw new CryptographicException("CA2 signature verification failed.");
                var pkcs7=Encode(cert,chain,sig);
                var signed=new SignedCms(new ContentInfo(content),true);
                // The content is detached, so it is supplied through ContentInfo;
                // CheckSignature(true) verifies only the signature and does not validate the
                // chain.
                signed.Decode(pkcs7); signed.CheckSignature(true);
                return pkcs7;
            }
            finally { CryptDestroyHash(hash); }
        }
        finally { if(free) { if(spec==0xffffffff) NCryptFreeObject(key); else CryptReleaseContext(key,0); } }
    }

    private static byte[] Join(params byte[][] parts) { return parts.SelectMany(p=>p).ToArray(); }
    /// <summary>
    /// Short-form length below 128 bytes, otherwise long form. For example, 300 bytes gives
    /// little-endian 2C 01 00 00 on a little-endian host, which reverses and trims to 01 2C,
    /// producing the length bytes 82 01 2C.
    /// </summary>
    private static byte[] Der(byte tag,params byte[][] parts) { var value=Join(parts); byte[] len; if(value.Length<128) len=new byte[]{(byte)value.Length}; else { var b=BitConverter.GetBytes(value.Length).Reverse().SkipWhile(v=>v==0).ToArray(); len=Join(new[]{(byte)(0x80|b.Length)},b); } return Join(new[]{tag},len,value); }
    private static byte[] Hex(string value)
    {
        return Enumerable.Range(0,value.Length/2).Select(i=>Convert.ToByte(value.Substring(i*2,2),16)).ToArray();
    }
    /// <summary>
    /// Leading zeros are stripped, an empty result becomes a single 0, and a 0 is prepended when
    /// the high bit is set, so 00 80 encodes as 02 02 00 80.
    /// </summary>
    private static byte[] Integer(byte[] bigEndian) { var b=bigEndian.SkipWhile(v=>v==0).ToArray(); if(b.Length==0) b=new byte[]{0}; if(b[0]>=128) b=Join(new byte[]{0},b); return Der(2,b); }
    internal static byte[] Encode(X509Certificate2 cert, X509Certificate2[] chain, byte[] signature)
    {
        var sha256=Hex("300d06096086480165030402010500"); var rsa=Hex("300d06092a864886f70d0101010500");
        // GetSerialNumber returns the serial number in little-endian order, so it is reversed
        // before being encoded as an integer.
        var issuerAndSerial=Der(0x30,cert.IssuerName.RawData,Integer(cert.GetSerialNumber().Reverse().ToArray()));
        var signer=Der(0x30,Hex("020101"),issuerAndSerial,sha256,rsa,Der(4,signature));
        // Duplicate certificates from the chain are removed by thumbprint, and a null chain adds
        // nothing.
        var certs=new[]{cert}.Concat(chain??new X509Certificate2[0]).GroupBy(c=>c.Thumbprint).Select(g=>g.First().RawData).ToList();
        // DER requires SET OF elements in ascending byte order, so the encodings are compared byte
        // by byte, with the shorter one first when one is a prefix of the other.
        certs.Sort((a,b)=>{ for(int i=0;i<Math.Min(a.Length,b.Length);i++){ var c=a[i].CompareTo(b[i]); if(c!=0) return c; } return a.Length.CompareTo(b.Length); });
        var data=Der(0x30,Hex("020101"),Der(0x31,sha256),Der(0x30,Hex("06092a864886f70d010701")),Der(0xa0,certs.ToArray()),Der(0x31,signer));
        return Der(0x30,Hex("06092a864886f70d010702"),Der(0xa0,data));
    }
}
