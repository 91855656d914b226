/*
 * Holds a COM reference and releases it at most once through Marshal.ReleaseComObject, from
 * Dispose or the finalizer, after which obj is null and IsNull is true.
 */
using System;
using System.Runtime.InteropServices;

namespace Core
{
    internal class ComObject<T> : IDisposable where T : class
    {
        public ComObject(T wrapped)
        {
            obj = wrapped;
        }

        public T obj { get; private set; }

        public bool IsNull { get { return obj == null; } }

        public void Dispose()
        {
            if (obj != null)
            {
                Marshal.ReleaseComObject(obj);
                GC.SuppressFinalize(this);
                obj = null;
            }
        }

        ~ComObject()
        {
            Dispose();
        }
    }
}
