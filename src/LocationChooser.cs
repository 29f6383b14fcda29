/*
 * Chooses callout spawn points, each a position plus a heading, from hard-coded tables. It can
 * pick the nearest point in an agency's subset or a random point within a distance band around the
 * player. Agency strings are mapped to subsets by GetTrafficStopSpawns. Both public pickers read
 * the player's position on each call, filter and sort by straight-line distance, and pass the
 * chosen entry through OffsetToRightShoulder, so the positions they return are 15 metres sideways
 * from the table values. GetAllLocations applies the same offset, and IsLocationValid accepts
 * either the raw or the offset form. The tables never change, so calls need no particular order.
 */
using Rage;
using System;
using System.Linq;

namespace _1803StandardCallouts
{
    /// <summary>
    /// Holds only static read-only tables, so the only changing input to any method is the player's
    /// current position read from the game.
    /// </summary>
    public static class LocationChooser
    {
        // All mapped locations
        private static readonly (Vector3 position, float heading)[] AllSpawns = new (Vector3, float)[]
        {
            (new Vector3(2414.94f, 3937.05f, 35.8f), 334.23f),
            (new Vector3(2467.29f, 4386.85f, 35.55f), 160.57f),
            (new Vector3(2661.18f, 4804.91f, 33.1f), 313.96f),
            (new Vector3(2974.36f, 4526.39f, 48.59f), 173.2f),
            (new Vector3(2782.182f, 4537.769f, 55.000f), 014.626f),
            (new Vector3(2668.800f, 4955.232f, 44.000f), 011.227f),
            (new Vector3(2603.198f, 5286.061f, 44.000f), 017.229f),
            (new Vector3(2722.21f, 4377.139f, 47.000f), 300.105f),
            (new Vector3(2471.31f, 2929.05f, 40.33f), 310.99f),
            (new Vector3(2735.24f, 5010.83f, 37.16f), 198.05f),
            (new Vector3(2472.64f, 5663.7f, 44.89f), 22.88f),
            (new Vector3(2484.76f, 5510.42f, 44.35f), 197.49f),
            (new Vector3(2800.569f, 3410.840f, 55.265f), 334.474f),
            (new Vector3(1913.825f, 3626.379f, 33.324f), 297.283f),
            (new Vector3(3.77f, 6400.67f, 30.85f), 143.21f),
            (new Vector3(-593.35f, 5673.33f, 37.79f), 159.00f),
            (new Vector3(-2395.07f, 3827.19f, 23.71f), 50.84f),
            (new Vector3(1842.502f, 6371.044f, 40.054f), 079.999f),
            (new Vector3(1401.671f, 6489.430f, 19.703f), 076.983f),
            (new Vector3(571.797f, 6556.521f, 27.462f), 084.742f),
            (new Vector3(-965.713f, 5417.881f, 38.817f), 118.630f),
            (new Vector3(-1445.328f, 5071.627f, 61.249f), 127.512f),
            (new Vector3(-2244.31f, 4294.07f, 46.78f), 147.23f),
            (new Vector3(-2231.715f, 4319.681f, 47.999f), 158.729f),
            (new Vector3(862.900f, 2705.950f, 40.250f), 088.120f),
            (new Vector3(237.97f, 2963.86f, 42.23f), 5.61f),
            (new Vector3(-673.35f, 2845.63f, 29.48f), 120.68f),
            (new Vector3(1805.17f, 2332.38f, 55.91f), 200.97f),
            (new Vector3(584.89f, 2334.08f, 48.52f), 237.15f),
            (new Vector3(2071.439f, 3055.153f, 45.603f), 243.161f),
            (new Vector3(869.32f, -2092.50f, 30.13f), 352.10f),
            (new Vector3(788.75f, -2113.26f, 28.95f), 354.53f),
            (new Vector3(336.71f, -2224.86f, 10.84f), 257.41f),
            (new Vector3(312.54f, -2498.57f, 5.76f), 185.23f),
            (new Vector3(-55.97f, -2615.07f, 5.79f), 93.26f),
            (new Vector3(-402.12f, -2762.43f, 5.78f), 197.66f),
            (new Vector3(1585.724f, -994.692f, 59.576f), 299.646f),
            (new Vector3(2467.166f, -156.913f, 88.435f), 334.078f),
            (new Vector3(2554.416f, 777.331f, 89.473f), 14.106f),
            (new Vector3(2568.631f, 483.713f, 108.058f), 181.073f),
            (new Vector3(1377.448f, 688.062f, 78.825f), 140.195f),
            (new Vector3(1817.543f, 2133.373f, 54.093f), 188.367f),
            (new Vector3(-2438.295f, -234.612f, 15.937f), 242.858f),
            (new Vector3(-3002.615f, 422.426f, 14.522f), 174.479f),
            (new Vector3(-1833.71f, -243.92f, 40.34f), 037.68f),
            (new Vector3(-2109.14f, -293.34f, 12.72f), 260.46f),
            (new Vector3(-2816.33f, 2217.85f, 28.04f), 113.83f),
            (new Vector3(-454.835f, -545.044f, 25.118f), 340.849f),
            (new Vector3(1132.927f, -1876.680f, 30.579f), 202.668f),
            (new Vector3(93.53f, -141.05f, 54.80f), 342.33f),
            (new Vector3(-12.62f, -1147.51f, 27.08f), 271.00f),
            (new Vector3(-692.38f, -648.07f, 30.68f), 087.90f),
            (new Vector3(85.09f, -1442.00f, 28.97f), 050.17f),
            (new Vector3(-1698.002f, 867.09f, 146.55f), 330.646f),
            (new Vector3(-1530.274f, 1414.908f, 122.534f), 313.971f),
            (new Vector3(-1472.943f, 2030.788f, 64.13f), 027.114f),
            (new Vector3(-1363.992f, 2161.21f, 51.292f), 329.349f),
            (new Vector3(-1153.751f, 2641.986f, 15.755f), 133.056f),
            (new Vector3(-1940.944f, 657.573f, 123.814f), 152.401f),
            (new Vector3(-848.910f, -2232.030f, 17.270f), 127.910f),
            (new Vector3(-1018.27f, -2481.37f, 19.65f), 148.94f),
            (new Vector3(-1020.92f, -2504.28f, 13.35f), 148.61f),
            (new Vector3(-871.255f, -2421.678f, 13.473f), 071.364f),
            (new Vector3(-1047.148f, -2715.13f, 13.209f), 240.53f),
            (new Vector3(-868.342f, -2633.694f, 13.49f), 328.651f),
            (new Vector3(-572.982f, -2211.542f, 5.464f), 139.273f),
            (new Vector3(-1000.008f, -2098.143f, 11.864f), 101.621f),
            (new Vector3(-1093.378f, -2025.239f, 12.553f), 213.849f),
            (new Vector3(-781.195f, -2177.081f, 15.272f), 133.228f),
            (new Vector3(-1081.49f, -2589.566f, 19.605f), 150.086f),
            (new Vector3(-2205.00f, 2313.70f, 32.68f), 119.81f),
            (new Vector3(-1398.83f, 5102.84f, 60.52f), 121.63f),
            (new Vector3(-670.55f, 5894.67f, 16.16f), 348.36f),
            (new Vector3(1400.65f, 4485.89f, 51.61f),  262.84f),
            (new Vector3(2941.37f, 5048.360f, 30.170f), 095.210f),
        };

