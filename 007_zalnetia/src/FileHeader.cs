/*
 * Exposes a native header record as properties. Each get or set goes straight through the P/Invoke
 * layer to the native fields, and no copy is kept in the wrapper. The public constructor creates
 * and owns the record, and Dispose or the finalizer deletes it once. swigRelease can instead hand
 * the pointer to another owner.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnetia {

  public class FileHeader : IDisposable {
    private HandleRef swigCPtr;
    protected bool swigCMemOwn;

    internal FileHeader(IntPtr cPtr, bool cMemoryOwn) {
      swigCMemOwn = cMemoryOwn;
      swigCPtr = new HandleRef(this, cPtr);
    }

    internal static HandleRef getCPtr(FileHeader obj) {
      // A null header becomes a zero handle, so callers that pass null hand the native side a null
      // pointer.
      return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
    }

    internal static HandleRef swigRelease(FileHeader obj) {
      if (obj != null) {
        if (!obj.swigCMemOwn)
          throw new ApplicationException("Cannot release ownership as memory is not owned");
        HandleRef ptr = obj.swigCPtr;
        // The flag is cleared before Dispose. For example, an owned header passed here returns its
        // old pointer, and the wrapper is left holding a zero handle with no delete issued.
        obj.swigCMemOwn = false;
        obj.Dispose();
        return ptr;
      } else {
        return new HandleRef(null, IntPtr.Zero);
      }
    }

    ~FileHeader() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      lock(this) {
        // A zero handle means the header is already disposed or released, so repeated Dispose
        // calls do nothing.
        if (swigCPtr.Handle != IntPtr.Zero) {
          if (swigCMemOwn) {
            swigCMemOwn = false;
            ZalneTiaCSharpWrapperPINVOKE.delete_FileHeader(swigCPtr);
          }
          swigCPtr = new HandleRef(null, IntPtr.Zero);
        }
      }
    }

    /// <summary>
    /// Reading a property twice makes two native calls, because the wrapper caches nothing and
    /// always reflects the current native value.
    /// </summary>
    public string header {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_header_set(swigCPtr, value);
      } 
      get {
        string ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_header_get(swigCPtr);
        return ret;
      } 
    }

    public uint version {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_version_set(swigCPtr, value);
      } 
      get {
        uint ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_version_get(swigCPtr);
        return ret;
      } 
    }

    public uint profile_count {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_profile_count_set(swigCPtr, value);
      } 
      get {
        uint ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_profile_count_get(swigCPtr);
        return ret;
      } 
    }

    public uint points_per_line {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_points_per_line_set(swigCPtr, value);
      } 
      get {
        uint ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_points_per_line_get(swigCPtr);
        return ret;
      } 
    }

    public uint intensities_per_line {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_intensities_per_line_set(swigCPtr, value);
      } 
      get {
        uint ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_intensities_per_line_get(swigCPtr);
        return ret;
      } 
    }

    public uint profile_size {
      set {
        ZalneTiaCSharpWrapperPINVOKE.FileHeader_profile_size_set(swigCPtr, value);
      } 
      get {
        uint ret = ZalneTiaCSharpWrapperPINVOKE.FileHeader_profile_size_get(swigCPtr);
        return ret;
      } 
    }

    /// <summary>
    /// Chains to the internal constructor with true, so disposing this wrapper deletes the native
    /// record.
    /// </summary>
    public FileHeader() : this(ZalneTiaCSharpWrapperPINVOKE.new_FileHeader(), true) {
    }

  }

}
