/*
 * Holds only the camera model ids, where zero means the model is unknown.
 */
namespace zalnetia {

/// <summary>
/// Camera model constants.
/// </summary>
public class ZalneTiaCamera {
  public enum ZalneTiaModelId {
    ZalneTiaModelIdUnknown = 0,
    ZalneTiaModelIdVNIR1800 = 1,
    ZalneTiaModelIdSWIR640 = 2,
    ZalneTiaModelIdVNIR1800SWIRMercury = 3,
    ZalneTiaModelSpectra50KW17KUSSST = 4
  }
}

}
