/*
 * These are Harmony patches and polled helpers that change how the game behaves. While
 * Plugin.DeepBasements is on, a player below the game's height limit is not rescued if they stand
 * in a room on a negative floor: a prefix skips the game's out-of-world check, and another mod's
 * pier rescue is skipped too. That second patch is added by name the first time a city is
 * generated or loaded. EchelonSwitch turns Game.allowEchelons off for generated cities and later
 * puts the saved value back. The City Editor helpers thin the fog, re-centre the camera pivot and
 * add a Random button for the city name. Every path passes its messages to Plugin.Find.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using UnityStandardAssets.Characters.FirstPerson;
using Object = UnityEngine.Object;

namespace SoDCityDensity;

/// <summary>
/// Returning false from this prefix skips PlayerOutOfWorldCheck, and the caller then gets the
/// __result set here.
/// </summary>
[HarmonyPatch(typeof(FirstPersonController), "PlayerOutOfWorldCheck")]
internal static class DeepBasements
{
	/// <summary>
	/// At or above this height the game's own check always runs unchanged.
	/// </summary>
	private const float GameLow = -50f;

	/// <summary>
	/// Unscaled time before which no new message is sent, so the log is throttled.
	/// </summary>
	private static float nextLog;

	/// <summary>
	/// Example with DeepLimit -200: y -80 in a room on floor -2 gives deepBasement true, so __result is
	/// false and the original is skipped. y -80 on floor 0, or y -250, lets the original run. A NaN
	/// height also always reaches the original.
	/// </summary>
	private static bool Prefix(FirstPersonController __instance, ref bool __result)
	{
		try
		{
			if (!Plugin.DeepBasements.Value)
			{
				return true;
			}
			float y = __instance.transform.position.y;
			if (float.IsNaN(y) || y >= GameLow)
			{
				return true;
			}
			Player player = Player.Instance;
			NewRoom currentRoom = ((player != null) ? player.currentRoom : null);
			// A room with no floor counts as floor 0, so it is never treated as a basement.
			int floor = ((currentRoom != null && currentRoom.floor != null) ? currentRoom.floor.floor : 0);
			bool deepBasement = currentRoom != null && floor < 0 && y >= Plugin.DeepLimit.Value;
			// Unscaled time keeps the 10 s throttle running while the game is paused.
			if (Time.unscaledTime >= nextLog)
			{
				nextLog = Time.unscaledTime + 10f;
				Plugin.Find(string.Format("player at height {0:0.#} (game limit {1:0}) in {2}: ", y, GameLow, (currentRoom == null) ? "no room" : $"'{currentRoom.name}' floor {floor}") + (deepBasement ? "deep basement, left where they are" : "the game's out-of-world rescue runs"));
			}
			if (!deepBasement)
			{
				return true;
			}
			__result = false;
			return false;
		}
		catch
		{
			// Any exception falls back to the game's own check.
			return true;
		}
	}

	/// <summary>
	/// Uses the same room and negative-floor rule as the prefix, but has no height test. `where` is
	/// filled for messages even when the result is false.
	/// </summary>
	internal static bool InBasement(out string where)
	{
		where = "no room";
		Player player = Player.Instance;
		NewRoom room = ((player != null) ? player.currentRoom : null);
		if (room == null)
		{
			return false;
		}
		int floor = ((room.floor != null) ? room.floor.floor : 0);
		where = $"'{room.name}' floor {floor}";
		return floor < 0;
	}
}

/// <summary>
/// Patches a method of another mod, found by name at run time, so this code compiles without that
/// mod.
/// </summary>
internal static class PierRescue
{
	private static bool tried;

	private static float nextLog;

	internal static void Hook(Harmony h)
	{
		// tried is set only once the setting is on. While the option is off, a later call can
		// still hook. After one attempt, success or failure, no call tries again.
		if (tried || !Plugin.DeepBasements.Value)
		{
			return;
		}
		tried = true;
		try
		{
			// TypeByName returns null when that mod is not loaded, and that null leads to the
			// message below.
			Type type = AccessTools.TypeByName("CustomBuildings.PierBuilder");
			MethodInfo methodInfo = ((type != null) ? AccessTools.Method(type, "BackOnThePier") : null);
			if (methodInfo == null)
			{
				Plugin.Find("no pier rescue from another mod found, nothing to skip");
			}
			else
			{
				h.Patch(methodInfo, new HarmonyMethod(typeof(PierRescue), "Prefix"));
				Plugin.Find("pier rescue of the custom buildings mod found: skipped while the player is in a basement room");
			}
		}
		catch (Exception ex)
		{
			Plugin.Find("pier rescue could not be hooked: " + ex.GetType().Name + " " + ex.Message);
		}
	}

	/// <summary>
	/// Unlike the out-of-world prefix, there is no height test here: any negative floor skips the
	/// pier rescue.
	/// </summary>
	private static bool Prefix()
	{
		try
		{
			string where;
			if (!Plugin.DeepBasements.Value || !DeepBasements.InBasement(out where))
			{
				return true;
			}
			if (Time.unscaledTime >= nextLog)
			{
				nextLog = Time.unscaledTime + 30f;
				Player player = Player.Instance;
				Plugin.Find($"player below the sea surface at height {((player != null) ? player.transform.position.y : 0f):0.#} in {where}: deep basement, pier rescue skipped");
			}
			// False skips BackOnThePier for this call.
			return false;
		}
		catch
		{
			return true;
		}
	}
}

/// <summary>
/// This and the two prefixes below all call Hook. Whichever of generate, load or new game runs
/// first adds the patch, and the tried flag makes the later calls return at once.
/// </summary>
[HarmonyPatch(typeof(CityConstructor), "GenerateNewCity")]
internal static class PierHookOnGenerate
{
	private static void Prefix()
	{
		PierRescue.Hook(Plugin.H);
	}
}

[HarmonyPatch(typeof(CityConstructor), "LoadSaveGame")]
internal static class PierHookOnLoad
{
	private static void Prefix()
	{
		PierRescue.Hook(Plugin.H);
	}
}

[HarmonyPatch(typeof(CityConstructor), "LoadCityStartNewGame")]
internal static class PierHookOnNewGame
{
	private static void Prefix()
	{
		PierRescue.Hook(Plugin.H);
	}
}

internal static class EchelonSwitch
{
	/// <summary>
	/// True while allowEchelons is lowered by this class and not yet restored.
	/// </summary>
	private static bool lowered;

	private static float nextCheck;

	private static CityConstructor cached;

	/// <summary>
	/// The value Restore puts back. It defaults to true if OnGenerate never saved one.
	/// </summary>
	private static bool oldValue = true;

	internal static void OnGenerate()
	{
		try
		{
			if (Plugin.Echelons.Value || Game.Instance == null)
			{
				return;
			}
			// A city made by the City Planner mod keeps the echelon setting that mod chose.
			if (PlannerCheck.PlannedCity())
			{
				Plugin.Find("Echelon Floors: City Planner city, its own Echelon setting is used");
				return;
			}
			// The old value is saved only on the first lowering. Without this, a second generation
			// before Restore would save the already-lowered false.
			if (!lowered)
			{
				oldValue = Game.Instance.allowEchelons;
				lowered = true;
			}
			Game.Instance.allowEchelons = false;
			Plugin.Find("Echelon Floors off for this new city: tower tops are built as ordinary floors");
		}
		catch (Exception ex)
		{
			Plugin.Find("Echelon Floors switch failed, the game's setting is kept: " + ex.GetType().Name + " " + ex.Message);
		}
	}

	/// <summary>
	/// Without force, calls are limited to one every 0.5 s. Restoring also waits while the
	/// constructor is still generating a new city (loadState below 19). With force, the value is
	/// put back at once.
	/// </summary>
	internal static void Restore(bool force)
	{
		if (!lowered || (!force && Time.unscaledTime < nextCheck))
		{
			return;
		}
		nextCheck = Time.unscaledTime + 0.5f;
		try
		{
			// The constructor is cached and searched for again only after the native object has
			// been collected.
			if (cached == null || cached.WasCollected)
			{
				cached = Object.FindObjectOfType<CityConstructor>();
			}
			if (cached != null && cached.generateNew && (int)cached.loadState < 19 && !force)
			{
				return;
			}
			if (Game.Instance != null)
			{
				Game.Instance.allowEchelons = oldValue;
			}
			// Cleared so that later Restore calls do nothing until OnGenerate lowers the value
			// again.
			lowered = false;
			Plugin.Find("Echelon Floors: the game's own setting is back (" + (oldValue ? "on" : "off") + ")");
		}
		catch
		{
		}
	}
}

[HarmonyPatch(typeof(CityConstructor), "GenerateNewCity")]
internal static class EchelonOnGenerate
{
	private static void Prefix()
	{
		EchelonSwitch.OnGenerate();
	}
}

/// <summary>
/// For a floor not marked isEchelons, at or above the preset's echelonFloorStart in a building
/// whose preset has echelon floors, the screen's object is destroyed and Setup never runs. Floor
/// editing keeps the original behaviour.
/// </summary>
[HarmonyPatch(typeof(EchelonsLaserScreenController), "Setup")]
internal static class EchelonLaserScreen
{
	private static bool Prefix(EchelonsLaserScreenController __instance, InteractableController newController)
	{
		try
		{
			// Any missing link in the chain gives null, and then the original Setup runs.
			NewFloor floor = newController?.interactable?.node?.gameLocation?.thisAsAddress?.floor;
			if (floor == null || floor.isEchelons)
			{
				return true;
			}
			SessionData instance = SessionData.Instance;
			if (instance != null && instance.isFloorEdit)
			{
				return true;
			}
			NewBuilding building = newController.interactable.node.building;
			if (building?.preset == null || !building.preset.buildingFeaturesEchelonFloors || floor.floor < building.preset.echelonFloorStart)
			{
				return true;
			}
			Object.Destroy(__instance.gameObject);
			return false;
		}
		catch
		{
			return true;
		}
	}
}

/// <summary>
/// Reads a public or non-public static property `Active` from the type CityPlanner.Plugin in any
/// loaded assembly, without depending on that mod at compile time.
/// </summary>
internal static class PlannerCheck
{
	private static PropertyInfo active;

	private static bool looked;

	internal static bool PlannedCity()
	{
		try
		{
			if (!looked)
			{
				// looked is set before the search, so the assemblies are scanned only once, even
				// if the type is absent or the scan throws. After that, active stays null and the
				// answer is false.
				looked = true;
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly assembly in assemblies)
				{
					Type type = assembly.GetType("CityPlanner.Plugin", throwOnError: false);
					if (!(type == null))
					{
						active = type.GetProperty("Active", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
						break;
					}
				}
			}
			// A null or non-bool value counts as false.
			if (active != null && active.GetValue(null) is bool val)
			{
				return val;
			}
			return false;
		}
		catch
		{
			return false;
		}
	}
}

internal static class EditorAir
{
	/// <summary>
	/// Each fog this code has changed, with its override state and mean free path from before, so
	/// Release can restore them exactly.
	/// </summary>
	private static readonly System.Collections.Generic.List<(Fog fog, bool ov, float val)> held = new System.Collections.Generic.List<(Fog, bool, float)>();

	/// <summary>
	/// -1 can never equal a real count, so the first Camera call always counts as a change.
	/// </summary>
	private static int lastCount = -1;

	private static bool thin;

	private static float nextFind;

	private static float nextCam;

	private static int stableTicks;

	private static bool camChecked;

	private static bool InEditor()
	{
		try
		{
			SessionData session = SessionData.Instance;
			return session != null && session.isCityEdit;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// In the editor with the option on, fog is thinned. Outside it, or with the option off, held
	/// fog is restored. The camera check then runs at most once a second, in the editor only.
	/// Leaving the editor resets the camera state, so the next session checks again.
	/// </summary>
	internal static void Poll()
	{
		bool isEditor = InEditor();
		try
		{
			if (isEditor && Plugin.EditorClearAir.Value)
			{
				Thin();
			}
			else if (thin)
			{
				Release();
			}
		}
		catch (Exception ex)
		{
			// After a failure, held values are dropped without being restored, and thin is cleared
			// so the next poll scans anew.
			held.Clear();
			thin = false;
			Plugin.Find("editor haze change failed: " + ex.Message);
		}
		if (!isEditor)
		{
			lastCount = -1;
			stableTicks = 0;
			camChecked = false;
			return;
		}
		if (!(Time.unscaledTime < nextCam))
		{
			nextCam = Time.unscaledTime + 1f;
			try
			{
				Camera();
			}
			catch (Exception ex)
			{
				Plugin.Find("editor camera check failed: " + ex.GetType().Name + " " + ex.Message);
				camChecked = true;
			}
		}
	}

	/// <summary>
	/// Does the camera half of Poll alone, with the same reset and the same one-second spacing.
	/// </summary>
	internal static void PollCamera()
	{
		if (!InEditor())
		{
			lastCount = -1;
			stableTicks = 0;
			camChecked = false;
		}
		else
		{
			if (!(Time.unscaledTime < nextCam))
			{
				nextCam = Time.unscaledTime + 1f;
				try
				{
					Camera();
				}
				catch (Exception ex)
				{
					Plugin.Find("editor camera check failed: " + ex.GetType().Name + " " + ex.Message);
					camChecked = true;
				}
			}
		}
	}

	/// <summary>
	/// Acts once per stable city: the building count must be non-zero and unchanged on two more
	/// checks. Example, counts 0,120,120,120: the first call sees -1→0 and the second 0→120, both
	/// changes; the third sets stableTicks to 1 and the fourth to 2, so the check runs. Any change
	/// in the count starts it over.
	/// </summary>
	private static void Camera()
	{
		CityBuildings buildings = Object.FindObjectOfType<CityBuildings>();
		int count = ((buildings != null && buildings.buildingDirectory != null) ? buildings.buildingDirectory.Count : 0);
		if (count != lastCount)
		{
			lastCount = count;
			stableTicks = 0;
			camChecked = false;
		}
		else if (!camChecked && count != 0 && ++stableTicks >= 2)
		{
			camChecked = true;
			// noBuilding stays true until the first live building sets both corners of the x/y/z
			// bounding box.
			bool noBuilding = true;
			Vector3 min = default(Vector3);
			Vector3 max = default(Vector3);
			Il2CppSystem.Collections.Generic.List<NewBuilding>.Enumerator enumerator = buildings.buildingDirectory.GetEnumerator();
			while (enumerator.MoveNext())
			{
				NewBuilding current = enumerator.Current;
				if (!(current == null))
				{
					Vector3 position = current.transform.position;
					if (noBuilding)
					{
						max = (min = position);
						noBuilding = false;
					}
					else
					{
						min = Vector3.Min(min, position);
						max = Vector3.Max(max, position);
					}
				}
			}
			if (noBuilding)
			{
				return;
			}
			Vector3 centre = (min + max) / 2f;
			CityEditorInputController input = Object.FindObjectOfType<CityEditorInputController>();
			Transform pivot = ((input != null) ? input.cameraPivot : null);
			if (pivot == null)
			{
				Plugin.Find($"City Editor view: {count} buildings, centre {centre.x:0},{centre.z:0}; camera pivot not found");
				return;
			}
			Vector3 pivotPosition = pivot.position;
			// The test uses x and z only, with a 30 unit margin. Example: a city at x 0..500 and a
			// pivot at x 540 is outside, so the pivot moves to the centre, x 250, and keeps its
			// height.
			bool outside = pivotPosition.x < min.x - 30f || pivotPosition.x > max.x + 30f || pivotPosition.z < min.z - 30f || pivotPosition.z > max.z + 30f;
			Plugin.Find($"City Editor view: {count} buildings, city {min.x:0}..{max.x:0} x {min.z:0}..{max.z:0}, centre {centre.x:0},{centre.z:0}; camera pivot {pivotPosition.x:0},{pivotPosition.y:0},{pivotPosition.z:0}{(outside ? ", OUTSIDE the city: moved over the centre" : ", inside the city")}");
			if (outside)
			{
				pivot.position = new Vector3(centre.x, pivotPosition.y, centre.z);
			}
		}
	}

	/// <summary>
	/// Runs at once on the first call, then rescans every 3 s while thin. Each fog not yet held has
	/// its mean free path raised tenfold, once only.
	/// </summary>
	private static void Thin()
	{
		if (!thin || !(Time.unscaledTime < nextFind))
		{
			nextFind = Time.unscaledTime + 3f;
			// Keys are native pointers, so the same fog found again, here or twice by AllFogs, is
			// never multiplied a second time.
			HashSet<nint> seen = new HashSet<nint>();
			foreach (var entry in held)
			{
				Fog fog = entry.fog;
				if (fog != null && !fog.WasCollected)
				{
					seen.Add(fog.Pointer);
				}
			}
			foreach (Fog fog in AllFogs())
			{
				if (seen.Add(fog.Pointer))
				{
					// The old state is recorded before Override, which changes both the override
					// flag and the value.
					held.Add((fog, fog.meanFreePath.overrideState, fog.meanFreePath.value));
					Plugin.Find($"City Editor haze: fog '{fog.name}' enabled {fog.enabled.value}, mean free path {fog.meanFreePath.value:0} -> {fog.meanFreePath.value * 10f:0}, max distance {fog.maxFogDistance.value:0}, volumetric {fog.enableVolumetricFog.value}");
					fog.meanFreePath.Override(fog.meanFreePath.value * 10f);
				}
			}
			thin = true;
		}
	}

	/// <summary>
	/// Fogs already collected are skipped. The list is then cleared, so the next editor session
	/// records fresh values.
	/// </summary>
	private static void Release()
	{
		foreach (var entry in held)
		{
			Fog fog = entry.fog;
			bool overrideState = entry.ov;
			float meanFreePath = entry.val;
			if (fog != null && !fog.WasCollected)
			{
				fog.meanFreePath.value = meanFreePath;
				fog.meanFreePath.overrideState = overrideState;
			}
		}
		Plugin.Find($"City Editor closed: haze back as it was ({held.Count} fogs)");
		held.Clear();
		thin = false;
	}

	private static IEnumerable<Fog> AllFogs()
	{
		Il2CppSystem.Collections.Generic.List<VolumeComponent>.Enumerator enumerator;
		foreach (Volume volume in Object.FindObjectsOfType<Volume>())
		{
			if (volume == null)
			{
				continue;
			}
			// Reading volume.profile with no instance would make a copy of the shared profile, so
			// sharedProfile is read in that case.
			VolumeProfile profile = (volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile);
			if (profile == null)
			{
				continue;
			}
			enumerator = profile.components.GetEnumerator();
			while (enumerator.MoveNext())
			{
				Fog fog = enumerator.Current?.TryCast<Fog>();
				if (!(fog == null))
				{
					yield return fog;
				}
			}
		}
		// The session's own volFog is yielded as well, even if a volume also holds it.
		SessionData session = SessionData.Instance;
		if (session != null && session.volFog != null && !session.volFog.WasCollected)
		{
			yield return session.volFog;
		}
	}
}

/// <summary>
/// Holds at most one fog: the first Fog of a volume named "CityEditor". Only its
/// enableVolumetricFog is changed, and it is restored when the editor closes or the option is
/// turned off.
/// </summary>
internal static class EditorFog
{
	private static Fog fog;

	private static bool oldOv;

	private static bool oldVal;

	private static float next;

	internal static void Poll()
	{
		if (Time.unscaledTime < next)
		{
			return;
		}
		next = Time.unscaledTime + 1f;
		try
		{
			SessionData session = SessionData.Instance;
			if (session == null || !session.isCityEdit || !Plugin.EditorClearAir.Value)
			{
				Restore();
				return;
			}
			// While the held fog is still alive, nothing is searched for again.
			if (fog != null && !fog.WasCollected)
			{
				return;
			}
			Volume[] array = Object.FindObjectsOfType<Volume>();
			foreach (Volume volume in array)
			{
				if (volume == null || !(volume.name == "CityEditor"))
				{
					continue;
				}
				VolumeProfile profile = (volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile);
				if (profile == null)
				{
					continue;
				}
				Il2CppSystem.Collections.Generic.List<VolumeComponent>.Enumerator enumerator = profile.components.GetEnumerator();
				while (enumerator.MoveNext())
				{
					Fog found = enumerator.Current?.TryCast<Fog>();
					if (found != null)
					{
						fog = found;
						oldOv = found.enableVolumetricFog.overrideState;
						oldVal = found.enableVolumetricFog.value;
						found.enableVolumetricFog.Override(false);
						Plugin.Find("[HAZE] City Editor: volume 'CityEditor' volumetric fog " + (oldOv ? oldVal.ToString() : "(not set, main fog's on)") + " -> off (only this value, back when the editor closes)");
						return;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// After a failure, the next attempt waits 30 s instead of 1 s.
			next = Time.unscaledTime + 30f;
			Plugin.Find("[HAZE] editor fog change failed: " + ex.GetType().Name + " " + ex.Message);
		}
	}

	private static void Restore()
	{
		if (fog == null)
		{
			return;
		}
		try
		{
			if (!fog.WasCollected)
			{
				fog.enableVolumetricFog.value = oldVal;
				fog.enableVolumetricFog.overrideState = oldOv;
				Plugin.Find("[HAZE] City Editor closed: volumetric fog setting put back");
			}
		}
		catch
		{
		}
		// Cleared even if restoring threw, so the next editor session searches afresh.
		fog = null;
	}
}

internal static class EditorName
{
	/// <summary>
	/// Unscaled time of the last handled click. -1 means none yet.
	/// </summary>
	private static float last = -1f;

	/// <summary>
	/// Tries CityData, then RestartSafeController. It returns an empty string when both are blank
	/// or throw.
	/// </summary>
	private static string Current()
	{
		try
		{
			string cityName = CityData.Instance?.cityName;
			if (!string.IsNullOrWhiteSpace(cityName))
			{
				return cityName;
			}
		}
		catch
		{
		}
		try
		{
			string cityName = RestartSafeController.Instance?.cityName;
			if (!string.IsNullOrWhiteSpace(cityName))
			{
				return cityName;
			}
		}
		catch
		{
		}
		return "";
	}

	/// <summary>
	/// First finds the name button next to a label reading "City Name". Failing that, it looks for
	/// text equal to the current city name. The button is cloned beside itself as "CityNameRandom"
	/// and the width is split about two thirds to one third.
	/// </summary>
	internal static void Add(PrototypeDebugPanel panel)
	{
		try
		{
			ButtonController nameButton = null;
			foreach (TextMeshProUGUI label in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
			{
				if (!(label == null) && label.text != null && label.text.Trim().Equals("City Name", StringComparison.OrdinalIgnoreCase) && !(label.transform.parent == null))
				{
					nameButton = label.transform.parent.GetComponentInChildren<ButtonController>(true);
					if (nameButton != null)
					{
						break;
					}
				}
			}
			if (nameButton == null)
			{
				string currentName = Current();
				foreach (TextMeshProUGUI candidate in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
				{
					// When the current name is empty, this fallback cannot match anything.
					if (!(candidate == null) && currentName.Length > 0 && candidate.text != null && candidate.text.Trim() == currentName.Trim())
					{
						nameButton = candidate.GetComponentInParent<ButtonController>();
						if (nameButton != null)
						{
							break;
						}
					}
				}
			}
			TextMeshProUGUI nameText = ((nameButton != null) ? nameButton.GetComponentInChildren<TextMeshProUGUI>(true) : null);
			if (nameText == null || nameButton == null)
			{
				Plugin.Find("editor Random name: city name button not found");
				return;
			}
			// The fixed name stops a second Add from adding another button.
			if (nameButton.transform.parent.Find("CityNameRandom") != null)
			{
				return;
			}
			GameObject clone = Object.Instantiate<GameObject>(nameButton.gameObject, nameButton.transform.parent);
			clone.name = "CityNameRandom";
			RectTransform nameRect = nameButton.GetComponent<RectTransform>();
			RectTransform cloneRect = clone.GetComponent<RectTransform>();
			// Example with stretched anchors 0.2..0.8: the split is at 0.2+0.6×0.66=0.596, with 3
			// px gaps on each side. Example with a fixed width of 300: the original becomes 195
			// wide and moves left 51, and the clone becomes 99 wide and moves right 99.
			if (nameRect.anchorMax.x - nameRect.anchorMin.x > 0.3f)
			{
				float split = nameRect.anchorMin.x + (nameRect.anchorMax.x - nameRect.anchorMin.x) * 0.66f;
				nameRect.anchorMax = new Vector2(split, nameRect.anchorMax.y);
				nameRect.offsetMax = new Vector2(-3f, nameRect.offsetMax.y);
				cloneRect.anchorMin = new Vector2(split, cloneRect.anchorMin.y);
				cloneRect.offsetMin = new Vector2(3f, cloneRect.offsetMin.y);
			}
			else
			{
				float x = nameRect.sizeDelta.x;
				nameRect.sizeDelta = new Vector2(x * 0.66f - 3f, nameRect.sizeDelta.y);
				nameRect.anchoredPosition -= new Vector2(x * 0.17f, 0f);
				cloneRect.sizeDelta = new Vector2(x * 0.34f - 3f, cloneRect.sizeDelta.y);
				cloneRect.anchoredPosition += new Vector2(x * 0.33f, 0f);
			}
			foreach (MenuAutoTextController autoText in clone.GetComponentsInChildren<MenuAutoTextController>(true))
			{
				autoText.enabled = false;
			}
			ButtonController cloneButton = clone.GetComponent<ButtonController>();
			// This assignment has its own catch, so a failure here does not stop the label and
			// click setup below.
			try
			{
				cloneButton.useAutomaticText = false;
			}
			catch
			{
			}
			foreach (TextMeshProUGUI cloneText in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
			{
				cloneText.text = "Random";
			}
			Button button = cloneButton.button;
			if (!(button == null))
			{
				// A new event drops any listeners copied from the original, so Random runs only
				// the handler below.
				button.onClick = new Button.ButtonClickedEvent();
				button.interactable = true;
				button.onClick.AddListener((UnityAction)new Action(() =>
				{
					float unscaledTime = Time.unscaledTime;
					// Clicks less than 0.5 s after the last handled one are ignored.
					if (!(last >= 0f && unscaledTime - last < 0.5f))
					{
						last = unscaledTime;
						try
						{
							string oldName = Current();
							MainMenuController menu = Object.FindObjectOfType<MainMenuController>();
							if (menu == null)
							{
								Plugin.Find("editor Random name: menu not found");
							}
							else
							{
								string newName = oldName;
								// RandomCityName is called up to 5 times until
								// RestartSafeController's name differs from the starting one. If
								// all five give the same name, that name is still written.
								for (int attempt = 0; attempt < 5 && newName == oldName; attempt++)
								{
									menu.RandomCityName();
									newName = RestartSafeController.Instance?.cityName ?? "";
								}
								// An empty result leaves CityData and the label unchanged.
								if (newName.Length != 0)
								{
									if (CityData.Instance != null)
									{
										CityData.Instance.cityName = newName;
									}
									if (nameText != null && !nameText.WasCollected)
									{
										nameText.text = newName;
									}
									Plugin.Find("editor Random name: " + oldName + " -> " + newName);
								}
							}
						}
						catch (Exception ex)
						{
							Plugin.Find("editor Random name failed: " + ex.GetType().Name + " " + ex.Message);
						}
					}
				}));
			}
		}
		catch (Exception ex)
		{
			Plugin.Find("editor Random name could not be added: " + ex.GetType().Name + " " + ex.Message);
		}
	}
}
