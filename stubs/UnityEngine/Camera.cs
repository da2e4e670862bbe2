// Stand-in for the Unity engine: cameras keep their settings; nothing is rendered.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2
    }

    /// <summary>A camera. It keeps what it is given and renders nothing; its projection is real, for screen and world points.</summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Runtime.FindLive<Camera>())
                {
                    if (camera.enabled && camera.tag == "MainCamera")
                        return camera;
                }
                return null;
            }
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public float depth { get; set; }

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public RenderTexture targetTexture { get; set; }

        /// <summary>Draws nothing: the target stays as it was (a blank screen reads as black).</summary>
        public void Render()
        {
        }

        /// <summary>A world point on the screen, in pixels from the bottom left, with its distance along the view as z.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (position - t.position);
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)PixelWidth / PixelHeight;
            if (local.z == 0f)
                return new Vector3(PixelWidth * 0.5f, PixelHeight * 0.5f, 0f);
            float x = local.x / (local.z * halfHeight * aspect);
            float y = local.y / (local.z * halfHeight);
            return new Vector3((x + 1f) * 0.5f * PixelWidth, (y + 1f) * 0.5f * PixelHeight, local.z);
        }

        /// <summary>The world point at a screen position (pixels from the bottom left) and a distance z along the view.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Transform t = transform;
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)PixelWidth / PixelHeight;
            float x = (position.x / PixelWidth * 2f - 1f) * halfHeight * aspect * position.z;
            float y = (position.y / PixelHeight * 2f - 1f) * halfHeight * position.z;
            return t.position + t.rotation * new Vector3(x, y, position.z);
        }

        private int PixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int PixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }
    }
}
