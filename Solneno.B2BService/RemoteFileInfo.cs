/*
 * Holds one file for transfer as four independent properties: raw bytes, name, an encoding label
 * and an extension, each passing straight through to a private field with no checks or defaults.
 * Nothing ties the fields together, so callers must fill them consistently.
 */
using System;
using System.Runtime.Serialization;

namespace Solneno.B2BService
{
    /// <summary>
    /// With DataContract, the data contract serializer includes only the DataMember properties.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RemoteFileInfo
    {
        /// <summary>
        /// The setter keeps the caller's array reference, so later changes to that array show
        /// through.
        /// </summary>
        private byte[] bFileBuffer;
        private string sFileName;
        private string sEncoding;
        private string fileExtension;

        [DataMember]
        public byte[] FileBuffer
        {
            get
            {
                return bFileBuffer;
            }
            set
            {
                bFileBuffer = value;
            }
        }

        [DataMember]
        public string FileName
        {
            get
            {
                return sFileName;
            }
            set
            {
                sFileName = value;
            }
        }

        /// <summary>
        /// Only a text label is stored; nothing here checks it against the bytes.
        /// </summary>
        [DataMember]
        public string Encoding
        {
            get
            {
                return sEncoding;
            }
            set
            {
                sEncoding = value;
            }
        }

        [DataMember]
        public string FileExtension
        {
            get
            {
                return fileExtension;
            }
            set
            {
                fileExtension = value;
            }
        }
    }
}
