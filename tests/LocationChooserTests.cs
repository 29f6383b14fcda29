/*
 * Checks LocationChooser against a few listed spots: random picks by distance from the player,
 * nearest traffic stops per agency, and validity of every listed spot. Returned positions sit 15
 * units off the listed spot along the heading, so the tests rebuild that offset with OnShoulder
 * and undo it with RawDistance before measuring.
 */
using System;
using System.Linq;
using Rage;
using Xunit;

namespace _1803StandardCallouts.Tests
{
    public class LocationChooserTests
    {
        // Listed spots, as in LocationChooser's tables.
        private static readonly Vector3 BlaineSpot = new Vector3(2414.94f, 3937.05f, 35.8f);
        private static readonly Vector3 LsiaSpot = new Vector3(-848.91f, -2232.03f, 17.27f);

        /// <summary>
        /// Moves a spot 15 units along the heading in X and Y; heading 90 gives cos 0 and sin 1, so
        /// the spot moves +15 in Y only.
        /// </summary>
        private static Vector3 OnShoulder(Vector3 spot, float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return spot + new Vector3((float)Math.Cos(radians) * 15f, (float)Math.Sin(radians) * 15f, 0f);
        }

        private static float RawDistance((Vector3 position, float heading) location, Vector3 from)
        {
            // OnShoulder of the origin is the bare offset, so subtracting it recovers the listed
            // spot, and distance is measured from that spot rather than from the shoulder.
            return (location.position - OnShoulder(Vector3.Zero, location.heading)).DistanceTo(from);
        }

        [Fact]
        public void RandomLocationIsInRangeThenWiderThenTheNearestAtLeast150Away()
        {
            using (var host = new TestHost())
            {
                var inRange = LocationChooser.GetRandomLocation(300f, 2000f);
                Assert.InRange(RawDistance(inRange, TestHost.Start), 300f, 2000f);
                Assert.Contains(inRange, LocationChooser.GetAllLocations());

                // No spot lies between 100 and 101 away, so the chooser logs a wider range, and
                // the pick still falls within 3000.
                var wider = LocationChooser.GetRandomLocation(100f, 101f);
                Assert.Contains("(wider range)", host.Output);
                Assert.InRange(RawDistance(wider, TestHost.Start), 100f, 3000f);

                host.Player.Position = BlaineSpot;
                // A minimum above the maximum leaves nothing in range; standing on the Blaine
                // spot, the expected pick is another spot about 453 away (52.35 in X, 449.8 in Y),
                // not the one at distance 0.
                var nearest = LocationChooser.GetRandomLocation(5000f, 10f);
                Assert.Equal(OnShoulder(new Vector3(2467.29f, 4386.85f, 35.55f), 160.57f), nearest.position);
                Assert.Equal(160.57f, nearest.heading);
            }
        }

        [Fact]
        public void ClosestTrafficStopIsTheAgencysNearestElseNearestOverallAndUnknownAgenciesUseEverySpot()
        {
            using (var host = new TestHost())
            {
                host.Player.Position = LsiaSpot;
                // Lower-case "lsia" still matches, and standing on the spot returns that same
                // spot.
                Assert.Equal(OnShoulder(LsiaSpot, 127.91f), LocationChooser.GetClosestTrafficStopLocation("lsia").position);

                host.Player.Position = BlaineSpot;
                // FIB is not a listed agency, so it gets the Blaine spot from the whole list,
                // which LSSD and BCSO do not.
                Assert.Equal(OnShoulder(new Vector3(-1153.751f, 2641.986f, 15.755f), 133.056f), LocationChooser.GetClosestTrafficStopLocation("LSSD").position);
                Assert.Equal(OnShoulder(BlaineSpot, 334.23f), LocationChooser.GetClosestTrafficStopLocation("FIB").position);
                Assert.NotEqual(OnShoulder(BlaineSpot, 334.23f), LocationChooser.GetClosestTrafficStopLocation("BCSO").position);
            }
        }

        [Fact]
        public void EveryListedSpotAndItsShoulderAreValidAndOffTheMapIsNot()
        {
            var all = LocationChooser.GetAllLocations();
            Assert.Equal(LocationChooser.GetTotalLocationCount(), all.Length);
            Assert.Contains((OnShoulder(BlaineSpot, 334.23f), 334.23f), all);
            // Heading 93.26 faces west, so its right shoulder lies about 15 north.
            Assert.Contains(all, location => location.heading == 93.26f && location.position.Y > -2615.07f + 14.9f);
            Assert.True(LocationChooser.IsLocationValid(BlaineSpot));
            Assert.True(all.All(location => LocationChooser.IsLocationValid(location.position)));
            Assert.False(LocationChooser.IsLocationValid(new Vector3(9000f, 9000f, 0f)));
        }
    }
}
