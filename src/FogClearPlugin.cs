/*
 * Keeps the game's fog off and pushes the camera far clip, light activation distance, shadow
 * distance and pixel light count to configured values while a hotkey-toggled flag is on, and pulls
 * them back when it is off. Awake binds the config, resolves reflection handles once, rewrites
 * config files whose schema number is below 6, and then installs the Harmony patches declared on
 * this class. Every patch funnels into ApplyCore (the GraphicsManager one into EnsureLightShadow),
 * which writes absolute targets only when the current value differs, so being called several times
 * a frame stays cheap and overrides the game's own writes. Static baselines, captured just before
 * the first write, let the inactive path restore values. Update handles the debounced hotkey,
 * retries throttled light refreshes and resets the per-second counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FogClear
{
    [BepInPlugin("com.Garranex.fogclear", "FogClear", "0.3.3")]
    [BepInProcess("REPO.exe")]
    public class FogClearPlugin : BaseUnityPlugin
    {
        // -------------------- 共享状态 --------------------
        internal static ManualLogSource ModLog;
        /// <summary>
        /// Shared between the instance Update and the static patch methods; it is seeded from
        /// modEnabled in Awake, flipped by the hotkey, and every ApplyCore branch is chosen by it.
        /// </summary>
        internal static bool active;

        // -------------------- 配置 --------------------
        // 配置结构版本：检测到旧版本留下的（或被玩家手改坏的）超限档位，按当前模型重写为安全值。
        private const int ConfigSchema = 6;

        private ConfigEntry<bool> modEnabled;
        private ConfigEntry<KeyboardShortcut> toggleKey;
        private ConfigEntry<int> configSchema;
        private ConfigEntry<int> writeThrottleFrames;
        /// <summary>
        /// These entries are static so the static patch methods can read them; the private instance
        /// entries are only used in Awake and Update.
        /// </summary>
        internal static ConfigEntry<bool> extendViewDistance;
        internal static ConfigEntry<float> farClipPlaneValue;
        internal static ConfigEntry<bool> extendLightDistance;
        internal static ConfigEntry<float> lightDistanceValue;
        internal static ConfigEntry<bool> extendShadowDistance;
        internal static ConfigEntry<float> shadowDistanceValue;
        internal static ConfigEntry<float> lightRefreshInterval;
        internal static ConfigEntry<bool> pixelLightGuard;
        internal static ConfigEntry<int> pixelLightCountTarget;

        // 灯光/阴影拉远的硬上限——运行时下发都会钳制到此值以内。
        private const float LightDistanceHardCap = 40f;
        /// <summary>
        /// Runtime targets go through Mathf.Clamp with a floor of 5, so LightDistance 55 is sent as
        /// 40 and ShadowDistance 3 as 5; the migration below uses the tighter 30/25 limits instead.
        /// </summary>
        private const float ShadowDistanceHardCap = 60f;

        // 视距硬上限——设再大也夹回 2000m。
        private const float FarClipHardCap = 2000f;

        // -------------------- 字段句柄 --------------------
        private static FieldInfo edMainCameraField;
        /// <summary>
        /// Each handle is null when its field could not be found, and every reader checks for null
        /// first, so the matching feature quietly does nothing.
        /// </summary>
        private static FieldInfo spectateMainCameraField;
        private static FieldInfo lightDistanceField;
        private static bool fieldsResolved;

        // -------------------- 灯光/阴影基线 --------------------
        //   GraphicsManager.lightDistance   —— 灯光激活距离基值
        //   QualitySettings.shadowDistance  —— 引擎级阴影距离
        private static float baselineLightDistance = 30f;
        /// <summary>
        /// Each captured flag freezes the first value seen, and each touched flag records whether
        /// this plugin wrote the value and so whether a revert is due; the initializers 30/25/4 are
        /// what gets restored if no capture happened.
        /// </summary>
        private static bool baselineLightCaptured;
        private static float baselineShadowDistance = 25f;
        private static bool baselineShadowCaptured;
        private static bool lightTouched;
        private static bool shadowTouched;
        private static int baselinePixelLightCount = 4;
        private static bool pixelLightTouched;

        // -------------------- 节流 / 统计 --------------------
        // ApplyCore 是幂等的，只在值偏离目标时才写入；这里统计每秒调用与实际写入次数，供快照日志排查。
        private static int applyCallsThisSecond;
        private static int writesThisSecond;
        private static float statsTimer;
        /// <summary>
        /// The far-past start lets the first refresh request pass the throttle at once, as long as
        /// the interval is under 100 seconds.
        /// </summary>
        private static float lastLightRefreshTime = -100f;
        // 节流挡下的刷新留到间隔过后再补发。
        private static bool lightRefreshPending;

        // -------------------- 热键防抖 --------------------
        private float nextToggleTime;

        void Awake()
        {
            // Copied into a static field so the static patch and helper methods can log.
            ModLog = Logger;

            // 先把"配置文件是否已经是按本版模型写出来的"定下来。
            configSchema = Config.Bind("General", "ConfigSchema", 0,
                "内部使用的配置结构版本号，请勿手动修改；用于把旧版激进配置自动纠正为安全值");

            modEnabled = Config.Bind("General", "Enabled", true,
                "启动时是否自动开启去雾 (true=开启, false=关闭)");
            toggleKey = Config.Bind("General", "ToggleKey",
                new KeyboardShortcut(KeyCode.Backslash),
                "去雾开关热键，直接改这一行的键名即可换键。示例：Backslash(\\), X, V, Ctrl+K");
            writeThrottleFrames = Config.Bind("General", "WriteThrottleFrames", 0,
                "已废弃（0.3.0 起写入已统一收敛为每帧一次幂等下发，不再需要节流），保留此项仅为兼容旧配置文件");

            extendViewDistance = Config.Bind("ViewDistance", "ExtendViewDistance", true,
                "是否启用摄像机 farClipPlane 拉远 (true=启用，默认开启)。本项只改远裁剪与雾开关，不碰灯光与阴影");
            farClipPlaneValue = Config.Bind("ViewDistance", "FarClipPlane", 500f,
                "目标远裁剪距离（米），默认 500。可继续往上调，超过 2000 会被强制钳制");

            extendLightDistance = Config.Bind("Lighting", "ExtendLightDistance", true,
                "是否启用灯光激活距离下发 (true=启用，默认开启)。默认值 30m 等于游戏画质档上限，不越界；只有把 LightDistance 抬到 30 以上才会出现 0.2.5 那种整图灯齐亮：游戏激活半径 = lightDistance × 每盏灯的 lightRangeMultiplier");
            lightDistanceValue = Config.Bind("Lighting", "LightDistance", 30f,
                "灯光激活距离（米）。游戏画质档最高 30，默认保持 30 即等于不越界；超过 40 会被强制钳制为 40");
            extendShadowDistance = Config.Bind("Lighting", "ExtendShadowDistance", true,
                "是否启用阴影距离下发 (true=启用，默认开启)。默认值 25m 等于游戏画质档上限，不越界；已从旧版的 ExtendLightingDistance 中独立出来，避免\"只想开一个却连带全开\"");
            shadowDistanceValue = Config.Bind("Lighting", "ShadowDistance", 25f,
                "阴影距离（米）。游戏画质档最高 25，默认保持 25；超过 60 会被强制钳制为 60");
            lightRefreshInterval = Config.Bind("Lighting", "LightRefreshIntervalSeconds", 3.0f,
                "灯光刷新的最小间隔（秒）。LightManager.UpdateInstant() 会让每盏灯各起一条淡入淡出协程，频繁调用会直接掉帧，故强制节流");
            pixelLightGuard = Config.Bind("Performance", "PixelLightGuard", true,
                "拉远视距时是否同时压低逐像素光源数量 (true=启用，默认开启)。启用后远处物件受光会变差一些，但能明显减轻大视距下的像素光照开销；不想要就把本项设为 false");
            pixelLightCountTarget = Config.Bind("Performance", "PixelLightCount", 4,
                "PixelLightGuard 生效时使用的逐像素光源上限（1~8）");

            // Resolved before patching so the first patched call already finds the handles.
            ResolveFields();

            // 迁移必须放在 Bind 之后、第一次 ApplyCore 之前：这样玩家机器上残留的旧值不会被原样当成当前填进游戏引擎。
            MigrateLegacyConfig();

            lastLightRefreshTime = -100f;
            // The hotkey writes its new state back into modEnabled, so the last toggle becomes the
            // start-up state.
            active = modEnabled.Value;

            // 不打 "MainCamera" 属性补丁，只靠"在游戏自己设置之后下发期望值"这一条幂等路径：
            // 游戏回写 farClip 会被下一次下发立刻覆盖；fog 被游戏打开也会被下发拉回。
            var harmony = new Harmony("com.Garranex.fogclear");
            // Applies the HarmonyPatch attributes declared on this class's own static methods.
            harmony.PatchAll(typeof(FogClearPlugin));

            ModLog.LogInfo("FogClear 0.3.3 已加载，去雾状态: " + (active ? "开启" : "关闭"));
            ModLog.LogInfo("按 " + toggleKey.Value.ToString() +
                " 切换去雾（cfg 中可改键）；切换时会把 farClip / 灯光 / 激活灯数写进日志，排查卡顿看这里");
            ModLog.LogInfo("视距扩展: " + (extendViewDistance.Value ? "开 farClip=" + farClipPlaneValue.Value.ToString() + "m" : "关") +
                " | 灯光: " + (extendLightDistance.Value ? "开 " + lightDistanceValue.Value.ToString() + "m" : "关") +
                " | 阴影: " + (extendShadowDistance.Value ? "开 " + shadowDistanceValue.Value.ToString() + "m" : "关") +
                " | 逐像素光护栏: " + (pixelLightGuard.Value ? "开 " + pixelLightCountTarget.Value.ToString() + " 盏" : "关"));
        }

        /// <summary>反射字段只解析一次。</summary>
        static void ResolveFields()
        {
            if (fieldsResolved) return;
            // The flag is set before the attempt, so a failed lookup is not retried; the affected
            // handles simply stay null.
            fieldsResolved = true;
            try
            {
                edMainCameraField = AccessTools.Field(typeof(EnvironmentDirector), "MainCamera");
                spectateMainCameraField = AccessTools.Field(typeof(SpectateCamera), "MainCamera");
                lightDistanceField = AccessTools.Field(typeof(GraphicsManager), "lightDistance");
            }
            catch (Exception ex)
            {
                ModLog.LogWarning("FogClear: 字段解析失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 把"还没带当前版本号的旧配置文件" 纠正成当前安全基线。
        /// </summary>
        void MigrateLegacyConfig()
        {
            // Runs only while the stored schema number is below 6; it writes 6 and saves at the
            // end, so later hand edits are not re-checked here and only the runtime clamps apply
            // to them.
            if (configSchema.Value >= ConfigSchema) return;

            bool clampedOutOfRangeValue = false;
            bool enabledNewFeature = false;
            bool enabledViewDistance = false;

            // 超过游戏画质档上限的灯光/阴影距离压回上限。
            if (lightDistanceValue.Value > 30f)
            {
                // For example LightDistance 35 becomes 30 and raises the warning flag; exactly 30
                // is left alone.
                lightDistanceValue.Value = 30f;
                clampedOutOfRangeValue = true;
            }
            if (shadowDistanceValue.Value > 25f)
            {
                shadowDistanceValue.Value = 25f;
                clampedOutOfRangeValue = true;
            }
            // 迁移时把这些开关统一抬到新模型的默认（开启）。
            if (!extendLightDistance.Value) { extendLightDistance.Value = true; enabledNewFeature = true; }
            if (!extendShadowDistance.Value) { extendShadowDistance.Value = true; enabledNewFeature = true; }
            if (!pixelLightGuard.Value) { pixelLightGuard.Value = true; enabledNewFeature = true; }
            // 视距默认无条件开启：旧配置残留 false 时也要拉回来。
            if (!extendViewDistance.Value) { extendViewDistance.Value = true; enabledViewDistance = true; }
            // FarClipPlane 不超过 100 时抬到默认 500，其它自定义值保留。
            if (farClipPlaneValue.Value <= 100f) { farClipPlaneValue.Value = 500f; enabledViewDistance = true; }

            // Setting the schema and then saving makes the rewritten values persist, so this block
            // does not run again for the same file.
            configSchema.Value = ConfigSchema;
            Config.Save();

            if (clampedOutOfRangeValue)
                ModLog.LogWarning("FogClear: 检出旧版超限值（LightDistance>30 或 ShadowDistance>25），已压回游戏画质档上限 (LightDistance=30, ShadowDistance=25)。超出上限才是旧版一开视距就卡的原因。");
            if (enabledNewFeature)
                ModLog.LogInfo("FogClear: 灯光 / 阴影 / 逐像素光护栏已按新版默认值全部启用。");
            if (enabledViewDistance)
                ModLog.LogInfo("FogClear: 视距扩展已设为默认开启，FarClipPlane=" + farClipPlaneValue.Value.ToString("F0") + "。卡不卡看灯光：按 " + toggleKey.Value.ToString() + " 切换时日志会打印当前激活灯数量。");
        }

        void Update()
        {
            // IsDown is true only on the frame the shortcut is pressed; the 0.3 s window uses
            // unscaled time, so pausing or time scale does not change the debounce.
            if (toggleKey.Value.IsDown() && Time.unscaledTime > nextToggleTime)
            {
                nextToggleTime = Time.unscaledTime + 0.3f;
                active = !active;
                modEnabled.Value = active;

                if (active)
                {
                    ModLog.LogInfo("去雾已开启");
                    LogSnapshot("开启");
                }
                else
                {
                    // Switching off restores values immediately, while switching on waits for the
                    // next patched call to ApplyCore.
                    RestoreOriginal();
                    LogSnapshot("关闭");
                }
            }

            // A refresh held back by the throttle is retried every frame until its interval has
            // passed.
            if (lightRefreshPending) RequestLightRefresh();

            // 1 秒级的统计：用来区分"补丁被反复调用"还是"实际写入量大"。
            statsTimer += Time.unscaledDeltaTime;
            // Counters are reset roughly every second, so a snapshot shows the counts since the
            // last reset, which covers at most one second.
            if (statsTimer >= 1f)
            {
                statsTimer = 0f;
                applyCallsThisSecond = 0;
                writesThisSecond = 0;
            }
        }

        // -------------------- Getter --------------------
        private static Camera GetMainCamera()
        {
            var ed = EnvironmentDirector.Instance;
            // Returns null when there is no director, the handle is unresolved, or the stored
            // value is not a Camera.
            if (ed == null || edMainCameraField == null) return null;
            try { return edMainCameraField.GetValue(ed) as Camera; }
            catch { return null; }
        }

        private static Camera GetSpectateCamera()
        {
            var sc = SpectateCamera.instance;
            if (sc == null || spectateMainCameraField == null) return null;
            try { return spectateMainCameraField.GetValue(sc) as Camera; }
            catch { return null; }
        }

        // -------------------- 核心写入口 --------------------
        /// <summary>
        /// 统一写入口。写入的量都是绝对值（不做 += 或 *=），且只在偏离目标时才写入。
        /// </summary>
        private static void ApplyCore()
        {
            // Counted on every call, active or not, so the snapshot can tell call volume apart
            // from the writes counted separately.
            applyCallsThisSecond++;
            if (!active)
            {
                // Inactive path: fog back on, far clip pulled down only if it sits beyond the fog
                // end, lights, shadows and pixel lights reverted; once restored, each helper finds
                // nothing to write.
                EnsureFog(true);
                EnsureFarClipRestored();
                RevertLightShadow();
                EnsurePixelLightGuard();
                return;
            }

            EnsureFog(false);
            // Even with fog off, the fog range is set to match the target far clip, so fog stays
            // at the far edge if it is turned back on.
            EnsureFogParams();

            if (extendViewDistance.Value)
            {
                float far = TargetFarClip();

                // 只改摄像机 farClipPlane。
                Camera mainCamera = GetMainCamera();
                // The 0.5 m tolerance means a write happens only on a real difference, not on
                // float noise.
                if (mainCamera != null && Mathf.Abs(mainCamera.farClipPlane - far) > 0.5f)
                {
                    mainCamera.farClipPlane = far;
                    writesThisSecond++;
                }
                Camera spectateCamera = GetSpectateCamera();
                // Skipped when the spectate camera is the same object as the main camera, so one
                // camera is not written and counted twice.
                if (spectateCamera != null && spectateCamera != mainCamera && Mathf.Abs(spectateCamera.farClipPlane - far) > 0.5f)
                {
                    spectateCamera.farClipPlane = far;
                    writesThisSecond++;
                }
            }
            else
            {
                EnsureFarClipRestored();
            }

            EnsureLightShadow();
            EnsurePixelLightGuard();
        }

        private static float TargetFarClip()
        {
            float far = farClipPlaneValue.Value;
            // For example a configured 5 gives 10, 3000 gives 2000, and 500 stays 500.
            if (far < 10f) far = 10f;
            if (far > FarClipHardCap) far = FarClipHardCap;
            return far;
        }

        private static void EnsureFog(bool fogOn)
        {
            if (RenderSettings.fog != fogOn)
            {
                RenderSettings.fog = fogOn;
                writesThisSecond++;
            }
        }

        private static void EnsureFogParams()
        {
            // 雾结束距离跟拉远后的 farClip 一致，雾起始距离取其 0.9。
            float far = TargetFarClip();
            // For example far 500 gives start 450 and end 500; each value is rewritten only when
            // it is more than 1 m off.
            float fogStart = far * 0.9f;
            if (Mathf.Abs(RenderSettings.fogStartDistance - fogStart) > 1f)
            {
                RenderSettings.fogStartDistance = fogStart;
                writesThisSecond++;
            }
            if (Mathf.Abs(RenderSettings.fogEndDistance - far) > 1f)
            {
                RenderSettings.fogEndDistance = far;
                writesThisSecond++;
            }
        }

        /// <summary>
        /// 开关关掉后的回收路径：只把 far 压回"雾结束距离 + 1m"。
        /// </summary>
        private static void EnsureFarClipRestored()
        {
            float expected = RenderSettings.fogEndDistance + 1f;
            // With fogEndDistance below 9, for example 0, expected is under 10 and the cameras are
            // left to the game.
            if (expected < 10f) return; // fogEndDistance 未初始化时保持游戏自行管理
            Camera mainCamera = GetMainCamera();
            // Only lowers a camera that reaches past expected + 5: with fogEnd 40, expected is 41,
            // so a far clip of 500 becomes 41 and one of 44 is left alone.
            if (mainCamera != null && mainCamera.farClipPlane > expected + 5f)
            {
                mainCamera.farClipPlane = expected;
                writesThisSecond++;
            }
            Camera spectateCamera = GetSpectateCamera();
            if (spectateCamera != null && spectateCamera != mainCamera && spectateCamera.farClipPlane > expected + 5f)
            {
                spectateCamera.farClipPlane = expected;
                writesThisSecond++;
            }
        }

        /// <summary>
        /// 把灯光激活范围与阴影距离独立下发；两个开关都关时还原基线。
        /// </summary>
        private static void EnsureLightShadow()
        {
            // With both switches off this behaves like the inactive path for lights and shadows.
            if (!extendLightDistance.Value && !extendShadowDistance.Value)
            {
                RevertLightShadow();
                return;
            }

            if (extendLightDistance.Value)
            {
                GraphicsManager graphicsManager = GraphicsManager.instance;
                if (graphicsManager != null && lightDistanceField != null)
                {
                    // Capture comes before the first write so the game's own value is what gets
                    // restored later.
                    CaptureLightBaseline(graphicsManager);

                    // 只改 GraphicsManager.lightDistance 这一个基值。
                    float desired = Mathf.Clamp(lightDistanceValue.Value, 5f, LightDistanceHardCap);
                    try
                    {
                        object current = lightDistanceField.GetValue(graphicsManager);
                        // An unreadable or null value becomes -1, which forces a write;
                        // Convert.ToSingle accepts the boxed field value.
                        float cur = current == null ? -1f : Convert.ToSingle(current);
                        if (cur < 0f || Mathf.Abs(cur - desired) > 0.01f)
                        {
                            lightDistanceField.SetValue(graphicsManager, desired);
                            lightTouched = true;
                            writesThisSecond++;
                            // 立即请求一次 UpdateInstant 把新范围下发到全部灯（自带节流）。
                            RequestLightRefresh();
                        }
                    }
                    catch { /* field may not be resolvable on some game versions, safe no-op */ }
                }
            }

            if (extendShadowDistance.Value)
            {
                // 阴影是引擎全局设置，和 lightDistance 是两条独立通路。
                float desired = Mathf.Clamp(shadowDistanceValue.Value, 5f, ShadowDistanceHardCap);
                if (Mathf.Abs(QualitySettings.shadowDistance - desired) > 0.01f)
                {
                    // The baseline is taken only when a write is about to happen; if the engine
                    // already holds the desired value, nothing is captured or marked as touched.
                    if (!baselineShadowCaptured)
                    {
                        baselineShadowDistance = QualitySettings.shadowDistance;
                        baselineShadowCaptured = true;
                    }
                    QualitySettings.shadowDistance = desired;
                    shadowTouched = true;
                    writesThisSecond++;
                }
            }
        }

        private static void CaptureLightBaseline(GraphicsManager gm)
        {
            // Once captured, the baseline is never re-read, even after a revert, so it always
            // holds the first value seen.
            if (baselineLightCaptured) return;
            try
            {
                object current = lightDistanceField.GetValue(gm);
                if (current != null)
                {
                    baselineLightDistance = Convert.ToSingle(current);
                    baselineLightCaptured = true;
                }
            }
            catch { /* 字段无法读取时退回默认值 */ }
        }

        private static void RequestLightRefresh()
        {
            // UpdateInstant 会给每盏灯各开一条淡入淡出协程，频繁调用会掉帧，这里按配置间隔节流（最少 0.5 秒）。
            float interval = lightRefreshInterval.Value;
            if (interval < 0.5f) interval = 0.5f;
            // With a 3 s interval and the last refresh at 10 s, a request at 11 s only sets
            // pending; Update keeps retrying, and the call at 13 s or later goes through.
            if (Time.unscaledTime - lastLightRefreshTime < interval) { lightRefreshPending = true; return; }
            lightRefreshPending = false;
            // The timestamp is taken even when there is no LightManager, so the throttle window
            // starts anyway.
            lastLightRefreshTime = Time.unscaledTime;

            LightManager lm = LightManager.instance;
            if (lm != null) lm.UpdateInstant();
        }

        private static void RevertLightShadow()
        {
            if (lightTouched)
            {
                GraphicsManager gm = GraphicsManager.instance;
                if (gm != null && lightDistanceField != null)
                {
                    // Restores the captured value, or the 30 initializer if capture never
                    // succeeded; the touched flag is cleared even if the set throws.
                    try { lightDistanceField.SetValue(gm, baselineLightDistance); }
                    catch { }
                }
                lightTouched = false;
                // Asks for a refresh so the lights pick up the restored range, under the same
                // throttle.
                RequestLightRefresh();
            }
            if (shadowTouched)
            {
                QualitySettings.shadowDistance = baselineShadowDistance;
                shadowTouched = false;
            }
        }

        /// <summary>
        /// 拉远视距后把逐像素光源数压到配置的上限（1~8）；关掉护栏、视距扩展或总开关时还原成基线。
        /// </summary>
        private static void EnsurePixelLightGuard()
        {
            // Any one of the three conditions being off restores the count, but only if this
            // plugin lowered it.
            if (!pixelLightGuard.Value || !extendViewDistance.Value || !active)
            {
                if (pixelLightTouched)
                {
                    QualitySettings.pixelLightCount = baselinePixelLightCount;
                    pixelLightTouched = false;
                }
                return;
            }

            // For example 0 becomes 1 and 12 becomes 8.
            int target = Mathf.Clamp(pixelLightCountTarget.Value, 1, 8);

            // 只在真正从其它值切下来时记录基线。
            if (QualitySettings.pixelLightCount != target)
            {
                // The baseline is recorded only on the first change; if the count already equals
                // the target, nothing is recorded and nothing is restored later.
                if (!pixelLightTouched)
                {
                    baselinePixelLightCount = QualitySettings.pixelLightCount;
                    pixelLightTouched = true;
                }
                QualitySettings.pixelLightCount = target;
            }
        }

        /// <summary>点开关关掉时做一次回收。</summary>
        private static void RestoreOriginal()
        {
            // Set without a comparison, and unlike the helpers this path does not add to the write
            // counter.
            RenderSettings.fog = true;

            float expected = RenderSettings.fogEndDistance + 1f;
            if (expected >= 10f)
            {
                Camera mainCamera = GetMainCamera();
                // Unlike EnsureFarClipRestored, this moves the camera to fogEnd + 1 in either
                // direction whenever it is more than 0.5 m off.
                if (mainCamera != null && Mathf.Abs(mainCamera.farClipPlane - expected) > 0.5f)
                {
                    mainCamera.farClipPlane = expected;
                }
                Camera spectateCamera = GetSpectateCamera();
                if (spectateCamera != null && spectateCamera != mainCamera && Mathf.Abs(spectateCamera.farClipPlane - expected) > 0.5f)
                {
                    spectateCamera.farClipPlane = expected;
                }
            }

            // The pixel light count is not reset here; the next inactive ApplyCore does that
            // through EnsurePixelLightGuard.
            RevertLightShadow();
            ModLog.LogInfo("FogClear: 已恢复（雾=" + RenderSettings.fog +
                ", fogStart=" + RenderSettings.fogStartDistance +
                ", fogEnd=" + RenderSettings.fogEndDistance +
                ", lightDistance=" + (baselineLightCaptured ? baselineLightDistance.ToString() : "未改") +
                ", shadowDistance=" + QualitySettings.shadowDistance + "）");
        }

        /// <summary>按开关时做一次全量快照，便于排查卡顿。</summary>
        private static void LogSnapshot(string tag)
        {
            try
            {
                Camera main = GetMainCamera();
                Camera spec = GetSpectateCamera();
                // -1 stands for "unknown" when the LightManager is absent or its list is null.
                int activeLights = -1, total = -1;
                LightManager lm = LightManager.instance;
                if (lm != null)
                {
                    // Private fields are read by name; any failure here falls to the catch below,
                    // so a snapshot never breaks the toggle.
                    Traverse t = Traverse.Create(lm);
                    activeLights = t.Field("activeLightsAmount").GetValue<int>();
                    List<PropLight> list = t.Field("propLights").GetValue<List<PropLight>>();
                    if (list != null) total = list.Count;
                }
                // The ApplyCore and write counts cover the time since the last one-second reset in
                // Update.
                ModLog.LogInfo("[" + tag + "] 雾=" + RenderSettings.fog +
                    " fogStart=" + RenderSettings.fogStartDistance.ToString("F1") +
                    " fogEnd=" + RenderSettings.fogEndDistance.ToString("F1") +
                    " | farClip 主=" + (main != null ? main.farClipPlane.ToString("F0") : "无") +
                    " 观战=" + (spec != null ? spec.farClipPlane.ToString("F0") : "无") +
                    " | shadowDistance=" + QualitySettings.shadowDistance.ToString("F1") +
                    " pixelLightCount=" + QualitySettings.pixelLightCount +
                    " | 灯 " + activeLights + "/" + total +
                    " | 近1秒 ApplyCore " + applyCallsThisSecond + " 次写入 " + writesThisSecond + " 次");
            }
            catch (Exception ex)
            {
                ModLog.LogWarning("FogClear: 状态快照输出失败: " + ex.Message);
            }
        }

        // ============ HarmonyPatch：幂等下发 ============
        // 原则：在游戏下发完自己的值前后再下发一次期望值，下发的量是确定性的绝对值。

        // CameraUpdate.LateUpdate：在它之前走一次统一写入口 ApplyCore
        [HarmonyPatch(typeof(CameraUpdate), "LateUpdate")]
        [HarmonyPrefix]
        static void CameraUpdateLateUpdatePrefix()
        {
            // Runs as a prefix so the targets are already in place when the camera's LateUpdate
            // runs.
            ApplyCore();
        }

        // EnvironmentDirector.FogLogic：游戏改完雾之后把 fog/far/灯光重新摆正
        [HarmonyPatch(typeof(EnvironmentDirector), "FogLogic")]
        [HarmonyPostfix]
        static void FogLogicPostfix()
        {
            // Runs after the game's fog logic, so any fog, far clip or light values it just wrote
            // are corrected in the same frame.
            ApplyCore();
        }

        // EnvironmentDirector.Update
        [HarmonyPatch(typeof(EnvironmentDirector), "Update")]
        [HarmonyPostfix]
        static void EnvUpdatePostfix()
        {
            // Another per-frame hook after the director's own Update; with writes only on change,
            // the extra call costs mostly comparisons.
            ApplyCore();
        }

        // SpectateCamera.LateUpdate：观战摄像机写回 far 之后把它重新拉回
        [HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
        [HarmonyPostfix]
        static void SpectateLateUpdatePostfix()
        {
            // Runs after the spectate camera's LateUpdate so its far clip is pushed back before
            // rendering.
            ApplyCore();
        }

        // SpectateCamera.StopSpectate：观战退出这一帧立刻补一次
        [HarmonyPatch(typeof(SpectateCamera), "StopSpectate")]
        [HarmonyPostfix]
        static void SpectateStopPostfix()
        {
            // Covers the frame spectating ends, when camera values may have just been reset.
            ApplyCore();
        }

        // GraphicsManager.Update：灯光侧下发跟在这条游戏路径之后，避免当场被抹掉。
        [HarmonyPatch(typeof(GraphicsManager), "Update")]
        [HarmonyPostfix]
        static void GfxUpdatePostfix()
        {
            // Only the light and shadow side is applied here, not fog or the cameras, and only
            // while active; the inactive path is reverted by ApplyCore.
            if (!active) return;
            // Re-applies the light distance and shadow distance after the graphics update; the
            // light refresh it may request still obeys the interval throttle.
            EnsureLightShadow();
        }
    }
}
