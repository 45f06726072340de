/*
 * Tests for geometry conversion through Geo, and for how Failures.Setup handles failure messages
 * when a transaction commits. The Geo tests turn Revit curves into plain data and check the shape
 * of the result: halves of a circle, spline points, and a chain of segments. The failure tests
 * post one message of a chosen kind, commit, and read both the transaction status and whether the
 * level made in that transaction survived.
 */
extern alias Worker;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Worker::RevitDowngrader.Worker;
using Xunit;

namespace RevitDowngrader.Tests
{
    public class GeoTests
    {
        private static XYZ Pt(double[] a) => new XYZ(a[0], a[1], a[2]);

        [Fact]
        public void ToData_CutsAnUnboundCircleIntoTwoHalves()
        {
            // A circle of radius 5 around the origin: ends at (5,0,0) and (-5,0,0) through
            // (0,5,0); MakeUnbound turns that arc into the full circle.
            var circle = Arc.Create(new XYZ(5, 0, 0), new XYZ(-5, 0, 0), new XYZ(0, 5, 0));
            circle.MakeUnbound();
            var parts = Geo.ToData(circle);
            Assert.Equal(new[] { "Arc", "Arc" }, parts.Select(p => p.Kind));
            // The two halves must join end to start both ways round, so together they close the
            // circle.
            Assert.True(Pt(parts[0].P1).DistanceTo(Pt(parts[1].P0)) < 1e-9);
            Assert.True(Pt(parts[1].P1).DistanceTo(Pt(parts[0].P0)) < 1e-9);
            // Each half runs between opposite points of the circle, so its chord is the diameter,
            // 2 × 5 = 10.
            Assert.Equal(10, Pt(parts[0].P0).DistanceTo(Pt(parts[0].P1)), 9);
        }

        [Fact]
        public void Spline_GoesAsPointsAndComesBackAsAHermiteSplineAtTheGivenHeight()
        {
            var pts = new List<XYZ> { new XYZ(0, 0, 1), new XYZ(1, 2, 1), new XYZ(3, 2, 1), new XYZ(4, 0, 1) };
            // Four points flattened to x, y, z each give 4 × 3 = 12 numbers.
            var d = Geo.ToDataSingle(HermiteSpline.Create(pts, false));
            Assert.Equal(("Spline", 12), (d.Kind, d.Pts.Length));
            // The second argument sets the height, so the last point (4,0,1) comes back as
            // (4,0,5).
            var back = Geo.FromData(d, 5);
            Assert.IsType<HermiteSpline>(back);
            Assert.True(back.GetEndPoint(1).DistanceTo(new XYZ(4, 0, 5)) < 1e-9);
        }

        [Fact]
        public void ToLoop_ReordersAndReversesSegmentsIntoAChain()
        {
            Line L(double x0, double y0, double x1, double y1) => Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));
            // Segments are given out of order, and two of them run against the loop, so ToLoop has
            // to both reorder and reverse them.
            var loop = Geo.ToLoop(new List<Curve> { L(0, 0, 4, 0), L(0, 3, 4, 3), L(0, 3, 0, 0), L(4, 0, 4, 3) }).ToList();
            for (int i = 0; i < 4; i++)
                Assert.True(loop[i].GetEndPoint(1).DistanceTo(loop[(i + 1) % 4].GetEndPoint(0)) < 1e-9);
        }
    }

    /// <summary>Разбор отказов при фиксации транзакции.</summary>
    public class FailuresTests
    {
        private readonly Document _doc = new Application("2024").NewProjectDocument(UnitSystem.Metric);

        /// <summary>
        /// Posts one message on a level created in the same transaction; failing decides whether
        /// that level is named as the failing element.
        /// </summary>
        private (TransactionStatus, Level) Commit(FailureSeverity severity, bool resolution, bool failing)
        {
            using (var t = new Transaction(_doc, "t"))
            {
                Failures.Setup(t);
                t.Start();
                var level = Level.Create(_doc, 10);
                var m = new FailureMessage("отказ", severity, resolution);
                if (failing) m.SetFailingElements(new[] { level.Id });
                _doc.PostFailure(m);
                return (t.Commit(), level);
            }
        }

        [Fact]
        public void WarningIsDeletedAndResolvableErrorResolved()
        {
            var (st, level) = Commit(FailureSeverity.Warning, false, true);
            Assert.Equal(TransactionStatus.Committed, st);
            Assert.True(level.IsValidObject);
            (st, level) = Commit(FailureSeverity.Error, true, true);
            Assert.Equal(TransactionStatus.Committed, st);
            Assert.True(level.IsValidObject);
        }

        [Fact]
        public void ErrorWithoutResolutionDeletesItsElementsOrRollsBack()
        {
            // With the level named as failing, handling is expected to delete the level and still
            // commit.
            var (st, level) = Commit(FailureSeverity.Error, false, true);
            Assert.Equal(TransactionStatus.Committed, st);
            Assert.False(level.IsValidObject);
            (st, level) = Commit(FailureSeverity.Error, false, false);
            Assert.Equal(TransactionStatus.RolledBack, st);
            Assert.False(level.IsValidObject);
            // Exactly one Level is expected in the document after both runs.
            Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(Level)));
        }
    }
}
