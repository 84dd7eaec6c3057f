using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Measure;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Jallavia.Breeze.Api.Util.References;

public partial class ReferenceCache
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private ReferenceHandler _referenceHandler;
    private MeasurementSettings _measurementSettings;
    private IWorkspace workspace;

    /// <summary>
    /// Cache of raw header descriptions, it's up to the user to invalidate
    /// the cache when the data changes
    /// </summary>
    private readonly ConcurrentDictionary<string, ReferenceData>
        _headerDescriptionCache;

    /// <summary>
    /// Create a new <see cref="ReferenceCache"/> that loads references from the workspace into the given reference handler.
    /// </summary>
    /// <param name="referenceHandler">Handler that receives the loaded references</param>
    /// <param name="measurementSettings">Settings controlling reference validity and matching</param>
    /// <param name="workspace">Workspace holding the reference folders</param>
    public ReferenceCache(ReferenceHandler referenceHandler,
        MeasurementSettings measurementSettings,IWorkspace workspace)
    {
        _referenceHandler = referenceHandler;
        _measurementSettings = measurementSettings;
        this.workspace = workspace;
        _headerDescriptionCache = new ConcurrentDictionary<string, ReferenceData>();
    }

    public void SetAllReferencesFromLatestFiles(ICamera camera)
    {
        //Reload measummentsettings to inxlude -WR
        _measurementSettings.Reload();

        // Darks are set before the white, since the intensity path builds the white from the
        // latest dark.
        SetDarkReferenceFromLatestFile(camera);
        SetDarkReferenceFromLatestFile(camera, SpectralReference.ReferenceType.DarkAfter);
        SetDarkReferenceFromLatestFile(camera, SpectralReference.ReferenceType.DarkWr);

        if (_measurementSettings.UseWhiteRefIntensity)
        {
            SetWhiteReferenceIntensityFromLatestFile(camera);
        }
        else
        {
            SetWhiteReferenceFromLatestFile(camera);
        }

        // Propagate binary header from latest loaded reference
        _referenceHandler.SetBinaryHeader(camera.BinaryHeader,camera.CameraId);
    }

    /// <summary>
    /// Set the dark reference from the latest file for this camera
    /// </summary>
    /// <param name="camera">Device to set reference for</param>
    public bool SetDarkReferenceFromLatestFile(ICamera camera, ReferenceType darkType = ReferenceType.Dark)
    {
        var path = GetLatestReferenceFilePath(darkType, camera);
        if (path == null) 
        {
            // The after and WR darks fall back to the standard dark file, but that file is then
            // loaded as the requested type below.
            if (darkType != ReferenceType.Dark)
            {
                Logger.Info($"Reference {darkType} not found for camera {camera.CameraId}, falling back to standard Dark.");
                path = GetLatestReferenceFilePath(ReferenceType.Dark, camera);
            }
            
            if (path == null)
                return false;
        }    

        switch (darkType)
        {
            case ReferenceType.DarkAfter:
                _referenceHandler.SetDarkReferenceAfter(new DarkReferenceAfter(path), camera.CameraId);
                break;
            case ReferenceType.DarkWr:
                _referenceHandler.SetDarkReferenceWr(new DarkReferenceWr(path), camera.CameraId);
                break;
            default:
                _referenceHandler.SetDarkReference(new DarkReference(path), camera.CameraId);
                break;
        }
        return true;
    }

    /// <summary>
    /// Set the white reference from the latest file for this camera
    /// </summary>
    /// <param name="camera">Device to set reference for</param>
    private void SetWhiteReferenceFromLatestFile(ICamera camera )
    {
        var path = GetLatestReferenceFilePath(ReferenceType.White, camera);
        if (path == null)
            return; //We might not have any white references.

        _referenceHandler.SetWhiteReference(new WhiteReference(path),camera.CameraId);
    }

    private void SetWhiteReferenceIntensityFromLatestFile(ICamera camera)
    {
        var PathDarkReferenceFile = GetLatestReferenceFilePath(ReferenceType.Dark, camera);
        var PathWhiteRawIntensityReferenceFile = GetLatestReferenceFilePath(ReferenceType.WhiteIntensity, camera);

        // With no dark file the white reference is left unchanged, even when a plain white file
        // exists.
        if (PathDarkReferenceFile != null)
        {
            if (PathWhiteRawIntensityReferenceFile != null)
            {
                DarkReference darkReference = new(PathDarkReferenceFile);
                WhiteIntensityReference whiteIntensityReference = new(PathWhiteRawIntensityReferenceFile);
                _referenceHandler.SetWhiteFromDarkAndIntensity(camera, darkReference, whiteIntensityReference, camera.CameraId);
            }
            else
            {
                SetWhiteReferenceFromLatestFile(camera);
            }
        }
    }

    /// <summary>
    /// Clean up all expired references (based on <see cref="MeasurementSettings.DarkReferenceValid"/> and <see cref="MeasurementSettings.WhiteReferenceValid"/>).
    /// Expired references matching the camera are moved to the recycled references folder of the workspace.
    /// </summary>
    public void CleanupExpiredReferences(ICamera camera, IBreezeProgress progress = null)
    {
        var cameraProperties = new CameraProperties(camera);
        
        // Five groups, one for each call below; the skipped white intensity group still advances
        // the progress so it reaches its maximum.
        if(progress != null)
            progress.SetGroupMaximumAndReset(5);
        CleanupExpiredReferences(cameraProperties, ReferenceType.Dark, _measurementSettings.DarkReferenceValid, progress);
        CleanupExpiredReferences(cameraProperties, ReferenceType.DarkAfter, _measurementSettings.DarkReferenceValid, progress);
        CleanupExpiredReferences(cameraProperties, ReferenceType.DarkWr, _measurementSettings.DarkReferenceValid, progress);
        CleanupExpiredReferences(cameraProperties, ReferenceType.White, _measurementSettings.WhiteReferenceValid, progress);

        if (_measurementSettings.UseWhiteRefIntensity)
            CleanupExpiredReferences(cameraProperties, ReferenceType.WhiteIntensity, _measurementSettings.WhiteReferenceValid, progress);
        else
            progress?.IncStepGroup();            
    }

    /// <summary>
    /// Get the latest reference of the given type for a given camera. If there are no files matching the criteria
    /// on the file system then this call will return null otherwise the path 
    /// </summary>
    /// <param name="type">Type of reference to find</param>
    /// <param name="camera">Camera to find reference for</param>
    public string GetLatestReferenceFilePath(ReferenceType type, ICamera camera)
    {
        // Only the folder for references in the Good state is searched.
        return GetLatestReferenceFilePath(workspace.GetReferenceFilePath(type, SpectralReferenceQuality.ReferenceState.Good), camera, _measurementSettings.ReferenceCacheIntegrationTimeCheck);
    }

    /// <summary>
    /// Get the latest reference file in the folder, we parse the raw file and lookup the header to 
    /// check the dimensions of the image to make sure we at least get the correct spectral range,
    /// in addition we optionally check that the integration time is within a tolerance of 5.
    /// </summary>
    public string GetLatestReferenceFilePath(string referenceFolderPath, ICamera camera, bool integrationTimeCheck = true)
    {
        var paths = GetReferenceFilePaths(referenceFolderPath);
        if(paths.Count == 0)
            return null; //No reference files

        var cameraProperties = new CameraProperties(camera);
        //Loop over all files in the path, search for a file matching crit
        var path = paths.FirstOrDefault(f => IsReferenceMatchingCamera(f, cameraProperties,integrationTimeCheck));

        //Make sure the path ends with raw, if not we have a path to a directory, which we do not expect!
        return path == null || path.EndsWith(".raw")
            ? path
            : throw new CodedException("Cannot find raw reference file", camera.CameraId);
    }

    /// <summary>
    /// Test if the raw file is meant to be used as a reference for the given camera, this compares integration time,
    /// camera id, height and width from the header description. For legacy reasons, the header might not have a integration time or camera name,
    /// on that case we revert to compare only width and height.
    /// </summary>
    private bool IsReferenceMatchingCamera(string rawPath, in CameraProperties cameraProperties, bool integrationTimeCheck)
    {
        // NOTE: This lookup is slow hence we cache
        // the raw header descriptions because we do not expect the reference files and they way they are used to change often.
        // However if that is not true then please clear the cache!

        var headerPath = (string)null;

        try
        {
            var cameraHeight = cameraProperties.ImageHeight;
            var cameraWeight = cameraProperties.ImageWidth;
            var cameraId = cameraProperties.CameraId;

            // Entries live until ClearReference or a parse failure removes them. A file replaced
            // on disk under the same name keeps its old header data.
            if (!_headerDescriptionCache.TryGetValue(rawPath, out ReferenceData headerAndDescription))
            {
                headerPath = RawHeader.FindHeaderFileByRaw(rawPath);

                // Delete the file if missing or empty (corrupt on disk)
                if (!File.Exists(headerPath) || new FileInfo(headerPath).Length == 0)
                {
                    Logger.Warn($"Header is missing for {rawPath}. Deleting corrupt files.");
                    FileHelper.DeleteRawFiles(rawPath, headerPath);
                    return false;
                }

                var header = new RawHeader(headerPath);
                var description = header.GetDescriptionData();

                // TryAdd may lose a race with another thread. The freshly built value is used
                // locally either way, so the result does not depend on who won.
                _headerDescriptionCache.TryAdd(rawPath, new ReferenceData(description, header));
                headerAndDescription = new ReferenceData(description, header);
            }

            var descriptionData = headerAndDescription.DescriptionData;

            var fileHeight = headerAndDescription.Header.BandCount.Value;
            var fileWidth = headerAndDescription.Header.LineWidth.Value;

            // For the situation where the description is missing in the header, we expect the image height and
            // width to be the same
            if (descriptionData is not { BreezeHeader: true })
            {
                return cameraHeight == fileHeight && cameraWeight == fileWidth;
            }

            // Ensure that the Id of the camera matches if possible
            // Prefer the Id over type and name
            if (descriptionData.CameraId != null && descriptionData.CameraId != cameraId)
            {
                return false;
            }

            // check that the integration time is within 5ms of the reference (only if it's in the header... it might not be)
            if (integrationTimeCheck &&
                descriptionData.IntegrationTime != null &&
                !descriptionData.IntegrationTime.IsWithin(cameraProperties.IntegrationTime, 5.0f))
            {
                return false;
            }

            // Check camera mode if it's present in both (only for Datasets... references won't have mode)
            var currentMode = cameraProperties.Mode;
            // A camera with no mode skips this check, while a camera with a mode rejects any file
            // whose mode differs, including files with no mode.
            if (currentMode != null && currentMode != descriptionData.CameraMode)
            {
                return false;
            }

            return cameraHeight == fileHeight &&
                   cameraWeight == fileWidth &&
                   cameraProperties.CameraType == descriptionData.CameraType &&
                   cameraProperties.CameraName == descriptionData.CameraName;

        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error parsing file {RawPath}. Deleting potentially corrupt files", rawPath);
            // The header path may not have been resolved yet if the failure came from the cache or
            // the property reads.
            headerPath ??= RawHeader.FindHeaderFileByRaw(rawPath);
            FileHelper.DeleteRawFiles(rawPath, headerPath);
            // The entry is removed so a later file at the same path is parsed fresh.
            _headerDescriptionCache.TryRemove(rawPath, out _);
            return false;
        }
    }

    private readonly partial record struct CameraProperties(int ImageHeight, int ImageWidth, int? CameraId, string CameraType, string CameraName, float IntegrationTime, string Mode);

    private readonly partial record struct CameraProperties
    {
        /// <summary>
        /// The camera's values as the reference headers record them (camera type, name and mode as
        /// in RawFileWriter.CreateDefaultDescription).
        /// </summary>
        public CameraProperties(ICamera camera) : this(camera.ImageHeight, camera.ImageWidth, camera.CameraId,
            camera.GetCameraType, camera.GetName, camera.IntegrationTime, (camera as IModes)?.GetMode())
        {
        }
    }
    private readonly record struct ReferenceData(RawHeader.DescriptionData DescriptionData, RawHeader Header);

    /// <summary>
    /// Cleanup expired references of the given <paramref name="type"/>
    /// </summary>
    private void CleanupExpiredReferences(CameraProperties cameraProperties, ReferenceType type, TimeSpan? validDuration, IBreezeProgress progress)
    {
        // A null validity means references never expire.
        if(!validDuration.HasValue)
        {
            progress?.IncStepGroup();
            return;//No cleanup to do!
        }
        
        var refPaths = GetReferenceFilePaths(workspace.GetReferenceFilePath(type, SpectralReferenceQuality.ReferenceState.Good));
        if (refPaths.Count == 0)
        {
            progress?.IncStepGroup();
            return; //No references to cleanup
        }
            
        
        // Local time is used to match the local timestamps compared on each file below.
        var validTimeStamp = DateTime.Now.Subtract(validDuration.Value);
        //Include at least these refs
        var refsToKeepCount = _measurementSettings.ReferenceFilesToKeepCount;
        if (progress is not null)
            progress.SetMaximumAndReset(refPaths.Count);
        uint refsCleaned = 0;
        foreach (var path in refPaths)
        {
            var timestamp = GetReferenceFileTimeStamp(path);
            progress?.IncStep(1);
            // The newest matching references are kept first whatever their age. Non-matching files
            // seen while the count is still positive are skipped too, so they are never cleaned in
            // this pass, even when expired.
            if (refsToKeepCount > 0)
            {
                // Integration time is ignored here, so a reference taken at another exposure still
                // uses up one of the kept slots.
                if (IsReferenceMatchingCamera(path, cameraProperties, false))
                {
                    refsToKeepCount--;
                }
                continue;
            }
            
            // Paths are ordered newest first, so once the kept count is spent every remaining file
            // is judged only by age.
            if(timestamp >= validTimeStamp) //We keep this we don't need to cleanup this!
                continue;
            
            if (IsReferenceMatchingCamera(path, cameraProperties,false))
            {
                ClearReference(type, cameraProperties.CameraId, path);
                refsCleaned++;
            }
        }
        if (refsCleaned > 0)
        {
            Logger.Debug($"Cleaned up {refsCleaned} expired reference(s) older than {validDuration.Value} for camera {cameraProperties.CameraType} (Id {cameraProperties.CameraId}): moved to workspace Data/Recycled/References/{type}.");
        }
        progress?.IncStepGroup();
    }

    /// <summary>
    /// Get the time-stamp of the given reference file path, reference files have the format
    /// 20180629_090814.raw or 20180629_090814_256.raw. So just parse the date and time to get the time-stamps.
    /// If the date parse fails it will fallback to the date given by the file system (last created).
    /// </summary>
    public static DateTime GetReferenceFileTimeStamp(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        try
        {
            var fileName = Path.GetFileName(filePath);
            // The first 15 characters must match the pattern exactly. A shorter name throws on the
            // slice and falls through to the file system creation time, as does a bad parse.
            var utcTimeStr = DateTime.ParseExact(fileName[..15], "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            
            // The character at the sixth position from the end is the underscore only for names
            // like 20180629_090814_256.raw. The value added is the character code of the
            // fifth-from-end character, not the parsed digits, so "_256" adds the code of '2'.
            if (fileName[^6] == '_') //Might have a millisecond added...
                return utcTimeStr.AddMilliseconds(fileName[^5]);
            return utcTimeStr;
        }
        catch
        {
            //Ignore
        }
        // Creation time is local time, while names parsed above are treated as unzoned. Mixed
        // sources can therefore sort out of true order.
        return File.GetCreationTime(filePath);
    }

    /// <summary>
    /// Get the all raw file paths matching the given raw directory, order by the time-stamp in the
    /// file name (see <see cref="GetReferenceFileTimeStamp(string)"/>)
    /// </summary>
    public static List<string> GetReferenceFilePaths(string referenceFolderPath)
    {
        if(Directory.Exists(referenceFolderPath))
            return Directory.GetFiles(referenceFolderPath, "*.raw", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => GetReferenceFileTimeStamp(f)).ToList();

        // Return an empty ref list.
        return new List<string>();
        
    }

    /// <summary>
    /// Clears given references for a given camera. If the reference is not meant for the camera, it won't be affected.
    /// The reference files including the header file are moved to the recycled references folder of the workspace.
    /// </summary>
    public void ClearReferences(ReferenceType type, ICamera camera)
    {   
        var refPath = workspace.GetReferenceFilePath(type,SpectralReferenceQuality.ReferenceState.Good);
        var cameraProperties = new CameraProperties(camera);
        
        //Folder contains reference files in correct sensor mode, dims etc..
        foreach (var path in GetReferenceFilePaths(refPath))
        {
            if (IsReferenceMatchingCamera(path, cameraProperties,false))
            {
                ClearReference(type, camera.CameraId, path);
            }
        }
    }

    /// <summary>
    /// Clears a reference by moving the raw file and its header to the recycled references folder of the workspace.
    /// This is an unconditional call, errors are logged.
    /// </summary>
    public void ClearReference(ReferenceType type, int? cameraId, string rawPath)
    {
        try
        {
            // The cache entry goes first so a failed move cannot leave stale header data for this
            // path.
            _headerDescriptionCache.TryRemove(rawPath, out _);
            // Each type is recycled into its own subfolder of the workspace's recycled path.
            var destinationPath = Path.Combine(workspace.RecycledPath, "References", type.ToString());
            FileHelper.MoveFileToFolder(rawPath, destinationPath);

            //There might not be a header attached to the reference, this is valid!
            var headerPath= Jallavia.Breeze.Api.Util.Raw.RawHeader.FindHeaderFileByRaw(rawPath);
            // Some references have no header file, so only an existing one is moved.
            if(File.Exists(headerPath))
                FileHelper.MoveFileToFolder(headerPath, destinationPath);
        }
        catch (Exception ex)
        {
            // This can happen if moving the file fails, for example the file is in use
            Logger.Error(ex, $"Error clearing reference {rawPath} for camera id {cameraId}");
        }
    }
}
