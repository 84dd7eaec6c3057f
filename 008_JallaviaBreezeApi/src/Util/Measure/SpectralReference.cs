/*
 * Wraps a raw frame file as a dark or white calibration reference, delegating reading, header
 * access and cleanup to the IRawFile it holds. Each nested subclass fixes a ReferenceType.
 * Constructors that receive MaxSignal and MeasurementSettings also build a quality object, which
 * pulls frame statistics through Stastistics, where they are cached until CleanUp. The Find
 * helpers locate sibling reference files through SpectralReferenceHelper, and when asked, dark
 * lookups can build a frame from a binary header background. Static factories build dark
 * references by type, a dark reference from one freshly created camera-sized frame, and a white
 * reference filled with the camera's max signal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Measure;

public abstract class SpectralReference : IRawFile {
    /// <summary>
    /// Filled on the first Stastistics call and cleared only by CleanUp.
    /// </summary>
    private FrameStatistics _statistics = null;
    /// <summary>
    /// Defaults to construction time. Date returns it for references not on disk, and
    /// CreateDescription passes it on as the description time.
    /// </summary>
    public DateTimeOffset TimeStamp { get; set; } = DateTimeOffset.Now;

    protected SpectralReference(IRawFile rawFile) {
        RawFile = rawFile;
    }
    /// <summary>
    /// Calls ReadFrames on every access and returns an empty list once RawFile is null, whereas
    /// ReadFrames itself needs a raw file.
    /// </summary>
    public List<RawFrame> Frames => RawFile?.ReadFrames() ?? [];
    public RawHeader ReadHeader() => RawFile.ReadHeader();

    /// <summary>
    /// Falls back to "Unnamed" when there is no raw file, for example after CleanUp.
    /// </summary>
    public string Name => RawFile == null ? "Unnamed" : RawFile.Name;
    public string Description {
        get => ReadHeader().Description;
        set => ReadHeader().Description = value;
    }

    public List<RawFrame> ReadFrames() => RawFile.ReadFrames();

    public enum ReferenceType {
        Dark,
        DarkAfter,
        DarkWr,
        White,
        WhiteIntensity,
        WhiteInternal,
        WhiteDynCal
    }

    public abstract ReferenceType Type();

    /// <summary>
    /// Null when the header has no description data.
    /// </summary>
    public IntegrationTime IntegrationTime() => ReadHeader().GetDescriptionData()?.IntegrationTime;

    /// <summary>
    /// Returns 0 when the header has no description data.
    /// </summary>
    public float Temperature() => ReadHeader().GetDescriptionData()?.Temperature ?? 0;

    public string File => RawFile?.File;
    public string HeaderFile => RawFile?.HeaderFile;

    public string ThumbnailPngFile => Path.Combine(Path.GetDirectoryName(File), Path.GetFileNameWithoutExtension(File) + ".png");

    public IRawFile RawFile { get; set; }
    public int Count => RawFile.Count;

    /// <summary>
    /// The first call decides the statistics. A later call with a different maxSignal gets the
    /// cached object until CleanUp resets it.
    /// </summary>
    public FrameStatistics Stastistics(MaxSignal maxSignal) => _statistics ??= new FrameStatistics(this, maxSignal.Value);

    public AverageFrame Average() => RawFile.Average();

    /// <summary>
    /// Set only by constructors that take MaxSignal and MeasurementSettings. Otherwise it stays
    /// null and CreateDescription appends no quality lines.
    /// </summary>
    public SpectralReferenceQuality Quality { get; private set; }
    /// <summary>
    /// References with no raw file, or whose path is not on disk, report TimeStamp. Otherwise the
    /// header date is used, and when the header has none, ReferenceCache supplies the file's
    /// timestamp.
    /// </summary>
    public DateTime Date() {
        if (!Exists()) return TimeStamp.DateTime;
        return ReadHeader().GetDescriptionData()?.Date ?? ReferenceCache.GetReferenceFileTimeStamp(File);
    }
    public string ToBase64() => RawFrame.ToBase64(Frames);
    /// <summary>
    /// Requires both a raw file and a path that exists on disk.
    /// </summary>
    public bool Exists() => RawFile != null && Path.Exists(File);
    /// <summary>
    /// The reuseFrames argument is forwarded to the underlying raw file.
    /// </summary>
    public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[] bands = null, long frameOffset = 0, bool reuseFrames = true) => RawFile.ReadFramesIterator(chunks, bands, frameOffset, reuseFrames);
    public IEnumerable<RawFrame> ReadSingleFrameIterator(int[] bands = null, long frameOffset = 0, bool reuseFrames = true) => RawFile.ReadSingleFrameIterator(bands, frameOffset, reuseFrames);
    public RtReferenceTarget ReferenceTarget {
        get => ReadHeader().ReferenceTarget;
        set => ReadHeader().ReferenceTarget = value;
    }

    public byte[] ReadRawHeader() => RawFile.ReadRawHeader();

    public ZalneTiaHeader ZalneTiaHeader { get => RawFile.ZalneTiaHeader; set => RawFile.ZalneTiaHeader = value; }

    /// <summary>
    /// Line width must equal the camera image width and band count the image height. For example, a
    /// 640 x 224 reference with a 640 x 256 camera throws.
    /// </summary>
    public void CheckDimensionsOrThrow(ICamera camera) {

        var rawHeader = ReadHeader();
        if (rawHeader.LineWidth.Value != camera.ImageWidth ||
            rawHeader.BandCount.Value != camera.ImageHeight) {
            throw new InvalidDataException($"Reference dimensions do not match camera dimensions. Reference: {rawHeader.LineWidth} x {rawHeader.BandCount}, Camera: {camera.ImageWidth} x {camera.ImageHeight}");
        }
    }

    /// <summary>
    /// After this, Name, File, Frames and Exists still cope with the missing raw file, but members
    /// that use RawFile directly, such as Count and ReadHeader, no longer can.
    /// </summary>
    public void CleanUp() {
        if (RawFile != null) {
            RawFile.CleanUp();
            RawFile = null;
        }
        _statistics = null;
    }

    /// <summary>
    /// The dark flag selects the dark file patterns instead of the white ones.
    /// </summary>
    private static string Find(RawFile rawFile, bool dark) => SpectralReferenceHelper.GetReferenceFile(rawFile, dark);

    /// <summary>
    /// Collects optional lines for target, linked intensity and dark files, dark type and quality,
    /// then hands them to RawFileWriter with integration time and TimeStamp.
    /// </summary>
    public string CreateDescription(ICamera camera) {
        var sb = new System.Text.StringBuilder();

        if (ReferenceTarget != null && ReferenceTarget.File.HasValue()) {
            sb.Append("  ReflectanceTarget = ")
                .Append(ReferenceTarget.File)
                .Append('\n');
        }
        // Only white references, including their subclasses, list linked intensity and dark files,
        // and only when those files exist on disk.
        if (this is WhiteReference whiteReference && whiteReference.Intensity != null && whiteReference.Intensity.Exists()) {
            sb.Append("  White intensity = ")
                .Append(Path.GetFileName(whiteReference.Intensity.Name))
                .Append('\n');
        }
        if (this is WhiteReference whiteReferenceWithDark && whiteReferenceWithDark.Dark != null && whiteReferenceWithDark.Dark.Exists()) {
            sb.Append("  Dark reference = ")
                .Append(Path.GetFileName(whiteReferenceWithDark.Dark.Name))
                .Append('\n');
        }
        // Subclasses report their own type here, such as DarkAfter or DarkWr.
        if (this is DarkReference darkReference) {
            sb.Append("  Dark type = ")
                .Append(darkReference.Type())
                .Append('\n');
        }
        sb.Append(Quality?.CreateDescription());
        return RawFileWriter.CreateDefaultDescription(camera, "", sb, IntegrationTime()?.Value, "raw", TimeStamp.DateTime);
    }

    public class WhiteReference : SpectralReference {
        /// <summary>
        /// Links that start as null and are set by callers. Here they are read only by
        /// CreateDescription.
        /// </summary>
        public WhiteReference Intensity { get; set; } = null;
        public DarkReference Dark { get; set; } = null;

        /// <summary>
        /// Chains to the quality-building constructor first, so quality is computed before the
        /// target is written into the header.
        /// </summary>
        public WhiteReference(IRawFile rawFile, MaxSignal maxSignal, MeasurementSettings measurementSettings, RtReferenceTarget referenceTarget) : this(rawFile, maxSignal, measurementSettings) {
            ReadHeader().ReferenceTarget = referenceTarget;
        }

        public WhiteReference(IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(file) {
            Quality = new WhiteReferenceQuality(this, maxSignal, measurementSettings);
        }

        /// <summary>
        /// Constructors without MaxSignal leave Quality null.
        /// </summary>
        public WhiteReference(IRawFile file) : base(file) {
        }

        public WhiteReference(string filePath) : base(new RawFile(filePath)) {
        }
        public WhiteReference(List<RawFrame> frames, ZalneTiaHeader binaryHeader = null) : base(new CachedRawFile(frames, binaryHeader)) {
        }
        public WhiteReference(List<RawFrame> frames, ZalneTiaHeader binaryHeader, MaxSignal maxSignal, MeasurementSettings measurementSettings) : this(frames, binaryHeader) {
            Quality = new WhiteReferenceQuality(this, maxSignal, measurementSettings);
        }

        public override ReferenceType Type() => ReferenceType.White;

        /// <summary>
        /// Returns null when no sibling white file is found. Otherwise it loads the found file with
        /// the requested bands.
        /// </summary>
        public static WhiteReference Find(RawFile rawFile, int[] bands) {
            var file = SpectralReference.Find(rawFile, false);
            if (file == null) {
                return null;
            }
            return new WhiteReference(new CachedRawFile(file, bands));
        }
    }

    public class WhiteIntensityReference : WhiteReference {
        /// <summary>
        /// Calls the plain base constructor so no white quality is built, then installs intensity
        /// quality, which checks itself immediately.
        /// </summary>
        public WhiteIntensityReference(IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(file) {
            Quality = new WhiteIntensityReferenceQuality(this, maxSignal, measurementSettings);
        }
        public WhiteIntensityReference(List<RawFrame> frames, ZalneTiaHeader binaryHeader = null) : base(new CachedRawFile(frames, binaryHeader)) {
        }
        public WhiteIntensityReference(List<RawFrame> frames, MaxSignal maxSignal, MeasurementSettings measurementSettings, ZalneTiaHeader binaryHeader) : base(new CachedRawFile(frames, binaryHeader)) {
            Quality = new WhiteIntensityReferenceQuality(this, maxSignal, measurementSettings);
        }

        public WhiteIntensityReference(string filePath) : base(new RawFile(filePath)) {
        }

        public override ReferenceType Type() => ReferenceType.WhiteIntensity;
    }

    public class WhiteInternalReference : WhiteReference {
        public WhiteInternalReference(IRawFile rawFile, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(rawFile) {
            Quality = new WhiteReferenceQuality(this, maxSignal, measurementSettings);
        }

        public override ReferenceType Type() => ReferenceType.WhiteInternal;
    }

    public class WhiteDynCalReference : WhiteReference {
        public WhiteDynCalReference(List<RawFrame> frames, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(new CachedRawFile(frames)) {
            Quality = new WhiteReferenceQuality(this, maxSignal, measurementSettings);
        }

        public override ReferenceType Type() => ReferenceType.WhiteDynCal;
    }

    public class DarkReference : SpectralReference {
        /// <summary>
        /// Null unless passed in, and read only by ReadMeasurementRawHeader.
        /// </summary>
        private readonly Measurement measurement;

        public DarkReference(List<RawFrame> frames, MaxSignal maxSignal, MeasurementSettings measurementSettings, ZalneTiaHeader binaryHeader) : this(new CachedRawFile(frames, binaryHeader), maxSignal, measurementSettings) {
        }

        public DarkReference(IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(file) {
            Quality = new DarkReferenceQuality(this, maxSignal, measurementSettings);
        }

        public DarkReference(IRawFile file, Measurement measurement = null) : base(file) {
            this.measurement = measurement;
        }

        public DarkReference(string filePath) : base(new RawFile(filePath)) {
        }

        public DarkReference(List<RawFrame> frames) : base(new CachedRawFile(frames)) {
        }

        public override ReferenceType Type() => ReferenceType.Dark;

        /// <summary>
        /// Returns null when no measurement was given.
        /// </summary>
        public byte[] ReadMeasurementRawHeader() => measurement?.RawFile.ReadRawHeader();

        /// <summary>
        /// With no sibling dark file and extraction requested, a single frame is built from the
        /// binary header's background, using its spectral and spatial sizes and the requested
        /// bands. Without a binary header, or without extraction, a missing file yields null.
        /// </summary>
        public static DarkReference Find(RawFile rawFile, int[] bands, bool extractDarkIfNotExists) {
            var file = SpectralReference.Find(rawFile, true);
            if (file == null & extractDarkIfNotExists) {
                if (rawFile.ZalneTiaHeader is { } binaryHeader) {
                    return new DarkReference(new List<RawFrame> { DoubleFrame.CreateFrame(binaryHeader.background, (int)binaryHeader.spectralSize, (int)binaryHeader.spatialSize, bands) });
                }
            }
            if (file == null) {
                return null;
            }
            return new DarkReference(new CachedRawFile(file, bands));
        }
    }

    public class DarkReferenceAfter : DarkReference {
        public DarkReferenceAfter(IRawFile file, Measurement measurement = null) : base(file, measurement) {
        }

        public DarkReferenceAfter(IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(file, maxSignal, measurementSettings) {
        }

        public DarkReferenceAfter(string file) : base(file) {

        }

        public DarkReferenceAfter(List<RawFrame> frames) : base(new CachedRawFile(frames)) {
        }

        public override ReferenceType Type() => ReferenceType.DarkAfter;
    }

    public class DarkReferenceWr : DarkReference {
        public DarkReferenceWr(IRawFile file, Measurement measurement = null) : base(file, measurement) {
        }

        public DarkReferenceWr(IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(file, maxSignal, measurementSettings) {
        }

        public DarkReferenceWr(string file) : base(file) {
        }

        public DarkReferenceWr(List<RawFrame> frames) : base(new CachedRawFile(frames)) {
        }

        public override ReferenceType Type() => ReferenceType.DarkWr;
    }

    /// <summary>
    /// Accepts only the three dark types. Any white type throws ArgumentException.
    /// </summary>
    public static SpectralReference.DarkReference LoadDark(ReferenceType type, IRawFile file, MaxSignal maxSignal, MeasurementSettings measurementSettings) {
        var darkReference = type switch {
            ReferenceType.Dark => new DarkReference(file, maxSignal, measurementSettings),
            ReferenceType.DarkAfter => new DarkReferenceAfter(file, maxSignal, measurementSettings),
            ReferenceType.DarkWr => new DarkReferenceWr(file, maxSignal, measurementSettings),
            _ => throw new ArgumentException($"Invalid reference type: {type}")
        };
        return darkReference;
    }

    /// <summary>
    /// Builds one frame with the camera's data size, ImageHeight bands and ImageWidth pixels per
    /// line, and does not write any values into it afterwards.
    /// </summary>
    public static SpectralReference.DarkReference GetZeroDarkFrame(ReferenceType type, ICamera camera) {
        var frame = RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight), new LineWidth(camera.ImageWidth),
            BandNames.FromCamera(camera));
        var darkReference = type switch {
            ReferenceType.Dark => new DarkReference(new List<RawFrame> { frame }),
            ReferenceType.DarkAfter => new DarkReferenceAfter(new List<RawFrame> { frame }),
            ReferenceType.DarkWr => new DarkReferenceWr(new List<RawFrame> { frame }),
            _ => throw new ArgumentException($"Invalid reference type: {type}")
        };
        return darkReference;
    }

    /// <summary>
    /// Every element of the single frame is set to the camera's max signal. The result carries no
    /// quality.
    /// </summary>
    public static WhiteReference GetMaxSignalWhiteReference(ICamera camera) {
        var frame = RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight), new LineWidth(camera.ImageWidth),
            BandNames.FromCamera(camera));
        int length = frame.FrameSize;
        var maxSignal = camera.MaxSignal;
        for (int i = 0; i < length; i++) {
            frame[i] = maxSignal;
        }
        return new WhiteReference(new List<RawFrame> { frame });
    }
}
