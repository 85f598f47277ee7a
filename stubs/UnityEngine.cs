// 引擎 (UnityEngine) 的简易替身：不是引擎本身，只有插件、加载器替身和宿主示例用到的成员。
// Time 和 Input 由宿主每帧设置。
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour { }

    public class Camera
    {
        public float farClipPlane = 1000f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; }
        public static int pixelLightCount { get; set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>
    /// Both properties have setters so the host can drive them; in Unity they are read-only and
    /// advanced by the engine.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public enum KeyCode
    {
        None, Backslash,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> previous = new HashSet<KeyCode>();

        /// <summary>宿主每帧调用：传入这一帧按住的键。上一帧没按住的键算作这一帧按下。</summary>
        public static void SetKeys(IEnumerable<KeyCode> keys)
        {
            previous = held;
            held = new HashSet<KeyCode>(keys);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
    }
}
