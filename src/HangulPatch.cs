// DIVE or DIE 한글패치 (BepInEx + Harmony) — translations.json 으로 번역 (로컬 치환, 모델 호출 없음)
// 폰트는 번들의 TMP 에셋을 그대로 폴백에 등록
//
// ── 동작 ──
//   Unity.Localization 의 StringTableEntry.Value / GetLocalizedString 직전에
//   원문을 번역으로 **치환** (원문은 파일에 그대로). 베이크된 원문을 잡아 번역.
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization.Tables;
using UnityEngine.Localization.Pseudo;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace DorneTor
{
    /// <summary>
    /// Awake loads the translation map and applies every Harmony patch in this assembly. It then
    /// tries to attach fonts and subscribes to scene events that drive the credit overlay.
    /// </summary>
    [BepInPlugin("com.dornetor.diveordie", "DIVE or DIE 한글패치", "1.0.0")]
    public class HangulPatchPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Awake assigns this, and the other members log through Log?. so a call made earlier just
        /// skips logging.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Maps an entry key to a two-element array: index 0 holds the expected source text (null
        /// in the old string-only format) and index 1 the translation. It stays empty when the file
        /// is missing.
        /// </summary>
        internal static Dictionary<string, string[]> Translations = new Dictionary<string, string[]>();

        /// <summary>
        /// _fontDone stops further font attempts once fonts were handled or failed for good, and
        /// _fontTries caps the retries.
        /// </summary>
        static bool _fontDone = false; static int _fontTries = 0;
        /// <summary>
        /// Stale counts lookups rejected because the source text changed, and Hits counts applied
        /// translations.
        /// </summary>
        internal static int Stale = 0, Hits = 0;
        static bool _reportedStale = false, _reportedHit = false, _errored = false;

        // 번들 핸들 — 프로세스가 사는 동안 유지한다
        static AssetBundle _fontBundle;

        private void Awake()
        {
            Log = Logger;
            LoadTranslations();
            Log.LogInfo($"한글패치 — 번역 {Translations.Count}건 (기준 빌드 steam:24360235)");
            int n = 0;
            // n stays 0 if PatchAll throws, so both an exception and zero matched targets reach
            // the error below.
            try { var harmony = new Harmony("com.dornetor.diveordie"); harmony.PatchAll(typeof(HangulPatchPlugin).Assembly); n = harmony.GetPatchedMethods().Count(); }
            catch (Exception e) { Log.LogError("후킹 실패 — 번역이 나오지 않습니다: " + e.Message); }
            if (n == 0)
                Log.LogError("후킹된 메서드가 0개입니다. 게임의 Unity.Localization 버전이 달라 대상 메서드를 찾지 못했을 수 있습니다. 번역이 나오지 않습니다.");
            else
            {
                Log.LogInfo($"후킹 {n}개 성공");
                Log.LogInfo("원문이 바뀐 문장은 번역하지 않고 원문 그대로 내보냅니다.");
            }
            // EnsureFont can return without attaching anything while TMP settings are not ready,
            // and it is retried from every hooked string access.
            EnsureFont(); HookCredit();
        }

        void LoadTranslations()
        {
            // translations.json is read from the folder holding the plugin DLL.
            var path = Path.Combine(Path.GetDirectoryName(Info.Location), "translations.json");
            if (!File.Exists(path)) { Log.LogWarning("번역 파일이 없습니다: " + path); return; }
            Translations = MiniJson.ParsePairMap(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Each call made before completion increments _fontTries, so the 301st call gives up. An
        /// exception also sets _fontDone, so a failing setup is not retried on every string lookup.
        /// </summary>
        internal static void EnsureFont()
        {
            if (_fontDone) return;
            if (++_fontTries > 300) { _fontDone = true; Log?.LogError("TMP 가 끝내 준비되지 않아 폰트를 붙이지 못했습니다 — 글자가 □ 로 보입니다."); return; }
            try { _fontDone = EnsureFontCore(); } catch (Exception e) { _fontDone = true; Log?.LogError($"폰트 준비 중 오류: {e}"); }
        }

        /// <summary>
        /// Returns false only when the TMP fallback list does not exist yet, meaning try again
        /// later. Success and permanent problems such as a missing bundle both return true so that
        /// EnsureFont stops.
        /// </summary>
        static bool EnsureFontCore()
        {
            if (TMP_Settings.fallbackFontAssets == null) return false;
            var path = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "korean-font.bundle");
            if (!File.Exists(path)) { Log?.LogError("한글 폰트 번들이 없습니다: " + path + " — 글자가 □ 로 보입니다."); return true; }
            // The static handle lets a later call reuse the bundle instead of loading the same
            // file again, which would return null.
            if (_fontBundle == null)
            {
                _fontBundle = AssetBundle.LoadFromFile(path);
                if (_fontBundle == null) { Log?.LogError("폰트 번들을 열지 못했습니다 (AssetBundle.LoadFromFile 이 null). 같은 내용의 번들이 이미 로드돼 있으면 이렇게 됩니다."); return true; }
            }
            var fonts = _fontBundle.LoadAllAssets<TMP_FontAsset>();
            if (fonts == null || fonts.Length == 0) { Log?.LogError("폰트 번들 안에 TMP 폰트 에셋이 없습니다 — 글자가 □ 로 보입니다."); return true; }
            // 이름순으로 고정해 폴백 순서를 재현 가능하게 둔다
            Array.Sort(fonts, (a, b) => string.CompareOrdinal(a.name, b.name));
            int added = 0;
            foreach (var f in fonts)
            {
                // 이름이 아니라 실제 글리프가 있는지로 판단한다
                if (!f.HasCharacter('한', false, true)) { Log?.LogWarning("'" + f.name + "' 에서 '한' 이 그려지지 않아 건너뜁니다"); continue; }
                // The Contains check keeps the same asset from being added twice to the global
                // fallback list.
                if (!TMP_Settings.fallbackFontAssets.Contains(f))
                {
                    TMP_Settings.fallbackFontAssets.Add(f); added++;
                    Log?.LogInfo($"한글 폰트 폴백 등록: '{f.name}' " + $"(자족 '{f.faceInfo.familyName}', 아틀라스 {f.atlasWidth}x{f.atlasHeight})");
                }
            }
            if (added == 0) { Log?.LogError("폰트 번들은 열렸지만 한글이 나오는 에셋이 없습니다 — 글자가 □ 로 보입니다."); return true; }
            Log?.LogInfo($"한글 폰트 {added}개 준비 완료.");
            return true;
        }

        /// <summary>
        /// Runs after each applied translation; it retries fonts every time but logs only the first
        /// hit.
        /// </summary>
        internal static void OnHit()
        {
            EnsureFont();
            if (_reportedHit) return; _reportedHit = true;
            Log?.LogInfo("첫 번역이 적용됐습니다 — 후킹이 실제로 동작합니다.");
        }

        // 크레딧 표기 — 메인화면에서만 오버레이를 띄운다
        static GameObject _creditGO; static bool _creditFailed;
        const string MenuScene = "MainMenu";

        /// <summary>
        /// The overlay is built lazily and toggled on every scene load and unload, so the menu
        /// scene appearing or leaving updates it.
        /// </summary>
        static void HookCredit()
        {
            if (string.IsNullOrEmpty(MenuScene)) return;
            SceneManager.sceneLoaded += (s, mode) => SyncCredit();
            SceneManager.sceneUnloaded += s => SyncCredit();
        }

        static void SyncCredit()
        {
            try
            {
                // GetSceneByName looks at all loaded scenes, so additive loads count, not just the
                // active scene.
                bool onMenu = SceneManager.GetSceneByName(MenuScene).isLoaded;
                if (onMenu && _creditGO == null) BuildCredit();
                // Later calls only show or hide the existing object, because the first build sets
                // _creditGO.
                if (_creditGO != null) _creditGO.SetActive(onMenu);
            }
            catch (Exception e) { if (!_creditFailed) { _creditFailed = true; Log?.LogWarning("크레딧 표시 중 오류: " + e.Message); } }
        }

        /// <summary>
        /// _creditFailed makes any failure permanent, so a missing or unreadable image is not
        /// retried on each scene change.
        /// </summary>
        static void BuildCredit()
        {
            if (_creditFailed) return;
            var path = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "credit-overlay.png");
            if (!File.Exists(path)) { _creditFailed = true; Log?.LogWarning("크레딧 이미지가 없습니다: " + path); return; }
            // The 2x2 size is a placeholder, since LoadImage resizes the texture to the PNG's own
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) { _creditFailed = true; Log?.LogWarning("크레딧 이미지를 읽지 못했습니다"); return; }
            tex.wrapMode = TextureWrapMode.Clamp;

            _creditGO = new GameObject("HangulPatchCredit");
            // Survives scene loads so SyncCredit can reuse the object instead of rebuilding it
            // each time the menu returns.
            UnityEngine.Object.DontDestroyOnLoad(_creditGO);
            var canvas = _creditGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws the overlay above screen-space canvases that have lower
            // orders.
            canvas.sortingOrder = 30000;

            var img = new GameObject("Overlay");
            img.transform.SetParent(_creditGO.transform, false);
            var raw = img.AddComponent<RawImage>();
            // raycastTarget false lets clicks pass through to the menu underneath.
            raw.texture = tex; raw.raycastTarget = false;
            var rt = raw.rectTransform;
            // Anchors spanning the whole parent plus zero offsets stretch the image over the full
            // screen.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            Log?.LogInfo($"제작자 표기를 메인화면에 얹었습니다 ({tex.width}x{tex.height}).");
        }

        // 원문(구버전 호환 [key,ko]=원문없음) 이 일치할 때만 번역한다. 원문이 달라졌으면 게임이 업데이트된 것 — 번역하지 않고 원문 그대로 둔다.
        internal static bool TryTranslate(string key, string current, out string value)
        {
            // Checks run in this order. A missing key, an empty translation or text already equal
            // to the translation gives false. A known source that differs from current counts as
            // stale and gives false, and otherwise the translation is returned. Example: with the
            // pair ["Start","시작"], "Start" gives "시작", "시작" gives false and "Begin" adds one to
            // Stale. A null source (old format) or a null current skips the source comparison.
            value = null; if (string.IsNullOrEmpty(key)) return false;
            if (!Translations.TryGetValue(key, out var pair) || pair == null || pair.Length < 2) return false;
            var ko = pair[1];
            if (string.IsNullOrEmpty(ko)) return false;               // 미번역
            if (string.Equals(ko, current, StringComparison.Ordinal)) return false;  // 이미 번역됨
            if (current != null && pair[0] != null && !string.Equals(pair[0], current, StringComparison.Ordinal))
            { Stale++; ReportStaleOnce(); return false; }
            value = ko; return true;
        }

        /// <summary>
        /// Only the first exception is logged with its full text, and later ones are dropped.
        /// </summary>
        internal static void ReportErrorOnce(Exception e) { if (_errored) return; _errored = true; Log?.LogError($"번역 적용 중 오류 (이후 같은 오류는 생략): {e}"); }

        static void ReportStaleOnce()
        {
            // Stale counts lookups rather than distinct keys, so one changed entry read 20 times
            // also reaches this threshold.
            if (_reportedStale || Stale < 20) return;
            _reportedStale = true;
            Log?.LogWarning($"원문이 달라진 항목이 {Stale}건 이상입니다. 게임이 업데이트된 것으로 보입니다. " +
                            "그 문장들은 번역하지 않고 원문 그대로 내보냅니다 — 새 패치를 받으세요.");
        }
    }

    // Unity.Localization 의 StringTableEntry 에서 번역을 치환 (원문은 파일에 베이크돼 있음). 베이크된 원문을 잡아 번역.
    [HarmonyPatch]
    internal static class StringTablePatch
    {
        /// <summary>
        /// Apply reads entry.Value, whose getter is itself hooked by BeforeValue, so without this
        /// flag the call would recurse. ThreadStatic keeps lookups on different threads from
        /// blocking each other.
        /// </summary>
        [ThreadStatic] static bool _busy;
        static void Apply(StringTableEntry entry)
        {
            // Runs before the null and busy checks, so every hooked access advances the font
            // retry.
            HangulPatchPlugin.EnsureFont();
            if (entry == null || _busy) return;
            _busy = true;
            try
            {
                var key = entry.Key;
                if (string.IsNullOrEmpty(key)) return;
                // 원문이 바뀌었을 수 있으므로 옛 원문과 비교해 번역 — 바뀐 항목은 번역하지 않고 원문 그대로 둔다
                if (!HangulPatchPlugin.TryTranslate(key, entry.Value, out var ko)) return;
                // Writing Value changes the shared entry itself, so the next lookup sees the
                // translation as current and TryTranslate returns false without counting it as
                // stale.
                entry.Value = ko;
                HangulPatchPlugin.Hits++; HangulPatchPlugin.OnHit();
            }
            catch (Exception e) { HangulPatchPlugin.ReportErrorOnce(e); }
            finally { _busy = false; }
        }

        // GetLocalizedString 직전에 치환
        [HarmonyPatch(typeof(StringTableEntry), nameof(StringTableEntry.GetLocalizedString),
                      new Type[] { typeof(IFormatProvider), typeof(IList<object>), typeof(PseudoLocale) })]
        [HarmonyPrefix]
        static void BeforeFormat(StringTableEntry __instance) { Apply(__instance); }

        // Value / LocalizedValue 도 막아 둠
        [HarmonyPatch(typeof(StringTableEntry), "get_Value")]
        [HarmonyPrefix]
        static void BeforeValue(StringTableEntry __instance) { Apply(__instance); }
        /// <summary>
        /// LocalizedValue is declared on the base TableEntry, and the as cast turns non-string
        /// entries into null, which Apply ignores.
        /// </summary>
        [HarmonyPatch(typeof(TableEntry), "get_LocalizedValue")]
        [HarmonyPrefix]
        static void BeforeLocalizedValue(TableEntry __instance) { Apply(__instance as StringTableEntry); }

        /// <summary>
        /// Binding each hooked member as a delegate makes the build fail if any signature or name
        /// changes.
        /// </summary>
        static void CompileTimeTargetCheck(StringTableEntry e, TableEntry t)
        { Func<IFormatProvider, IList<object>, PseudoLocale, string> a = e.GetLocalizedString; Func<string> b = () => e.Value; Func<string> c = () => t.LocalizedValue; Func<string> k = () => t.Key; Action<string> d = v => e.Value = v; GC.KeepAlive(new object[] { a, b, c, k, d }); }  // 빌드 시 시그니처 점검
    }

    // 의존성 없는 최소 파서 — 전부 [원문,번역] 쌍으로 든 JSON. 구버전(문자열값) 형식도 읽는다.
    internal static class MiniJson
    {
        /// <summary>
        /// Parses a flat object whose values are a two-string array or a single string. Malformed
        /// input or a value of another type stops the loop and returns what was read so far instead
        /// of throwing. For duplicate keys the last one wins.
        /// </summary>
        public static Dictionary<string, string[]> ParsePairMap(string s)
        {
            var d = new Dictionary<string, string[]>(StringComparer.Ordinal); int i = 0; SkipWs(s, ref i);
            if (i >= s.Length || s[i] != '{') return d; i++;
            for (; i < s.Length; i++)
            {
                SkipWs(s, ref i); if (i < s.Length && s[i] == '}') break;
                var key = ReadString(s, ref i); SkipWs(s, ref i); if (i < s.Length && s[i] == ':') i++; SkipWs(s, ref i);
                string[] pair = null;
                if (i < s.Length && s[i] == '[')
                {
                    i++; var a = ReadString(s, ref i); SkipWs(s, ref i); if (i < s.Length && s[i] == ',') i++;
                    var b = ReadString(s, ref i); SkipWs(s, ref i); if (i < s.Length && s[i] == ']') i++;
                    // In array form a missing string becomes empty rather than null, so the source
                    // comparison in TryTranslate always applies. Only the plain-string form yields
                    // a null source.
                    pair = new[] { a ?? string.Empty, b ?? string.Empty };
                }
                else { var v = ReadString(s, ref i); if (v != null) pair = new[] { null, v }; }
                if (key != null && pair != null) d[key] = pair;
                // Only a comma continues the loop, and the loop's i++ steps past it.
                SkipWs(s, ref i); if (i >= s.Length || s[i] != ',') break;
            }
            return d;
        }
        static void SkipWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static string ReadString(string s, ref int i)
        {
            // Returns null without consuming anything when the next non-space character is not a
            // quote; callers treat that as an absent value.
            SkipWs(s, ref i); if (i >= s.Length || s[i] != '"') return null; i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break; case 't': sb.Append('\t'); break; case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break; case '/': sb.Append('/'); break;
                        case '"': sb.Append('"'); break; case '\\': sb.Append('\\'); break;
                        // Takes exactly four hex digits as one UTF-16 code unit, so a surrogate
                        // pair arrives as two escapes appended in sequence.
                        case 'u': if (i + 4 <= s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; } break;
                        // An unknown escape keeps the escaped character and drops the backslash.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "DIVEorDIE.HangulPatch";

        public const string PLUGIN_NAME = "DIVEorDIE.HangulPatch";

        public const string PLUGIN_VERSION = "1.0.0";
    }
}
