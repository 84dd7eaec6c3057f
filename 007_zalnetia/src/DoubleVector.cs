/*
 * Wraps a native vector of doubles behind IList<double>, so managed code reads and edits it
 * through P/Invoke calls on ZalneTiaCSharpWrapperPINVOKE instead of holding its own copy. Every
 * member forwards to the native object named by swigCPtr. swigCMemOwn decides whether Dispose
 * deletes that object. Calls that can fail check SWIGPendingException afterwards and rethrow
 * whatever the native call recorded. Bulk reads such as CopyTo and ToArray fetch one element per
 * native call, and DoubleVectorEnumerator walks the vector by index while watching Count to notice
 * size changes.
 */
namespace zalnetia {

using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

public class DoubleVector : IDisposable, IEnumerable, IList<double> {
  /// <summary>
  /// HandleRef keeps this wrapper reachable until a native call that receives it returns, so the
  /// finalizer cannot delete the native vector in the middle of that call.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native vector; wrappers built with false only borrow
  /// it.
  /// </summary>
  protected bool swigCMemOwn;

  internal DoubleVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(DoubleVector obj) {
    // A null wrapper maps to a zero handle, so native functions receive a null pointer instead of
    // a NullReferenceException being raised here.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Hands the native pointer to a new owner. Clearing swigCMemOwn before Dispose stops Dispose
  /// from deleting the vector, while Dispose still zeroes this wrapper's handle so the wrapper can
  /// no longer reach it.
  /// </summary>
  internal static HandleRef swigRelease(DoubleVector obj) {
    if (obj != null) {
      // Only an owning wrapper can give its ownership away; a borrowed pointer is refused.
      if (!obj.swigCMemOwn)
        throw new ApplicationException("Cannot release ownership as memory is not owned");
      HandleRef ptr = obj.swigCPtr;
      obj.swigCMemOwn = false;
      obj.Dispose();
      return ptr;
    } else {
      return new HandleRef(null, IntPtr.Zero);
    }
  }

  ~DoubleVector() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    System.GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Shared by Dispose and the finalizer. The lock and the zeroed handle turn any second call into
  /// a no-op, so the native vector is deleted at most once.
  /// </summary>
  protected virtual void Dispose(bool disposing) {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // The flag is cleared before the delete, so a reentrant or later call cannot delete the
          // vector twice.
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_DoubleVector(swigCPtr);
        }
        // Borrowed handles are zeroed too, without deleting anything.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }
    /// <summary>
    /// Starts from an empty native vector via this() and appends each item. foreach casts each
    /// object to double, so a boxed int or any other type throws InvalidCastException.
    /// </summary>
    public DoubleVector(IEnumerable c) : this() {
      if (c == null)
        throw new ArgumentNullException("c");
      foreach (double element in c) {
        this.Add(element);
      }
    }

    public DoubleVector(IEnumerable<double> c) : this() {
      if (c == null)
        throw new ArgumentNullException("c");
      foreach (double element in c) {
        this.Add(element);
      }
    }

    public bool IsFixedSize {
      get {
        return false;
      }
    }

    public bool IsReadOnly {
      get {
        return false;
      }
    }

    public double this[int index]  {
      get {
        return getitem(index);
      }
      set {
        setitem(index, value);
      }
    }

    /// <summary>
    /// Read from the native uint and cast to int.
    /// </summary>
    public int Capacity {
      get {
        return (int)capacity();
      }
      set {
        // The negative test must come first, because (uint)-1 is 4294967295 and would pass the
        // size comparison. A value below the current size is refused, e.g. 3 when Count is 5.
        if (value < 0 || (uint)value < size())
          throw new ArgumentOutOfRangeException("Capacity");
        this.reserve((uint)value);
      }
    }

    public bool IsEmpty {
      get {
        return empty();
      }
    }

    public int Count {
      get {
        return (int)size();
      }
    }

    public bool IsSynchronized {
      get {
        return false;
      }
    }

    public void CopyTo(double[] array)
    {
      CopyTo(0, array, 0, this.Count);
    }

    public void CopyTo(double[] array, int arrayIndex)
    {
      CopyTo(0, array, arrayIndex, this.Count);
    }

    /// <summary>
    /// Copies count elements, starting at index, into array starting at arrayIndex. All checks run
    /// before any element is written. Example: Count 4, index 2 and count 3 give 5 &gt; 4, so
    /// ArgumentException is thrown and array is untouched.
    /// </summary>
    public void CopyTo(int index, double[] array, int arrayIndex, int count)
    {
      if (array == null)
        throw new ArgumentNullException("array");
      if (index < 0)
        throw new ArgumentOutOfRangeException("index", "Value is less than zero");
      if (arrayIndex < 0)
        throw new ArgumentOutOfRangeException("arrayIndex", "Value is less than zero");
      if (count < 0)
        throw new ArgumentOutOfRangeException("count", "Value is less than zero");
      if (array.Rank > 1)
        throw new ArgumentException("Multi dimensional array.", "array");
      if (index+count > this.Count || arrayIndex+count > array.Length)
        throw new ArgumentException("Number of elements to copy is too large.");
      // Makes one native getitemcopy call per element, so the cost grows with count.
      for (int i=0; i<count; i++)
        array.SetValue(getitemcopy(index+i), arrayIndex+i);
    }

    public double[] ToArray() {
      double[] array = new double[this.Count];
      this.CopyTo(array);
      return array;
    }

    /// <summary>
    /// Both interface versions return the same enumerator type as the public GetEnumerator, which
    /// foreach binds to directly.
    /// </summary>
    IEnumerator<double> System.Collections.Generic.IEnumerable<double>.GetEnumerator() {
      return new DoubleVectorEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return new DoubleVectorEnumerator(this);
    }

    public DoubleVectorEnumerator GetEnumerator() {
      return new DoubleVectorEnumerator(this);
    }

  public DoubleVector() : this(ZalneTiaCSharpWrapperPINVOKE.new_DoubleVector__SWIG_0(), true) {
  }

  /// <summary>
  /// Builds a separate native vector from other and owns it; a null other is passed as a zero
  /// pointer.
  /// </summary>
  public DoubleVector(DoubleVector other) : this(ZalneTiaCSharpWrapperPINVOKE.new_DoubleVector__SWIG_1(DoubleVector.getCPtr(other)), true) {
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void Clear() {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Clear(swigCPtr);
  }

  public void Add(double x) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Add(swigCPtr, x);
  }

  private uint size() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_size(swigCPtr);
    return ret;
  }

