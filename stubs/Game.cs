// 游戏自身类的简易替身：不是游戏本身，只有插件读取和打补丁的成员。
// 每个对象创建时设置自己的静态实例并接过摄像机，和游戏里的对象一样；被补丁的方法都是可以被 Harmony 打补丁的真实方法。
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    private Camera MainCamera;
    // 关卡自己的雾距离（米）。
    private float fogStartDistance = 10f;
    private float fogEndDistance = 30f;

    public EnvironmentDirector(Camera mainCamera)
    {
        Instance = this;
        MainCamera = mainCamera;
    }

    private void Update()
    {
        FogLogic();
    }

    /// <summary>按关卡写入雾，并把远裁剪收到雾结束距离 + 1m。</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FogLogic()
    {
        RenderSettings.fog = true;
        RenderSettings.fogStartDistance = fogStartDistance;
        RenderSettings.fogEndDistance = fogEndDistance;
        MainCamera.farClipPlane = fogEndDistance + 1f;
    }
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    private Camera MainCamera;

    public SpectateCamera(Camera mainCamera)
    {
        instance = this;
        MainCamera = mainCamera;
    }

    private void LateUpdate()
    {
        MainCamera.farClipPlane = RenderSettings.fogEndDistance + 1f;
    }

    /// <summary>退出观战：摄像机的远裁剪同样回到雾结束距离 + 1m。</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopSpectate()
    {
        MainCamera.farClipPlane = RenderSettings.fogEndDistance + 1f;
    }
}

public class GraphicsManager : MonoBehaviour
{
    public static GraphicsManager instance;

    // 灯光激活距离；30 为游戏画质档的最高值。
    internal float lightDistance = 30f;

    public GraphicsManager()
    {
        instance = this;
    }

    private void Update() { }
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;

    private int activeLightsAmount;
    private List<PropLight> propLights;

    public LightManager(params PropLight[] lights)
    {
        instance = this;
        propLights = new List<PropLight>(lights);
    }

    /// <summary>把 GraphicsManager 的灯光距离下发给所有灯。</summary>
    public void UpdateInstant()
    {
        activeLightsAmount = propLights.Count;
        Console.WriteLine("LightManager.UpdateInstant: lightDistance=" + GraphicsManager.instance?.lightDistance + " -> " + activeLightsAmount + " lights");
    }
}

public class PropLight : MonoBehaviour { }

public class CameraUpdate : MonoBehaviour
{
    private void LateUpdate() { }
}
