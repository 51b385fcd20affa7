/*
 * Creates a resource manager for embedded resources from its own assembly, keeps a shared static
 * instance field, and implements the IDisposable pattern.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.ExceptionServices;

namespace DiscoSpecialResults
{
    public sealed class Manager : IDisposable
    {
        /// <summary>
        /// Static, so one value is shared by all instances of the class.
        /// </summary>
        internal static Manager m_hInstance;

        internal ResourceManager m_resourceManager;

        internal Manager()
        {
            // Lookups go to resources named with this base name inside the assembly running this
            // code.
            m_resourceManager = new ResourceManager("GraphicsComposition.Resource", Assembly.GetExecutingAssembly());
        }

        void ReleaseManaged()
        {
        }

        void ReleaseUnmanaged()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that a disposed object needs no finalization.
            GC.SuppressFinalize(this);
        }
    }
}
