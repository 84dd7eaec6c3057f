/*
 * Adapts a native int vector to IEnumerable<int>. The constructor that takes a sequence first
 * builds an empty owned vector through the parameterless constructor and then adds each element in
 * order. Enumeration reads Count and each item through native calls, and no managed copy is kept.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Managed handle over a native vector of ints (band lists such as the spectral ROI). Every read
/// and count crosses into native code.
/// </summary>
public class IntVector : IDisposable, IEnumerable<int> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal IntVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IntVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~IntVector() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// An owned vector is deleted once. Any later call finds a zero handle and does nothing.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_IntVector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// The chained this() has already created the native vector when c is checked. If c is null the
  /// exception is thrown, and the finalizer of the abandoned wrapper deletes the vector.
  /// </summary>
  public IntVector(IEnumerable<int> c) : this() {
    if (c == null)
      throw new ArgumentNullException("c");
    foreach (int element in c) {
      this.Add(element);
    }
  }

  public int Count {
    get {
      // The uint size is cast to int. A size above int.MaxValue would come out negative, and the
      // loop below would then yield nothing.
      return (int)size();
    }
  }

  IEnumerator<int> IEnumerable<int>.GetEnumerator() {
    // Count is read again on every step, so elements added during enumeration are also returned.
    for (int i = 0; i < Count; i++)
      yield return getitem(i);
  }

  IEnumerator IEnumerable.GetEnumerator() {
    return ((IEnumerable<int>)this).GetEnumerator();
  }

  public IntVector() : this(ZalneTiaCSharpWrapperPINVOKE.new_IntVector(), true) {
  }

  public void Add(int x) {
    ZalneTiaCSharpWrapperPINVOKE.IntVector_Add(swigCPtr, x);
  }

  private uint size() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.IntVector_size(swigCPtr);
    return ret;
  }

  private int getitem(int index) {
    // Rethrows any exception the native layer recorded, so a failed read throws here instead of
    // returning a value.
    int ret = ZalneTiaCSharpWrapperPINVOKE.IntVector_getitem(swigCPtr, index);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}

}
