using System;
using System.Runtime.InteropServices;

namespace Okta.Devices.SDK.Windows.Native.Interop
{
    /// <summary>
    /// A native blob that is a fixed header followed by fields whose lengths the header gives, so
    /// it is read field by field instead of marshalled.
    /// </summary>
    internal interface INativeBlob
    {
        /// <summary>
        /// Fills this value from the blob.
        /// </summary>
        /// <param name="blob">The blob.</param>
        void ReadFrom(byte[] blob);
    }

    /// <summary>
    /// The bcrypt.h structures the crypto library passes to and reads from CNG.
    /// </summary>
    internal static class CryptoLibraryStructs
    {
        internal const uint BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_VERSION = 1;

        /// <summary>
        /// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO, the padding info of AES-GCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
        {
            public uint cbSize;
            public uint dwInfoVersion;
            public IntPtr pbNonceBuffer;
            public uint cbNonce;
            public IntPtr pbAuthData;
            public uint cbAuthData;
            public IntPtr pbTag;
            public uint cbTag;
            public IntPtr pbMacContext;
            public uint cbMacContext;
            public uint cbAAD;
            public ulong cbData;
            public uint dwFlags;

            /// <summary>
            /// Sets the version; the same field as <see cref="dwInfoVersion"/>.
            /// </summary>
            public uint dwVersion
            {
                get => this.dwInfoVersion;
                set => this.dwInfoVersion = value;
            }

            /// <summary>
            /// Sets the nonce: a copy on the process heap that lives as long as the enclosing
            /// SafeUse.
            /// </summary>
            public byte[] pbNonce
            {
                set => this.pbNonceBuffer = value == null ? IntPtr.Zero : value.To();
            }
        }

        /// <summary>
        /// An RSA public key blob: the BCRYPT_RSAKEY_BLOB header, then the exponent and the
        /// modulus, big-endian.
        /// </summary>
        internal struct BCRYPT_RSAPUBLIC_BLOB : INativeBlob
        {
            public uint Magic;
            public uint BitLength;
            public uint cbPublicExp;
            public uint cbModulus;
            public uint cbPrime1;
            public uint cbPrime2;
            public byte[] PublicExponent;
            public byte[] Modulus;

            /// <inheritdoc/>
            public void ReadFrom(byte[] blob)
            {
                const int HeaderSize = 6 * sizeof(uint);
                if (blob == null || blob.Length < HeaderSize)
                {
                    throw new ArgumentException("The RSA public key blob is too short.", nameof(blob));
                }

                this.Magic = BitConverter.ToUInt32(blob, 0);
                this.BitLength = BitConverter.ToUInt32(blob, 4);
                this.cbPublicExp = BitConverter.ToUInt32(blob, 8);
                this.cbModulus = BitConverter.ToUInt32(blob, 12);
                this.cbPrime1 = BitConverter.ToUInt32(blob, 16);
                this.cbPrime2 = BitConverter.ToUInt32(blob, 20);
                if ((long)HeaderSize + this.cbPublicExp + this.cbModulus > blob.Length)
                {
                    throw new ArgumentException("The RSA public key blob is shorter than its header says.", nameof(blob));
                }

                this.PublicExponent = new byte[this.cbPublicExp];
                Array.Copy(blob, HeaderSize, this.PublicExponent, 0, this.PublicExponent.Length);
                this.Modulus = new byte[this.cbModulus];
                Array.Copy(blob, HeaderSize + this.PublicExponent.Length, this.Modulus, 0, this.Modulus.Length);
            }
        }

        /// <summary>
        /// BCryptBuffer, one parameter of a key derivation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BCryptBuffer
        {
            public uint cbBuffer;
            public uint BufferType;
            public IntPtr pvBuffer;
        }

        /// <summary>
        /// BCryptBufferDesc, the parameter list of a key derivation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BCryptBufferDesc
        {
            public uint ulVersion;
            public uint cBuffers;
            public IntPtr pBuffersArray;

            /// <summary>
            /// Sets the one buffer of the list: a copy on the process heap that lives as long as
            /// the enclosing SafeUse.
            /// </summary>
            public BCryptBuffer pBuffers
            {
                set => this.pBuffersArray = value.To();
            }
        }

        /// <summary>
        /// BCRYPT_PKCS1_PADDING_INFO; a class, so that it is passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class BCRYPT_PKCS1_PADDING_INFO
        {
            public string pszAlgId;
        }

        /// <summary>
        /// NCRYPT_UI_POLICY, the prompt of a key protected by a password.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NCRYPT_UI_POLICY
        {
            public uint dwVersion;
            public uint dwFlags;
            public string pszCreationTitle;
            public string pszFriendlyName;
            public string pszDescription;
        }
    }
}
