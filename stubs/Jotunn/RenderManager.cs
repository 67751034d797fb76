// Stand-in for Jotunn's Jotunn.Managers.RenderManager (not the real library): synchronous, returns a blank sprite of the asked size.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        private static RenderManager instance;
        public static RenderManager Instance => instance ??= new RenderManager();

        private readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        internal static void ResetState() => instance = null;

        // No renderer here: the icon is a transparent sprite; the target is neither kept nor changed.
        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null || renderRequest.Width <= 0 || renderRequest.Height <= 0) return null;
            string key = $"{renderRequest.Target.name}:{renderRequest.Width}x{renderRequest.Height}";
            if (renderRequest.UseCache && cache.TryGetValue(key, out Sprite cached) && cached) return cached;
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            texture.SetPixels32(new Color32[renderRequest.Width * renderRequest.Height]);
            texture.Apply();
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            if (renderRequest.UseCache) cache[key] = sprite;
            return sprite;
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public float DistanceMultiplier { get; set; } = 1f;
            public bool UseCache { get; set; } = true;

            public RenderRequest(GameObject target) => Target = target;
        }
    }
}
