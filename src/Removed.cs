/*
 * Holds two feature switches whose getters always return false.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoDCityDensity;

internal static class Removed
{
    internal static bool Nightlife => false;
    internal static bool ExtraHalls => false;
}
