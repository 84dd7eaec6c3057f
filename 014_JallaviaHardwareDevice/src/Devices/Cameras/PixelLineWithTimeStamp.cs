/*
 * Carries one camera frame: its pixel buffer together with arrival time, frame number,
 * temperature, camera timing values and camera id. A frame can be refilled in place with
 * CopyFromAndParseTimeStamps, duplicated with Copy, given its own buffer with CopyPixelData, or
 * emptied with ClearData.
 */
using System;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    public class PixelLineWithTimestamp
    {
        public PixelLineWithTimestamp(int dataSize, int extra)
        {
            PixelData = new DataBuffer(dataSize, extra);
        }

        public PixelLineWithTimestamp(DataBuffer pixelData)
        {
            PixelData = pixelData;
        }

        public PixelLineWithTimestamp(DataBuffer pixelData, long inTime, long frameNumber)
        {
            PixelData = pixelData;
            InTime = inTime;
            FrameNumber = frameNumber;
        }
        
        /// <summary>
        /// PixelData stays null with this constructor, so HasData returns false until a buffer is
        /// assigned.
        /// </summary>
        public PixelLineWithTimestamp(long frameNumber)
        {
            FrameNumber = frameNumber;
        }

        
        public DataBuffer PixelData { get; set; }

        public long InTime { get; set; }

        public long FrameNumber { get; set; }

        public float Temperature { get; set; }
        
        public int CameraProcessTime { get; set; }
        
        public int CameraDeltaToPreviousFrame { get; set; }
        
        public int CameraId { get; set; }
        
        public override string ToString()
        {
            // InTime is read as DateTime ticks in UTC and printed in round-trip "O" form, followed
            // by the buffer's DataSize.
            return $"{new DateTime(InTime, DateTimeKind.Utc):O}: {PixelData.DataSize} pixels";
        }

        public PixelLineWithTimestamp Copy(bool skipData)
        {
            // With skipData the copy has null PixelData. CameraId is not among the copied fields,
            // so the copy keeps its default value.
            return new PixelLineWithTimestamp(skipData ? null : PixelData.Copy())
                {
                    FrameNumber = FrameNumber,
                    Temperature = Temperature,
                    InTime = InTime,
                    CameraProcessTime = CameraProcessTime,
                    CameraDeltaToPreviousFrame = CameraDeltaToPreviousFrame
                };
        }

        public void Reset()
        {
            PixelData.Reset();
        }
        
        public bool HasData()
        {
            return PixelData != null && PixelData.Data != null;
        }

        public void CopyFromAndParseTimeStamps(PixelLineWithTimestamp pixelLine)
        {
            // Pixel data is copied only when the source has some. If this line has no buffer yet
            // it gets its own copy; otherwise the source is copied into the existing buffer, so
            // that buffer is reused.
            if (pixelLine.HasData())
            {
                if (PixelData == null)
                {
                    PixelData = pixelLine.PixelData.Copy();
                }
                else
                {
                    pixelLine.PixelData.CopyTo(PixelData);
                }
            }
            // The metadata fields are copied even when the source has no data, which leaves the
            // previous pixels paired with the new timestamps.
            InTime = pixelLine.InTime;
            FrameNumber = pixelLine.FrameNumber;
            Temperature = pixelLine.Temperature;
            CameraId = pixelLine.CameraId;
            CameraProcessTime = pixelLine.CameraProcessTime;
            CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame;
        }

        public void CopyPixelData()
        {
            // Replaces the reference with a private copy, so later writes to the original buffer
            // no longer show through this line.
            PixelData = PixelData.Copy();
        }

        public void ClearData()
        {
            // The null-conditional call does nothing when there is no buffer; setting the property
            // to null afterwards makes HasData return false.
            PixelData?.Clear();
            PixelData = null;
        }
    }
}
