/*
 * Copies raw 8-bit camera frames from unmanaged memory into WPF Indexed8 grayscale bitmaps for
 * display, optionally binarizing them, and copies a bitmap back into the hardware frame buffer of
 * a camera. A camera's frame buffer is found by matching its port in the hardware interface's
 * camera list and using that index into the frame list. All pixel work assumes one byte per pixel.
 */
using DevExpress.Mvvm.Native;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PellaRen.Common.Models.Utilites
{
    public class ImageUtiliies // Utilities used for converting images to a displayable format using a pointer
    {
        public static int WB_WIDTH = 2046;
        public static int WB_HEIGHT = 2048;
        public static int WB_STRIDE = 2046;
        public static int IMG_PTR_OFFS = 0;
        public static int IMG_PTR_STRIDE = 10;
        public static int OFFSET = 0;

        public static object DIM_LOCK = new object();
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true)]
        private static extern void MoveMemory(IntPtr dest, IntPtr src, int size);

        /// <summary>
        /// memcpy does the row copies below, and the source and destination ranges must not
        /// overlap.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcpy")] static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        /// <summary>
        /// Returns null for a negative size. Passing back the previous wb reuses it when its size
        /// matches, so no new bitmap is allocated for each frame.
        /// </summary>
        public unsafe static WriteableBitmap PtrToWriteableBitmap(IntPtr src, Rectangle srcDims, int roiOffset, int threshold = 0, WriteableBitmap wb = null)
        {

            int height = srcDims.Height;
            int width = srcDims.Width;
            int memcpyStride = width;
            if (height < 0 || width < 0)
            {
                return null;
            }
            if (wb == null || wb.PixelHeight != height || wb.PixelWidth != width)
            {
                wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Indexed8, BitmapPalettes.Gray256);
            }

            wb.Lock();

            // Blit pixels from source to wb
            IntPtr ptrSrc = src + roiOffset;
            IntPtr ptrDest = wb.BackBuffer;
            // Source rows are width plus roiOffset bytes apart, and the first row starts roiOffset
            // bytes in. With width 100 and offset 4, rows start at src+4, src+108 and src+212.
            // Destination rows step by BackBufferStride, which can exceed width because of
            // padding.
            for (int y = 0; y < height; ++y)
            {
                memcpy(ptrDest, ptrSrc, memcpyStride);
                ptrSrc = IntPtr.Add(ptrSrc, (memcpyStride + roiOffset));
                ptrDest = IntPtr.Add(ptrDest, wb.BackBufferStride);
            }

            // Binarizes in place with a pixel step of (8+7)/8 = 1 byte. A pixel above the
            // threshold becomes 255 and any other becomes 0, so with threshold 128 a value of 200
            // becomes 255 and 128 becomes 0. The hex round trip yields the byte's own value.
            if (threshold > 0)
            {
                byte* ptrDest2 = (byte*)wb.BackBuffer;
                var stride = (wb.Format.BitsPerPixel + 7) / 8;
                var count = 0;
                for (int y = 0; y < height; ++y)
                {
                    var pByte = count;
                    for (int x = 0; x < width; ++x)
                    {
                        byte* val = ptrDest2 + pByte;
                        *val = Convert.ToInt32(((*val).ToString("X")), 16) > threshold ? (byte)255 : (byte)0;
                        pByte += stride;
                    }
                    count += wb.BackBufferStride;
                }
            }

            // Marking the whole image dirty before Unlock makes WPF redraw the new contents.
            wb.AddDirtyRect(new Int32Rect(0, 0, wb.PixelWidth, wb.PixelHeight));
            wb.Unlock();

            return wb;
        }

        /// <summary>
        /// The camera's position in Cameras picks the frame, so Cameras and Frame must share one
        /// order. IntPtr.Zero means no camera has that port.
        /// </summary>
        public static IntPtr GetCameraBufferPtr(ICameraSettings cameraSettings, HardwareInterface hardwareInterface)
        {
            int ndx = Array.FindIndex(hardwareInterface.Cameras, x => x.Port == cameraSettings.Port);
            if (ndx < 0)
            {
                return IntPtr.Zero;
            }
            return hardwareInterface.Frame[ndx].Buffer;
        }

        public static void CopyToHardwareFrameBuffer(ICameraSettings cameraSettings, WriteableBitmap writeableBitmap, HardwareInterface hardwareInterface)
        {
            var hardwareFramePtr = GetCameraBufferPtr(cameraSettings, hardwareInterface);
            if (hardwareFramePtr == IntPtr.Zero)
            {
                return;
            }
            var stride = (writeableBitmap.Format.BitsPerPixel + 7) / 8;
            // The byte count is BackBufferStride times height times bytes per pixel. For a
            // 2048-stride, 2048-row Indexed8 bitmap that is 4,194,304 bytes, which the hardware
            // buffer must hold.
            int totalBytes = writeableBitmap.BackBufferStride * writeableBitmap.PixelHeight * stride;

            memcpy(hardwareFramePtr, writeableBitmap.BackBuffer, totalBytes);
        }

        public unsafe static void Histogram(IntPtr src, int srcWidth, int srcHeight)
        {
            WriteableBitmap wb = new WriteableBitmap(srcWidth, srcHeight, 96, 96, PixelFormats.Indexed8, BitmapPalettes.Gray256);
            var stride = (wb.Format.BitsPerPixel + 7) / 8;
            int[] counters = new int[256];
            byte* ptrDest2 = (byte*)wb.BackBuffer;
            var count = 0;
            for (int y = 0; y < srcHeight; ++y)
            {
                var pByte = count;
                for (int x = 0; x < srcWidth; ++x)
                {
                    byte* pColor = ptrDest2 + pByte;
                    int value = (int)*pColor;
                    counters[value]++;
                    pByte += stride;
                }
                count += wb.BackBufferStride;
            }

        }
    }
}
