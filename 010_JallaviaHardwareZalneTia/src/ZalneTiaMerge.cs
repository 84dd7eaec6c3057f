/*
 * Merges one set of ZalneTia measurements (a line profiler, a SWIR cube, and optional VNIR, LWIR
 * and MWIR recordings) into a single co-aligned output measurement through the ppsdk batch
 * post-processor. Merge selects the measurements by their CameraName and Type metadata and
 * converts any Telops recordings into reflectance files in temporary folders. It gathers all paths
 * into a MergeRequest, which CreateProcessingInputs expands into named native inputs. These inputs
 * are added to one PostProcessInBatch instance, which is then initialized, started and polled for
 * progress. After the batch ends, the output measurement receives metadata, the SWIR comment and
 * one thumbnail per sensor present. ConvertMetadataPathToRelativeMeasurement resolves every
 * recorded file path into the folder of its measurement.
 */
using System.Diagnostics;
using ppsdk;
using NLog;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.MetaData;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using zalnetia;

namespace Jallavia.Hardware.ZalneTia;

public static class ZalneTiaMerge
{
    /// <summary>
    /// Class-wide NLog logger; processing inputs are logged at Trace level and path mapping at
    /// Debug level.
    /// </summary>
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Collects every file path and reflectance target frame range that one merge needs, so
    /// CreateProcessingInputs can build all batch inputs from a single object. The VNIR entries
    /// hold null when there is no VNIR measurement, and the Telops lists are empty when that sensor
    /// is absent.
    /// </summary>
    private sealed class MergeRequest
    {
        public required string VnirFile { get; init; }
        public required string SwirFile { get; init; }
        public required IReadOnlyList<string> MwirFiles { get; init; }
        public required IReadOnlyList<string> LwirFiles { get; init; }
        public required string LineProfilerFile { get; init; }
        public required string ProcessingConfigFile { get; init; }
        public required string PixelCorrespondenceConfigFile { get; init; }
        public required string OutputFile { get; init; }
        public required string VnirReflectanceTargetFile { get; init; }
        public required string SwirReflectanceTargetFile { get; init; }
        public required string ReferenceReflectanceFile { get; init; }
        /// <summary>
        /// Frame ranges are inclusive indexes into the white reference.
        /// </summary>
        public required uint VnirStartFrameReflectanceTarget { get; init; }
        public required uint VnirEndFrameReflectanceTarget { get; init; }
        public required uint SwirStartFrameReflectanceTarget { get; init; }
        public required uint SwirEndFrameReflectanceTarget { get; init; }
        public required bool PrintDebugInfo { get; init; }
    }

    /// <summary>
    /// Pairs the image id passed to addProcessingInputs with the disposable native input struct,
    /// which Merge disposes right after adding it.
    /// </summary>
    private sealed record NamedProcessingInput(string ImageId, ProcessingInputsLegacy_t Input);

    private const bool Debug = true;

