/*
 * Draws straight two-point lines for the current frame by reusing a growing pool of LineRenderer
 * objects. Each frame must call Begin, then Add once per line, then End. Begin rewinds the use
 * counter, Add hands out the next pooled renderer or creates a new one, and End disables every
 * renderer past the counter, so last frame's extra lines vanish. All renderers sit under one root
 * object that survives scene loads and share one material; Shutdown destroys that root and empties
 * the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SmelterLink
{
    /// <summary>
    /// Link lines drawn with pooled line renderers.
    /// </summary>
    internal static class LinkLines
    {
        private static GameObject _root;
        private static Material _material;
        private static readonly List<LineRenderer> _pool = new List<LineRenderer>();
        private static int _used;

        public static void Begin()
        {
            _used = 0;
        }

        public static void Add(Vector3 from, Vector3 to, Color colour, float width)
        {
            LineRenderer line = Rent();
            if (line == null) { return; }
            line.enabled = true;
            line.startColor = colour;
            line.endColor = colour;
            line.widthMultiplier = width;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
        }

        /// <summary>Hides renderers that were not used this frame.</summary>
        public static void End()
        {
            for (int i = _used; i < _pool.Count; i++)
            {
                if (_pool[i] != null) { _pool[i].enabled = false; }
            }
        }

        private static LineRenderer Rent()
        {
            if (_used < _pool.Count)
            {
                // The post-increment returns the next free renderer and marks it used in one step.
                return _pool[_used++];
            }

            // The root and the shared material are created lazily, when the first renderer is
            // needed.
            if (_root == null)
            {
                _root = new GameObject("SmelterLinkLines");
                Object.DontDestroyOnLoad(_root);
                Shader shader = Shader.Find("Sprites/Default");
                _material = new Material(shader);
            }

            GameObject go = new GameObject("link" + _pool.Count);
            go.transform.SetParent(_root.transform);

            LineRenderer line = go.AddComponent<LineRenderer>();
            line.material = _material;
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.numCapVertices = 4;
            line.textureMode = LineTextureMode.Tile;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // A new renderer starts hidden; Add enables it once it is actually drawn.
            line.enabled = false;

            _pool.Add(line);
            _used++;
            return line;
        }

        public static void Shutdown()
        {
            _pool.Clear();
            _used = 0;
            if (_root != null) { Object.Destroy(_root); _root = null; }
        }
    }
}
