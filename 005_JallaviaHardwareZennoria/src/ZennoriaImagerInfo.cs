/*
 * Declares an immutable record describing one imager's readout geometry and binning.
 */
using System.Text.Json;

namespace Jallavia.Hardware.Zennoria;

public record ZennoriaImagerInfo(string Name, int RoiWidth, int RoiHeight, int SpectralBinning, bool ReverseBands);
