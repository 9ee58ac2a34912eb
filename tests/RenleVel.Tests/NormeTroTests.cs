/*
 * Checks that NormeTroImportData reads snake_case NormeTro JSON into its project and record
 * properties, and that mismatched JSON value kinds raise JsonException instead of being converted.
 * It also checks that edits to ObservationRecord and ProjectInfo raise PropertyChanged only when a
 * value actually changes.
 */
using System.Text.Json;
using Xunit;

namespace RenleVel.Tests;

public class NormeTroTests
{
    // ImportNormeTroFile のオプションと同じ
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    [Fact]
    public void NormeTroFile_MapsSnakeCaseKeys_AndKeepsNullRecord()
    {
        // The second record gives only two keys and the third entry is a bare null, so one input
        // covers both sparse records and null list entries.
        const string json = """
        {
          "normetro_format": "1.0",
          "project": { "project_name": "業務A", "observation_date": "2026-05-01", "fixed_coord_x": "24600.523" },
          "records": [
            { "point_no": "301", "point_name": "R10", "antenna_height": 1.5, "sat_g": 7,
              "fix_status": "FIX", "pdop": 1.8, "baseline_length": 1.563, "plane_x": 24599.069 },
            { "point_name": "R11", "sat_count": 12 },
            null
          ]
        }
        """;

        var data = JsonSerializer.Deserialize<NormeTroImportData>(json, Options)!;

        Assert.Equal("1.0", data.FormatVersion);
        Assert.Equal("業務A", data.Project.ProjectName);
        Assert.Equal("2026-05-01", data.Project.ObservationDate);
        Assert.Equal("24600.523", data.Project.FixedCoordX);
        // A count of 3 shows that the null entry stays in the list instead of being skipped.
        Assert.Equal(3, data.Records.Count);
        var r = data.Records[0];
        Assert.Equal(("301", "R10"), (r.PointNo, r.PointName));
        Assert.Equal(1.5, r.AntennaHeight);
        Assert.Equal(7, r.SatG);
        Assert.Equal("FIX", r.FixStatus);
        Assert.Equal(1.8, r.Pdop);
        Assert.Equal(1.563, r.BaselineLength);
        Assert.Equal(24599.069, r.PlaneX);
        // A key absent from the JSON leaves its nullable property null rather than zero.
        Assert.Null(data.Records[1].AntennaHeight);
        Assert.Equal(12, data.Records[1].SatCount);
        Assert.Null(data.Records[2]);
    }

    [Fact]
    public void NormeTroFile_WrongValueKinds_Throw()
    {
        // A quoted number for a numeric field must fail, not be parsed.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<NormeTroImportData>(
            """{ "records": [ { "antenna_height": "1.5" } ] }""", Options));
        // The opposite case: a JSON number for a string coordinate must also fail.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<NormeTroImportData>(
            """{ "project": { "fixed_coord_x": 24600.523 } }""", Options));
    }

    [Fact]
    public void Edits_RaisePropertyChanged_OnlyOnChange()
    {
        var record = new ObservationRecord();
        var names = new List<string?>();
        record.PropertyChanged += (_, e) => names.Add(e.PropertyName);

        record.PlaneX = 24599.069;
        // Assigning the same value again must not add a second notification, so only one PlaneX
        // entry is expected.
        record.PlaneX = 24599.069;
        record.PointName = "R10";
        Assert.Equal(new[] { "PlaneX", "PointName" }, names);

        var project = new ProjectInfo();
        string? changed = null;
        project.PropertyChanged += (_, e) => changed = e.PropertyName;
        project.FixedCoordX = "24600.523";
        Assert.Equal("FixedCoordX", changed);
    }
}
