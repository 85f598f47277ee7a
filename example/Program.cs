// 宿主示例：代替游戏里的加载器，搭好替身场景，按 Unity 的方式（按名字反射）给插件和游戏对象发消息。
// 用法：dotnet run --project example -- <游戏目录>；标准输入每行一帧，写这一帧按住的键（如 Backslash、LeftControl+K），空行为不按键。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using FogClear;
using UnityEngine;

// Runs the plugin outside a game: it builds the scene objects the plugin reads, points the config
// folder before the plugin exists, and sends Awake once. After that, each standard-input line is
// one frame. A frame sets the clock and the held keys, sends Update to the plugin and the game
// objects, then sends LateUpdate. It then prints the fog, far-clip, light and quality values that
// result. The loop ends at end of input.
string gameFolder = args.Length > 0 ? args[0] : ".";
// This must be set before FogClearPlugin is constructed, because the base constructor opens the
// cfg file in this folder.
BaseUnityPlugin.ConfigFolder = Path.Combine(gameFolder, "BepInEx", "config");

var mainCamera = new Camera();
var spectateCamera = new Camera();
var director = new EnvironmentDirector(mainCamera);
var spectate = new SpectateCamera(spectateCamera);
var graphics = new GraphicsManager();
// The object is not kept in a variable, because its constructor stores it in
// LightManager.instance, and it is reached through that field.
new LightManager(new PropLight(), new PropLight(), new PropLight());
var cameraUpdate = new CameraUpdate();
RenderSettings.fog = true;
QualitySettings.shadowDistance = 25f;
QualitySettings.pixelLightCount = 8;

var plugin = new FogClearPlugin();
Send(plugin, "Awake");

var clock = Stopwatch.StartNew();
float last = 0f;
string line;
while ((line = Console.ReadLine()) != null)
{
    // The delta is measured from the previous line's read, so the first frame's delta is the time
    // since start.
    float now = (float)clock.Elapsed.TotalSeconds;
    Time.unscaledDeltaTime = now - last;
    Time.unscaledTime = now;
    last = now;

    var keys = new List<KeyCode>();
    // An empty line yields no names, so no key is held; unknown names are reported and skipped.
    foreach (string name in line.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        if (Enum.TryParse(name, true, out KeyCode key)) keys.Add(key);
        else Console.Error.WriteLine("unknown key: " + name);
    }
    Input.SetKeys(keys);

    Send(plugin, "Update");
    Send(director, "Update");
    Send(graphics, "Update");
    Send(cameraUpdate, "LateUpdate");
    Send(spectate, "LateUpdate");

    Console.WriteLine("fog=" + (RenderSettings.fog ? "on" : "off") +
        " fogStart=" + RenderSettings.fogStartDistance + " fogEnd=" + RenderSettings.fogEndDistance +
        " | farClip main=" + mainCamera.farClipPlane + " spectate=" + spectateCamera.farClipPlane +
        " | lightDistance=" + typeof(GraphicsManager).GetField("lightDistance", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(graphics) +
        " shadowDistance=" + QualitySettings.shadowDistance + " pixelLightCount=" + QualitySettings.pixelLightCount);
}

// Unity 按名字发消息：Awake、Update、LateUpdate 都是私有方法。
static void Send(object target, string message) =>
    target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
