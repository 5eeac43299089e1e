/*
 * xUnit checks on the scene choreography and on Curve. Each test builds a fresh Choreo for a 16:9
 * aspect with default Settings, probes it at chosen times and asserts on the results. Together
 * they fix the scene cycle and its cross-fade window, how model counts and sizes change across a
 * blend, the swoop envelope, and Curve's length, wrapping and even spacing.
 */
using System;
using System.Linq;
using Xunit;

namespace JollySaver.Tests
{
    public class ChoreoTests
    {
        static Choreo Make() { return new Choreo(16f / 9f, new Settings()); }

        [Fact]
        public void TimelineCyclesScenesAndBlendsOverTheLastSeconds()
        {
            var c = Make();
            int s; float local, blend;
            // Each time is 5 s into a 20 s slot, and 65 returning to scene 0 shows three scenes
            // repeating every 60 s.
            foreach (var (t, scene) in new[] { (5.0, 0), (25.0, 1), (45.0, 2), (65.0, 0) })
            {
                c.Timeline(t, out s, out local, out blend);
                Assert.Equal(scene, s);
                Assert.Equal(5f, local, 3);
                Assert.Equal(0f, blend);
            }
            // Blend is 0 at 15.4, 0.5 at 17.75 and nearly 1 at 19.99, so it rises over the tail of
            // the slot while the outgoing scene index is kept.
            c.Timeline(15.4, out s, out local, out blend);
            Assert.Equal(0f, blend);
            c.Timeline(17.75, out s, out local, out blend);
            Assert.Equal(0, s);
            Assert.Equal(0.5f, blend, 3);
            c.Timeline(19.99, out s, out local, out blend);
            Assert.True(blend > 0.99f);
        }

        [Fact]
        public void EvaluateGrowsInAndShrinksOutModelsOneSceneLacks()
        {
            var c = Make();
            Pose[] p; float swoop;
            int ride = c.Evaluate(10, out p, out swoop), star = c.Evaluate(30, out p, out swoop), garland = c.Evaluate(50, out p, out swoop);
            // Ride -> Star: at the start of the blend the extra models have no size, at its end full size.
            int lo = Math.Min(ride, star), hi = Math.Max(ride, star);
            Assert.NotEqual(lo, hi);
            // Just after the blend starts, the count is the larger of the two scenes' counts.
            // Slots lo to hi have near-zero scale, while the shared first lo poses stay visible.
            Assert.Equal(hi, c.Evaluate(15.51, out p, out swoop));
            Assert.True(p.Skip(lo).Take(hi - lo).All(x => x.S < 1e-3f));
            Assert.True(p.Take(lo).All(x => x.S > 0.01f));
            c.Evaluate(19.999, out p, out swoop);
            Assert.True(p.Skip(lo).Take(hi - lo).All(x => (ride < star) == (x.S > 0.01f)));
            // Star -> Garland and Garland -> Ride likewise take the larger count.
            Assert.Equal(Math.Max(star, garland), c.Evaluate(39.999, out p, out swoop));
            Assert.Equal(Math.Max(garland, ride), c.Evaluate(59.999, out p, out swoop));
        }

        [Fact]
        public void StarSceneCentreIsTheBigStar()
        {
            var c = Make();
            Pose[] p; float swoop;
            int n = c.Evaluate(30, out p, out swoop);
            Assert.Equal(4, c.Kind[0]);
            Assert.True(p.Skip(1).Take(n - 1).All(x => x.S < p[0].S));
        }

        [Fact]
        public void SwoopAmountRestsSwoopsInHoldsAndSwoopsOut()
        {
            var c = Make();
            // Time within the slot: the value is 0 at 1 s, partial at 4 s, full at 10 s, partial
            // at 15 s and 0 again at 18 s. 19 + 10 is expected to match the value at 10 s.
            Assert.Equal(0f, c.SwoopAmount(1f));
            float mid = c.SwoopAmount(4f);
            Assert.True(mid > 0f && mid < 1f);
            Assert.Equal(1f, c.SwoopAmount(10f));
            float outMid = c.SwoopAmount(15f);
            Assert.True(outMid > 0f && outMid < 1f);
            Assert.Equal(0f, c.SwoopAmount(18f));
            Assert.Equal(1f, c.SwoopAmount(19f + 10f));
        }

        [Fact]
        public void CurveMeasuresPolygonAndWraps()
        {
            // The raw square's perimeter is 8, so Len of 4 shows the 0.5 argument scaling it. u =
            // 0.125 is 0.5 along the first edge, its midpoint. u = -0.75 and 1.25 both wrap to
            // 0.25, the first corner.
            var sq = new Curve(new float[] { -1, -1, 1, -1, 1, 1, -1, 1 }, 0.5f, 1f);
            Assert.Equal(4f, sq.Len, 4);
            float e;
            V3 a = sq.At(0.125f, out e);
            Assert.Equal(0f, a.X, 4); Assert.Equal(0.5f, a.Y, 4); Assert.Equal(0.5f, e, 4);
            foreach (float u in new[] { -0.75f, 1.25f })
            {
                V3 b = sq.At(u, out e);
                Assert.Equal(0.5f, b.X, 4); Assert.Equal(0.5f, b.Y, 4); Assert.Equal(1f, e, 4);
            }
        }

        [Fact]
        public void CurveSpacesPointsEvenlyAlongTheStar()
        {
            // 65 samples give 64 chords. Arc-length spacing keeps them within 5% of each other,
            // with their mean near Len/64 because the chords cut the star's corners.
            var star = new Curve(Choreo.StarR, 1f, 1f, 0f);
            float e;
            var pts = Enumerable.Range(0, 65).Select(k => star.At(k / 64f, out e)).ToArray();
            var d = Enumerable.Range(1, 64).Select(k => (pts[k] - pts[k - 1]).Len).ToArray();
            Assert.True(d.Max() - d.Min() < 0.05f * d.Average());
            Assert.Equal(star.Len / 64, d.Average(), 2);
            star.At(0.25f, out e);
            Assert.InRange(e, 0f, (float)(2 * Math.PI));
        }
    }
}
