/*
 * Writes a file through a native writer object. The writer can open a file, write a header from a
 * Camera, a FileReader or raw bytes, and write unsigned-short or float images. It also writes
 * metadata such as saturation data, matrices, backgrounds, temperatures, acquisition date and
 * times, and skipped-frame counts, then closes the file. Every method passes the handle and its
 * arguments to the P/Invoke layer and returns the native bool, with no pending-exception check.
 * The writer is created as owner and deleted once on Dispose or finalization.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnetia {

  public class FileWriter : IDisposable {
    private HandleRef swigCPtr;
    protected bool swigCMemOwn;

    internal FileWriter(IntPtr cPtr, bool cMemoryOwn) {
      swigCMemOwn = cMemoryOwn;
      swigCPtr = new HandleRef(this, cPtr);
    }

    internal static HandleRef getCPtr(FileWriter obj) {
      return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
    }

    internal static HandleRef swigRelease(FileWriter obj) {
      if (obj != null) {
        // Refuses to give away a pointer this wrapper does not own.
        if (!obj.swigCMemOwn)
          throw new ApplicationException("Cannot release ownership as memory is not owned");
        HandleRef ptr = obj.swigCPtr;
        // Clearing ownership first makes Dispose forget the handle without deleting the native
        // writer.
        obj.swigCMemOwn = false;
        obj.Dispose();
        return ptr;
      } else {
        return new HandleRef(null, IntPtr.Zero);
      }
    }

    ~FileWriter() {
      Dispose(false);
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
      // The lock plus the zero-handle check make repeated or concurrent disposal delete the writer
      // at most once.
      lock(this) {
        if (swigCPtr.Handle != IntPtr.Zero) {
          if (swigCMemOwn) {
            swigCMemOwn = false;
            ZalneTiaCSharpWrapperPINVOKE.delete_FileWriter(swigCPtr);
          }
          swigCPtr = new HandleRef(null, IntPtr.Zero);
        }
      }
    }

    /// <summary>
    /// The flag goes to one native constructor, and the parameterless form calls a different one.
    /// Both wrappers own what they create.
    /// </summary>
    public FileWriter(bool arg0) : this(ZalneTiaCSharpWrapperPINVOKE.new_FileWriter__SWIG_0(arg0), true) {
    }

    public FileWriter() : this(ZalneTiaCSharpWrapperPINVOKE.new_FileWriter__SWIG_1(), true) {
    }

    /// <summary>
    /// a_includeSaturation is passed to the native open; the one-argument overload calls a separate
    /// native variant without it.
    /// </summary>
    public bool open(string a_fileName, bool a_includeSaturation) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_open__SWIG_0(swigCPtr, a_fileName, a_includeSaturation);
      return ret;
    }

    public bool open(string a_fileName) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_open__SWIG_1(swigCPtr, a_fileName);
      return ret;
    }

    public bool writeHeader(Camera a_camera, string a_comment, bool a_reCorrected) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeHeader__SWIG_0(swigCPtr, Camera.getCPtr(a_camera), a_comment, a_reCorrected);
      return ret;
    }

    public bool writeHeader(Camera a_camera, string a_comment) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeHeader__SWIG_1(swigCPtr, Camera.getCPtr(a_camera), a_comment);
      return ret;
    }

    public bool writeHeader(FileReader a_reader, string a_comment, bool a_reCorrected) {
      // FileReader.getCPtr turns a null reader into a zero handle, so the native call receives a
      // null pointer rather than this method throwing.
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeHeader__SWIG_2(swigCPtr, FileReader.getCPtr(a_reader), a_comment, a_reCorrected);
      return ret;
    }

    public bool writeHeader(FileReader a_reader, string a_comment) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeHeader__SWIG_3(swigCPtr, FileReader.getCPtr(a_reader), a_comment);
      return ret;
    }

    /// <summary>
    /// ref byte passes the address of the caller's variable, and the length travels separately in
    /// a_size.
    /// </summary>
    public bool writeSaturated(ref byte a_buffer, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeSaturated(swigCPtr, ref a_buffer, a_size);
      return ret;
    }

    /// <summary>
    /// The matrix is chosen by a_name. Its data is passed by reference with its length in a_size.
    /// </summary>
    public bool replaceMatrix(string a_name, ref double a_array, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_replaceMatrix(swigCPtr, a_name, ref a_array, a_size);
      return ret;
    }

    /// <summary>
    /// Uses the same by-reference array and size convention as replaceMatrix.
    /// </summary>
    public bool writeBackgroundAtStart(ref double a_array, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeBackgroundAtStart(swigCPtr, ref a_array, a_size);
      return ret;
    }

    public bool writeBackgroundAtEnd(ref double a_array, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeBackgroundAtEnd(swigCPtr, ref a_array, a_size);
      return ret;
    }

    public bool writeStartTemperature(double a_temperatureCelcius) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeStartTemperature(swigCPtr, a_temperatureCelcius);
      return ret;
    }

    public bool writeEndTemperature(double a_temperatureCelcius) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeEndTemperature(swigCPtr, a_temperatureCelcius);
      return ret;
    }

    /// <summary>
    /// Date parts are passed to the native side as separate ushort values.
    /// </summary>
    public bool setAcquisitionDate(ushort a_year, ushort a_month, ushort a_day) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_setAcquisitionDate(swigCPtr, a_year, a_month, a_day);
      return ret;
    }

    public bool setAcquisitionStartTime(ushort a_hours, ushort a_minutes, ushort a_seconds) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_setAcquisitionStartTime(swigCPtr, a_hours, a_minutes, a_seconds);
      return ret;
    }

    public bool setAcquisitionStopTime(ushort a_hours, ushort a_minutes, ushort a_seconds) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_setAcquisitionStopTime(swigCPtr, a_hours, a_minutes, a_seconds);
      return ret;
    }

    public bool writeFramesSkippedAtStart(uint a_frames) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeFramesSkippedAtStart(swigCPtr, a_frames);
      return ret;
    }

    public bool writeFramesSkippedAtEnd(uint a_Frames) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeFramesSkippedAtEnd(swigCPtr, a_Frames);
      return ret;
    }

    /// <summary>
    /// Reports success or failure only through the returned bool.
    /// </summary>
    public bool close() {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_close(swigCPtr);
      return ret;
    }

    /// <summary>
    /// The managed array is marshalled to the native call, with a_size given separately from its
    /// length.
    /// </summary>
    public bool writeImage(ushort[] a_imageBuffer, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeImage(swigCPtr, a_imageBuffer, a_size);
      return ret;
    }

    public bool writeFloatImage(float[] a_imageBuffer, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeFloatImage(swigCPtr, a_imageBuffer, a_size);
      return ret;
    }

    /// <summary>
    /// This overload writes the header from raw bytes instead of copying it from a Camera or a
    /// FileReader.
    /// </summary>
    public bool writeHeader(byte[] a_rawHeader, uint a_size) {
      bool ret = ZalneTiaCSharpWrapperPINVOKE.FileWriter_writeHeader__SWIG_4(swigCPtr, a_rawHeader, a_size);
      return ret;
    }

  }

}
