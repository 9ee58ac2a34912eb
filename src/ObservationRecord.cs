using System.ComponentModel;

namespace RenleVel;

/// <summary>
/// Setters raise no change notification; edits reach the preview through the grid's edit-ending
/// handlers and collection changes, not through this event.
/// </summary>
public class ObservationRecord : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Text fields default to empty rather than null, so the report builders can concatenate them
    /// directly.
    /// </summary>
    public string PointNo { get; set; } = "";
    public string PointName { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    /// <summary>
    /// Numeric fields are nullable: null means no value and prints as a blank cell, which is
    /// different from zero.
    /// </summary>
    public double? AntennaHeight { get; set; }
    public int? SatCount { get; set; }
    public int? SatG { get; set; }
    public int? SatR { get; set; }
    public int? SatE { get; set; }
    public int? SatB { get; set; }
    public string Weather { get; set; } = "";
    public string FixNo { get; set; } = "";
    public string Memo { get; set; } = "";

    // 帳票参考データ（Sigma CSV から取得）
    public string SolutionType { get; set; } = "";
    /// <summary>
    /// Baseline vector components from the fixed point, printed on the analysis record sheet with
    /// three decimals.
    /// </summary>
    public double? DeltaX { get; set; }
    public double? DeltaY { get; set; }
    public double? DeltaZ { get; set; }
    public double? DistS { get; set; }
    public double? CoordX { get; set; }
    public double? CoordY { get; set; }
    public double? EllipsoidH { get; set; }
    public double? GeoidH { get; set; }
    public double? Altitude { get; set; }
    /// <summary>
    /// Sigma values are printed with four decimals rather than three.
    /// </summary>
    public double? SigmaHorz { get; set; }
    public double? SigmaVert { get; set; }
    // 平面直角座標（東/北）
    public double? PlaneX { get; set; }
    /// <summary>
    /// PlaneX and PlaneY, not CoordX and CoordY, are the values shown in the analysis record
    /// sheet's plane coordinate column.
    /// </summary>
    public double? PlaneY { get; set; }
}
