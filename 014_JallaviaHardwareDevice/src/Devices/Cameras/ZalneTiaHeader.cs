/*
 * Parses and rebuilds a binary camera header. Parse reads either a file path or a byte array and
 * branches on the first 8 bytes, and CreateHeader writes the ZALNETIA layout back in the same
 * field order. That layout is a run of fixed-width strings and little-endian numbers followed by
 * calibration matrices. The 32 flags in availableMatrices decide which matrices are present on
 * both read and write, so Parse and CreateHeader must give each matrix the same slot index. A
 * 200-byte block after ID holds either a plain supplier string or, when a marker sits at byte 32,
 * a versioned extension whose version also enables extra matrices.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// ReSharper disable InconsistentNaming
#pragma warning disable IDE1006

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    /// <summary>
    /// Every field is read and written by position. Reordering any read in Parse or any write in
    /// CreateHeader shifts every later field, so the two must change together.
    /// </summary>
    public class ZalneTiaHeader : ZalneTiaHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Compared against the Int32 at offset 32 of the 200-byte block after ID, and written
        /// there as a 4-byte int when extensionVersion is above 0. A match is what switches Parse
        /// to the extension layout.
        /// </summary>
        private static readonly int extensionMarker = 0xBEEF; // BEEF in little hex endian

        /// <summary>
        /// Six bytes on disk: three unsigned 16-bit values in Year, Month, Day order. Read and
        /// Write must keep that order because Parse and CreateHeader call them back to back with
        /// the two times.
        /// </summary>
        public struct Hyspexdate_t
        {
            public ushort Year;
            public ushort Month;
            public ushort Day;

            /// <summary>
            /// Built from local time, not UTC.
            /// </summary>
            public static Hyspexdate_t Now => new()
            {
                Year = (ushort)DateTime.Now.Year,
                Month = (ushort)DateTime.Now.Month,
                Day = (ushort)DateTime.Now.Day
            };

            public void Read(BinaryReader br)
            {
                Year = br.ReadUInt16();
                Month = br.ReadUInt16();
                Day = br.ReadUInt16();
            }

            public readonly void Write(BinaryWriter bw)
            {
                bw.Write(Year);
                bw.Write(Month);
                bw.Write(Day);
            }
        }

        /// <summary>
        /// Same six-byte shape as the date, with Hour, Minute and Second as unsigned 16-bit values.
        /// </summary>
        public struct Hyspextime_t
        {
            public ushort Hour;
            public ushort Minute;
            public ushort Second;

            public static Hyspextime_t Now => new()
            {
                Hour = (ushort)DateTime.Now.Hour,
                Minute = (ushort)DateTime.Now.Minute,
                Second = (ushort)DateTime.Now.Second
            };

            public void Read(BinaryReader br)
            {
                Hour = br.ReadUInt16();
                Minute = br.ReadUInt16();
                Second = br.ReadUInt16();
            }

            public readonly void Write(BinaryWriter bw)
            {
                bw.Write(Hour);
                bw.Write(Minute);
                bw.Write(Second);
            }
        }

        public string name;
        /// <summary>
        /// Read from the file on parse, but CreateHeader recomputes it from the bytes it writes and
        /// stores the new value here.
        /// </summary>
        public uint headerSize;
        public uint serialNumber;
        public string configFile;
        public string settingFile;
        public Hyspexdate_t acquisition_date;
        public Hyspextime_t acquisition_starttime;
        public Hyspextime_t acquisition_stoptime;
        public double speed_mult;
        public double scalingFactor;
        public int numberOfBackground;
        public uint spectralSize;
        public uint spatialSize;
        public int numberOfFrames;
        public int electronics;
        public int comsettingsElectronics;
        public string comportElectronics;
        public uint DigitalCutOff;
        public int fanSpeed;
        public int backTemperature;
        public int Pback;
        public int Iback;
        public int Dback;
        public string comport;
        public string detectstring;
        public string sensor;
        public double temperature_end;
        public double temperature_start;
        public double temperature_calibration;
        public string framegrabber;
        public string ID;
        public string supplier;
        public string leftGain;
        public string rightGain;
        public string comment;
        public string backgroundFile;
        public string recordHD;
        public int unknownPOINTER;
        public int serverIndex;
        public int comsettings;
        public int binning;
        public int detected;
        /// <summary>
        /// These defaults survive only for headers made by the sizes constructor or read through
        /// the NOFIMA branches. The ZALNETIA branch overwrites both.
        /// </summary>
        public double maxFramerate = 5000;
        public uint integrationtime = 10000;
        public uint frameperiod;
        public uint defaultR;
        public uint defaultG;
        public uint defaultB;
        public int bitshift;
        public int temperatureOffset;
        public int shutter;
        public int backgroundPresent;
        public int power;
        public int current;
        public int bias;
        public int bandwidth;
        public int vin;
        public int vref;
        public int sensorVin;
        public int sensorVref;
        public int coolingTemperature;
        public int windowStart;
        public int windowStop;
        public int readoutTime;
        public int p;
        public int i;
        public int d;
        /// <summary>
        /// Count of bad-pixel entries. It sizes the int array read and written in slot 4.
        /// </summary>
        public int nobp;
        public int dw;
        public int mEQ;
        public int lens;
        public int FOVexp;
        public int scanningMode;
        public int calibAvailable;
        public int numberOfAvg;
        public double SF;
        public double apertureSize;
        public double pixelSizeX;
        public double pixelSizeY;
        public double temperature;
        public int spectralCalibPOINTER;
        public int REPOINTER;
        public int QEPOINTER;
        public int backgroundPOINTER;
        public int badPixelsPOINTER;
        public int imageFormat;
        public double[] spectralCalib;
        public double[] QE;
        public double[] RE;
        public double[] background;
        public int[] badPixels;
        public double[] backgroundLast;

        // new in new format
        public int extensionVersion;
        public uint resampled_spectral_size;
        public uint resampled_spatial_size;
        public float data_ignore_value;
        public byte along_track_binning;
        public byte across_track_binning;
        public byte spectral_binning;
        public byte lowgain;
        public byte hsnr;
        public byte relative_roi;
        public double[] spectral_fwhm;
        public double[] spectral_fwhm_all;
        public double[] spectral_calibration_matrix;
        public double[] qe_all;
        public double[] temperature_compensation;
        public double[] sensormodel;
        public double[] spatial_calibration_matrix;
        public double[] resampled_central_pixels;
        public double[] resampled_central_wavelengths;
        public double[] first_background_std_deviation;
        public double[] second_background_std_deviation;
        public double[] spectral_calib_delta;
        public double[] resampled_central_wavelengths_delta;
        public double[] spectral_calibration_matrix_delta;
        /// <summary>
        /// One flag per matrix slot; slots 0-19 are used by Parse, CreateHeader and GetMatrix, and
        /// a nonzero byte means that matrix is stored. It is filled from bytes 40-71 of the
        /// extension block, or has its first six set to 1 for headers without one.
        /// </summary>
        public byte[] availableMatrices = new byte[32];
        /// <summary>
        /// Copied byte for byte from offsets 72-87 of the extension block and written back
        /// unchanged.
        /// </summary>
        public byte[] methodUsed = new byte[16];
        /// <summary>
        /// Unused tail of the 200-byte extension block, kept so that a save reproduces it. Its
        /// length is 100 minus the bytes the versioned fields take, e.g. 78 for version 4 (6 + 8 +
        /// 8 bytes used).
        /// </summary>
        public byte[] rest = new byte[104];

        // added with ext = 3
        public uint frames_skipped_at_start;
        public uint frames_skipped_at_end;

        // added with ext = 4
        public double working_distance;

        /// <summary>
        /// Opens the file read-only and parses it. The stream is closed once Parse returns or
        /// throws.
        /// </summary>
        public ZalneTiaHeader(string file)
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            Parse(fs);
        }

        /// <summary>
        /// Parses an in-memory header; Copy and the static Parse come through here.
        /// </summary>
        public ZalneTiaHeader(byte[] data)
        {
            using var fs = new MemoryStream(data);
            Parse(fs);
        }

        /// <summary>
        /// Branches on the 8-byte name. The two NOFIMA matrix names read sizes and four matrices
        /// directly, NOFIMA R reads nothing more, any name starting with ZALNETIA reads the full
        /// layout, and anything else throws. Disposing the BinaryReader at the end also closes the
        /// passed stream.
        /// </summary>
        public void Parse(Stream fs)
        {
            using var br = new BinaryReader(fs);
            name = ReadString(br, 8);
            if (name.Equals("NOFIMA S") || name.Equals("NOFIMA C"))
            {
                spectralSize = br.ReadUInt32();
                spatialSize = br.ReadUInt32();
                pixelSizeX = br.ReadDouble();
                pixelSizeY = br.ReadDouble();
                // Each length goes through CheckedCount first, so a corrupt size fails with
                // InvalidDataException before a huge array is allocated.
                spectralCalib = ReadDoubleArray(br, CheckedCount(br, spectralSize, sizeof(double)));
                QE = ReadDoubleArray(br, CheckedCount(br, spectralSize, sizeof(double)));
                // The product is taken in ulong, so two large uint sizes cannot wrap to a small
                // count before the check.
                RE = ReadDoubleArray(br, CheckedCount(br, (ulong)spectralSize * spatialSize, sizeof(double)));
                background = ReadDoubleArray(br, CheckedCount(br, (ulong)spectralSize * spatialSize, sizeof(double)));
            }
            else if (name.Equals("NOFIMA R"))
            {
                //  read only metadata
            }
            else if (name.StartsWith("ZALNETIA"))
            {
                headerSize = br.ReadUInt32();
                serialNumber = br.ReadUInt32();
                // String widths are fixed byte counts and must match CreateHeader exactly, since
                // every later offset depends on them.
                configFile = ReadString(br, 200);
                settingFile = ReadString(br, 94);
                acquisition_date.Read(br);
                acquisition_starttime.Read(br);
                acquisition_stoptime.Read(br);
                speed_mult = br.ReadDouble();
                scalingFactor = br.ReadDouble();
                electronics = br.ReadInt32();
                comsettingsElectronics = br.ReadInt32();
                comportElectronics = ReadString(br, 40);
                DigitalCutOff = br.ReadUInt32();
                fanSpeed = br.ReadInt32();
                backTemperature = br.ReadInt32();
                Pback = br.ReadInt32();
                Iback = br.ReadInt32();
                Dback = br.ReadInt32();
                comport = ReadString(br, 64);
                detectstring = ReadString(br, 200);
                sensor = ReadString(br, 176);
                temperature_end = br.ReadDouble();
                temperature_start = br.ReadDouble();
                temperature_calibration = br.ReadDouble();
                framegrabber = ReadString(br, 200);

                ID = ReadString(br, 200);

                // try parse extension
                var binaryID = br.ReadBytes(200);

                // The 200 bytes after ID are read raw once and decoded in memory. If the Int32 at
                // offset 32 equals the marker, bytes 0-31 are the supplier and the rest is the
                // versioned extension; otherwise all 200 bytes are the supplier string.
                if (BitConverter.ToInt32(binaryID, 32) == extensionMarker)
                {
                    supplier = Encoding.UTF8.GetString(binaryID, 0, 32).TrimEnd('\0');

                    // Offset 36 holds the version, 40-71 the 32 matrix flags and 72-87 the method
                    // bytes. The resampled sizes follow at 88 and 92 and the ignore value at 96,
                    // so the fields from offset 100 onward depend on the version.
                    extensionVersion = BitConverter.ToInt32(binaryID, 36);
                    Array.Copy(binaryID, 40, availableMatrices, 0, availableMatrices.Length);
                    // method is a char string so no need to change endian
                    Array.Copy(binaryID, 72, methodUsed, 0, methodUsed.Length);
                    resampled_spectral_size = BitConverter.ToUInt32(binaryID, 88);
                    resampled_spatial_size = BitConverter.ToUInt32(binaryID, 92);
                    data_ignore_value = BitConverter.ToSingle(binaryID, 96);
                    var pos = 100;
                    // Version fields stack: version 2 adds 6 bytes, 3 adds 8 more and 4 adds 8
                    // more, so pos ends at 100, 106, 114 or 122.
                    if (extensionVersion >= 2)
                    {
                        along_track_binning = binaryID[pos++];
                        across_track_binning = binaryID[pos++];
                        spectral_binning = binaryID[pos++];
                        lowgain = binaryID[pos++];
                        hsnr = binaryID[pos++];
                        relative_roi = binaryID[pos++];
                    }

                    if (extensionVersion >= 3)
                    {
                        frames_skipped_at_start = BitConverter.ToUInt32(binaryID, pos);
                        pos = pos + 4;
                        frames_skipped_at_end = BitConverter.ToUInt32(binaryID, pos);
                        pos = pos + 4;
                    }

                    if (extensionVersion >= 4)
                    {
                        working_distance = BitConverter.ToDouble(binaryID, pos);
                        pos = pos + 8;
                    }

                    // Whatever follows pos is kept in rest, e.g. 94 bytes for version 2, so
                    // CreateHeader can refill the block to 200 bytes.
                    rest = binaryID[pos..];
                }
                else
                {
                    // No marker found, so the whole block is the supplier. For a newly constructed
                    // header extensionVersion remains 0, so no extension matrices are read later.
                    supplier = Encoding.UTF8.GetString(binaryID, 0, 200).TrimEnd('\0');

                    // old extension will always be this 6 matrices;
                    Array.Fill(availableMatrices, (byte)1, 0, 6);
                    // Matches the unused length CreateHeader expects if extensionVersion is later
                    // set to 1.
                    rest = new byte[100];
                }

                leftGain = ReadString(br, 32);
                rightGain = ReadString(br, 32);
                comment = ReadString(br, 200);
                backgroundFile = ReadString(br, 200);
                // A single-byte field, decoded as a string like the wider ones.
                recordHD = ReadString(br, 1);
                unknownPOINTER = br.ReadInt32();
                serverIndex = br.ReadInt32();
                comsettings = br.ReadInt32();
                numberOfBackground = br.ReadInt32();
                // These two sizes set the length of every matrix read below, so they must come
                // before any matrix.
                spectralSize = br.ReadUInt32();
                spatialSize = br.ReadUInt32();
                binning = br.ReadInt32();
                detected = br.ReadInt32();
                integrationtime = br.ReadUInt32();
                frameperiod = br.ReadUInt32();
                defaultR = br.ReadUInt32();
                defaultG = br.ReadUInt32();
                defaultB = br.ReadUInt32();
                bitshift = br.ReadInt32();
                temperatureOffset = br.ReadInt32();
                shutter = br.ReadInt32();
                backgroundPresent = br.ReadInt32();
                power = br.ReadInt32();
                current = br.ReadInt32();
                bias = br.ReadInt32();
                bandwidth = br.ReadInt32();
                vin = br.ReadInt32();
                vref = br.ReadInt32();
                sensorVin = br.ReadInt32();
                sensorVref = br.ReadInt32();
                coolingTemperature = br.ReadInt32();
                windowStart = br.ReadInt32();
                windowStop = br.ReadInt32();
                readoutTime = br.ReadInt32();
                p = br.ReadInt32();
                i = br.ReadInt32();
                d = br.ReadInt32();
                numberOfFrames = br.ReadInt32();
                nobp = br.ReadInt32();
                dw = br.ReadInt32();
                mEQ = br.ReadInt32();
                lens = br.ReadInt32();
                FOVexp = br.ReadInt32();
                scanningMode = br.ReadInt32();
                calibAvailable = br.ReadInt32();
                numberOfAvg = br.ReadInt32();
                SF = br.ReadDouble();
                apertureSize = br.ReadDouble();
                pixelSizeX = br.ReadDouble();
                pixelSizeY = br.ReadDouble();
                temperature = br.ReadDouble();
                maxFramerate = br.ReadDouble();
                spectralCalibPOINTER = br.ReadInt32();
                REPOINTER = br.ReadInt32();
                QEPOINTER = br.ReadInt32();
                backgroundPOINTER = br.ReadInt32();
                badPixelsPOINTER = br.ReadInt32();
                imageFormat = br.ReadInt32();

                var index = 0;
                // checked makes an overflowing uint product throw OverflowException instead of
                // wrapping to a small plane size. For example, 300 bands by 1000 pixels gives
                // 300000 doubles per plane.
                var planeSize = checked(spectralSize * spatialSize);
                // index advances once per slot whether or not that matrix is present, so each
                // array keeps a fixed slot: 0 spectralCalib, 1 QE, 2 RE, 3 background, 4 bad
                // pixels, 5 backgroundLast, then 6-19 for the extension arrays. An absent matrix
                // leaves its field null.
                spectralCalib = ReadDoubleArray(br, spectralSize, index++);
                QE = ReadDoubleArray(br, spectralSize, index++);
                RE = ReadDoubleArray(br, planeSize, index++);
                background = ReadDoubleArray(br, planeSize, index++);
                // in new format badpixels index is 4 and always should be there. 
                if (availableMatrices[index++] > 0)
                {
                    // Bad pixels are nobp ints rather than doubles, so the flag for slot 4 is
                    // tested inline instead of through the flag-checking double reader.
                    badPixels = ReadIntArray(br, (int)CheckedCount(br, (ulong)nobp, sizeof(int)));
                }

                backgroundLast = ReadDoubleArray(br, planeSize, index++);

                // new data format extension!
                if (extensionVersion >= 2)
                {
                    // Any failure while reading the extension matrices is swallowed. Arrays read
                    // before the failure keep their values, later ones stay null, and the classic
                    // fields already parsed remain set.
                    try
                    {
                        spectral_fwhm = ReadDoubleArray(br, spectralSize, index++);
                        spectral_fwhm_all = ReadDoubleArray(br, planeSize, index++);
                        spectral_calibration_matrix = ReadDoubleArray(br, planeSize, index++);
                        qe_all = ReadDoubleArray(br, planeSize, index++);
                        temperature_compensation = ReadDoubleArray(br, checked(2 * spectralSize), index++);
                        sensormodel = ReadDoubleArray(br, spatialSize, index++);
                        spatial_calibration_matrix = ReadDoubleArray(br, planeSize, index++);
                        resampled_central_pixels = ReadDoubleArray(br, resampled_spatial_size, index++);
                        resampled_central_wavelengths = ReadDoubleArray(br, resampled_spectral_size, index++);
                        first_background_std_deviation = ReadDoubleArray(br, planeSize, index++);
                        second_background_std_deviation = ReadDoubleArray(br, planeSize, index++);
                        spectral_calib_delta = ReadDoubleArray(br, spectralSize, index++);
                        resampled_central_wavelengths_delta = ReadDoubleArray(br, resampled_spectral_size, index++);
                        spectral_calibration_matrix_delta = ReadDoubleArray(br, planeSize, index++);

                        // skip the remaining bytes here!
                    }
                    catch
                    {
                        // here for safety if the extension area get corrupted somehow.
                    }
                }
            }
            else
            {
                // The static Parse turns this exception into a null result.
                throw new Exception("Unknow ZalneTia header name: " + name);
            }
        }

        /// <summary>
        /// Builds a fresh ZALNETIA header with zeroed classic matrices; extensionVersion is 0, so
        /// saving writes the older layout.
        /// </summary>
        public ZalneTiaHeader(uint spectralSize, uint spatialSize, int numberOfFrames = 0)
        {
            this.spectralSize = spectralSize;
            this.spatialSize = spatialSize;
            this.numberOfFrames = numberOfFrames;
            // Only the five classic double matrices get arrays. availableMatrices stays all zero
            // until CreateHeader marks the first six present.
            spectralCalib = new double[spectralSize];
            QE = new double[spectralSize];
            RE = new double[spectralSize * spatialSize];
            background = new double[spectralSize * spatialSize];
            backgroundLast = new double[spectralSize * spatialSize];

            // Parse accepts this name because it only checks that the name starts with ZALNETIA.
            name = "ZALNETIA\0";
        }

        /// <summary>
        /// Creates or replaces the file with the bytes from CreateHeader. Like CreateHeader, this
        /// updates headerSize and may change availableMatrices and rest.
        /// </summary>
        public void Save(string file)
        {
            var binaryHeader = CreateHeader();
            File.WriteAllBytes(file, binaryHeader);
        }

        public byte[] CreateHeader()
        {
            // A zero is written at offset 8 for the header size and patched once the full length
            // is known, so the layout is streamed without precomputing it.
            var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            PutBytes(writer, name, 8);
            writer.Write(0); //Header Size - needs update!
            writer.Write(serialNumber);
            PutBytes(writer, configFile, 200);
            PutBytes(writer, settingFile, 94);
            acquisition_date.Write(writer);
            acquisition_starttime.Write(writer);
            acquisition_stoptime.Write(writer);
            writer.Write(speed_mult);
            writer.Write(scalingFactor);
            writer.Write(electronics);
            writer.Write(comsettingsElectronics);
            PutBytes(writer, comportElectronics, 40);
            writer.Write(DigitalCutOff);
            writer.Write(fanSpeed);
            writer.Write(backTemperature);
            writer.Write(Pback);
            writer.Write(Iback);
            writer.Write(Dback);
            PutBytes(writer, comport, 64);
            PutBytes(writer, detectstring, 200);
            PutBytes(writer, sensor, 176);
            writer.Write(temperature_end);
            writer.Write(temperature_start);
            writer.Write(temperature_calibration);
            PutBytes(writer, framegrabber, 200);
            PutBytes(writer, ID, 200);

            // A positive extensionVersion rebuilds the 200-byte block. The 32 supplier bytes,
            // marker, version, 32 flags, 16 method bytes and three 4-byte values make the first
            // 100 bytes, and the versioned fields plus rest fill the other 100.
            if (extensionVersion > 0)
            {
                PutBytes(writer, supplier, 32);

                // Written as a 4-byte int, which is what Parse reads at offset 32.
                writer.Write(extensionMarker);
                writer.Write(extensionVersion);
                writer.Write(availableMatrices);
                writer.Write(methodUsed);
                writer.Write(resampled_spectral_size);
                writer.Write(resampled_spatial_size);
                writer.Write(data_ignore_value);
                var pos = 0;
                if (extensionVersion >= 2)
                {
                    writer.Write(along_track_binning);
                    writer.Write(across_track_binning);
                    writer.Write(spectral_binning);
                    writer.Write(lowgain);
                    writer.Write(hsnr);
                    writer.Write(relative_roi);
                    pos = pos + 6;
                }

                if (extensionVersion >= 3)
                {
                    writer.Write(frames_skipped_at_start);
                    writer.Write(frames_skipped_at_end);
                    pos = pos + 8;
                }

                if (extensionVersion >= 4)
                {
                    writer.Write(working_distance);
                    pos = pos + 8;
                }

                // For example, version 3 writes 6 + 8 = 14 bytes, so 86 bytes of rest follow. A
                // longer rest is cut to that length, keeping the block at exactly 200 bytes.
                var remainingBytes = 100 - pos;
                if (rest.Length != remainingBytes)
                {
                    rest = rest[..remainingBytes];
                }

                writer.Write(rest);
            }
            else
            {
                // Without the extension the supplier fills the whole 200-byte block, matching what
                // Parse expects when no marker is found.
                PutBytes(writer, supplier, 200);
            }

            PutBytes(writer, leftGain, 32);
            PutBytes(writer, rightGain, 32);
            PutBytes(writer, comment, 200);
            PutBytes(writer, backgroundFile, 200);
            PutBytes(writer, recordHD, 1);
            writer.Write(unknownPOINTER);
            writer.Write(serverIndex);
            writer.Write(comsettings);
            writer.Write(numberOfBackground);
            writer.Write(spectralSize);
            writer.Write(spatialSize);
            writer.Write(binning);
            writer.Write(detected);
            writer.Write(integrationtime);
            writer.Write(frameperiod);
            writer.Write(defaultR);
            writer.Write(defaultG);
            writer.Write(defaultB);
            writer.Write(bitshift);
            writer.Write(temperatureOffset);
            writer.Write(shutter);
            writer.Write(backgroundPresent);
            writer.Write(power);
            writer.Write(current);
            writer.Write(bias);
            writer.Write(bandwidth);
            writer.Write(vin);
            writer.Write(vref);
            writer.Write(sensorVin);
            writer.Write(sensorVref);
            writer.Write(coolingTemperature);
            writer.Write(windowStart);
            writer.Write(windowStop);
            writer.Write(readoutTime);
            writer.Write(p);
            writer.Write(i);
            writer.Write(d);
            writer.Write(numberOfFrames);
            writer.Write(nobp);
            writer.Write(dw);
            writer.Write(mEQ);
            writer.Write(lens);
            writer.Write(FOVexp);
            writer.Write(scanningMode);
            writer.Write(calibAvailable);
            writer.Write(numberOfAvg);
            writer.Write(SF);
            writer.Write(apertureSize);
            writer.Write(pixelSizeX);
            writer.Write(pixelSizeY);
            writer.Write(temperature);
            writer.Write(maxFramerate);
            writer.Write(spectralCalibPOINTER);
            writer.Write(REPOINTER);
            writer.Write(QEPOINTER);
            writer.Write(backgroundPOINTER);
            writer.Write(badPixelsPOINTER);
            writer.Write(imageFormat);
            // Parse reads a classic matrix only where availableMatrices flags it, and a header
            // without the extension block always holds all six.
            if (extensionVersion == 0)
            {
                // The fill writes into this instance's own flags, so the change stays after
                // saving.
                Array.Fill(availableMatrices, (byte)1, 0, 6);
            }

            // Write order and slot numbers mirror Parse. A matrix whose flag is zero writes
            // nothing, so a reader stays aligned only by using the same flags.
            PutDoubleArray(writer, spectralCalib, spectralSize, 0);
            PutDoubleArray(writer, QE, spectralSize, 1);
            PutDoubleArray(writer, RE, spectralSize * spatialSize, 2);
            PutDoubleArray(writer, background, spectralSize * spatialSize, 3);
            if (availableMatrices[4] > 0)
            {
                // Written as nobp ints under slot 4, mirroring the inline read in Parse.
                PutIntArray(writer, badPixels, nobp);
            }

            PutDoubleArray(writer, backgroundLast, spectralSize * spatialSize, 5);

            // write extensions here
            if (extensionVersion >= 2)
            {
                // Starts at 6 because slots 0-5 are the classic matrices written above.
                var index = 6;
                PutDoubleArray(writer, spectral_fwhm, spectralSize, index++);
                PutDoubleArray(writer, spectral_fwhm_all, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, spectral_calibration_matrix, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, qe_all, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, temperature_compensation, 2 * spectralSize, index++);
                PutDoubleArray(writer, sensormodel, spatialSize, index++);
                PutDoubleArray(writer, spatial_calibration_matrix, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, resampled_central_pixels, resampled_spatial_size, index++);
                PutDoubleArray(writer, resampled_central_wavelengths, resampled_spectral_size, index++);
                PutDoubleArray(writer, first_background_std_deviation, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, second_background_std_deviation, spectralSize * spatialSize, index++);
                PutDoubleArray(writer, spectral_calib_delta, spectralSize, index++);
                PutDoubleArray(writer, resampled_central_wavelengths_delta, resampled_spectral_size, index++);
                PutDoubleArray(writer, spectral_calibration_matrix_delta, spectralSize * spatialSize, index++);
                
                writer.Write(new byte[86]); // 1024-938
            }

            // The stream position now equals the total byte count. It goes into the 4 bytes right
            // after the name and is also stored in headerSize, and the seek afterwards returns to
            // the end of the data.
            headerSize = (uint)ms.Position;
            ms.Seek(8, SeekOrigin.Begin);
            writer.Write(headerSize);
            ms.Seek(headerSize, SeekOrigin.Begin);

            // ToArray copies the whole buffer regardless of the current position.
            return ms.ToArray();
        }

        /// <summary>
        /// Reads exactly size bytes, decodes them as UTF-8 and drops trailing NULs, so a padded
        /// field comes back without its padding while inner NULs remain. If the stream ends early,
        /// ReadBytes returns fewer bytes and decoding size bytes throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string ReadString(BinaryReader buffer, int size)
        {
            var txt = buffer.ReadBytes(size);
            return Encoding.UTF8.GetString(txt, 0, size).TrimEnd('\0');
        }

        /// <summary>
        /// Reads a matrix only when its slot flag is set; otherwise it returns null without
        /// consuming bytes. The length is validated by CheckedCount before the two-argument
        /// overload reads the values.
        /// </summary>
        public double[] ReadDoubleArray(BinaryReader buffer, uint size, int index)
        {
            if (availableMatrices[index] > 0)
            {
                return ReadDoubleArray(buffer, CheckedCount(buffer, size, sizeof(double)));
            }

            return null;
        }

        /// <summary>
        /// Rejects a count above Array.MaxLength and, for seekable streams, one whose byte length
        /// exceeds what remains; e.g. 300000 doubles need 2400000 bytes after the current position.
        /// Non-seekable streams get only the first check. Because the first test short-circuits,
        /// the ulong product cannot overflow.
        /// </summary>
        private static uint CheckedCount(BinaryReader buffer, ulong count, int elementSize)
        {
            var stream = buffer.BaseStream;
            if (count > (ulong)Array.MaxLength ||
                (stream.CanSeek && count * (ulong)elementSize > (ulong)Math.Max(0, stream.Length - stream.Position)))
            {
                throw new InvalidDataException("Array size in ZalneTia header exceeds the available data: " + count);
            }

            return (uint)count;
        }

        /// <summary>
        /// Writes nothing when the slot flag is clear, so a null array in an absent slot is never
        /// touched.
        /// </summary>
        public void PutDoubleArray(BinaryWriter buffer, double[] value, uint size, int index)
        {
            if (availableMatrices[index] > 0)
            {
                PutDoubleArray(buffer, value, size);
            }
        }

        /// <summary>
        /// Returns the array for a slot, first replacing it with a zeroed array when it is null or
        /// its length differs from what the current sizes need, and stores that replacement in the
        /// field. With spectralSize 200 and spatialSize 100, an RE of length 5 becomes new
        /// double[20000]. Slot 4 (int bad pixels) and unknown slots give null, and
        /// availableMatrices is not changed.
        /// </summary>
        public double[] GetMatrix(int index)
        {
            return index switch
            {
                0 => spectralCalib = GetOrCreate(spectralCalib, spectralSize),
                1 => QE = GetOrCreate(QE, spectralSize),
                2 => RE = GetOrCreate(RE, spectralSize * spatialSize),
                3 => background = GetOrCreate(background, spectralSize * spatialSize),
                4 => null,
                5 => backgroundLast = GetOrCreate(backgroundLast, spectralSize * spatialSize),
                6 => spectral_fwhm = GetOrCreate(spectral_fwhm, spectralSize),
                7 => spectral_fwhm_all = GetOrCreate(spectral_fwhm_all, spectralSize * spatialSize),
                8 => spectral_calibration_matrix = GetOrCreate(spectral_calibration_matrix, spectralSize * spatialSize),
                9 => qe_all = GetOrCreate(qe_all, spectralSize * spatialSize),
                10 => temperature_compensation = GetOrCreate(temperature_compensation, 2 * spectralSize),
                11 => sensormodel = GetOrCreate(sensormodel, spatialSize),
                12 => spatial_calibration_matrix = GetOrCreate(spatial_calibration_matrix, spectralSize * spatialSize),
                13 => resampled_central_pixels = GetOrCreate(resampled_central_pixels, resampled_spatial_size),
                14 => resampled_central_wavelengths =
                    GetOrCreate(resampled_central_wavelengths, resampled_spectral_size),
                15 => first_background_std_deviation =
                    GetOrCreate(first_background_std_deviation, spectralSize * spatialSize),
                16 => second_background_std_deviation =
                    GetOrCreate(second_background_std_deviation, spectralSize * spatialSize),
                17 => spectral_calib_delta = GetOrCreate(spectral_calib_delta, spectralSize),
                18 => resampled_central_wavelengths_delta =
                    GetOrCreate(resampled_central_wavelengths_delta, resampled_spectral_size),
                19 => spectral_calibration_matrix_delta =
                    GetOrCreate(spectral_calibration_matrix_delta, spectralSize * spatialSize),
                _ => null
            };
        }

        /// <summary>
        /// Existing data is kept only on an exact length match; any mismatch discards the old
        /// contents.
        /// </summary>
        private static double[] GetOrCreate(double[] data, uint size)
        {
            if (data != null && data.Length == size)
            {
                return data;
            }

            return new double[size];
        }

        /// <summary>
        /// Approximates the per-band step of spectralCalib, using one-sided differences at both
        /// ends and central differences inside. For example, [400, 402, 406] gives [2, 3, 4], and
        /// arrays of two or fewer values give an empty result.
        /// </summary>
        public double[] CalcSpectralDelta()
        {
            if (spectralCalib.Length <= 2)
            {
                return Array.Empty<double>();
            }

            var delta = new double[spectralCalib.Length];
            var pos = 0;
            delta[pos++] = spectralCalib[1] - spectralCalib[0];
            for (var i = 1; i < spectralCalib.Length - 1; i++)
            {
                delta[pos++] = (spectralCalib[i + 1] - spectralCalib[i - 1]) / 2.0;
            }

            delta[pos++] = spectralCalib[^1] - spectralCalib[^2];

            return delta;
        }
        
                // https://support.zalnetia.com/support-article/how-to-convert-raw-data-to-radiance/
        public double GetScalingComp()
        {
            // Multiplies SF, integration time, aperture area, pixel area and the fixed factor k0,
            // then divides by Planck's constant times the speed of light. integrationtime is
            // divided by 1e6 here, so 10000 becomes 0.01.
            var Apix = pixelSizeX * pixelSizeY;
            var tint = integrationtime / 1000000.0;
            // apertureSize is squared and multiplied by π, so the formula treats it as a radius.
            var Aap = apertureSize * apertureSize * Math.PI;
            var k0 = 1e-9;
            const double h = 6.62607004e-34;
            const double c = 299792458.0;
            return SF * tint * Aap * k0 * Apix / (h * c);
        }

        /// <summary>
        /// Recomputed on every access from badPixels and nobp, passing the spatial size before the
        /// spectral size.
        /// </summary>
        public List<BadPixel> BadPixelMap => GetBadPixelMap(badPixels, nobp, (int)spatialSize, (int)spectralSize);

        /// <summary>
        /// Returns null for a null or empty array and for any exception during parsing, including
        /// unknown names and failed size checks. Callers therefore test for null rather than catch.
        /// </summary>
        public static ZalneTiaHeader Parse(byte[] binaryHeader)
        {
            if (binaryHeader != null && binaryHeader.Length > 0)
            {
                try
                {
                    return new ZalneTiaHeader(binaryHeader);
                }
                catch
                {
                }
            }

            return null;
        }

        public string DataFormat()
        {
            // Maps calibAvailable 0-4 to a format name; any other value, negatives included,
            // reports raw.
            return calibAvailable switch
            {
                0 => "raw",
                1 => "re_corrected",
                2 => "radiance",
                3 => "reflectance",
                4 => "absorbance",
                _ => "raw"
            };
        }

        /// <summary>
        /// Copies by serializing and reparsing, so only what CreateHeader writes carries over.
        /// Calling it also updates this instance's headerSize and, when extensionVersion is 0, sets
        /// its first six matrix flags.
        /// </summary>
        public ZalneTiaHeader Copy()
        {
            return new ZalneTiaHeader(CreateHeader());
        }
    }
}
