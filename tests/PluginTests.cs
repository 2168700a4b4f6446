// 플러그인을 호스트처럼 붙여 (Awake 가 돈다) 각 일을 확인한다. 정적 상태와 Harmony 패치가 프로세스 전체에 걸치므로
// 테스트는 차례로 돌고, 시작마다 플러그인의 정적 필드를 리플렉션으로 되돌린다.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DorneTor;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    /// <summary>
    /// Captures everything the plugin logs, because the stub log source writes straight to Console.
    /// </summary>
    readonly StringWriter _log = new StringWriter();
    readonly TextWriter _console = Console.Out;

    /// <summary>
    /// Puts the plugin back in its starting state, then attaches it the way the host does. Each
    /// test calls this first.
    /// </summary>
    void Start()
    {
        // Field names must match the plugin's static fields exactly, or SetStatic finds nothing.
        foreach (var (field, value) in new (string, object)[] { ("Translations", new Dictionary<string, string[]>()), ("_fontDone", false), ("_fontTries", 0), ("Stale", 0),
                                                                 ("_reportedStale", false), ("_reportedHit", false), ("_fontBundle", null), ("_creditGO", null), ("_creditFailed", false) })
            SetStatic(field, value);
        // Removes the patches an earlier test applied under this id, so the getters aren't patched
        // twice.
        new Harmony("com.dornetor.diveordie").UnpatchAll("com.dornetor.diveordie");
        // Redirect before attaching, so the load and hook messages from Awake land in _log.
        Console.SetOut(_log);
        new GameObject("BepInEx_Manager").AddComponent<HangulPatchPlugin>();
    }

    /// <summary>
    /// Looks up only non-public static fields by name.
    /// </summary>
    static void SetStatic(string field, object value) { typeof(HangulPatchPlugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value); }

    /// <summary>
    /// xUnit disposes each test instance, so the next test starts with the real console.
    /// </summary>
    public void Dispose() { Console.SetOut(_console); }

    [Fact]
    public void Start_LoadsTranslationsBesideTheDllAndPatchesTheThreeGetters()
    {
        Start();
        Assert.Equal(new[] { "Start", "시작" }, HangulPatchPlugin.Translations["ui.start"]);
        // A plain string value in the translation file becomes { null, translation }: with no
        // original to compare, the translation always applies (see ui.continue below).
        Assert.Equal(new[] { null, "계속하기" }, HangulPatchPlugin.Translations["ui.continue"]);
        Assert.Contains("후킹 3개 성공", _log.ToString());
    }

    [Fact]
    public void Translate_OnlyWhileTheOriginalMatches_AndWarnsOnceAtTheTwentiethStaleLookup()
    {
        Start();
        Assert.Equal("시작", new StringTableEntry("ui.start", "Start").GetLocalizedString(CultureInfo.InvariantCulture, null, null));
        Assert.Equal("설정", new StringTableEntry("ui.settings", "Settings").Value);
        Assert.Equal("종료", new StringTableEntry("ui.quit", "Quit").LocalizedValue);
        Assert.Equal("계속하기", new StringTableEntry("ui.continue", "Any original").Value);
        Assert.Equal("Credits", new StringTableEntry("ui.credits", "Credits").Value);
        // "Begin" no longer matches the stored original "Start", so each lookup returns it
        // untranslated and adds one to Stale. The warning appears once from the 20th lookup, and
        // the 21st proves it doesn't repeat.
        for (int i = 1; i <= 21; i++)
        {
            Assert.Equal("Begin", new StringTableEntry("ui.start", "Begin").Value);
            Assert.Equal(i, HangulPatchPlugin.Stale);
            Assert.Equal(i >= 20 ? 1 : 0, Regex.Matches(_log.ToString(), "원문이 달라진 항목이").Count);
        }
    }

    [Fact]
    public void Font_RegistersOnlyHangulFontsInNameOrderOnce_AndRetriesWhileTmpIsNotReady()
    {
        var bundle = Path.Combine(Path.GetDirectoryName(typeof(HangulPatchPlugin).Assembly.Location), "korean-font.bundle");
        var shipped = File.ReadAllText(bundle);
        // Three fonts, one with no Hangul characters, listed out of name order.
        File.WriteAllText(bundle, "UnityFS\nB Hangul|B|512|512|한글\nLatin|L|256|256|abc\nA Hangul|A|512|512|한\n");
        try
        {
            // A null fallback list stands in for TMP not being ready yet.
            TMP_Settings.fallbackFontAssets = null;
            Start();
            // Any patched getter triggers the font attempt. Here it can't register yet, but the
            // text still comes back.
            Assert.Equal("x", new StringTableEntry("none", "x").Value);
            TMP_Settings.fallbackFontAssets = new List<TMP_FontAsset>();
            Assert.Equal("x", new StringTableEntry("none", "x").Value);
            Assert.Equal(new[] { "A Hangul", "B Hangul" }, TMP_Settings.fallbackFontAssets.Select(f => f.name));
            // Forcing another registration checks that fonts already in the list aren't added
            // again.
            SetStatic("_fontDone", false);
            HangulPatchPlugin.EnsureFont();
            Assert.Equal(2, TMP_Settings.fallbackFontAssets.Count);
        }
        finally { File.WriteAllText(bundle, shipped); }
    }

    [Fact]
    public void Credit_ShowsWhileTheMainMenuIsLoaded()
    {
        Start();
        // The credit appears when MainMenu loads, survives an additive load, and goes away once a
        // Single load unloads MainMenu.
        SceneManager.LoadScene("MainMenu", LoadSceneMode.Single);
        Assert.NotNull(GameObject.Find("HangulPatchCredit"));
        SceneManager.LoadScene("Options", LoadSceneMode.Additive);
        Assert.NotNull(GameObject.Find("HangulPatchCredit"));
        SceneManager.LoadScene("Game", LoadSceneMode.Single);
        Assert.Null(GameObject.Find("HangulPatchCredit"));
    }

    [Fact]
    public void Parser_ReadsEscapes_GivesNothingForNoObject_AndDropsAMalformedTail()
    {
        var map = MiniJson.ParsePairMap("""{ "a\"b": ["x\n\u00e9\\", "\ud55c\t/"], "c": "d" }""");
        Assert.Equal(new[] { "x\né\\", "한\t/" }, map["a\"b"]);
        Assert.Equal(new[] { null, "d" }, map["c"]);
        // A top-level array isn't an object, so the map comes back empty.
        Assert.Empty(MiniJson.ParsePairMap("""["a", "b"]"""));
        // The bare number 2 stops parsing; only pairs read before it are kept.
        Assert.Equal(new[] { "a" }, MiniJson.ParsePairMap("""{ "a": "1", "b": 2, "c": "3" }""").Keys);
    }
}
