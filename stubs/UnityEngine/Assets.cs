// Stand-in for Unity's asset types. The art is missing here, so an AssetBundle is a text
// placeholder: a first line "PlaceholderAssetBundle", then one animation clip a line, its asset
// path and its length in seconds. Textures hold a size and no pixels. Rigidbody, which the game's
// characters carry, is an empty component here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private const string Header = "PlaceholderAssetBundle";
        private readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();

        /// <summary>Answers null for bytes that are not a placeholder bundle.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines;
            try { lines = new UTF8Encoding(false, true).GetString(binary).Split('\n').Select(l => l.Trim()).ToArray(); }
            catch (ArgumentException) { return null; }
            if (lines.Length == 0 || lines[0] != Header) return null;

            var bundle = new AssetBundle();
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                string[] parts = line.Split(' ');
                if (parts.Length != 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float length))
                    return null;
                var clip = new AnimationClip { name = Path.GetFileNameWithoutExtension(parts[0]), length = length };
                bundle._assets.Add(new KeyValuePair<string, Object>(parts[0], clip));
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            _assets.FirstOrDefault(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)).Value as T;

        public T[] LoadAllAssets<T>() where T : Object => _assets.Select(a => a.Value).OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in _assets) Destroy(asset.Value);
            _assets.Clear();
            Destroy(this);
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public sealed class Rigidbody : Component
    {
    }
}
