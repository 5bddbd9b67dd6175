/*
 * Exposes one Epix driver frame buffer through IFrameBuffer, passing the buffer pointer, index,
 * frame pointers and capture wait handle straight through to the wrapped object, which must not be
 * null.
 */
using System;
using System.Threading;

namespace PellaRen.Common
{
    public class EpixFrameBuffer : IFrameBuffer
    {
        private readonly VALMEVIO.Driver.FrameBuffer _buffer;

        public IntPtr Buffer => _buffer.Buffer;

        public int Ndx => _buffer.Ndx;

        public IntPtr[] FramePtrs => _buffer.FramePtrs;

        public WaitHandle ImageCaptured => _buffer.ImageCaptured;

        public EpixFrameBuffer(VALMEVIO.Driver.FrameBuffer buffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        }
    }
}
