using System;

namespace Thermo.Xcalibur.Common.Models
{
    /// <summary>
    /// Base class of the objects that release their resources through <see cref="Dispose(bool)"/>.
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether this instance has been disposed.
        /// </summary>
        protected bool IsDisposed { get; private set; }

        /// <inheritdoc />
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            Dispose(true);
            IsDisposed = true;
        }

        /// <summary>
        /// Releases the resources of this instance.
        /// </summary>
        /// <param name="disposing"><c>true</c> when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
