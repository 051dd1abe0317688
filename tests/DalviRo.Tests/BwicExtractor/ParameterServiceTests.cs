/*
 * Covers the write path. The command, in Import mode, binds the two BWIC parameters and fills them
 * on the selected openings. ParameterService's two write calls are then checked against read-only
 * and missing parameters.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using DalviRo.BWICExtractor.Commands;
using DalviRo.BWICExtractor.Core;
using DalviRo.BWICExtractor.Models;
using DalviRo.Licensing;
using Xunit;

namespace DalviRo.Tests.BwicExtractor;

public class ParameterServiceTests
{
    [Fact]
    public void Writing_binds_the_parameters_once_and_fills_each_opening_that_has_them()
    {
        var model = new BwicModel();
        var bwic = model.Place(model.Opening);
        var empty = model.Place(model.Opening, x: 20);
        // Selected, but of a category the binding does not cover.
        var equipment = model.Place(model.Symbol("BWIC Plant", BuiltInCategory.OST_MechanicalEquipment), x: 40);
        model.Run(new Duct(), y: 0).AddParameter(BuiltInParameter.RBS_CALCULATED_SIZE, "300x200");
        // At y 0.6 this duct spans y 0.1 to 1.1 and still overlaps the opening, so the first
        // opening gets two crossings.
        model.Run(new Duct(), y: 0.6).AddParameter(BuiltInParameter.RBS_CALCULATED_SIZE, "400x200");
        var options = new RunOptions
        {
            SelectedBwicInstanceIds = new[] { bwic.Id, empty.Id, equipment.Id },
            Mode = RunMode.Import,
            WriteTotalCountParameter = true,
        };

        // Run twice, as a user does: the second run finds the parameters already bound.
        string message = string.Empty;
        for (int i = 0; i < 2; i++)
            Assert.Equal(Result.Succeeded, BwicExtractorCommand.Run(model.Doc, options, Entitlement.Unlimited(LicenseType.Professional), ref message));

        var bound = new List<string>();
        var iterator = model.Doc.ParameterBindings.ForwardIterator();
        while (iterator.MoveNext()) bound.Add(iterator.Key.Name);
        // After two runs there are still exactly two bindings, in this order, so a second run must
        // not add them again.
        Assert.Equal(new[] { "BWIC_DataExtract", "BWIC_DataExtract_MEPTotCounts" }, bound);
        Assert.Equal("\"300x200\", \"400x200\"", bwic.LookupParameter("BWIC_DataExtract").AsString());
        Assert.Equal("2", bwic.LookupParameter("BWIC_DataExtract_MEPTotCounts").AsString());
        // An opening with no crossings gets an empty list and the text 0 rather than an unset
        // value.
        Assert.Equal(("", "0"), (empty.LookupParameter("BWIC_DataExtract").AsString(), empty.LookupParameter("BWIC_DataExtract_MEPTotCounts").AsString()));
        // Bound to Generic Models only: an opening of another category has no field to fill.
        Assert.Null(equipment.LookupParameter("BWIC_DataExtract"));
        // The message stays empty across both runs, so the equipment opening without the parameter
        // is not reported.
        Assert.Equal(string.Empty, message);
    }

    [Fact]
    public void Read_only_and_absent_parameters_are_reported_and_not_written()
    {
        var model = new BwicModel();
        var locked = model.Place(model.Opening);
        // A read-only parameter that already holds "kept".
        locked.AddParameter("BWIC_DataExtract", "kept", isReadOnly: true);
        var bare = model.Place(model.Opening, x: 5);

        // WriteValueIfPresent returns a ParameterWrite outcome, while WriteValue throws
        // InvalidOperationException for the same two cases.
        Assert.Equal(ParameterWrite.ReadOnly, ParameterService.WriteValueIfPresent(locked, "BWIC_DataExtract", "new"));
        Assert.Equal(ParameterWrite.NotPresent, ParameterService.WriteValueIfPresent(bare, "BWIC_DataExtract", "new"));
        Assert.Contains("read-only", Assert.Throws<InvalidOperationException>(() => ParameterService.WriteValue(locked, "BWIC_DataExtract", "new")).Message);
        Assert.Contains("not found", Assert.Throws<InvalidOperationException>(() => ParameterService.WriteValue(bare, "BWIC_DataExtract", "new")).Message);
        // None of the four calls changed the read-only value.
        Assert.Equal("kept", locked.LookupParameter("BWIC_DataExtract").AsString());
    }
}
