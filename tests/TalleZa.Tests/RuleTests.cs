/*
 * Tests JsonManager's parsing of the settings description and EvneRexAPI_ErrorHandler's checks.
 * Each test builds its own JsonManager, so no parsed state carries over between tests. The
 * round-trip test needs the description loaded into both the writing manager and the reading
 * manager before settings are converted to or from a JSON string.
 */
using TalleZa;
using Xunit;

namespace TalleZa.Tests;

/// <summary>The rules that the jobs rest on: postfixes, the settings JSON and the error checks.</summary>
public class RuleTests
{
    /// <summary>
    /// Tags follow the name and an optional unit, and they come back in the order written. For
    /// example, "Range_mm_dd_h_" skips the unit "mm" and yields Dropdown then Hidden. A name with
    /// no postfix yields an empty array and still reports NO_ERROR.
    /// </summary>
    [Theory]
    [InlineData("Baudrate", new SettingTag[0])]
    [InlineData("measurementRange__h_", new[] { SettingTag.Hidden })]
    [InlineData("Baudrate__dd_", new[] { SettingTag.Dropdown })]
    [InlineData("Gain_dB_v_", new[] { SettingTag.Visible })]
    [InlineData("Range__dd_h_", new[] { SettingTag.Dropdown, SettingTag.Hidden })]
    [InlineData("Range_mm_dd_h_", new[] { SettingTag.Dropdown, SettingTag.Hidden })]
    public void ParsePostfixes_ReadsTagsAfterNameAndUnit(string name, SettingTag[] expected)
    {
        Assert.Equal(expected, new JsonManager().ParsePostfixes(name, out API_Error error));
        Assert.Equal(API_Error.NO_ERROR, error);
    }

    [Fact]
    public void ParsePostfixes_EmptyName_IsAnError()
    {
        // An empty name gives no tags and EMPTY_PARAMETER rather than an exception.
        Assert.Empty(new JsonManager().ParsePostfixes("", out API_Error error));
        Assert.Equal(API_Error.EMPTY_PARAMETER, error);
    }

    [Fact]
    public void Description_ParsesIntoKindsOfSettings()
    {
        var json = new JsonManager();
        // The trailing NUL character checks that String2JSON still accepts text that ends in a
        // terminator.
        Assert.True(json.String2JSON(Description.Text + "\0", out API_Error error), error.ToString());

        var settings = json.GetSettingsList(out _).ToDictionary(s => s.Name);
        Assert.Equal(SettingCardinality.Dropdown, settings["Baudrate__dd_"].SettingCardinality);
        // Options are compared as doubles, so numeric dropdown values are read back as double
        // rather than int.
        Assert.Equal(new object[] { 9600.0, 19200.0, 115200.0 }, settings["Baudrate__dd_"].Values);
        // Invert has no __dd_ postfix but is still a Dropdown, and its selected item is the
        // boolean false.
        Assert.Equal(SettingCardinality.Dropdown, settings["Invert"].SettingCardinality);
        Assert.Equal(false, settings["Invert"].SelectedItem);
        Assert.Equal(0.5, settings["Offset_mm_"].SelectedItem);
        Assert.Equal("Sensor", settings["Label"].SelectedItem);
        Assert.Equal([SettingTag.Hidden], settings["measurementRange__h_"].Tags);
        var tables = json.GetLinearisationTables(out _).ToDictionary(s => s.Name);
        Assert.Equal(SettingCardinality.Array, tables["Distance_mm_"].SettingCardinality);
        Assert.Equal(5, tables["Distance_mm_"].Values.Length);
        Assert.Equal(1, json.GetNumberOfChannels());

        // Parsing again on the same manager replaces the earlier description. Setting B has a null
        // value and is left out of the list, so only A remains.
        Assert.True(json.String2JSON("""{"Commands":{},"Settings":{"A":1,"B":null},"Linearisation__h_":{"C":1}}""", out error), error.ToString());
        Assert.Equal(["A"], json.GetSettingsList(out _).Select(s => s.Name));
    }

