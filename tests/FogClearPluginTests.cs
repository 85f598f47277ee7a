// 按宿主的方式加载插件（替身场景、临时配置文件夹、反射发送 Awake），再驱动游戏被打补丁的方法。
// 插件状态是静态的、补丁是全进程的：测试逐个运行，每个测试都搭同样的初始场景。
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FogClear;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FogClearPluginTests : IDisposable
{
    /// <summary>
    /// This prefix marks a cfg as already on schema 6, so the plugin keeps its values; the second
    /// half of the legacy test shows LightDistance 35 surviving.
    /// </summary>
    private const string Schema6 = "[General]\nConfigSchema = 6\n";
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own empty folder unless
    /// Start writes a cfg into it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "fogclear-" + Guid.NewGuid().ToString("N"));
    private readonly Camera mainCamera = new Camera();
    private readonly Camera spectateCamera = new Camera();
    private readonly EnvironmentDirector director;
    private readonly SpectateCamera spectate;
    private readonly GraphicsManager graphics = new GraphicsManager();
    private readonly CameraUpdate cameraUpdate = new CameraUpdate();
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private FogClearPlugin plugin;

    public FogClearPluginTests()
    {
        // The game objects store themselves in their static instance fields when constructed, so
        // building them here makes this test's objects the ones those fields point to.
        director = new EnvironmentDirector(mainCamera);
        spectate = new SpectateCamera(spectateCamera);
        new LightManager(new PropLight(), new PropLight());
        RenderSettings.fog = true;
        QualitySettings.shadowDistance = 25f;
        QualitySettings.pixelLightCount = 8;
        // SetKeys is called twice so that both the held set and the previous set are empty, and no
        // key left from an earlier test counts as pressed in the first frame.
        Input.SetKeys(new KeyCode[0]);
        Input.SetKeys(new KeyCode[0]);
        BaseUnityPlugin.ConfigFolder = folder;
        // Output is captured so that UpdateInstantCalls can count the lines LightManager prints.
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        // 游戏里 Awake 每个进程只跑一次：撤掉本测试打的补丁。
        new HarmonyLib.Harmony("com.Garranex.fogclear").UnpatchAll("com.Garranex.fogclear");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    private string CfgPath => Path.Combine(folder, "com.Garranex.fogclear.cfg");
    private static readonly FieldInfo LightDistanceField = typeof(GraphicsManager).GetField("lightDistance", BindingFlags.Instance | BindingFlags.NonPublic);
    private float LightDistance => (float)LightDistanceField.GetValue(graphics);

    /// <summary>
    /// The cfg is written only when one is given. A later call without one reuses the file the
    /// previous plugin saved, which is how restarts are tested.
    /// </summary>
    private void Start(string cfg = null)
    {
        if (cfg != null)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(CfgPath, cfg);
        }
        plugin = new FogClearPlugin();
        Send(plugin, "Awake");
    }

    /// <summary>一帧，顺序同宿主示例：插件 Update，游戏的 Update，再 LateUpdate。</summary>
    private void Frame(float time, params KeyCode[] keys)
    {
        Time.unscaledTime = time;
        Input.SetKeys(keys);
        Send(plugin, "Update");
        Send(director, "Update");
        Send(graphics, "Update");
        Send(cameraUpdate, "LateUpdate");
        Send(spectate, "LateUpdate");
    }

    private static void Send(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);

    /// <summary>
    /// This counts the LightManager.UpdateInstant lines printed since the constructor redirected
    /// Console, which is the number of light refreshes.
    /// </summary>
    private int UpdateInstantCalls => output.ToString().Split('\n').Count(l => l.StartsWith("LightManager.UpdateInstant"));

    [Fact]
    public void FirstStartWritesEveryEntryAndPatchesTheGame()
    {
        Start();
        string cfg = File.ReadAllText(CfgPath);
        foreach (string key in new[] { "Enabled", "ToggleKey", "WriteThrottleFrames", "ExtendViewDistance", "FarClipPlane", "ExtendLightDistance",
            "LightDistance", "ExtendShadowDistance", "ShadowDistance", "LightRefreshIntervalSeconds", "PixelLightGuard", "PixelLightCount" })
            Assert.Contains("\n" + key + " = ", cfg);
        Assert.Contains("ConfigSchema = 6", cfg);

        Send(director, "Update");
        // Only the director's Update is sent, and that method sets fog to true. Fog being off
        // therefore shows that Awake patched the game's fog method.
        Assert.False(RenderSettings.fog);
    }

    [Fact]
    public void LegacyConfigIsMigratedAndSchema6IsLeftAlone()
    {
        // There is no ConfigSchema line, so this file counts as legacy. The assertions show the
        // values reset to 30, 25, true, true and 500, whatever the file held.
        Start("[ViewDistance]\nExtendViewDistance = false\nFarClipPlane = 50\n[Lighting]\nLightDistance = 80\nShadowDistance = 99\n[Performance]\nPixelLightGuard = false\n");
        string cfg = File.ReadAllText(CfgPath);
        foreach (string line in new[] { "LightDistance = 30", "ShadowDistance = 25", "ExtendViewDistance = true", "PixelLightGuard = true", "FarClipPlane = 500", "ConfigSchema = 6" })
            Assert.Contains(line, cfg);
        Frame(1f);
        Assert.Equal(500f, mainCamera.farClipPlane);

        Start(Schema6 + "[Lighting]\nLightDistance = 35\n");
        Frame(2f);
        Assert.Equal(35f, LightDistance);
    }

    /// <summary>
    /// Empty keeps the default of 500, 3000 is capped to 2000, and 5 is raised to 10. Fog end
    /// equals that value, and fog start lies within 1m of 90% of it, e.g. 450 for 500.
    /// </summary>
    [Theory]
    [InlineData("", 500f)]
    [InlineData("FarClipPlane = 3000", 2000f)]
    [InlineData("FarClipPlane = 5", 10f)]
    public void FogStaysOffAndBothCamerasHoldTheFarClip(string farClip, float far)
    {
        Start(Schema6 + "[ViewDistance]\n" + farClip + "\n");
        Frame(1f);
        Assert.False(RenderSettings.fog);
        Assert.InRange(RenderSettings.fogStartDistance, 0.9f * far - 1f, 0.9f * far + 1f);
        Assert.Equal(far, RenderSettings.fogEndDistance);
        Assert.Equal(far, mainCamera.farClipPlane);
        Assert.Equal(far, spectateCamera.farClipPlane);

        // Unpatched, StopSpectate would set fog end + 1, which is far + 1. Staying at far shows
        // that this method is patched too.
        spectate.StopSpectate();
        Assert.Equal(far, spectateCamera.farClipPlane);
    }

    [Fact]
    public void LightAndShadowDistanceAreAppliedCappedAndRestored()
    {
        Start(Schema6 + "[Lighting]\nLightDistance = 38\nShadowDistance = 45\n");
        Frame(1f);
        Assert.Equal(38f, LightDistance);
        Assert.Equal(45f, QualitySettings.shadowDistance);
        Assert.Equal(1, UpdateInstantCalls);

        // 游戏写回自己的值：再次下发，但刷新在间隔内被节流。
        LightDistanceField.SetValue(graphics, 30f);
        Frame(2f);
        Assert.Equal(38f, LightDistance);
        Assert.Equal(1, UpdateInstantCalls);

        // 45 is above the cap, so the light distance lands at 40. Time 5 is four seconds after the
        // last refresh, so a second refresh runs.
        FogClearPlugin.lightDistanceValue.Value = 45f;
        Frame(5f);
        Assert.Equal(40f, LightDistance);
        Assert.Equal(2, UpdateInstantCalls);

        // With both switches off, the values go back to the game's own ones: light 30 from the
        // field and shadow 25 from the constructor.
        FogClearPlugin.extendLightDistance.Value = false;
        FogClearPlugin.extendShadowDistance.Value = false;
        Frame(9f);
        Assert.Equal(30f, LightDistance);
        Assert.Equal(25f, QualitySettings.shadowDistance);
    }

    [Fact]
    public void PixelLightGuardHoldsTheCountAndRestoresIt()
    {
        // A count of 0 is raised to 1, the lowest value the guard holds.
        Start(Schema6 + "[Performance]\nPixelLightCount = 0\n");
        Frame(1f);
        Assert.Equal(1, QualitySettings.pixelLightCount);

        // With view extension off, the count goes back to the 8 set in the constructor.
        FogClearPlugin.extendViewDistance.Value = false;
        Frame(1.1f);
        Assert.Equal(8, QualitySettings.pixelLightCount);

        FogClearPlugin.extendViewDistance.Value = true;
        Frame(1.2f);
        // With the default cfg, Backslash turns the plugin off, so the count is restored to 8
        // again.
        Frame(1.3f, KeyCode.Backslash);
        Frame(1.4f);
        Assert.Equal(8, QualitySettings.pixelLightCount);
    }

    [Fact]
    public void ToggleKeyFromTheCfgTurnsThePluginOffAndIsSaved()
    {
        Start(Schema6 + "ToggleKey = LeftControl + K\n[Lighting]\nLightDistance = 38\nShadowDistance = 45\n");
        Frame(1f);
        // K alone does not match LeftControl + K, so the plugin stays on and fog stays off.
        Frame(1.05f, KeyCode.K);
        Frame(1.07f);
        Assert.False(RenderSettings.fog);

        // K is newly down while LeftControl is held, so the shortcut fires. The game's fog logic
        // then runs unpatched: fog end is 30, so the far clip is 31 on both cameras.
        Frame(1.1f, KeyCode.LeftControl, KeyCode.K);
        Assert.True(RenderSettings.fog);
        Assert.Equal(31f, mainCamera.farClipPlane);
        Assert.Equal(31f, spectateCamera.farClipPlane);
        Assert.Equal(30f, LightDistance);
        Assert.Equal(25f, QualitySettings.shadowDistance);
        Assert.Contains("Enabled = false", File.ReadAllText(CfgPath));
        // 关闭后游戏的 GraphicsManager.Update 不再把灯光距离拉回 38。
        Send(graphics, "Update");
        Assert.Equal(30f, LightDistance);

        // 0.3 秒内的第二次按下不生效。
        Frame(1.2f);
        Frame(1.3f, KeyCode.LeftControl, KeyCode.K);
        Assert.True(RenderSettings.fog);

        // This restart writes no cfg, so the Enabled = false saved by the toggle keeps the plugin
        // off.
        Start();
        Frame(2f);
        Assert.True(RenderSettings.fog);
        Assert.Equal(31f, mainCamera.farClipPlane);
    }

    [Fact]
    public void OffPathLowersOnlyAFarClipRaisedMoreThan5mAboveFogEnd()
    {
        Start(Schema6 + "Enabled = false\n");
        Frame(1f);
        // Fog end is 30 here. The main camera's 40 is 10m above it and is lowered to 31, while the
        // spectate camera's 35 is only 5m above it and stays.
        mainCamera.farClipPlane = 40f;
        spectateCamera.farClipPlane = 35f;
        Send(cameraUpdate, "LateUpdate");
        Assert.Equal(31f, mainCamera.farClipPlane);
        Assert.Equal(35f, spectateCamera.farClipPlane);
    }
}