        // Location subsets per police agency
        private static readonly (Vector3 position, float heading)[] BlaineTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(2471.31f, 2929.05f, 40.33f), 310.99f),
            (new Vector3(2863.36f, 4293.89f, 49.90f), 196.62f),
            (new Vector3(2735.24f, 5010.83f, 37.16f), 198.05f),
            (new Vector3(2472.64f, 5663.7f, 44.89f), 22.88f),
            (new Vector3(2484.76f, 5510.42f, 44.35f), 197.49f),
            (new Vector3(2530.93f, 5096.61f, 43.68f), 76.28f),
            (new Vector3(2790.46f, 3310.48f, 55.52f), 136.57f),
            (new Vector3(1440.29f, 6480.21f, 20.32f), 75.15f),
            (new Vector3(409.85f, 6558.41f, 26.93f), 264.48f),
            (new Vector3(-592.75f, 5673.12f, 38.02f), 154.79f),
            (new Vector3(-1433.77f, 5049.10f, 61.01f), 300.36f),
            (new Vector3(-2244.31f, 4294.07f, 46.78f), 147.23f),
        };

        /// <summary>
        /// SAHP's own points; GetTrafficStopSpawns always returns them joined with the highway list
        /// rather than alone.
        /// </summary>
        private static readonly (Vector3 position, float heading)[] SahpTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(1853.82f, 3669.52f, 33.52f), 210.42f),
            (new Vector3(1212.26f, 2706.54f, 38.00f), 90.11f),
            (new Vector3(2557.38f, 427.9f, 108.62f), 180.55f),
            (new Vector3(-315.42f, 6134.91f, 31.48f), 45.02f),
            (new Vector3(-2195.74f, 4288.66f, 49.17f), 145.77f),
        };

        /// <summary>
        /// City points, each also present in AllSpawns; the last three are the same spots as the
        /// first LSIA entries, so LSPD and LSIA can return the same place.
        /// </summary>
        private static readonly (Vector3 position, float heading)[] LspdCityTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(869.32f, -2092.50f, 30.13f), 352.10f),
            (new Vector3(788.75f, -2113.26f, 28.95f), 354.53f),
            (new Vector3(336.71f, -2224.86f, 10.84f), 257.41f),
            (new Vector3(312.54f, -2498.57f, 5.76f), 185.23f),
            (new Vector3(-55.97f, -2615.07f, 5.79f), 93.26f),
            (new Vector3(-402.12f, -2762.43f, 5.78f), 197.66f),
            (new Vector3(-454.835f, -545.044f, 25.118f), 340.849f),
            (new Vector3(1132.927f, -1876.680f, 30.579f), 202.668f),
            (new Vector3(93.53f, -141.05f, 54.80f), 342.33f),
            (new Vector3(-12.62f, -1147.51f, 27.08f), 271.00f),
            (new Vector3(-692.38f, -648.07f, 30.68f), 087.90f),
            (new Vector3(85.09f, -1442.00f, 28.97f), 050.17f),
            (new Vector3(-848.910f, -2232.030f, 17.270f), 127.910f),
            (new Vector3(-1018.27f, -2481.37f, 19.65f), 148.94f),
            (new Vector3(-1020.92f, -2504.28f, 13.35f), 148.61f),
        };

        /// <summary>
        /// Highway points shared by LSPD and SAHP; an edit here changes both agencies' choices.
        /// </summary>
        private static readonly (Vector3 position, float heading)[] LspdHighwayTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(1585.724f, -994.692f, 59.576f), 299.646f),
            (new Vector3(2467.166f, -156.913f, 88.435f), 334.078f),
            (new Vector3(2554.416f, 777.331f, 89.473f), 14.106f),
            (new Vector3(2568.631f, 483.713f, 108.058f), 181.073f),
            (new Vector3(1377.448f, 688.062f, 78.825f), 140.195f),
            (new Vector3(1817.543f, 2133.373f, 54.093f), 188.367f),
        };

        /// <summary>
        /// Airport points; the first entry is the same spot as an LSPD city entry written with
        /// fewer digits, so the two are equal as floats.
        /// </summary>
        private static readonly (Vector3 position, float heading)[] LsiaTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(-848.91f, -2232.03f, 17.27f), 127.91f),
            (new Vector3(-1018.27f, -2481.37f, 19.65f), 148.94f),
            (new Vector3(-1020.92f, -2504.28f, 13.35f), 148.61f),
            (new Vector3(-871.255f, -2421.678f, 13.473f), 71.364f),
            (new Vector3(-1047.148f, -2715.13f, 13.209f), 240.53f),
            (new Vector3(-868.342f, -2633.694f, 13.49f), 328.651f),
            (new Vector3(-572.982f, -2211.542f, 5.464f), 139.273f),
            (new Vector3(-1000.008f, -2098.143f, 11.864f), 101.621f),
            (new Vector3(-1093.378f, -2025.239f, 12.553f), 213.849f),
            (new Vector3(-781.195f, -2177.081f, 15.272f), 133.228f),
            (new Vector3(-1081.49f, -2589.566f, 19.605f), 150.086f),
        };

        /// <summary>
        /// Only these points are used for LSSD, and unlike the LSPD and SAHP cases no shared list
        /// is added.
        /// </summary>
        private static readonly (Vector3 position, float heading)[] LssdTrafficStopSpawns = new (Vector3, float)[]
        {
            (new Vector3(-2438.295f, -234.612f, 15.937f), 242.858f),
            (new Vector3(-3002.615f, 422.426f, 14.522f), 174.479f),
            (new Vector3(-1833.71f, -243.92f, 40.34f), 37.68f),
            (new Vector3(-2109.14f, -293.34f, 12.72f), 260.46f),
            (new Vector3(-2816.33f, 2217.85f, 28.04f), 113.83f),
            (new Vector3(-1698.002f, 867.09f, 146.55f), 330.646f),
            (new Vector3(-1530.274f, 1414.908f, 122.534f), 313.971f),
            (new Vector3(-1472.943f, 2030.788f, 64.13f), 27.114f),
            (new Vector3(-1363.992f, 2161.21f, 51.292f), 329.349f),
            (new Vector3(-1153.751f, 2641.986f, 15.755f), 133.056f),
            (new Vector3(-1940.944f, 657.573f, 123.814f), 152.401f),
        };

        // Get closest distance to player with a safe fallback
        // Selection order: closest within maxDistance, then nearest location overall
        public static (Vector3 position, float heading) GetClosestTrafficStopLocation(string agency, float maxDistance = 2000f)
        {
            // A null or unrecognised agency gets the full AllSpawns table, so this list is never
            // empty.
            var agencySpawns = GetTrafficStopSpawns(agency);

            // The position is read once so the filter, the sort and the fallback all measure from
            // the same point.
            Vector3 playerPos = Game.LocalPlayer.Character.Position;

            // Keeps entries within maxDistance (inclusive) and takes the nearest; when none
            // qualify, FirstOrDefault on a value tuple gives (Vector3.Zero, 0) instead of null.
            var bestSpawn = agencySpawns
                .Where(s => s.position.DistanceTo(playerPos) <= maxDistance)
                .OrderBy(s => s.position.DistanceTo(playerPos))
                .FirstOrDefault();

            // A zero position is the marker for an empty result, which works only because no table
            // entry sits at the origin. Example: the player is 2500 m from every entry with
            // maxDistance 2000, the first pass finds nothing, and the fallback runs.
            if (bestSpawn.position == Vector3.Zero)
            {
                // The fallback ignores maxDistance and takes the nearest entry at any range; every
                // table has entries, so this always finds one.
                bestSpawn = agencySpawns
                .OrderBy(s => s.position.DistanceTo(playerPos))
                .FirstOrDefault();
            }

            // The caller gets the shoulder-shifted position, not the table value, and the heading
            // is unchanged.
            return OffsetToRightShoulder(bestSpawn);
        }

        private static (Vector3 position, float heading)[] GetTrafficStopSpawns(string agency)
        {
            // Null becomes an empty key, which falls to the default case; upper-casing makes
            // "lspd" and "LSPD" choose the same list.
            string agencyKey = (agency ?? string.Empty).ToUpperInvariant();

            switch (agencyKey)
            {
                // Concat builds a new 21-entry array on each call (15 city plus 6 highway), with
                // the city points first; the order does not matter because the caller sorts by
                // distance.
                case "LSPD":
                    // LSPD uses both city streets and highways
                    return LspdCityTrafficStopSpawns.Concat(LspdHighwayTrafficStopSpawns).ToArray();
                case "LSIA":
                    return LsiaTrafficStopSpawns;
                case "LSSD":
                    return LssdTrafficStopSpawns;
                // Also a new array on each call: 5 SAHP points plus the 6 highway points, 11 in
                // all.
                case "SAHP":
                    // SAHP uses its own locations plus highways
                    return SahpTrafficStopSpawns.Concat(LspdHighwayTrafficStopSpawns).ToArray();
                // All three keys share the single Blaine County list.
                case "BCSO":
                case "BCRP":
                case "SVPD":
                    return BlaineTrafficStopSpawns;
                // Covers null, empty and any unlisted agency string.
                default:
                    return AllSpawns;
            }
        }

        // Select a random location within a distance range, with wider fallbacks
        public static (Vector3 position, float heading) GetRandomLocation(float minDistance = 300f, float maxDistance = 2000f)
        {
            // Any exception in the steps below is caught and answered with one fixed Blaine County
            // point, so this method does not throw to callers.
            try
            {
                Vector3 playerPos = Game.LocalPlayer.Character.Position;
                // A new generator is made on each call; only the index picks below use it.
                var rand = new System.Random();

                // Log the player position for debugging
                Game.LogTrivial($"[LocationChooser] Player at: X={playerPos.X:F1}, Y={playerPos.Y:F1}, Z={playerPos.Z:F1}");

                // Get all spawns within the range
                var spawnsInRange = AllSpawns.Where(s =>
                {
                    // Distance is straight-line in 3D, so height differences count as well.
                    float distance = s.position.DistanceTo(playerPos);
                    // Both bounds are inclusive. With the defaults 300 and 2000, an entry 1200 m
                    // away qualifies and one 250 m away does not.
                    return distance >= minDistance && distance <= maxDistance;
                }).ToArray();

                // An empty band falls through to the wider search below instead of returning.
                if (spawnsInRange.Length > 0)
                {
                    // Select a random spawn location within range
                    var spawn = spawnsInRange[rand.Next(spawnsInRange.Length)];

                    // Calculate actual distance for logging
                    float distance = spawn.position.DistanceTo(playerPos);
                    // Log only; the returned value does not depend on it.
                    Game.LogTrivial($"[LocationChooser] Found {spawnsInRange.Length} locations {minDistance}-{maxDistance}m away");
                    Game.LogTrivial($"[LocationChooser] Selected location at {distance:F0}m away");

                    // Each entry in the band has an equal chance of being picked.
                    return OffsetToRightShoulder(spawn);
                }

                // If no spawns in range, expand search
                Game.LogTrivial($"[LocationChooser] No locations {minDistance}-{maxDistance}m away, trying wider range...");

                // Try expanding the distance range
                var widerSpawns = AllSpawns.Where(s =>
                {
                    float distance = s.position.DistanceTo(playerPos);
                    // Only the upper bound grows, to a fixed 3000 m, and minDistance still
                    // applies; if the caller's maxDistance is already 3000 or more, this pass
                    // finds nothing new.
                    return distance >= minDistance && distance <= 3000f; // Extended range
                }).ToArray();

                // Reached only when the first band was empty, so any hit here lies above
                // maxDistance and at or below 3000 m.
                if (widerSpawns.Length > 0)
                {
                    var spawn = widerSpawns[rand.Next(widerSpawns.Length)];
                    float distance = spawn.position.DistanceTo(playerPos);
                    Game.LogTrivial($"[LocationChooser] Selected location at {distance:F0}m away (wider range)");
                    return OffsetToRightShoulder(spawn);
                }

                // If still no spawns, pick any spawn
                Game.LogTrivial("[LocationChooser] No suitable locations found, finding best available...");

                // Sort by distance and pick the closest unless it is functionally crowding the player.
                var bestSpawn = AllSpawns
                    .Where(s => s.position.DistanceTo(playerPos) >= 150f)
                    .OrderBy(s => s.position.DistanceTo(playerPos))
                    .FirstOrDefault();

                // A zero position means no entry is at least 150 m away. This pass ignores
                // minDistance, so with minDistance 300 and the nearest entry at 200 m, that 200 m
                // entry is returned.
                if (bestSpawn.position != Vector3.Zero)
                {
                    float distance = bestSpawn.position.DistanceTo(playerPos);
                    Game.LogTrivial($"[LocationChooser] Using best available at {distance:F0}m away");
                    return OffsetToRightShoulder(bestSpawn);
                }

                // Ultimate fallback - random spawn regardless of distance
                Game.LogTrivial("[LocationChooser] Using random fallback");
                // Reached only when every entry is closer than 150 m, so the pick may be very near
                // the player.
                var fallbackSpawn = AllSpawns[rand.Next(AllSpawns.Length)];
                return OffsetToRightShoulder(fallbackSpawn);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Game.LogTrivial($"[LocationChooser] Error: {ex.Message}");
                // Absolute fallback - use Blaine County
                return OffsetToRightShoulder((new Vector3(2471.31f, 2929.05f, 40.33f), 310.99f));
            }
        }

        // Get all mapped locations
        public static (Vector3 position, float heading)[] GetAllLocations()
        {
            // A new array with every entry offset, in table order; callers cannot change AllSpawns
            // through it.
            return AllSpawns.Select(OffsetToRightShoulder).ToArray();
        }

        // Get location count
        public static int GetTotalLocationCount()
        {
            // The count of raw table entries, equal to the length of GetAllLocations.
            return AllSpawns.Length;
        }

        // Vehicle-only callouts should stage on the right shoulder instead of
        // immediately ping-ponging across opposite lanes/intersections.
        private static (Vector3 position, float heading) OffsetToRightShoulder((Vector3 position, float heading) spawn)
        {
            // Every public path uses this fixed 15 m distance; the heading passes through
            // unchanged.
            return (OffsetToRightShoulder(spawn.position, spawn.heading, 15f), spawn.heading);
        }

        /// <summary>
        /// The distance is a parameter, but the only caller passes 15.
        /// </summary>
        private static Vector3 OffsetToRightShoulder(Vector3 position, float heading, float meters)
        {
            // Headings turn counter-clockwise from north, so the right side is (cos h, sin h) in
            // the XY plane; Z is left alone. For example, heading 0 gives (+15, 0, 0) and heading
            // 90 gives (0, +15, 0). The heading stays the same.
            double radians = heading * Math.PI / 180.0;
            // Only X and Y move; nothing checks whether the shifted point is still on a road or on
            // solid ground.
            return position + new Vector3(
                (float)Math.Cos(radians) * meters,
                (float)Math.Sin(radians) * meters,
                0f);
        }

        // Validate that a generated position is likely to be on a road
        public static bool IsLocationValid(Vector3 position)
        {
            // Any exception, including one from the game's street lookup, makes the method return
            // false.
            try
            {
                // Check if this position is within our known spawn list
                // (these are pre-validated to be near roads)
                if (AllSpawns.Any(s => s.position == position ||
                                      OffsetToRightShoulder(s).position == position))
                {
                    // Exact float equality is used, so only positions taken unchanged from the
                    // table, or from its offset form such as a GetAllLocations entry, match here;
                    // a point 0.01 m away goes on to the street check.
                    return true;
                }

                // Check for a street position close to the location
                var nextPosition = World.GetNextPositionOnStreet(position);
                // A zero result from the lookup is treated as no street found. Otherwise the
                // nearby street point must be within 50 m inclusive, so a street 49 m away passes
                // and one 60 m away fails.
                return nextPosition != Vector3.Zero && nextPosition.DistanceTo(position) <= 50f;
            }
            catch
            {
                // Failure during validation counts as invalid rather than being passed to the
                // caller.
                return false;
            }
        }
    }
}
