/*
 * Owns an unmanaged pointer released with Marshal.FreeHGlobal, so it must come from
 * Marshal.AllocHGlobal. It is freed once, on Dispose or otherwise from the finalizer.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;
  using System.Runtime.InteropServices;

  internal class StaticIntPtr : IDisposable
  {
    private IntPtr _pointer;

    public IntPtr pointer
    {
      get
      {
        return _pointer;
      }
    }

    public StaticIntPtr(IntPtr pointer)
    {
      _pointer = pointer;
    }

    #region IDisposable Support
    private bool disposedValue = false; // Для определения избыточных вызовов

    protected virtual void Dispose(bool disposing)
    {
      // disposedValue and zeroing the field make repeated calls no-ops; a zero pointer is never
      // freed.
      if (!disposedValue)
      {
        if (_pointer != IntPtr.Zero)
        {
          Marshal.FreeHGlobal(_pointer);
          _pointer = IntPtr.Zero;
        }

        disposedValue = true;
      }
    }

    ~StaticIntPtr()
    {
      // Не изменяйте этот код. Не удаляйте метод очистки выше в методе Dispose(bool disposing).
      Dispose(false);
    }

    // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
    public void Dispose()
    {
      // Не изменяйте этот код. Не удаляйте метод очистки выше в методе Dispose(bool disposing).
      Dispose(true);
      // Finalization is suppressed after explicit disposal because nothing is left to free.
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
