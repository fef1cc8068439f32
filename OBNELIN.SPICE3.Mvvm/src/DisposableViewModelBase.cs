/*
 * Extends ViewModelBase with one-shot disposal. The first Dispose call atomically marks the object
 * and runs DisposeManaged, which calls UnsubscribePropertyChanged and then disposes the shared
 * Disposables container, so anything pushed into that container lives exactly as long as the view
 * model.
 */
using System;
using System.Threading;
using OBNELIN.SPICE3.Mvvm;

#nullable enable

namespace OBNELIN.SPICE3.Mvvm
{
    /// <summary>
    /// Property mutable class. Supports INotifyPropertyChanged, Dispatcher, Async.
    /// Most cases, it supports ViewModelBase
    /// </summary>
    public abstract class DisposableViewModelBase : ViewModelBase, IDisposable
    {
        #region IDispoable.Implementation
        protected int _Disposed = 0;
        protected Disposables Disposables = new();
        public bool IsDisposed => _Disposed != 0;

        protected virtual void DisposeManaged()
        {
            this.UnsubscribePropertyChanged();
            Disposables.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Exchanging to -1 lets only the first caller through; IsDisposed turns true even when
            // disposing is false and cleanup is skipped.
            if (Interlocked.Exchange(ref _Disposed, -1) == 0)
                if (disposing)
                    DisposeManaged();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