    [Fact]
    public void Description_Malformed_IsRejected()
    {
        var json = new JsonManager();
        // Leaving out the Linearisation__h_ section makes the whole description fail with
        // SETTING_MALFORMED.
        Assert.False(json.String2JSON("""{"Commands":{},"Settings":{"A":1}}""", out API_Error missing));
        Assert.Equal(API_Error.SETTING_MALFORMED, missing);
        // The command TEMP is mapped to text instead of a number, which fails as COMMAND_MALFORMED
        // even though every other section is present.
        Assert.False(json.String2JSON("""{"Commands":{"TEMP":"hot"},"Settings":{"A":1},"Linearisation__h_":{"B":1}}""", out API_Error error));
        Assert.Equal(API_Error.COMMAND_MALFORMED, error);
        Assert.False(json.String2JSON("{not json", out error));
        Assert.Equal(API_Error.JSON_PARSING, error);
    }

    [Fact]
    public void NumberOfChannels_CountsTheSettingsSections()
    {
        var json = new JsonManager();
        Assert.Equal(0, json.GetNumberOfChannels());
        // Before any parse the count is 0. The Settings section and Settings__chChannel2 then
        // count as two channels.
        Assert.True(json.String2JSON("""{"Commands":{},"Settings":{"A":1},"Settings__chChannel2":{"A":2},"Linearisation__h_":{"B":1}}""", out _));
        Assert.Equal(2, json.GetNumberOfChannels());
    }

    [Fact]
    public void SettingsList_RoundTripsThroughItsJsonString()
    {
        var json = new JsonManager();
        json.String2JSON(Description.Text, out _);
        var settings = json.GetSettingsList(out _);
        // The three edits cover a double, a bool and a string, so the round trip checks each kind
        // of value.
        settings.Single(s => s.Name == "Offset_mm_").SelectedItem = 1.25;
        settings.Single(s => s.Name == "Invert").SelectedItem = true;
        settings.Single(s => s.Name == "Label").SelectedItem = "Left";

        string text = json.ParseSettingsListToString(settings, out API_Error error);
        Assert.Equal(API_Error.NO_ERROR, error);
        // The reading side is a separate manager loaded with the same description, so the result
        // does not depend on the writer's state.
        var loaded = new JsonManager();
        loaded.String2JSON(Description.Text, out _);
        var back = loaded.JsonStringToSettingsList(text, "Settings", out error);

        Assert.Equal(API_Error.NO_ERROR, error);
        Assert.Equal(settings.Select(s => s.Name), back.Select(s => s.Name));
        Assert.Equal(settings.Select(s => s.SelectedItem), back.Select(s => s.SelectedItem));
        Assert.Equal(settings.Select(s => s.SettingCardinality), back.Select(s => s.SettingCardinality));
    }

    [Fact]
    public void SettingsString_WithUnknownHeader_IsEmpty()
    {
        var json = new JsonManager();
        json.String2JSON(Description.Text, out _);
        // The header argument names the section to read. If it is absent the list is empty and the
        // error is SETTING_MALFORMED, and empty text gives JSON_NULL.
        Assert.Empty(json.JsonStringToSettingsList("""{"Settings":{"A":1}}""", "Other", out API_Error error));
        Assert.Equal(API_Error.SETTING_MALFORMED, error);
        Assert.Empty(json.JsonStringToSettingsList("", "Settings", out error));
        Assert.Equal(API_Error.JSON_NULL, error);
    }

    [Fact]
    public void Check_MapsEachFailedPredicateToItsError()
    {
        // Predicates pair with errors by index, and only false entries add to Errors. Index 1 maps
        // to EMPTY_PARAMETER, and index 2 has no matching error, so it yields DEFAULT. The out
        // value is the first failure.
        var result = EvneRexAPI_ErrorHandler.Check(
            [true, false, false],
            [API_Error.PORT_CLOSED, API_Error.EMPTY_PARAMETER],
            out API_Error first);

        Assert.False(result.IsValid);
        Assert.Equal([API_Error.EMPTY_PARAMETER, API_Error.DEFAULT], result.Errors);
        Assert.Equal(API_Error.EMPTY_PARAMETER, first);

        Assert.True(EvneRexAPI_ErrorHandler.Check([true], [API_Error.PORT_CLOSED], out first).IsValid);
        Assert.Equal(API_Error.NO_ERROR, first);
    }

    [Fact]
    public void GetDescription_ReadsTheDescriptionAttribute()
    {
        Assert.Equal("The request was denied by the hardware", EvneRexAPI_ErrorHandler.GetDescription(API_Error.REQUEST_DENIED));
        // A value with no enum member falls back to its number as text.
        Assert.Equal("99", EvneRexAPI_ErrorHandler.GetDescription((API_Error)99));
    }
}
