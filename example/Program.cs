// Plays the host CAD program's part. Arguments: [width height x y z], the view's size and translation.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using DiscoSpecialResults;
using SpaceClaim.UserInterface;

static class Program
{
    static void Main(string[] args)
    {
        // Exactly five arguments are each read with double.Parse, which throws on text that is not
        // a number; any other count falls back to an 800 by 600 view translated by (1, 2, 10).
        var n = args.Length == 5 ? Array.ConvertAll(args, double.Parse) : new double[] { 800, 600, 1, 2, 10 };

        // The renderer must be OpenGLCore before InitializeRh, because under DirectX InitializeRh
        // returns 0 without calling the composition or creating the dispatcher.
        DxWrapper.Gx.Device.Renderer = SpaceClaim.Renderer.OpenGLCore;
        ISpecialResultsProxy proxy = DiscoSpecialResultsProxy.GetProxy();
        var composition = new StandInComposition();
        Console.WriteLine("InitializeRh: " + proxy.InitializeRh(composition) + ", log path: " + composition.LogPath);

        // Rows are vectors here, so the translation goes into A30, A31 and A32.
        var view = Transform4.Scale(1, 1, 1);
        view.A30 = n[2];
        view.A31 = n[3];
        view.A32 = n[4];
        var scene = new GraphicsScene { ViewRect = new Rectangle(0, 0, (int)n[0], (int)n[1]), TransformView = view };
        // Making the scene active hands its camera to the composition, so position, model-view and
        // projection are already filled when printed.
        proxy.OnActiveWindowChanged(new HostWindow { ActiveView = scene });
        Console.WriteLine("camera position: " + string.Join(", ", composition.Position));
        Console.WriteLine("model-view: " + string.Join(", ", composition.ModelView));
        Console.WriteLine("projection: " + string.Join(", ", composition.Projection));

        // The composition's EndScene runs only after a successful BeginScene on the active scene.
        proxy.BeginScene(scene);
        Console.WriteLine("bodies: opaque " + proxy.HasOpaqueBodies + ", transparent " + proxy.HasTransparentBodies);
        proxy.OnDrawUI(null, null);
        proxy.EndScene(scene);
        Console.WriteLine("composition size: " + composition.Width + " x " + composition.Height);

        // The draw request is raised on another thread, but the repaint reaches the scene only
        // when this thread pumps messages; the loop stops at the first repaint or after about two
        // seconds.
        new Thread(composition.RaiseRequestDraw).Start();
        for (var clock = Stopwatch.StartNew(); scene.Repaints == 0 && clock.ElapsedMilliseconds < 2000; Thread.Sleep(5))
            HostWindow.PumpMessages();
        Console.WriteLine("repaints: " + scene.Repaints);

        Console.WriteLine("placeholder: " + proxy.GetResource("placeholder").Length + " bytes; unknown name gives null: " + (proxy.GetResource("unknown") == null));

        // Dispose stops the repaint thread and destroys the dispatcher window.
        proxy.Dispose();
        Console.WriteLine("proxy disposed");
    }
}
