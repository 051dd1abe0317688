/*
 * Tests BwicIntersectionResult's text and counting methods on hand-built results. Info and Result
 * fill every field except the ones each case varies, and CountGroupKey defaults to the element
 * name.
 */
using Autodesk.Revit.DB;
using DalviRo.BWICExtractor.Models;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class BwicIntersectionResultTests
{
    private static IntersectingElementInfo Info(string name, string type = "Type", string key = null, bool mep = true) => new()
    {
        ElementId = new ElementId(1), CategoryName = "Ducts", FamilyName = "Family", TypeName = type, ElementName = name,
        CountGroupKey = key ?? name, IsMep = mep, Source = "Active Document",
    };

    private static BwicIntersectionResult Result(params IntersectingElementInfo[] elements) => new()
    {
        BwicInstanceId = new ElementId(7), BwicDisplayName = "BWIC", IntersectingElements = elements,
    };

    [Fact]
    public void The_data_extract_value_lists_each_name_once_quoted_and_comma_separated()
    {
        // Duct and DUCT collapse to one entry, so names are matched ignoring case. A blank
        // ElementName falls back to TypeName, and an element whose TypeName is also blank is left
        // out.
        var result = Result(Info("Duct"), Info("DUCT"), Info("6\" Pipe"), Info(" ", type: "Tray, 100"), Info("", type: ""));

        // An embedded quote is doubled inside its quoted entry, so 6" Pipe becomes "6"" Pipe".
        Assert.Equal("\"Duct\", \"6\"\" Pipe\", \"Tray, 100\"", result.BuildDataExtractValue());
    }

    [Fact]
    public void The_MEP_count_counts_each_service_group_once_and_no_other_element()
    {
        // Keys A|run|1 and a|RUN|1 match ignoring case, so the two ducts form one group. Together
        // with A|2 that gives 2 MEP groups. The wall adds a third group to the total but not to
        // the MEP count.
        var result = Result(Info("Duct", key: "A|run|1"), Info("Duct 2", key: "a|RUN|1"), Info("Pipe", key: "A|2"), Info("Wall", key: "A|3", mep: false));

        Assert.Equal((2, 3), (result.GetMepCount(), result.GetTotalCount()));
        // Only the first element of each group is marked Counted. The second duct, which shares a
        // group, and the non-MEP wall are not.
        Assert.Equal(new[] { true, false, true, false }, result.ExplainCounting().Select(c => c.Counted));
    }
}
