/*
 * Tests the rule engine helpers: parsing coordinates out of a log line, unmarking the nearest
 * marked point of a type, and the spatial index's same-type proximity lookup.
 */
using MalowaneJajca;
using Xunit;

namespace MalowaneJajca.Tests;

public class ObjectRuleEngineTests
{
    [Fact]
    public void TryCoordinatesReadsInvariantNumbersWithinTheMap()
    {
        // The braces hold three invariant-culture numbers, including exponent form and a leading
        // dot with no zero, so 1.5e2 gives 150 and .5 gives 0.5.
        Assert.True(ObjectRuleEngine.TryCoordinates("found at { 1.5e2, -2,.5 } now", out var x, out var y, out var z));
        Assert.Equal((150d, -2d, 0.5d), (x, y, z));
        // Any axis beyond 3000 in magnitude is refused, as with x = 3000.5 and y = -3001; without
        // braces nothing is read.
        Assert.False(ObjectRuleEngine.TryCoordinates("{3000.5, 0, 0}", out _, out _, out _));
        Assert.False(ObjectRuleEngine.TryCoordinates("{0, -3001, 0}", out _, out _, out _));
        Assert.False(ObjectRuleEngine.TryCoordinates("1, 2, 3", out _, out _, out _));
    }

    [Fact]
    public void UnmarkNearestUnmarksTheClosestMarkedPointOfItsTypeWithinFiveUnits()
    {
        var deleted = new PointData { X = 0.1, Marked = true, Deleted = true, ObjectTypeId = "egg" };
        var unmarked = new PointData { X = 0.2, ObjectTypeId = "egg" };
        var otherType = new PointData { X = 0.3, Marked = true, ObjectTypeId = "other" };
        var far = new PointData { X = 5.5, Marked = true, ObjectTypeId = "egg" };
        var near = new PointData { Y = 3, Marked = true, ObjectTypeId = "egg" };
        var nearest = new PointData { Z = 2, Marked = true, ObjectTypeId = "egg" };
        // Every point other than near and nearest is disqualified in one way: deleted, not marked,
        // of another type, or 5.5 units away.
        var points = new[] { deleted, unmarked, otherType, far, near, nearest };

        // nearest is 2 units away and near 3, so nearest goes first and is unmarked; the next call
        // takes near, and the third finds none left.
        Assert.Same(nearest, ObjectRuleEngine.UnmarkNearest(points, "egg", 0, 0, 0));
        Assert.False(nearest.Marked);
        Assert.Same(near, ObjectRuleEngine.UnmarkNearest(points, "egg", 0, 0, 0));
        Assert.Null(ObjectRuleEngine.UnmarkNearest(points, "egg", 0, 0, 0));
        Assert.True(deleted.Marked && otherType.Marked && far.Marked);
    }

    [Fact]
    public void SpatialIndexFindsSameTypePointsWithinOneUnitAcrossCells()
    {
        // From (-0.2, -0.9, 0) to (0.5, -0.5, 0) the distance is about 0.81, within one unit
        // although the x values lie on opposite sides of zero; to (1, -0.9, 0) it is 1.2, too far.
        var index = new PointSpatialIndex(new[] { new PointData { X = -0.2, Y = -0.9, ObjectTypeId = "egg" } });
        Assert.True(index.ContainsNearby("egg", 0.5, -0.5, 0));
        Assert.False(index.ContainsNearby("other", 0.5, -0.5, 0));
        Assert.False(index.ContainsNearby("egg", 1, -0.9, 0));
    }
}
