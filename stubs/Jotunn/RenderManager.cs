// Stand-in for Jotunn's Jotunn.Managers.RenderManager (not the real library): synchronous, returns a blank sprite of the asked size.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        // No renderer here: the icon is a transparent sprite of the asked size; the target is neither kept nor changed.
        public Sprite Render(RenderRequest renderRequest)
            => Sprite.Create(new Texture2D(renderRequest.Width, renderRequest.Height), new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));

        public class RenderRequest
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public Quaternion Rotation { get; set; }
            public float DistanceMultiplier { get; set; }
            public bool UseCache { get; set; }

            public RenderRequest(GameObject target) { }
        }
    }
}