  private bool empty() {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_empty(swigCPtr);
    return ret;
  }

  private uint capacity() {
    uint ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_capacity(swigCPtr);
    return ret;
  }

  private void reserve(uint n) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_reserve(swigCPtr, n);
  }

  /// <summary>
  /// The int is forwarded unchanged; a recorded native error is thrown after the wrapper has
  /// already been created.
  /// </summary>
  public DoubleVector(int capacity) : this(ZalneTiaCSharpWrapperPINVOKE.new_DoubleVector__SWIG_2(capacity), true) {
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  private double getitemcopy(int index) {
    double ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_getitemcopy(swigCPtr, index);
    // An exception recorded during the native call is rethrown here, after the value has been
    // read.
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  private double getitem(int index) {
    // getitem backs the indexer and getitemcopy backs CopyTo; both use the same error check.
    double ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_getitem(swigCPtr, index);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  private void setitem(int index, double val) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_setitem(swigCPtr, index, val);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void AddRange(DoubleVector values) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_AddRange(swigCPtr, DoubleVector.getCPtr(values));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public DoubleVector GetRange(int index, int count) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_GetRange(swigCPtr, index, count);
    // A zero pointer yields null. Otherwise the returned wrapper owns the new native vector and
    // frees it when disposed.
    DoubleVector ret = (cPtr == IntPtr.Zero) ? null : new DoubleVector(cPtr, true);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void Insert(int index, double x) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Insert(swigCPtr, index, x);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void InsertRange(int index, DoubleVector values) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_InsertRange(swigCPtr, index, DoubleVector.getCPtr(values));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void RemoveAt(int index) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_RemoveAt(swigCPtr, index);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void RemoveRange(int index, int count) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_RemoveRange(swigCPtr, index, count);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public static DoubleVector Repeat(double value, int count) {
    IntPtr cPtr = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Repeat(value, count);
    // Same ownership rule as GetRange: the caller owns the result.
    DoubleVector ret = (cPtr == IntPtr.Zero) ? null : new DoubleVector(cPtr, true);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public void Reverse() {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Reverse__SWIG_0(swigCPtr);
  }

  public void Reverse(int index, int count) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Reverse__SWIG_1(swigCPtr, index, count);
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  public void SetRange(int index, DoubleVector values) {
    ZalneTiaCSharpWrapperPINVOKE.DoubleVector_SetRange(swigCPtr, index, DoubleVector.getCPtr(values));
    if (ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Pending) throw ZalneTiaCSharpWrapperPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Contains, IndexOf, LastIndexOf and Remove pass straight through, with no pending-exception
  /// check.
  /// </summary>
  public bool Contains(double value) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Contains(swigCPtr, value);
    return ret;
  }

  public int IndexOf(double value) {
    int ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_IndexOf(swigCPtr, value);
    return ret;
  }

  public int LastIndexOf(double value) {
    int ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_LastIndexOf(swigCPtr, value);
    return ret;
  }

  public bool Remove(double value) {
    bool ret = ZalneTiaCSharpWrapperPINVOKE.DoubleVector_Remove(swigCPtr, value);
    return ret;
  }

  /// <summary>
  /// Walks a DoubleVector by index and snapshots Count at construction; a later size change ends
  /// MoveNext early. Changes that keep the size, such as setting an element through the indexer,
  /// are not detected.
  /// </summary>
  public sealed class DoubleVectorEnumerator : System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<double>, IDisposable {
    private DoubleVector collectionRef;
    private int currentIndex;
    /// <summary>
    /// Boxed copy of the current element; null means there is no valid current item.
    /// </summary>
    private object currentObject;
    private int currentSize;

    public DoubleVectorEnumerator(DoubleVector collection) {
      collectionRef = collection;
      currentIndex = -1;
      currentObject = null;
      currentSize = collectionRef.Count;
    }

    public double Current  {
      get {
        // -1 means MoveNext has not yet succeeded since creation, Reset or Dispose.
        if (currentIndex == -1)
          throw new InvalidOperationException("Enumeration not started.");
        if (currentIndex > currentSize - 1)
          throw new InvalidOperationException("Enumeration finished.");
        if (currentObject == null)
          throw new InvalidOperationException("Collection modified.");
        return (double)currentObject;
      }
    }

    // Type-unsafe IEnumerator.Current
    object System.Collections.IEnumerator.Current {
      get {
        return Current;
      }
    }

    public bool MoveNext() {
      // Example: the enumerator is created with Count 3, then one Add makes size 4. Because size
      // != currentSize, MoveNext returns false and Current then throws "Collection modified.".
      int size = collectionRef.Count;
      bool moveOkay = (currentIndex+1 < size) && (size == currentSize);
      if (moveOkay) {
        currentIndex++;
        currentObject = collectionRef[currentIndex];
        return true;
      } else {
        currentObject = null;
        return false;
      }
    }

    public void Reset() {
      currentIndex = -1;
      currentObject = null;
      // Position is cleared before the size check, so even when this throws the enumerator is back
      // at -1.
      if (collectionRef.Count != currentSize) {
        throw new InvalidOperationException("Collection modified.");
      }
    }

    public void Dispose() {
        currentIndex = -1;
        currentObject = null;
    }
  }

}

}
