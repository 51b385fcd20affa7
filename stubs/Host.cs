// Stand-in for the host CAD program's API that the plug-in calls: its proxy interface, windows, scenes,
// transforms, device and options, and one call that pumps its message loop. Not the host itself.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace SpaceClaim
{
    public enum Renderer { DirectX, OpenGLCore }

    public static class Debug
    {
        public static void Assert(bool condition, string message) => Trace.Assert(condition, message);
    }

    public static class IncubatorOptions
    {
        public static bool DiscoSmallUnits { get; set; }
    }
}

namespace SpaceClaim.Geometry
{
    public static class Accuracy
    {
        public static bool EqualDoubles(double a, double b) => Math.Abs(a - b) <= 1e-12 * Math.Max(1, Math.Abs(a) + Math.Abs(b));
    }
}

namespace DxWrapper.Gx
{
    public static unsafe class Device
    {
        public static SpaceClaim.Renderer Renderer { get; set; }

        // the device's native side, made with the device
        public static void* Native { get; } = (void*)Marshal.AllocHGlobal(sizeof(Ogl.CNativeDevice));
    }
}

namespace Ogl
{
    public struct CNativeDevice { }
}

namespace SpaceClaim.UserInterface
{
    public interface ISpecialResultsProxy : IDisposable
    {
        int InitializeRh(IGraphicsCompositionHandler handler);
        int InitializeRh();
        void OnDeviceDestroying();
        void OnDeviceReset();
        void OnActiveWindowChanged(IHostWindow window);
        void OnCameraChanged(GraphicsScene scene);
        bool BeginScene(GraphicsScene scene);
        void OnDrawUI(Surface surf, Surface depth);
        bool HasOpaqueBodies { get; }
        bool HasTransparentBodies { get; }
        void EndScene(GraphicsScene scene);
        void SetLogLevel(int level);
        GraphicsScene ActiveScene();
        byte[] GetResource(string resource);
        void OnStartAnimation();
        void OnStopAnimation();
        uint RequestRepaintSleepTime { get; }
        void SetRequestRepaintSleepTime(uint sleep);
        void SetTraceRequestRepaintDelay(bool trace);
    }

    public interface IHostWindow
    {
        GraphicsScene ActiveView { get; }
    }

    public class HostWindow : IHostWindow
    {
        public GraphicsScene ActiveView { get; set; }

        // one turn of the host's message loop: dispatches what is queued on the calling thread
        public static void PumpMessages()
        {
            while (PeekMessageW(out var msg, IntPtr.Zero, 0, 0, 1))
                DispatchMessageW(ref msg);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hWnd; public uint message; public UIntPtr wParam; public IntPtr lParam; public uint time; public int x, y; }

        [DllImport("win32stub")]
        static extern bool PeekMessageW(out MSG msg, IntPtr hWnd, uint min, uint max, uint remove);

        [DllImport("win32stub")]
        static extern IntPtr DispatchMessageW(ref MSG msg);
    }

    public enum UpdateSceneType { Full, RepaintOnly }

    public class Surface { }

    public class GraphicsScene
    {
        public static Stopwatch Stopwatch { get; } = Stopwatch.StartNew();

        public bool IsInDummyWindow { get; set; }
        public Rectangle ViewRect { get; set; }
        public Transform4 TransformView { get; set; } = Transform4.Scale(1, 1, 1);
        public Transform4 TransformProj { get; set; } = Transform4.Scale(1, 1, 1);
        public bool IsDisposed { get; set; }
        public bool TestingPerformance { get; set; }

        public int Repaints { get; private set; }
        public UpdateSceneType LastUpdate { get; private set; }

        /// <summary>
        /// In this stub UpdateScene only counts calls and keeps the type: it redraws nothing and
        /// ignores both flags.
        /// </summary>
        public void UpdateScene(UpdateSceneType type, bool a, bool b)
        {
            Repaints++;
            LastUpdate = type;
        }
    }

    // 4×4 transform, row vectors: the translation is in A30, A31, A32
    public unsafe struct Transform4
    {
        public double A00, A01, A02, A03, A10, A11, A12, A13, A20, A21, A22, A23, A30, A31, A32, A33;

        public static Transform4 Scale(double x, double y, double z) => new Transform4 { A00 = x, A11 = y, A22 = z, A33 = 1 };

        public static Transform4 operator *(Transform4 l, Transform4 r)
        {
            var p = new Transform4();
            double* a = &l.A00, b = &r.A00, c = &p.A00;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        c[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return p;
        }

        // Gauss-Jordan elimination; a row with a larger pivot is added to the pivot row
        public void Invert()
        {
            var m = this;
            var inv = Scale(1, 1, 1);
            double* a = &m.A00, b = &inv.A00;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++)
                    if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c]))
                        p = i;
                if (p != c)
                    AddRow(a, b, c, p, 1);
                AddRow(a, b, c, c, 1 / a[c * 4 + c] - 1);
                for (int i = 0; i < 4; i++)
                    if (i != c)
                        AddRow(a, b, i, c, -a[i * 4 + c]);
            }
            this = inv;
        }

        static void AddRow(double* a, double* b, int to, int from, double f)
        {
            for (int k = 0; k < 4; k++)
            {
                a[to * 4 + k] += f * a[from * 4 + k];
                b[to * 4 + k] += f * b[from * 4 + k];
            }
        }
    }
}
