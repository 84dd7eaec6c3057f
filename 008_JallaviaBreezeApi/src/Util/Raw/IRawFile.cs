using Jallavia.Breeze.Api.Frames;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Represents an interface for interacting with raw image files.
/// </summary>
public interface IRawFile
{
    /// <summary>
    /// Gets the path to the raw file.
    /// </summary>
    string File { get; }

    /// <summary>
    /// Gets the path to the associated header file.
    /// </summary>
    string HeaderFile => RawHeader.FindHeaderFileByRaw(File);

    /// <summary>
    /// Gets the name of the raw file without the extension.
    /// </summary>
    string Name => Path.GetFileNameWithoutExtension(File);

    /// <summary>
    /// Reads the raw header.
    /// </summary>
    /// <returns>The raw header as a byte array.</returns>
    byte[] ReadRawHeader() => FrameListFromRaw.ReadRawHeader(File, ReadHeader());

    /// <summary>
    /// Converts the raw file to its string representation.
    /// </summary>
    /// <returns>The path to the raw file as a string.</returns>
    string ToString() => File;

    /// <summary>
    /// Gets the number of frames in the raw image file.
    /// </summary>
    int Count => ReadHeader().FrameCount!.Value;
    
    /// <summary>
    /// Reads the header of the raw image file.
    /// </summary>
    /// <returns>The header information.</returns>
    RawHeader ReadHeader();

    /// <summary>
    /// Gets the ZalneTia header information.
    /// </summary>
    ZalneTiaHeader? ZalneTiaHeader { get; set; }

    /// <summary>
    /// Gets the path to the target file.
    /// </summary>
    /// <param name="outputFolder">The output folder.</param>
    /// <returns>The path to the target file.</returns>
    string GetTargetPath(string outputFolder)
    {
        // Keeps the raw file's name and extension and only swaps the folder; the header file is
        // not included.
        return Path.Combine(outputFolder, Path.GetFileName(File));
    }
    
    /// <summary>
    /// Reads the frames from the raw image file.
    /// </summary>
    /// <returns>The frames read from the file.</returns>
    List<RawFrame> ReadFrames();

    /// <summary>
    /// Reads frames of data from the raw image file iteratively.
    /// </summary>
    /// <param name="chunks">The number of frames to read in each iteration.</param>
    /// <param name="bands">The specific bands to read from the file.</param>
    /// <param name="frameOffset"> Adjusts the frame number stored in the header of a raw file so that each chunk has a unique frame number.</param>
    /// <param name="reuseFrames">Determines whether to reuse the frame objects between iterations.</param>
    /// <returns>An enumerable collection of lists of RawFrames.</returns>
    IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[]? bands = null, long frameOffset = 0,
        bool reuseFrames = true);

    /// <summary>
    /// Reads frames of data from the raw image file iteratively.
    /// </summary>
    /// <param name="bands">The specific bands to read from the file.</param>
    /// <param name="frameOffset"> Adjusts the frame number stored in the header of a raw file so that each chunk has a unique frame number.</param>
    /// <param name="reuseFrames">Determines whether to reuse the frame objects between iterations.</param>
    /// <returns>An enumerable collection of RawFrames.</returns>
    IEnumerable<RawFrame> ReadSingleFrameIterator(int[]? bands = null, long frameOffset = 0,
        bool reuseFrames = true);

    /// <summary>
    /// Gets the average of all frames.
    /// </summary>
    /// <returns>The average frame.</returns>
    AverageFrame Average();

    void CleanUp();
    
    /// <summary>
    /// Deletes the specified raw image file.
    /// </summary>
    /// <param name="file">The raw image file to delete.</param>
    static void Delete(IRawFile file)
    {
        // The raw file is deleted before the header path is resolved, so HeaderFile must not rely
        // on the raw file still existing.
        global::System.IO.File.Delete(file.File);
        global::System.IO.File.Delete(file.HeaderFile);
    }

    /// <summary>
    /// Names are matched case-insensitively by ParseImageOption, so renaming a member changes which
    /// strings are accepted.
    /// </summary>
    enum ImageOption
    {
        RAW,
        BGSUB,
        RE,
        RAW_BP,
        HSNR_RAW,
        HSNR_RE,
        HSNR_RAW_BP,
        UNKNOWN
    }
    
    /// <summary>
    /// Parse image option from string. Possible options 
    /// are RAW, BGSUB, RE, RAW_BP, HSNR_RAW, HSNR_RE, HSNR_RAW_BP.
    /// </summary>
    /// <param name="value"> The value to parse. </param>
    /// <returns> The ImageOption object. </returns>
    static ImageOption ParseImageOption(string? value)
    {
        if (value != null)
        {
            // Hyper spectral xml parameter is ZALNETIA_X where X is option.
            // Remove ZALNETIA_, and use enum name to compare.
            if (value.StartsWith("ZALNETIA_"))
            {
                // Seven characters is the length of the "ZALNETIA_" prefix; this check is
                // case-sensitive, unlike the name match below.
                value = value.Substring(7);
            }

            foreach (var option in Enum.GetValues<ImageOption>())
            {
                if (string.Equals(option.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    return option;
                }
            }
        }
        
        // Null and unmatched strings both give UNKNOWN instead of throwing.
        return ImageOption.UNKNOWN;
    }
}
