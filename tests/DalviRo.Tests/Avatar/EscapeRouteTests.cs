using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using Xunit;
using static DalviRo.Tests.Avatar.EscapeModel;

namespace DalviRo.Tests.Avatar;

public class EscapeRouteTests
{
    [Fact]
    public void Problem_names_what_stops_a_route_and_an_A_to_B_route_is_valid()
    {
        // Begin shows the one-point case (EscapeRunTests); these are the other checks, in order.
        var empty = new EscapeRoute();
        var tooShort = new EscapeRoute { Points = { new Vec3(0, 0, 0), new Vec3(M(0.3), 0, 0) } };
        var broken = new EscapeRoute { Points = { new Vec3(0, 0, 0), new Vec3(M(5), 0, 0), new Vec3(double.NaN, 0, 0) } };
        var aToB = new EscapeRoute { Auto = true, Points = { new Vec3(0, 0, 0), new Vec3(M(3), M(4), 0) } };

        Assert.Equal(Strings.EscapeRouteEmpty, empty.Problem);
        Assert.Equal(Strings.EscapeRouteTooShort, tooShort.Problem);
        Assert.Equal(Strings.EscapeRouteBadCoordinates, broken.Problem);
        Assert.True(aToB.IsValid);
        Assert.Equal(5.0, aToB.LengthMeters, 9);
    }
}