    /// <summary>
    /// Throws CodedException on the first missing measurement, missing file or failing ppsdk call.
    /// The batch object receives its config, its pixel correspondence setup and its inputs before
    /// initializeAll, and initializeAll runs before startProcessImages. The frame count returned by
    /// initializeAll sets the progress maximum.
    /// </summary>
    public static void Merge(IBreezeProgress progress, RtWorkflow workflow, List<Measurement> measurements,
        string outputMeasurementDirectory)
    {
        // The batch writes the merged cube directly into the output measurement folder under a
        // fixed name.
        var outputFile = Path.Combine(outputMeasurementDirectory, "measurement.raw");
        var outputMeasurement = new Measurement(workflow, outputMeasurementDirectory);
        var usedMeasurements = new List<Measurement>();

        progress.InfoText = "Preparing inputs...";
        Logger.Info($"PPSDK version: {PostProcessInBatch.getVersion()}");
        Logger.Info($"PixelCorrespondence version: {PostProcessInBatch.getPixelCorrespondenceVersion()}");
        using var pp = new PostProcessInBatch();
        // Native debug printing is switched on unconditionally; the request's PrintDebugInfo value
        // is only stored.
        pp.setPrintDebugInfo(true);

        var sw = Stopwatch.StartNew();

        // Both ppsdk config files are read from the application directory, not from the
        // measurements.
        var processingConfigFile = Path.Combine(AppContext.BaseDirectory, "ppsdk_parameters.json");
        Logger.Info($"Setting processing config file: {processingConfigFile}");
        int errorCode;
        pp.setConfigFile(processingConfigFile, out errorCode);
        // setConfigFile, addProcessingInputs and initializeAll report success with a positive
        // code, so zero counts as failure here. startProcessImages is checked for negative values
        // and wait is checked against ZALNETIA_PPSDK_OK instead.
        if (errorCode <= 0)
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError,
                $"Unable to read processing config file: {pp.getMessage((ReturnCode_e)errorCode)}.");
        }

        // The line profiler is required. Its recorded SourceFile1 path is remapped into the
        // profiler's own folder and must exist there.
        var lineProfiler = measurements.FirstOrDefault(m =>
            m.MetaDataProperties.GetValueNullIfMissing("CameraName") == "ZalneTia Line Profiler")
            ?? throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "No profiler measurement found.");
        var lineProfilerMetadataPath = lineProfiler.MetaDataProperties.GetValueNullIfMissing("SourceFile1");
        var lineProfilerFile = ConvertMetadataPathToRelativeMeasurement(lineProfiler, lineProfilerMetadataPath, true);

        // SWIR is required as well. It later supplies the field of view, the barcode, the comment
        // and the white reference for its reflectance input.
        var swir = measurements.FirstOrDefault(m =>
            m.MetaDataProperties.GetValueNullIfMissing("CameraName") == "ZalneTia SDK" &&
            m.MetaDataProperties.GetValue("Type", "NA").Contains("SWIR_640")) ?? throw new CodedException(
            CodedMessage.ZalneTiaPpSdkError, "No SWIR measurement found.");
        var swirFile = swir.RawFile.File;
        if (!File.Exists(swirFile))
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Missing SWIR file.");
        }

        var pixelCorrespondenceConfigFile = Path.Combine(AppContext.BaseDirectory, "Calibration_alaska.json");
        Logger.Info($"Setting pixel correspondence config file: {pixelCorrespondenceConfigFile}");
        Logger.Info("This file contains paths to set files for the cameras. Default files are included with the Breeze installation.");
        if (!File.Exists(pixelCorrespondenceConfigFile))
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Missing pixelCorrespondenceConfigFile.");
        }

        // The pixel correspondence setup takes the profiler and SWIR files and runs before any
        // processing input is added.
        pp.setToPixelCorrespondenceDLL(pixelCorrespondenceConfigFile, lineProfilerFile, swirFile);

        // VNIR, LWIR and MWIR are optional; each lookup yields null when no measurement matches.
        var vnir = measurements.FirstOrDefault(m =>
            m.MetaDataProperties.GetValueNullIfMissing("CameraName") == "ZalneTia SDK" &&
            m.MetaDataProperties.GetValue("Type", "NA").Contains("VNIR_1800"));

        var lwir = measurements.FirstOrDefault(m =>
            m.MetaDataProperties.GetValueNullIfMissing("CameraName") == "ZalneTia Telops" &&
            m.MetaDataProperties.GetValue("Type", "NA").Contains("Telops_LWIR"));

        var mwir = measurements.FirstOrDefault(m =>
            m.MetaDataProperties.GetValueNullIfMissing("CameraName") == "ZalneTia Telops" &&
            m.MetaDataProperties.GetValue("Type", "NA").Contains("Telops_MWIR"));

        // Null entries are kept in this list and skipped later when SourceFile keys are written,
        // so the order of this list sets the SourceFile numbering.
        usedMeasurements.Add(lineProfiler);
        usedMeasurements.Add(swir);
        usedMeasurements.Add(vnir);
        usedMeasurements.Add(lwir);
        usedMeasurements.Add(mwir);

        // This single reference reflectance file is shared by the VNIR and SWIR inputs.
        var refReflectanceFile = Path.Combine(AppContext.BaseDirectory, "19102317_zalnetia.txt");
        Logger.Info($"Setting reference reflectance file: {refReflectanceFile}");
        if (!File.Exists(refReflectanceFile))
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Missing reference reflectance file.");
        }

        // The Telops conversions run while this initializer is evaluated, so temporary reflectance
        // files exist before any batch input is created. End frames are last indexes: a white
        // reference with 20 frames gives 19. Without VNIR, VnirFile is null and
        // CreateProcessingInputs emits no VNIR input.
        var merge = new MergeRequest
        {
            LineProfilerFile = lineProfilerFile,
            SwirFile = swir.RawFile.File,
            SwirReflectanceTargetFile = swir.WhiteReference.File,
            VnirFile = vnir?.RawFile.File,
            VnirReflectanceTargetFile = vnir?.WhiteReference.File,
            LwirFiles = CreateAndGetTelopsReflectionFilesFromRadiance(lwir),
            MwirFiles = CreateAndGetTelopsReflectionFilesFromRadiance(mwir),
            ProcessingConfigFile = processingConfigFile,
            PixelCorrespondenceConfigFile = pixelCorrespondenceConfigFile,
            OutputFile = outputFile,
            ReferenceReflectanceFile = refReflectanceFile,
            VnirStartFrameReflectanceTarget = 0,
            VnirEndFrameReflectanceTarget = vnir == null ? 0 : (uint)(vnir.WhiteReference.Frames.Count - 1),
            SwirStartFrameReflectanceTarget = 0,
            SwirEndFrameReflectanceTarget = (uint)(swir.WhiteReference.Frames.Count - 1),
            PrintDebugInfo = true
        };

        // Inputs are produced lazily, so each native input is created, logged, added and disposed
        // before the next one is built.
        foreach (var (imageId, input) in CreateProcessingInputs(merge))
        {
            using (input)
            {
                PrintProcessingInput(imageId, input);
                pp.addProcessingInputs(imageId, input, out errorCode);
                if (errorCode <= 0)
                {
                    throw new CodedException(CodedMessage.ZalneTiaPpSdkError,
                        $"Unable to add processing input for image {imageId}: {pp.getMessage((ReturnCode_e)errorCode)}.");
                }
            }
        }

        progress.InfoText = "Initializing processing...";
        Logger.Debug("Initializing processing...");
        // info holds the frame count and the spatial and spectral sizes of the merged cube, and it
        // stays alive until Merge returns.
        using var info = pp.initializeAll(out errorCode);
        if (errorCode <= 0)
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError,
                $"Unable to initialize batch processing: {pp.getMessage((ReturnCode_e)errorCode)}");
        }

        Logger.Debug("Starting processing...");
        // Processing continues in the background after this call; the loop below polls it.
        var returnCode = pp.startProcessImages(outputFile);
        if (returnCode < 0)
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError,
                $"Failed to start batch processing: {pp.getMessage(returnCode)}");
        }

        progress.InfoText = "Co-aligning and merging data...";
        // Progress advances by the difference between successive processed-frame counts: readings
        // of 120 and then 300 add 120 steps and then 180. Because of the do-while, at least one
        // reading is taken even if the batch has already stopped.
        progress.SetMaximumAndReset((int)info.number_of_frames);
        uint cur = 0;
        do
        {
            uint newFrames = pp.getProcessedFrameCount();
            progress.IncStep((int)(newFrames - cur));
            cur = newFrames;
        } while (pp.isRunning());

        // wait returns the final result code of the batch, which is checked only after the cleanup
        // below.
        returnCode = pp.wait();
        // The converted Telops files are read by the batch alone, so their temporary folders go now.
        foreach (var folder in merge.LwirFiles.Concat(merge.MwirFiles).Select(Path.GetDirectoryName).Distinct())
            Directory.Delete(folder!, true);

        if (returnCode != ReturnCode_e.ZALNETIA_PPSDK_OK)
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError,
                $"Batch processing failed: {pp.getMessage(returnCode)}. Refer to the Runtime console output for details.");
        }

        // Numbering skips null measurements: without VNIR, the profiler, SWIR, LWIR and MWIR
        // become SourceFile1 to SourceFile4.
        var sourceIndex = 1;
        foreach (var measurement in usedMeasurements)
        {
            if (measurement != null)
            {
                outputMeasurement.MetaDataProperties.Add("SourceFile" + sourceIndex++, measurement.Folder);
            }
        }

        outputMeasurement.MetaDataProperties.Add("Frames", info.number_of_frames);
        outputMeasurement.MetaDataProperties.Add("PixelsPerLine", info.spatial_size);
        outputMeasurement.MetaDataProperties.Add("Wavelength", info.spectral_size);

        // Resolution is derived from the SWIR field of view and the merged line width reported by
        // the batch.
        float fieldOfView = swir.MetaDataProperties.GetNumberFloat("FieldOfView");
        outputMeasurement.MetaDataProperties.Add("FieldOfView", fieldOfView);
        var resolution = new Resolution(new FieldOfView(fieldOfView), new LineWidth((int)info.spatial_size));
        outputMeasurement.MetaDataProperties.Add("Resolution", resolution.Value);

        // The barcode is "NA" when the SWIR recording carries no target name.
        var barcode = swir.MetaDataProperties.GetValue("MeasurementTargetNameAtRecording", "NA");
        outputMeasurement.MetaDataProperties.Add("Barcode", barcode);
        // The barcode is appended only when a ZalneTia header is present.
        outputMeasurement.ZalneTiaHeader?.comment += $"Barcode: {barcode}";

        // Runs before Save and writes the merged raw header directly.
        CopyCommentToMergedMeasurement(outputMeasurement, swir);

        outputMeasurement.Save();

        progress.InfoText = "Generating thumbnails...";
        // Band names of the merged cube are read once and shared by every thumbnail call.
        var bandNames = outputMeasurement.RawFile.ReadHeader().BandNames;
        var histogram = workflow.Histogram;
        // Sensors that are absent are null here, and CreateThumbnail skips them.
        CreateThumbnail(progress, outputMeasurement, vnir, bandNames, histogram);
        CreateThumbnail(progress, outputMeasurement, swir, bandNames, histogram);
        CreateThumbnail(progress, outputMeasurement, lwir, bandNames, histogram);
        CreateThumbnail(progress, outputMeasurement, mwir, bandNames, histogram);

        sw.Stop();
        Logger.Debug($"Processing finished in {sw.Elapsed.TotalSeconds}s {sw.Elapsed.Milliseconds:F0}ms.");
    }

    /// <summary>
    /// Picks RGB bands from the merged band names, limited to the band range of the given source
    /// measurement, so each thumbnail shows that sensor's share of the merged cube. The maximum
    /// signal is computed over those bands of the merged file, using the header's data ignore value
    /// or its default when unset. The thumbnail is labelled with the source's Type, and a null
    /// measurement produces nothing.
    /// </summary>
    private static void CreateThumbnail(IBreezeProgress progress, Measurement outputMeasurement,
        Measurement? measurement, BandNames bandNames, RtWorkflow.ImageHistogram histogram)
    {
        if (measurement != null)
        {
            var rawFile = outputMeasurement.RawFile;
            var rawHeader = rawFile.ReadHeader();
            var rgbBands = RgbBands.FromRange(bandNames, measurement.RawFile.ReadHeader().BandNames.GetRange());
            var rgbBandIndexes = rgbBands.Array();

            var defaultRgbBands = RgbBands.FromString("0;1;2");
            var maxSignalRunnable = MaxSignal.FromMaxValue(rawFile.ReadSingleFrameIterator(rgbBandIndexes),
                rawHeader.LineWidth!.Value, defaultRgbBands, default(MaxSignal.MaxSignalRounding), progress, null, null,
                rawHeader.DataIgnoreValue.GetValueOrDefault());

            ThumbnailGenerator.Perform(progress, outputMeasurement.RawFile.File, new List<RtPixel>(), false, histogram,
                null, rgbBands, measurement.MetaDataProperties.GetValue("Type", "NA"), maxSignalRunnable);
        }
    }

    private static void CopyCommentToMergedMeasurement(Measurement mergedMeasurement, Measurement swirMeasurement)
    {
        // swirHeader holds the merged measurement's header, not the SWIR one; it is read here and
        // rewritten below.
        var swirHeader = mergedMeasurement.RawFile.ReadHeader();
        var swirHeaderDescription = new Description(swirHeader.Description);

        // The generator entry of the header description is copied into the merged metadata.
        var generator = swirHeaderDescription.Get("generator");
        mergedMeasurement.MetaDataProperties.Add("generator", generator);

        // Only the SWIR measurement's last comment is carried over. Without one, the header is not
        // rewritten.
        var lastComment = swirMeasurement.Comments.List.LastOrDefault();
        if (lastComment != null)
        {
            mergedMeasurement.Comments.Add(lastComment);
            swirHeaderDescription.Set("Comment", lastComment.Text);
            swirHeader.Description = swirHeaderDescription.ToString();
            RawFileHeaderWriter.WriteHeader(swirHeader);
        }
    }

    /// <summary>
    /// Logs one native input at Trace level; for Telops inputs only image_file is set.
    /// </summary>
    private static void PrintProcessingInput(string imageId, ProcessingInputsLegacy_t input)
    {
        Logger.Trace("Processing input: " + imageId);
        Logger.Trace("  image_file: " + input.image_file);
        Logger.Trace("  out_image_file: " + input.out_image_file);
        Logger.Trace("  reflectance_target_file: " + input.reflectance_target_file);
        Logger.Trace("  reference_reflectance_file: " + input.reference_reflectance_file);
        Logger.Trace($"  start_frame_reflectance_target: {input.start_frame_reflectance_target}");
        Logger.Trace($"  end_frame_reflectance_target: {input.end_frame_reflectance_target}");
    }

    /// <summary>
    /// Converts one Telops measurement to reflectance and returns the converted .sc files; a null
    /// measurement yields an empty list and creates no folder. The High1/High2 and Low1/Low2
    /// recordings are averaged into high and low references, the low average also supplies the
    /// spectral calibration, and the correction maps are chosen by serial number. Merge deletes the
    /// folders of the returned files.
    /// </summary>
    private static List<string> CreateAndGetTelopsReflectionFilesFromRadiance(Measurement? measurement)
    {
        if (measurement == null)
        {
            return [];
        }

        // SourceFile1 is resolved with throwIfMissing set, so a Telops measurement without its
        // first source file throws instead of returning an empty list.
        var sourceFileIndex = 1;
        var sourceFilePath = measurement.MetaDataProperties.GetValue("SourceFile" + sourceFileIndex, "NA");
        var baselinePath = ConvertMetadataPathToRelativeMeasurement(measurement, sourceFilePath, true);

        var highA = ConvertMetadataPathToRelativeMeasurement(measurement,
            measurement.MetaDataProperties.GetValue("High1", "NA"), true);
        var highB = ConvertMetadataPathToRelativeMeasurement(measurement,
            measurement.MetaDataProperties.GetValue("High2", "NA"), true);
        var lowA = ConvertMetadataPathToRelativeMeasurement(measurement,
            measurement.MetaDataProperties.GetValue("Low1", "NA"), true);
        var lowB = ConvertMetadataPathToRelativeMeasurement(measurement,
            measurement.MetaDataProperties.GetValue("Low2", "NA"), true);

        // A fresh temporary folder, prefixed with the measurement name, keeps the LWIR and MWIR
        // outputs apart.
        var outputFolder = Directory.CreateTempSubdirectory(measurement.Name);
        using var reader = new ConvertFTIRtoENVI();

        // LWIR gets 65534 and any other Type gets 65535; the same value selects the correction map
        // files below.
        var telopsSn = measurement.MetaDataProperties.GetValue("Type", "NA").Contains("Telops_LWIR") ? 65534u : 65535u;

        if (!reader.setSerialNumber(telopsSn))
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, $"Unable to set serial number to {telopsSn}");
        }

        // High1 and High2 are averaged into one high reference, and the low pair below follows the
        // same pattern.
        using var averageHigh = new AverageFTIRtoMatrix();
        averageHigh.addFile(highA);
        averageHigh.addFile(highB);
        if (!averageHigh.calculateAverage())
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, $"Unable to calculate average high for {highA} and {highB}.");
        }
        using var averageLow = new AverageFTIRtoMatrix();
        averageLow.addFile(lowA);
        averageLow.addFile(lowB);
        if (!averageLow.calculateAverage())
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, $"Unable to calculate average low for {lowA} and {lowB}.");
        }

        // The converter is handed to the reader only after each of its setters has succeeded.
        var converter = new FTIRReflectanceConverter();
        if (!converter.setSpectralCalibration(averageLow.getSpectralCalibrationMatrix()))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "setSpectralCalibration failed");

        if (!converter.setHighReflectivityMeasurement(averageHigh.getAverageMatrix()))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "setHighReflectivityMeasurement failed");

        if (!converter.setLowReflectivityMeasurement(averageLow.getAverageMatrix()))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "setLowReflectivityMeasurement failed");

        var highReflectivityCorrectionMap = Path.Combine(AppContext.BaseDirectory, telopsSn ==
            65534u ? "TEL-12112_HighReflectanceCorrectionMap.radiance.sc" : "TEL-12111_HighReflectanceCorrectionMap.radiance.sc");
        Logger.Info($"Setting high reflectivity correction map: " + highReflectivityCorrectionMap);
        if (!converter.setHighReflectivityCorrectionMap(highReflectivityCorrectionMap))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "setHighReflectivityCorrectionMap failed");

        // The map passed to the low reflectivity setter is the HighEmissivity file for the chosen
        // serial number.
        var lowReflectivityCorrectionMap = Path.Combine(AppContext.BaseDirectory, telopsSn ==
            65534u ? "TEL-12112_HighEmissivityCorrectionMap.radiance.sc" : "TEL-12111_HighEmissivityCorrectionMap.radiance.sc");
        Logger.Info($"Setting high emissivity correction map: " + lowReflectivityCorrectionMap);
        if (!converter.setLowReflectivityCorrectionMap(lowReflectivityCorrectionMap))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "setLowReflectivityCorrectionMap failed");

        if (!reader.setReflectanceConverter(converter))
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Unable to set reflectance converter.");

        // Converts SourceFile1, SourceFile2 and so on until a resolved path does not exist. Later
        // paths use throwIfMissing false, so a gap ends the loop without an error: with
        // SourceFile1 and SourceFile2 present and SourceFile3 missing, two files are converted.
        while (File.Exists(baselinePath))
        {
            if (!reader.convertImage(baselinePath, Path.Combine(outputFolder.FullName, Path.GetFileName(baselinePath))))
            {
                throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Unable to convert file '" + baselinePath + "'");
            }

            sourceFilePath = measurement.MetaDataProperties.GetValue("SourceFile" + ++sourceFileIndex, "NA");
            baselinePath = ConvertMetadataPathToRelativeMeasurement(measurement, sourceFilePath, false);
        }

        // Only files with a .sc extension, in any letter case, are returned; any other files in
        // the folder are left out.
        return Directory.GetFiles(outputFolder.FullName).Where(f => string.Equals(Path.GetExtension(f), ".sc", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// This is evaluated lazily, so each input is built only as the caller asks for it. Image ids
    /// are VNIR (when there is a VNIR measurement), SWIR, then MWIR_1..n and LWIR_1..n in list
    /// order. Telops inputs carry only an image file because they are already converted to
    /// reflectance.
    /// </summary>
    private static IEnumerable<NamedProcessingInput> CreateProcessingInputs(MergeRequest request)
    {
        if (request.VnirFile != null)
        {
            yield return new NamedProcessingInput(
                "VNIR",
                CreateReflectanceInput(
                    request.VnirFile,
                    request.VnirReflectanceTargetFile,
                    request.ReferenceReflectanceFile,
                    request.VnirStartFrameReflectanceTarget,
                    request.VnirEndFrameReflectanceTarget));
        }

        yield return new NamedProcessingInput(
            "SWIR",
            CreateReflectanceInput(
                request.SwirFile,
                request.SwirReflectanceTargetFile,
                request.ReferenceReflectanceFile,
                request.SwirStartFrameReflectanceTarget,
                request.SwirEndFrameReflectanceTarget));

        for (var i = 0; i < request.MwirFiles.Count; i++)
        {
            yield return new NamedProcessingInput(
                $"MWIR_{i + 1}",
                CreateSimpleInput(request.MwirFiles[i]));
        }

        for (var i = 0; i < request.LwirFiles.Count; i++)
        {
            yield return new NamedProcessingInput(
                $"LWIR_{i + 1}",
                CreateSimpleInput(request.LwirFiles[i]));
        }
    }

    /// <summary>
    /// Builds an input with a white reference file, a reference reflectance file and an inclusive
    /// frame range, used for VNIR and SWIR.
    /// </summary>
    private static ProcessingInputsLegacy_t CreateReflectanceInput(
        string imageFile,
        string reflectanceTargetFile,
        string referenceReflectanceFile,
        uint startFrameReflectanceTarget,
        uint endFrameReflectanceTarget)
    {
        return new ProcessingInputsLegacy_t
        {
            image_file = imageFile,
            reflectance_target_file = reflectanceTargetFile,
            reference_reflectance_file = referenceReflectanceFile,
            start_frame_reflectance_target = startFrameReflectanceTarget,
            end_frame_reflectance_target = endFrameReflectanceTarget
        };
    }

    /// <summary>
    /// Builds an input with only the image file set, used for the Telops reflectance files.
    /// </summary>
    private static ProcessingInputsLegacy_t CreateSimpleInput(string imageFile)
    {
        return new ProcessingInputsLegacy_t
        {
            image_file = imageFile
        };
    }

    /// <summary>
    /// Keeps only the file name of a recorded path and places it in the measurement's own folder,
    /// so recordings moved elsewhere still resolve: "/old/run/cube.raw" with folder "/data/A"
    /// becomes "/data/A/cube.raw". Null or empty input returns "" without any existence check.
    /// Otherwise, a missing file throws only when throwIfMissing is set.
    /// </summary>
    private static string ConvertMetadataPathToRelativeMeasurement(Measurement measurement, string metadataPath, bool throwIfMissing = true)
    {
        if (string.IsNullOrEmpty(metadataPath) )
        {
            return "";
        }
        string local;
        var metadataFolder = measurement.Folder;
        var fileName = Path.GetFileName(metadataPath);
        local = Path.GetFullPath(Path.Combine(metadataFolder, fileName));
        Logger.Debug($"Mapped metadata path '{metadataPath}' to local absolute path '{local}' based on folder '{metadataFolder}'.");
        if (throwIfMissing && !File.Exists(local))
        {
            throw new CodedException(CodedMessage.ZalneTiaPpSdkError, "Missing file '" + local + "'.");
        }
        return local;
    }
}
