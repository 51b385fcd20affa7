using DxWrapper;
using Ogl;
using SpaceClaim.UserInterface;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace DiscoSpecialResults
{
    public partial class DiscoSpecialResultsProxy : ISpecialResultsProxy
    {
        public virtual unsafe int InitializeRh(IGraphicsCompositionHandler handler)
        {
            m_composer = handler;

            if (DxWrapper.Gx.Device.Renderer != SpaceClaim.Renderer.OpenGLCore)
                return 0;

            // set callback to call by the composition to mark it repaint needed, it is not thread dependent
            m_composer.RequestDraw += RequestDrawHandler;

            m_ptNativeDevice = (CNativeDevice*)DxWrapper.Gx.Device.Native;

            //    Get the SpaceClaim log path
            String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpaceClaim\\Log Files");

            // call composition Initialize
            int result = m_composer.Initialize(path);
            Trace.WriteLine("Initialize Discovery: " + result);

            if (result==0)
            {
                // create window and dispatcher
                InitDispatcher();

                //  create thread for  check if window has been created and send posted message by request repaint
                m_checkRepaintThread = new Thread(RunInThread);
                m_threadRunning = true;
                m_checkRepaintThread.Start();

                m_bInitialized = true;
            }
 
            return result;
        }


        public virtual int InitializeRh()
        {
            throw new NotImplementedException("Use other overload"); 
        }

        public virtual unsafe void OnDeviceDestroying()
        {
            m_ptNativeDevice = null;
        }

        public virtual void OnDeviceReset()
        {
            // do nothing
        }

        public virtual void OnActiveWindowChanged(IHostWindow window)
        {
            m_activeWindow = window;
            m_activeScene = window?.ActiveView;

            if (m_activeScene != null && !m_activeScene.IsInDummyWindow)
                UpdateCamera();
        }

        public virtual void OnCameraChanged(GraphicsScene scene)
        {
            if (!scene.IsInDummyWindow && scene == m_activeScene)
                UpdateCamera();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual unsafe bool BeginScene(GraphicsScene scene)
        {
            m_painting = false;
            m_paintComposite = false;

            if (m_ptNativeDevice != null && m_activeScene == scene)
            {
                m_painting = m_composer.BeginScene();

                if (m_painting)
                {
                    // resize
                    var rect = m_activeScene.ViewRect;
                    if (m_sizeX != rect.Width || m_sizeY != rect.Height)
                        m_resize = true;
                    if (m_resize)
                        Resize();

                    // reimplementation RenderingManager::DrawScene
                    if (m_composer.UseDrawComposite ||
                        !m_composer.HasTransparentBodies && !m_composer.HasOpaqueBodies)
                        m_paintComposite = true;
                }
            }

            return m_painting;
        }

        public virtual void OnDrawUI(Surface surf, Surface depth)
        {
            // draw UI, all in composition
        }

        public virtual bool HasOpaqueBodies
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_composer.HasOpaqueBodies; }
        }

        public virtual bool HasTransparentBodies
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return m_composer.HasTransparentBodies; }
        }

        public virtual void EndScene(GraphicsScene scene)
        {
            if (m_painting)
            {
                m_composer.EndScene();
                m_painting = false;
                m_paintComposite = false;
            }
        }

        public virtual void SetLogLevel(int level)
        {
        }

        public virtual GraphicsScene ActiveScene()
        {
            return m_activeScene;
        }


        public virtual byte[] GetResource(string resource)
        {
            return Manager.m_hInstance.m_resourceManager.GetObject(resource) as byte[];
        }

        public virtual void OnStartAnimation()
        {
            m_animating = true;
        }

        public virtual void OnStopAnimation()
        {
            m_animating = false;
        }

        public virtual uint RequestRepaintSleepTime
        {
            get
            {
                return m_sleep;
            }
        }

        public virtual void SetRequestRepaintSleepTime(UInt32 sleep)
        {
            m_sleep = sleep;
        }

        public virtual void SetTraceRequestRepaintDelay([MarshalAs(UnmanagedType.U1)] bool trace)
        {
            m_traceDelay = trace;
        }


        // ----- private 

        internal unsafe CNativeDevice* m_ptNativeDevice;
        internal IHostWindow m_activeWindow;
        internal GraphicsScene m_activeScene;
        internal IGraphicsCompositionHandler m_composer;

        // Set when InitializeRh is called
        internal bool m_bInitialized;

        // size of view for resize
        internal int m_sizeX, m_sizeY;

        // sleep  of repaint thread, units he is milliseconds
        internal UInt32 m_sleep;

        // to trace elapsed time for repaint after sleep
        internal bool m_traceDelay;

        // thread running request repaint scene, if it is false exit the thread loop
        internal volatile bool m_threadRunning;

        // need repaint, set by request repaint callback
        internal volatile bool m_askRepaint;
        internal uint m_askRepaintCnt;

        internal bool m_painting;
        internal bool m_paintComposite;
        internal bool m_resize;
        internal bool m_animating;

        // time of last request repaint and elapsed time since previous one
        internal long m_time;
        internal double m_delay;

        private void CloseThreadDebug()
        {
            SpaceClaim.Debug.Assert(!m_threadRunning, "threadRunning");            
        }

        private void CloseThreadAndDispatcher()
        {
            StopAnimationThread();
            CloseDispatcher();
            CloseThreadDebug();
        }


        internal void RequestDrawHandler()
        {
            m_askRepaint = true;
        }

        internal void Resize()
        {
            var rect = m_activeScene.ViewRect;
            m_sizeX = rect.Width;
            m_sizeY = rect.Height;
            m_composer.Resize(m_sizeX, m_sizeY);
            m_resize = false;
        }


        // update all view values
        internal void UpdateCamera()
        {
            Transform4 vc = m_activeScene.TransformView;
            Transform4 pj = m_activeScene.TransformProj;

            //	position in model coordinates
            double ty = vc.A31;
            double tx = vc.A30;
            double tz = vc.A32;
            double d = vc.A33;
            var x = -(float)((vc.A00 * tx + vc.A01 * ty + vc.A02 * tz) / d * d);
            var y = -(float)((vc.A10 * tx + vc.A11 * ty + vc.A12 * tz) / d * d);
            var z = -(float)((vc.A20 * tx + vc.A21 * ty + vc.A22 * tz) / d * d);
            m_composer.SetCameraPosition(x, y, z);

            // view to projection transformation matrix, scale is 1 / d
            var scale = 1.0 / d;
            pj = Transform4.Scale(scale, scale, scale) * pj;

            // check scale factor
            if (SpaceClaim.IncubatorOptions.DiscoSmallUnits && !SpaceClaim.Geometry.Accuracy.EqualDoubles(m_composer.ScaleFactor, 1))
            {
                // scale value set in disco
                var factor = m_composer.ScaleFactor;
                var unit = Transform4.Scale(factor, factor, factor);
                pj = unit * pj;

                vc = unit * vc;
                unit.Invert();
                vc = vc * unit;
            }

            var ary = new float[16];

            //	view matrix
            ary[0] = (float)vc.A00;
            ary[1] = (float)vc.A01;
            ary[2] = (float)vc.A02;
            ary[3] = (float)vc.A03;
            ary[4] = (float)vc.A10;
            ary[5] = (float)vc.A11;
            ary[6] = (float)vc.A12;
            ary[7] = (float)vc.A13;
            ary[8] = (float)vc.A20;
            ary[9] = (float)vc.A21;
            ary[10] = (float)vc.A22;
            ary[11] = (float)vc.A23;
            ary[12] = (float)vc.A30;
            ary[13] = (float)vc.A31;
            ary[14] = (float)vc.A32;
            ary[15] = 1.0f;
            m_composer.SetCameraModelView(ary);

            //	projection matrix
            ary[0] = (float)pj.A00;
            ary[1] = (float)pj.A01;
            ary[2] = (float)pj.A02;
            ary[3] = (float)pj.A03;
            ary[4] = (float)pj.A10;
            ary[5] = (float)pj.A11;
            ary[6] = (float)pj.A12;
            ary[7] = (float)pj.A13;
            ary[8] = (float)pj.A20;
            ary[9] = (float)pj.A21;
            ary[10] = (float)pj.A22;
            ary[11] = (float)pj.A23;
            ary[12] = (float)pj.A30;
            ary[13] = (float)pj.A31;
            ary[14] = (float)pj.A32;
            ary[15] = (float)pj.A33;
            m_composer.SetCameraProjection(ary);
        }

        // thread loop, it wait with sleep for post message m_checkRepaintThread
        internal void RunInThread()
        {
            do
            {
                NativeMethods.Sleep(m_sleep);

                // if exist repaint scene task in queue then post to thread
                if (m_askRepaint)
                {
                    // for measure elapsed time wait
                    long time = GraphicsScene.Stopwatch.ElapsedMilliseconds;
                    m_delay = (time - m_time);
                    m_time = time;

                    m_askRepaint = false;

                    if (m_hWnd != IntPtr.Zero)
                        NativeMethods.PostMessageW(m_hWnd, WM_REPAINT_SCENE, UIntPtr.Zero, IntPtr.Zero);
                }
            } while (m_threadRunning);
        }

        // is called by WndProc when the dispatcher window receives WM_REPAINT_SCENE
        internal long OnRepaintScene()
        {
            // full update to repaint scene
            m_askRepaintCnt++;

            if (m_activeScene != null && !m_activeScene.IsDisposed && !m_activeScene.TestingPerformance)
                m_activeScene.UpdateScene(UpdateSceneType.RepaintOnly, false, false);

#if TRACE
            if (m_traceDelay && m_askRepaintCnt % 100 == 0)
                Trace.WriteLine(string.Format("ash request repaint delay: actual {0} (set {1})", m_delay, m_sleep));
#endif

            return 0;
        }

        internal void StopAnimationThread()
        {
            m_activeScene = null;

            if (m_threadRunning)
            {
                m_threadRunning = false;
                m_checkRepaintThread.Join();
                m_checkRepaintThread = null;
            }
        }


        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (!disposing)
            {
                CloseThreadDebug();
            }
            else
            {
                StopAnimationThread();

                // close thread and check is done, it is here, because send message to stop dispatcher
                CloseDispatcher();
                CloseThreadDebug();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public static DiscoSpecialResultsProxy GetProxy()
        {
            if (DiscoSpecialResultsProxy.m_proxy == null)
                DiscoSpecialResultsProxy.m_proxy = new DiscoSpecialResultsProxy();

            return DiscoSpecialResultsProxy.m_proxy;
        }


        // repaint of scene every m_sleep milliseconds
        internal Thread m_checkRepaintThread;

        // message in dispatcher for async request repaint
        internal static ushort m_atom;
        internal static IntPtr m_hWnd;
        internal static IntPtr m_moduleHandle;
        internal static uint WM_REPAINT_SCENE;

        // to work with 4.1 code when dispose was called
        internal static DiscoSpecialResultsProxy m_proxy;

        internal DiscoSpecialResultsProxy()
        {
            if (Manager.m_hInstance == null)
                Manager.m_hInstance = new Manager();

            m_bInitialized = false;
            m_activeScene = null;

            m_sizeX = 0;
            m_sizeY = 0;
            m_sleep = 10;
            m_traceDelay = false;

            m_painting = false;
            m_resize = true;
            m_animating = false;

            m_askRepaint = false;
            m_askRepaintCnt = 0;
        }
    }

    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        internal static extern void Sleep(uint milliseconds);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PostMessageW(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        internal delegate IntPtr WndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WNDCLASS
        {
            public uint style;
            public WndProc lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string lpszMenuName, lpszClassName;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint RegisterWindowMessageW(string name);

        [DllImport("user32.dll")]
        internal static extern ushort RegisterClassW(ref WNDCLASS wc);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool UnregisterClassW(IntPtr atom, IntPtr hInstance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowExW(uint exStyle, IntPtr atom, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr hInstance, IntPtr param);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern IntPtr DefWindowProcW(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);
    }
}
