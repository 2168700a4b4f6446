// Stand-in for TextMeshPro: the font asset and the global fallback list. Only the members that the plugin and
// example/ call.
using System.Collections.Generic;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        readonly string _characters;
        // 번들 stand-in 의 한 줄: name|familyName|atlasWidth|atlasHeight|characters
        internal TMP_FontAsset(string[] fields)
        {
            name = fields[0]; faceInfo = new FaceInfo { familyName = fields[1] };
            atlasWidth = int.Parse(fields[2]); atlasHeight = int.Parse(fields[3]); _characters = fields[4];
        }
        public FaceInfo faceInfo { get; }
        public int atlasWidth { get; }
        public int atlasHeight { get; }
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) { return _characters.IndexOf(character) >= 0; }
    }

    public static class TMP_Settings
    {
        // 처음부터 준비된 목록. 테스트는 null 로 두어 TMP 가 아직 준비되지 않은 때를 흉내 낸다
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
    }
}
