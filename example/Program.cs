// 호스트 역할만 한다: BepInEx 처럼 플러그인을 붙이고, 게임처럼 씬을 올리고 문자열 테이블 항목을 읽는다.
// 인자 KEY=TEXT 하나가 게임 문자열 테이블의 항목 하나 (키와 게임의 원문)다.
using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Localization.Tables;
using UnityEngine.SceneManagement;

// BepInEx 의 몫: [BepInPlugin] 이 달린 BaseUnityPlugin 마다 관리자 오브젝트에 컴포넌트로 붙인다 (Awake 가 돈다)
var manager = new GameObject("BepInEx_Manager");
foreach (var type in typeof(DorneTor.HangulPatchPlugin).Assembly.GetTypes())
    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

// 게임의 몫
LoadScene("MainMenu");
foreach (var arg in args)
{
    var keyText = arg.Split('=', 2);
    var entry = new StringTableEntry(keyText[0], keyText.Length > 1 ? keyText[1] : "");
    Console.WriteLine($"{keyText[0]}: {entry.GetLocalizedString(CultureInfo.CurrentCulture, null, null)}");
}
LoadScene("Game");

static void LoadScene(string name)
{
    SceneManager.LoadScene(name, LoadSceneMode.Single);
    Console.WriteLine($"{name}: credit {(GameObject.Find("HangulPatchCredit") != null ? "shown" : "hidden")}");
}
