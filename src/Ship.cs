/*
 * Every two seconds during a started game, finds the skyline ships object. Once per city it
 * decides whether to leave the cargo ship alone, push it out to a circle just past the farthest
 * corner of the built area, or hide the whole ships group. The choice is kept in mode and radius
 * and applied again on every later poll. Returning to the menu clears the decision and the cached
 * object.
 */
using UnityEngine;

namespace SoDCityDensity;

/// <summary>
/// The cargo ship on the skyline. From the city's size in tiles the
/// distance to the farthest building corner is worked out: a ship
/// already farther out than that plus a margin is left alone, a closer
/// one is put back out to that circle, and in a city over 17 tiles on a
/// side the ships are hidden instead.
/// </summary>
internal static class Ship
{
	/// <summary>
	/// Size of one tile in metres.
	/// </summary>
	private const float TileM = 42.5f;

	/// <summary>
	/// How far past the farthest building corner the ship gets set.
	/// </summary>
	private const float Margin = 25f;

	/// <summary>
	/// Above this many tiles on a side the ship is hidden instead of
	/// moved.
	/// </summary>
	private const int MaxMoveTiles = 17;

	private static bool decided;
	private static int mode; // 0 untouched, 1 moved, 2 hidden
	private static float next;
	private static float radius;
	private static GameObject? ships;

	internal static void Poll ()
	{
		var session = SessionData.Instance;
		if (session == null || !session.startedGame)
		{
			// Back in the menu: decide again for the next city
			decided = false;
			ships = null;
			return;
		}
		if (Time.unscaledTime < next) return;
		next = Time.unscaledTime + 2.0f;
		try
		{
			if (ships == null || ships.WasCollected) ships = GameObject.Find ("Map/Skyline/Ships1");
			if (ships == null)
			{
				if (!decided)
				{
					decided = true;
					Plugin.Find ("[SHIP] Map/Skyline/Ships1 not found, nothing done");
				}
				return;
			}
			var cargo = ships.transform.Find ("Cargo Ship");
			if (!decided)
			{
				decided = true;
				var city = CityData.Instance;
				// Two tiles are taken off each side of citySize. The value -1 marks a missing
				// city, so the ship is left alone.
				var size_x = city != null ? city.citySize.x - 2f : -1f;
				var size_y = city != null ? city.citySize.y - 2f : -1f;
				// The building square's farthest corner from the map centre
				// and the ship's own circle.
				var corner = (float)System.Math.Sqrt (
					System.Math.Pow (size_x * TileM / 2f, 2)
					+ System.Math.Pow (size_y * TileM / 2f, 2));
				var pos = cargo != null ? cargo.localPosition : Vector3.zero;
				// Only the horizontal distance in x and z from the parent's origin counts.
				var dist = new Vector2 (pos.x, pos.z).magnitude;
				if (size_x < 0 || cargo == null) mode = 0;
				else if (corner + Margin <= dist) mode = 0;
				else if (System.Math.Max (size_x, size_y) <= MaxMoveTiles)
				{
					mode = 1;
					radius = corner + Margin;
				}
				else mode = 2;
				Plugin.Find ($"[SHIP] city {size_x:0}x{size_y:0}, corners {corner:0} m, ship circle {dist:0} m: "
					+ (mode == 0 ? "left alone" : mode == 1
						? $"moved out to {radius:0} m" : $"hidden (wider than {MaxMoveTiles} tiles)"));
			}
			// Checked on every poll, so the group is hidden again if it becomes active.
			if (mode == 2 && ships.activeSelf) ships.SetActive (false);
			if (mode == 1 && cargo != null)
			{
				var pos = cargo.localPosition;
				var p = new Vector2 (pos.x, pos.z);
				// Keep the ship on the chosen circle around the map centre,
				// in the direction it already lies
				if (p.magnitude > 1f && System.Math.Abs (p.magnitude - radius) > 0.5f)
				{
					p = p.normalized * radius;
					cargo.localPosition = new Vector3 (p.x, pos.y, p.y);
				}
			}
		}
		catch (System.Exception e)
		{
			// The decision already made is kept, and the next attempt waits a minute.
			next = Time.unscaledTime + 60;
			Plugin.Find ($"[SHIP] failed: {e.GetType().Name} {e.Message}");
		}
	}
}
