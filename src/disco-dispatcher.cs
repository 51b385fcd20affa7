using System;
using System.Runtime.InteropServices;

namespace DiscoSpecialResults
{
    // the dispatcher: a message-only window that receives WM_REPAINT_SCENE, posted by the repaint thread,
    // on the thread that runs the host's message loop
    public partial class DiscoSpecialResultsProxy
    {
        // window procedure of the dispatcher, kept alive while the window lives
        internal NativeMethods.WndProc m_wndProc;

        internal void InitDispatcher()
        {
            WM_REPAINT_SCENE = NativeMethods.RegisterWindowMessageW("DiscoSpecialResults.WM_REPAINT_SCENE");
            m_moduleHandle = Marshal.GetHINSTANCE(typeof(DiscoSpecialResultsProxy).Module);

            m_wndProc = WndProc;
            var wc = new NativeMethods.WNDCLASS
            {
                lpfnWndProc = m_wndProc,
                hInstance = m_moduleHandle,
                lpszClassName = "DiscoSpecialResultsDispatcher"
            };
            m_atom = NativeMethods.RegisterClassW(ref wc);

            // message-only window: its parent is HWND_MESSAGE
            m_hWnd = NativeMethods.CreateWindowExW(0, (IntPtr)m_atom, null, 0, 0, 0, 0, 0,
                new IntPtr(-3), IntPtr.Zero, m_moduleHandle, IntPtr.Zero);
        }

        internal IntPtr WndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_REPAINT_SCENE)
                return (IntPtr)OnRepaintScene();

            return NativeMethods.DefWindowProcW(hWnd, msg, wParam, lParam);
        }

        internal void CloseDispatcher()
        {
            if (m_hWnd != IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(m_hWnd);
                NativeMethods.UnregisterClassW((IntPtr)m_atom, m_moduleHandle);
                m_hWnd = IntPtr.Zero;
                m_atom = 0;
                m_wndProc = null;
            }
        }
    }
}
