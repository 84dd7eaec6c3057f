using DorleMex.Peak.API.Core;
using DorleMex.Peak.API.Exceptions;
using Buffer = DorleMex.Peak.API.Core.Buffer;

namespace DorleMex.Peak.API
{
    /// <summary>
    /// Extension for using Peak with Peak IPL.
    /// </summary>
    public static class IPLExtension
    {
        /// <summary>
        /// DEPRECATED VERSION: Converts a given Buffer to an IPL Image. The pixel format of the given buffer will be
        /// converted to a corresponding pixel format supported by Peak IPL.
        /// </summary>
        /// <param name="buffer">Buffer to convert.</param>
        /// <returns> IPL Image representation describing the Buffer.</returns>
        [System.Obsolete("Use the extension method ToIPLImage(Buffer).", false)]
        public static IPL.Image BufferToImage(Buffer buffer)
        {
            // Calling the extension on a null buffer still reaches ToIPLImage, so the deprecated
            // name raises the same ApiInvalidArgumentException as the new one.
            return buffer.ToIPLImage();
        }

        /// <summary>
        /// Converts a given Buffer to an IPL Image. The pixel format of the given buffer will be
        /// converted to a corresponding pixel format supported by Peak IPL.
        /// </summary>
        /// <param name="buffer">Buffer to convert.</param>
        /// <returns> IPL Image representation describing the Buffer.</returns>
        public static IPL.Image ToIPLImage(this Buffer buffer)
        {
            // The cast to object makes this a reference check that skips any == operator Buffer
            // may overload, so a null argument is caught here rather than inside an operator.
            if ((object)buffer == null)
            {
                throw new ApiInvalidArgumentException("Argument 'buffer' cannot be null.");
            }

            // The image is built from the buffer's image view, so the buffer's pixel format is
            // mapped to one Peak IPL supports at this step.
            return new IPL.Image(buffer.ToImageView());
        }

        /// <summary>
        /// DEPRECATED VERSION: Converts a given BufferPart to an IPL Image. The pixel format of the given buffer will be
        /// converted to a corresponding pixel format supported by Peak IPL.
        /// </summary>
        /// <param name="bufferPart">BufferPart to convert.</param>
        /// <returns>IPL Image representation describing the Buffer.</returns>
        [System.Obsolete("Use the extension method ToIPLImage(BufferPart).", false)]
        public static IPL.Image BufferPartToImage(BufferPart bufferPart)
        {
            return bufferPart.ToIPLImage();
        }

        /// <summary>
        /// Converts a given BufferPart to an IPL Image. The pixel format of the given buffer will be
        /// converted to a corresponding pixel format supported by Peak IPL.
        /// </summary>
        /// <param name="bufferPart">BufferPart to convert.</param>
        /// <returns>IPL Image representation describing the Buffer.</returns>
        public static IPL.Image ToIPLImage(this BufferPart bufferPart)
        {
            // Same reference-only null check as for Buffer; a null part must be rejected before
            // ToImageView is called on it.
            if ((object)bufferPart == null)
            {
                throw new ApiInvalidArgumentException("Argument 'bufferPart' cannot be null.");
            }

            return new IPL.Image(bufferPart.ToImageView());
        }
    }
}
