// 加载器自带的 Harmony 分支里才有的 Harmony.PatchAll(Type)；这里以扩展方法补上，转交给 Lib.Harmony。
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        /// <summary>把该类型里所有带 [HarmonyPatch(...)] 的方法按各自的 [HarmonyPrefix]/[HarmonyPostfix] 打上。</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
