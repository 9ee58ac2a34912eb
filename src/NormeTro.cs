/*
 * Defines the data model for a JSON .normetro file and the bindable objects its data can be shown
 * in. NormeTroImportData, NormeTroProject and NormeTroRecord are System.Text.Json targets: the
 * JsonPropertyName attributes map snake_case keys to properties, and the nesting follows the file
 * (root, one project section, a records array). ProjectInfo and ObservationRecord hold
 * project-level and per-point values for UI binding, and raise PropertyChanged through a shared
 * OnPropertyChanged helper whenever a setter fires. No code here copies between the two groups,
 * and no input is validated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace RenleVel
{
    // =================================================================
    // .normetro ファイルフォーマット 読み込みヘルパー
    // =================================================================

    /// <summary>
    /// .normetro ファイルのルートオブジェクト
    /// </summary>
    internal class NormeTroImportData
    {
        /// <summary>
        /// Kept as a plain string; nothing in these classes compares it against a supported
        /// version, so any value, or none, deserializes.
        /// </summary>
        [JsonPropertyName("normetro_format")]
        public string FormatVersion { get; set; }

        [JsonPropertyName("generated_by")]
        public string GeneratedBy { get; set; }

        /// <summary>
        /// Stays null when the "project" key is absent or set to JSON null, so readers must check
        /// it before touching its members.
        /// </summary>
        [JsonPropertyName("project")]
        public NormeTroProject Project { get; set; }

        /// <summary>
        /// An absent key leaves this null rather than an empty list; an empty JSON array gives an
        /// empty list.
        /// </summary>
        [JsonPropertyName("records")]
        public List<NormeTroRecord> Records { get; set; }
    }

    /// <summary>
    /// .normetro の project セクション
    /// </summary>
    internal class NormeTroProject
    {
        [JsonPropertyName("project_name")]
        public string ProjectName { get; set; }

        /// <summary>
        /// A string here but DateTime? in ProjectInfo, so copying it across needs a parse, and a
        /// blank or malformed date has to be handled at that point.
        /// </summary>
        [JsonPropertyName("observation_date")]
        public string ObservationDate { get; set; }

        [JsonPropertyName("method")]
        public string Method { get; set; }

        [JsonPropertyName("reference_point")]
        public string ReferencePoint { get; set; }

        [JsonPropertyName("equipment")]
        public string Equipment { get; set; }

        [JsonPropertyName("operator")]
        public string Operator { get; set; }

        [JsonPropertyName("checker")]
        public string Checker { get; set; }

        [JsonPropertyName("weather")]
        public string Weather { get; set; }

        [JsonPropertyName("work_team")]
        public string WorkTeam { get; set; }

        [JsonPropertyName("common_memo")]
        public string CommonMemo { get; set; }

        /// <summary>
        /// A string here, unlike the double? coordinates in NormeTroRecord, so a JSON number in
        /// this slot fails deserialization.
        /// </summary>
        [JsonPropertyName("fixed_coord_x")]
        public string FixedCoordX { get; set; }

        [JsonPropertyName("fixed_coord_y")]
        public string FixedCoordY { get; set; }

        [JsonPropertyName("fixed_height")]
        public string FixedHeight { get; set; }

        [JsonPropertyName("fixed_ellipsoid_h")]
        public string FixedEllipsoidH { get; set; }

        [JsonPropertyName("fixed_geoid_h")]
        public string FixedGeoidH { get; set; }

        [JsonPropertyName("coord_sys_no")]
        public string CoordSysNo { get; set; }

        [JsonPropertyName("geoid_name")]
        public string GeoidName { get; set; }
    }

    /// <summary>
    /// .normetro の records セクション各要素
    /// </summary>
    internal class NormeTroRecord
    {
        /// <summary>
        /// PointName and PointNo are both strings, so a point number such as "007" keeps its
        /// leading zeros; a bare JSON number in either slot fails deserialization.
        /// </summary>
        [JsonPropertyName("point_name")]
        public string PointName { get; set; }

        [JsonPropertyName("point_no")]
        public string PointNo { get; set; }

        /// <summary>
        /// Times stay as raw text; neither class parses them or checks that the end time follows
        /// the start time.
        /// </summary>
        [JsonPropertyName("start_time")]
        public string StartTime { get; set; }

        [JsonPropertyName("end_time")]
        public string EndTime { get; set; }

        /// <summary>
        /// A nullable double: an absent key or JSON null gives null, and with default serializer
        /// options a quoted number such as "1.5" throws rather than converting.
        /// </summary>
        [JsonPropertyName("antenna_height")]
        public double? AntennaHeight { get; set; }

        /// <summary>
        /// A fractional JSON value such as 7.5 fails deserialization into int? instead of being
        /// truncated to 7.
        /// </summary>
        [JsonPropertyName("sat_count")]
        public int? SatCount { get; set; }

        /// <summary>
        /// Each of these counts is read on its own; nothing here ties them to SatCount or to each
        /// other.
        /// </summary>
        [JsonPropertyName("sat_g")]
        public int? SatG { get; set; }

        [JsonPropertyName("sat_r")]
        public int? SatR { get; set; }

        [JsonPropertyName("sat_e")]
        public int? SatE { get; set; }

        [JsonPropertyName("sat_b")]
        public int? SatB { get; set; }

        [JsonPropertyName("weather")]
        public string Weather { get; set; }

        [JsonPropertyName("fix_no")]
        public string FixNo { get; set; }

        [JsonPropertyName("memo")]
        public string Memo { get; set; }

        [JsonPropertyName("solution_type")]
        public string SolutionType { get; set; }

        [JsonPropertyName("delta_x")]
        public double? DeltaX { get; set; }

        [JsonPropertyName("delta_y")]
        public double? DeltaY { get; set; }

        [JsonPropertyName("delta_z")]
        public double? DeltaZ { get; set; }

        [JsonPropertyName("dist_s")]
        public double? DistS { get; set; }

        [JsonPropertyName("coord_x")]
        public double? CoordX { get; set; }

        [JsonPropertyName("coord_y")]
        public double? CoordY { get; set; }

        [JsonPropertyName("ellipsoid_h")]
        public double? EllipsoidH { get; set; }

        [JsonPropertyName("geoid_h")]
        public double? GeoidH { get; set; }

        [JsonPropertyName("altitude")]
        public double? Altitude { get; set; }

        [JsonPropertyName("sigma_horz")]
        public double? SigmaHorz { get; set; }

        [JsonPropertyName("sigma_vert")]
        public double? SigmaVert { get; set; }

        [JsonPropertyName("plane_x")]
        public double? PlaneX { get; set; }

        [JsonPropertyName("plane_y")]
        public double? PlaneY { get; set; }

        /// <summary>
        /// BaselineLength, Pdop and FixStatus have no same-named property in ObservationRecord, so
        /// a property-for-property copy into that class leaves them behind.
        /// </summary>
        [JsonPropertyName("baseline_length")]
        public double? BaselineLength { get; set; }

        [JsonPropertyName("pdop")]
        public double? Pdop { get; set; }

        [JsonPropertyName("fix_status")]
        public string FixStatus { get; set; }
    }

    // =================================================================
    //  データクラス定義
    // =================================================================

    public class ProjectInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Each backing field belongs to exactly one property below, and all of them start as null.
        /// </summary>
        private string _projectName;
        /// <summary>
        /// Null stands for "no date", which a bound date control can show as empty.
        /// </summary>
        private DateTime? _observationDate;
        private string _workTeam;
        private string _equipment;
        private string _operator;
        private string _weather;
        private string _method;
        private string _refPoint;
        private string _checker;
        private string _commonMemo;
        /// <summary>
        /// From SessionName through AnalysisMode no field has a key in NormeTroProject, so
        /// importing a .normetro project leaves these values unchanged.
        /// </summary>
        private string _sessionName;
        private string _fixedPointNo;
        private string _fixedPointName;
        private string _fixedReceiverName;
        private string _fixedReceiverNo;
        private string _fixedAntennaNo;
        private string _roverReceiverName;
        private string _roverReceiverNo;
        private string _roverAntennaNo;
        private string _frequency;
        private string _dataInterval;
        private string _minElevation;
        private string _analysisSoftware;
        private string _orbitInfo;
        private string _ellipsoid;
        private string _analysisMode;
        private string _coordSysNo;
        private string _geoidName;
        private string _fixedCoordX;
        private string _fixedCoordY;
        private string _fixedHeight;
        private string _fixedGeoidH;
        private string _fixedEllipsoidH;

        /// <summary>
        /// The equality guard skips the event when the same text is assigned again; string !=
        /// compares by value, but null and "" count as different, so switching between them still
        /// raises it.
        /// </summary>
        public string ProjectName
        {
            get => _projectName;
            set { if (_projectName != value) { _projectName = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Lifted comparison on DateTime?: null to null raises nothing, while two dates differing
        /// only in time of day count as a change.
        /// </summary>
        public DateTime? ObservationDate
        {
            get => _observationDate;
            set { if (_observationDate != value) { _observationDate = value; OnPropertyChanged(); } }
        }

        public string WorkTeam
        {
            get => _workTeam;
            set { if (_workTeam != value) { _workTeam = value; OnPropertyChanged(); } }
        }

        public string Equipment
        {
            get => _equipment;
            set { if (_equipment != value) { _equipment = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// From here to the end of the class, setters have no equality guard: assigning "A" to an
        /// Operator that already holds "A" still raises PropertyChanged, so bound views refresh on
        /// every write.
        /// </summary>
        public string Operator
        {
            get => _operator;
            set { _operator = value; OnPropertyChanged(); }
        }

        public string Weather
        {
            get => _weather;
            set { _weather = value; OnPropertyChanged(); }
        }

        public string Method
        {
            get => _method;
            set { _method = value; OnPropertyChanged(); }
        }

        public string ReferencePoint
        {
            get => _refPoint;
            set { _refPoint = value; OnPropertyChanged(); }
        }

        public string Checker
        {
            get => _checker;
            set { _checker = value; OnPropertyChanged(); }
        }

        public string CommonMemo
        {
            get => _commonMemo;
            set { _commonMemo = value; OnPropertyChanged(); }
        }

        public string SessionName
        {
            get => _sessionName;
            set { _sessionName = value; OnPropertyChanged(); }
        }

        public string FixedPointNo
        {
            get => _fixedPointNo;
            set { _fixedPointNo = value; OnPropertyChanged(); }
        }

        public string FixedPointName
        {
            get => _fixedPointName;
            set { _fixedPointName = value; OnPropertyChanged(); }
        }

        public string FixedReceiverName
        {
            get => _fixedReceiverName;
            set { _fixedReceiverName = value; OnPropertyChanged(); }
        }

        public string FixedReceiverNo
        {
            get => _fixedReceiverNo;
            set { _fixedReceiverNo = value; OnPropertyChanged(); }
        }

        public string FixedAntennaNo
        {
            get => _fixedAntennaNo;
            set { _fixedAntennaNo = value; OnPropertyChanged(); }
        }

        public string RoverReceiverName
        {
            get => _roverReceiverName;
            set { _roverReceiverName = value; OnPropertyChanged(); }
        }

        public string RoverReceiverNo
        {
            get => _roverReceiverNo;
            set { _roverReceiverNo = value; OnPropertyChanged(); }
        }

        public string RoverAntennaNo
        {
            get => _roverAntennaNo;
            set { _roverAntennaNo = value; OnPropertyChanged(); }
        }

        public string Frequency
        {
            get => _frequency;
            set { _frequency = value; OnPropertyChanged(); }
        }

        public string DataInterval
        {
            get => _dataInterval;
            set { _dataInterval = value; OnPropertyChanged(); }
        }

        public string MinElevation
        {
            get => _minElevation;
            set { _minElevation = value; OnPropertyChanged(); }
        }

        public string AnalysisSoftware
        {
            get => _analysisSoftware;
            set { _analysisSoftware = value; OnPropertyChanged(); }
        }

        public string OrbitInfo
        {
            get => _orbitInfo;
            set { _orbitInfo = value; OnPropertyChanged(); }
        }

        public string Ellipsoid
        {
            get => _ellipsoid;
            set { _ellipsoid = value; OnPropertyChanged(); }
        }

        public string AnalysisMode
        {
            get => _analysisMode;
            set { _analysisMode = value; OnPropertyChanged(); }
        }

        public string CoordSysNo
        {
            get => _coordSysNo;
            set { _coordSysNo = value; OnPropertyChanged(); }
        }

        public string GeoidName
        {
            get => _geoidName;
            set { _geoidName = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Fixed-point coordinates and heights are held as text, which matches the string slots in
        /// NormeTroProject; arithmetic on them needs a parse first.
        /// </summary>
        public string FixedCoordX
        {
            get => _fixedCoordX;
            set { _fixedCoordX = value; OnPropertyChanged(); }
        }

        public string FixedCoordY
        {
            get => _fixedCoordY;
            set { _fixedCoordY = value; OnPropertyChanged(); }
        }

        public string FixedHeight
        {
            get => _fixedHeight;
            set { _fixedHeight = value; OnPropertyChanged(); }
        }

        public string FixedGeoidH
        {
            get => _fixedGeoidH;
            set { _fixedGeoidH = value; OnPropertyChanged(); }
        }

        public string FixedEllipsoidH
        {
            get => _fixedEllipsoidH;
            set { _fixedEllipsoidH = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Null until a listener subscribes; both the guarded and unguarded setters go through the
        /// helper below.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName makes the compiler pass the calling property's name, so a call inside
        /// the Weather setter sends "Weather" with no string literal to keep in step; an explicit
        /// null, by the WPF convention, tells listeners that every property may have changed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional reads the delegate once, so a setter called with no subscribers
            // does nothing instead of throwing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Bindable per-point observation. Its properties mirror a subset of NormeTroRecord with the
    /// same names and types, so values copy across without conversion.
    /// </summary>
    public class ObservationRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// Same names and types as the matching NormeTroRecord properties; all values start null.
        /// </summary>
        private string _pointName;
        private string _pointNo;
        private string _startTime;
        private string _endTime;
        private double? _antennaHeight;
        private int? _satCount;
        private int? _satG;
        private int? _satR;
        private int? _satE;
        private int? _satB;
        private string _weather;
        private string _fixNo;
        private string _memo;
        private string _solutionType;
        private double? _deltaX;
        private double? _deltaY;
        private double? _deltaZ;
        private double? _distS;
        private double? _coordX;
        private double? _coordY;
        private double? _ellipsoidH;
        private double? _geoidH;
        private double? _altitude;
        private double? _sigmaHorz;
        private double? _sigmaVert;
        private double? _planeX;
        private double? _planeY;

        /// <summary>
        /// Unlike most of ProjectInfo, every setter in this class is guarded, so assigning an
        /// unchanged value never raises PropertyChanged.
        /// </summary>
        public string PointName { get => _pointName; set { if (_pointName != value) { _pointName = value; OnPropertyChanged(); } } }
        public string PointNo { get => _pointNo; set { if (_pointNo != value) { _pointNo = value; OnPropertyChanged(); } } }
        public string StartTime { get => _startTime; set { if (_startTime != value) { _startTime = value; OnPropertyChanged(); } } }
        public string EndTime { get => _endTime; set { if (_endTime != value) { _endTime = value; OnPropertyChanged(); } } }
        /// <summary>
        /// For double? the guard uses lifted !=, and NaN != NaN is true, so assigning double.NaN to
        /// a property already holding NaN raises the event every time.
        /// </summary>
        public double? AntennaHeight { get => _antennaHeight; set { if (_antennaHeight != value) { _antennaHeight = value; OnPropertyChanged(); } } }
        /// <summary>
        /// Nullable ints keep "not reported" (null) apart from a reported zero; 0 and null compare
        /// unequal, so switching between them raises the event.
        /// </summary>
        public int? SatCount { get => _satCount; set { if (_satCount != value) { _satCount = value; OnPropertyChanged(); } } }
        public int? SatG { get => _satG; set { if (_satG != value) { _satG = value; OnPropertyChanged(); } } }
        public int? SatR { get => _satR; set { if (_satR != value) { _satR = value; OnPropertyChanged(); } } }
        public int? SatE { get => _satE; set { if (_satE != value) { _satE = value; OnPropertyChanged(); } } }
        public int? SatB { get => _satB; set { if (_satB != value) { _satB = value; OnPropertyChanged(); } } }
        public string Weather { get => _weather; set { if (_weather != value) { _weather = value; OnPropertyChanged(); } } }
        public string FixNo { get => _fixNo; set { if (_fixNo != value) { _fixNo = value; OnPropertyChanged(); } } }
        public string Memo { get => _memo; set { if (_memo != value) { _memo = value; OnPropertyChanged(); } } }
        public string SolutionType { get => _solutionType; set { if (_solutionType != value) { _solutionType = value; OnPropertyChanged(); } } }
        /// <summary>
        /// Deltas, coordinates, heights and sigmas are stored exactly as given; no rounding, unit
        /// conversion or range check happens in these setters.
        /// </summary>
        public double? DeltaX { get => _deltaX; set { if (_deltaX != value) { _deltaX = value; OnPropertyChanged(); } } }
        public double? DeltaY { get => _deltaY; set { if (_deltaY != value) { _deltaY = value; OnPropertyChanged(); } } }
        public double? DeltaZ { get => _deltaZ; set { if (_deltaZ != value) { _deltaZ = value; OnPropertyChanged(); } } }
        public double? DistS { get => _distS; set { if (_distS != value) { _distS = value; OnPropertyChanged(); } } }
        public double? CoordX { get => _coordX; set { if (_coordX != value) { _coordX = value; OnPropertyChanged(); } } }
        public double? CoordY { get => _coordY; set { if (_coordY != value) { _coordY = value; OnPropertyChanged(); } } }
        public double? EllipsoidH { get => _ellipsoidH; set { if (_ellipsoidH != value) { _ellipsoidH = value; OnPropertyChanged(); } } }
        public double? GeoidH { get => _geoidH; set { if (_geoidH != value) { _geoidH = value; OnPropertyChanged(); } } }
        public double? Altitude { get => _altitude; set { if (_altitude != value) { _altitude = value; OnPropertyChanged(); } } }
        public double? SigmaHorz { get => _sigmaHorz; set { if (_sigmaHorz != value) { _sigmaHorz = value; OnPropertyChanged(); } } }
        public double? SigmaVert { get => _sigmaVert; set { if (_sigmaVert != value) { _sigmaVert = value; OnPropertyChanged(); } } }
        public double? PlaneX { get => _planeX; set { if (_planeX != value) { _planeX = value; OnPropertyChanged(); } } }
        public double? PlaneY { get => _planeY; set { if (_planeY != value) { _planeY = value; OnPropertyChanged(); } } }

        /// <summary>
        /// Same pattern as in ProjectInfo: the event is null until a listener attaches.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Called only from the setters above, after the field is written, so a listener reading
        /// the property inside its handler sees the new value.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
