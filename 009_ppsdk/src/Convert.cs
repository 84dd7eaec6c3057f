/*
 * Holds a native converter created for a spatial and a spectral size and exposes conversions
 * between BIL and BSQ layouts. Each direction has an unsigned short overload taking a pointer
 * wrapper and a float overload taking a ref float, chosen by argument type. Every conversion
 * returns the native call's bool unchanged. The converter is owned by this wrapper and freed on
 * Dispose.
 */
namespace ppsdk {

using System;
using System.Runtime.InteropServices;

public class Convert : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Convert(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Convert obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Convert() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    global::System.GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PostProcessingCSharpWrapperPINVOKE.delete_Convert(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Both sizes go straight to the native constructor without validation, and the wrapper owns the
  /// result.
  /// </summary>
  public Convert(uint a_spatialSize, uint a_spectralSize) : this(PostProcessingCSharpWrapperPINVOKE.new_Convert(a_spatialSize, a_spectralSize), true) {
  }

  public bool convertBILtoBSQ(SWIGTYPE_p_unsigned_short a_BILtoBSQ) {
    // A null pointer wrapper is passed as a zero address through getCPtr.
    bool ret = PostProcessingCSharpWrapperPINVOKE.Convert_convertBILtoBSQ__SWIG_0(swigCPtr, SWIGTYPE_p_unsigned_short.getCPtr(a_BILtoBSQ));
    return ret;
  }

  /// <summary>
  /// The ref parameter gives native code the address of the referenced float, which stays pinned
  /// only for the length of this call.
  /// </summary>
  public bool convertBILtoBSQ(ref float a_BILtoBSQ) {
    bool ret = PostProcessingCSharpWrapperPINVOKE.Convert_convertBILtoBSQ__SWIG_1(swigCPtr, ref a_BILtoBSQ);
    return ret;
  }

  public bool convertBSQtoBIL(SWIGTYPE_p_unsigned_short a_BSQtoBIL) {
    // This mirrors the BIL-to-BSQ pointer overload, with the same null-to-zero mapping.
    bool ret = PostProcessingCSharpWrapperPINVOKE.Convert_convertBSQtoBIL__SWIG_0(swigCPtr, SWIGTYPE_p_unsigned_short.getCPtr(a_BSQtoBIL));
    return ret;
  }

  public bool convertBSQtoBIL(ref float a_BSQtoBIL) {
    // Only the address of the referenced float is passed, as in the other ref overload.
    bool ret = PostProcessingCSharpWrapperPINVOKE.Convert_convertBSQtoBIL__SWIG_1(swigCPtr, ref a_BSQtoBIL);
    return ret;
  }

}

}
