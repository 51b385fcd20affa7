// Stand-in for the composition renderer: its handler interface and one plain renderer that keeps what the
// proxy hands it and answers values a caller sets. It draws nothing.
using System;

namespace SpaceClaim.UserInterface
{
    public interface IGraphicsCompositionHandler
    {
        event Action RequestDraw;
        int Initialize(string logPath);
        bool BeginScene();
        void EndScene();
        bool UseDrawComposite { get; }
        bool HasOpaqueBodies { get; }
        bool HasTransparentBodies { get; }
        void Resize(int width, int height);
        void SetCameraPosition(float x, float y, float z);
        double ScaleFactor { get; }
        void SetCameraModelView(float[] matrix);
        void SetCameraProjection(float[] matrix);
    }

    public class StandInComposition : IGraphicsCompositionHandler
    {
        public event Action RequestDraw;

        public int InitializeResult { get; set; }
        public bool UseDrawComposite { get; set; }
        public bool HasOpaqueBodies { get; set; }
        public bool HasTransparentBodies { get; set; }
        public double ScaleFactor { get; set; } = 1;

        public string LogPath { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Resizes { get; private set; }
        public float[] Position { get; private set; }
        public float[] ModelView { get; private set; }
        public float[] Projection { get; private set; }
        public int Begun { get; private set; }
        public int Ended { get; private set; }

        public int Initialize(string logPath)
        {
            LogPath = logPath;
            return InitializeResult;
        }

        public bool BeginScene() => ++Begun > 0;
        public void EndScene() => Ended++;

        public void Resize(int width, int height)
        {
            Width = width;
            Height = height;
            Resizes++;
        }

        public void SetCameraPosition(float x, float y, float z) => Position = new[] { x, y, z };
        public void SetCameraModelView(float[] matrix) => ModelView = (float[])matrix.Clone();
        public void SetCameraProjection(float[] matrix) => Projection = (float[])matrix.Clone();

        // may be called from any thread, as the renderer does
        public void RaiseRequestDraw() => RequestDraw?.Invoke();
    }
}
