/*
 * Owns a raw camera pointer and deletes it through ISonyLib.DeleteCamera once, on Dispose or at
 * finalization, then sets it to zero. After that, Get returns zero.
 */
using System;

namespace Jallavia.Hardware.Sony;

public class SonyCameraHandle : IDisposable
{
    private bool _isDisposed;
    private readonly ISonyLib _lib;
    private nint _handle;
    
    protected virtual void Dispose(bool disposing)
    {
        if (!this._isDisposed)
        {
            _lib.DeleteCamera(_handle);
            _handle = nint.Zero;
            this._isDisposed = true;
        }
    }

    ~SonyCameraHandle()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    public SonyCameraHandle(ISonyLib lib, nint handle)
    {
        _lib = lib;
        _handle = handle;
    }
    public nint Get()
    {
        return _handle;
    }
}
