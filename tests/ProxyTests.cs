/*
 * Tests the proxy by driving it through a StandInComposition and stub host scenes, checking what
 * each proxy call passes to the composition. Every test gets the same proxy from GetProxy and sets
 * the OpenGLCore renderer in its constructor. Dispose then runs after each test so the next one
 * can initialize again. The cross-thread repaint tests must pump the host message queue on the
 * test thread, because the dispatcher only sees its messages there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using DiscoSpecialResults;
using SpaceClaim.UserInterface;
using Xunit;

// the proxy, the device and the dispatcher are static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProxyTests : IDisposable
{
    /// <summary>
    /// GetProxy answers one shared instance, so this field is the same object in every test.
    /// </summary>
    readonly ISpecialResultsProxy proxy = DiscoSpecialResultsProxy.GetProxy();
    readonly StandInComposition composition = new StandInComposition();
    /// <summary>
    /// The 800 by 600 rectangle is the size the composition is expected to be resized to on the
    /// first paint.
    /// </summary>
    readonly GraphicsScene scene = new GraphicsScene { ViewRect = new Rectangle(0, 0, 800, 600) };

    public ProxyTests()
    {
        DxWrapper.Gx.Device.Renderer = SpaceClaim.Renderer.OpenGLCore;
    }

    /// <summary>
    /// Disposing after each test closes the dispatcher window, so m_hWnd starts out zero in the
    /// next test.
    /// </summary>
    public void Dispose() => proxy.Dispose();

    /// <summary>
    /// Activates a scene the way the host does, by reporting a window whose ActiveView is that
    /// scene.
    /// </summary>
    void Show(GraphicsScene active) => proxy.OnActiveWindowChanged(new HostWindow { ActiveView = active });

    [Fact]
    public void GetProxyAnswersOneProxyWithTheManager()
    {
        Assert.Same(proxy, DiscoSpecialResultsProxy.GetProxy());
        Assert.NotNull(Manager.m_hInstance.m_resourceManager);
    }

    [Fact]
    public void InitializeRhStartsOnlyWithOpenGLCoreAndWhenTheCompositionAnswersZero()
    {
        // A nonzero result from the composition is passed back unchanged, and the log path is
        // still handed over, but no dispatcher window is created.
        composition.InitializeResult = 7;
        Assert.Equal(7, proxy.InitializeRh(composition));
        Assert.EndsWith("Log Files", composition.LogPath);
        Assert.Equal(IntPtr.Zero, DiscoSpecialResultsProxy.m_hWnd);

        composition.InitializeResult = 0;
        Assert.Equal(0, proxy.InitializeRh(composition));
        Assert.NotEqual(IntPtr.Zero, DiscoSpecialResultsProxy.m_hWnd);
        proxy.Dispose();

        // Under DirectX, InitializeRh answers 0 without calling Initialize: LogPath stays null and
        // no window exists.
        DxWrapper.Gx.Device.Renderer = SpaceClaim.Renderer.DirectX;
        var other = new StandInComposition { InitializeResult = 7 };
        Assert.Equal(0, proxy.InitializeRh(other));
        Assert.Null(other.LogPath);
        Assert.Equal(IntPtr.Zero, DiscoSpecialResultsProxy.m_hWnd);
    }

    [Fact]
    public void CameraReachesTheCompositionForTheActiveSceneOnly()
    {
        proxy.InitializeRh(composition);
        var view = Transform4.Scale(1, 1, 1);
        // With A33 set to 2 the expected model-view still ends in 1, 2, 3, 1. The expected
        // projection carries 0.5 on its diagonal instead, and the position is the negated
        // translation (-1, -2, -3).
        view.A30 = 1; view.A31 = 2; view.A32 = 3; view.A33 = 2;
        scene.TransformView = view;
        Show(scene);
        Assert.Equal(new[] { -1f, -2f, -3f }, composition.Position);
        Assert.Equal(new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 1, 2, 3, 1 }, composition.ModelView);
        Assert.Equal(new[] { .5f, 0, 0, 0, 0, .5f, 0, 0, 0, 0, .5f, 0, 0, 0, 0, 1 }, composition.Projection);

        // With DiscoSmallUnits on and a scale factor of 4, the translation 1, 2, 3 is expected
        // divided by 4 (0.25, 0.5, 0.75) and the projection diagonal multiplied by 4 (0.5 to 2).
        // The finally block resets the static option so later tests are unaffected.
        SpaceClaim.IncubatorOptions.DiscoSmallUnits = true;
        composition.ScaleFactor = 4;
        try { proxy.OnCameraChanged(scene); }
        finally { SpaceClaim.IncubatorOptions.DiscoSmallUnits = false; }
        Assert.Equal(new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, .25f, .5f, .75f, 1 }, composition.ModelView);
        Assert.Equal(new[] { 2f, 0, 0, 0, 0, 2, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1 }, composition.Projection);

        // The composition clones each matrix it receives, so Assert.Same only holds if none of
        // these calls reached it. That covers a scene that is not active and an active scene in a
        // dummy window.
        var before = composition.Projection;
        proxy.OnCameraChanged(new GraphicsScene());
        scene.IsInDummyWindow = true;
        proxy.OnCameraChanged(scene);
        Show(scene);
        Assert.Same(before, composition.Projection);
    }

    [Fact]
    public void PaintBracketsTheActiveSceneAndResizesTheComposition()
    {
        proxy.InitializeRh(composition);
        Show(scene);
        composition.HasOpaqueBodies = true;
        Assert.True(proxy.BeginScene(scene));
        Assert.True(proxy.HasOpaqueBodies);
        Assert.False(proxy.HasTransparentBodies);
        proxy.EndScene(scene);
        // The first paint begins and ends once and resizes the composition once, to the scene's
        // 800 by 600.
        Assert.Equal(new[] { 1, 1, 800, 600, 1 }, new[] { composition.Begun, composition.Ended, composition.Width, composition.Height, composition.Resizes });

        proxy.BeginScene(scene);
        proxy.EndScene(scene);
        // A second paint at the same size does not resize; only the change to 400 by 300 does,
        // giving 3 begins, 3 ends and 2 resizes.
        scene.ViewRect = new Rectangle(0, 0, 400, 300);
        proxy.BeginScene(scene);
        proxy.EndScene(scene);
        Assert.Equal(new[] { 3, 3, 400, 300, 2 }, new[] { composition.Begun, composition.Ended, composition.Width, composition.Height, composition.Resizes });

        // BeginScene on a scene that is not active answers false, and the EndScene after it does
        // not reach the composition, so Ended stays 3.
        Assert.False(proxy.BeginScene(new GraphicsScene()));
        proxy.EndScene(scene);
        Assert.Equal(3, composition.Ended);
    }

    [Fact]
    public void NoSceneIsPaintedAfterTheDeviceIsDestroyed()
    {
        proxy.InitializeRh(composition);
        Show(scene);
        proxy.OnStartAnimation();
        // Once the device is being destroyed, a later reset with an active scene still lets no
        // BeginScene through.
        proxy.OnDeviceDestroying();
        proxy.OnDeviceReset();
        Assert.False(proxy.BeginScene(scene));
        Assert.Equal(0, composition.Begun);
    }

    /// <summary>
    /// Pumps the host queue on the test thread until the condition holds or about five seconds
    /// pass, so a failing test ends instead of hanging.
    /// </summary>
    static void PumpUntil(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 5000; Thread.Sleep(1))
            HostWindow.PumpMessages();
    }

    [Fact]
    public void RequestDrawFromAnotherThreadRepaintsTheActiveSceneOnTheHostsThread()
    {
        var disco = (DiscoSpecialResultsProxy)proxy;
        proxy.InitializeRh(composition);
        proxy.SetRequestRepaintSleepTime(1);
        Show(scene);
        new Thread(composition.RaiseRequestDraw).Start();
        PumpUntil(() => scene.Repaints > 0);
        // A repaint asked for from another thread updates the scene as RepaintOnly, not Full.
        Assert.Equal(UpdateSceneType.RepaintOnly, scene.LastUpdate);

        var requests = disco.m_askRepaintCnt;
        // For a disposed scene the request is still counted, so m_askRepaintCnt rises by one, but
        // Repaints stays at 1.
        scene.IsDisposed = true;
        new Thread(composition.RaiseRequestDraw).Start();
        PumpUntil(() => disco.m_askRepaintCnt > requests);
        Assert.Equal(new[] { requests + 1, 1u }, new[] { disco.m_askRepaintCnt, (uint)scene.Repaints });
    }

    [Fact]
    public void GetResourceServesTheEmbeddedPlaceholder()
    {
        // The embedded placeholder is 16 zero bytes, and an unknown name gives null instead of
        // throwing.
        Assert.Equal(new byte[16], proxy.GetResource("placeholder"));
        Assert.Null(proxy.GetResource("missing"));
    }

    [Fact]
    public void DisposeRightAfterInitializeStopsTheRepaintThreadAndTheDispatcher()
    {
        proxy.InitializeRh(composition);
        // The thread is taken before Dispose; it must have ended when Dispose returns, even right
        // after initializing. GetProxy still answers the same instance afterwards.
        var thread = ((DiscoSpecialResultsProxy)proxy).m_checkRepaintThread;
        proxy.Dispose();
        Assert.False(thread.IsAlive);
        Assert.Equal(IntPtr.Zero, DiscoSpecialResultsProxy.m_hWnd);
        Assert.Same(proxy, DiscoSpecialResultsProxy.GetProxy());
    }
}
