// Stand-in for MFManagedEncode.MediaFoundation.AudioFormat, an outside library that no registry
// serves: the output audio type that wndConvert gives to NAudio's MediaFoundationEncoder.
using System;

namespace MFManagedEncode.MediaFoundation
{
    public class AudioFormat
    {
        /// <summary>
        /// The Media Foundation audio subtype, given as a GUID string.
        /// </summary>
        public readonly Guid Subtype;
        public uint AvgBytePerSecond;

        public AudioFormat(string subtype)
        {
            this.Subtype = new Guid(subtype);
        }
    }
}
