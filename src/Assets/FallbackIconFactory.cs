using UnityEngine;

namespace Brivovel.DualMastery.Assets
{
    internal static class FallbackIconFactory
    {
        private static Sprite _icon;

        /// <summary>
        /// One sprite, made on first use from a small generated texture and reused afterwards.
        /// </summary>
        internal static Sprite Get()
        {
            if (_icon != null) return _icon;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "QuaroZa_FallbackSkillIconTexture" };
            _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
            _icon.name = "QuaroZa_FallbackSkillIcon";
            return _icon;
        }
    }
}
