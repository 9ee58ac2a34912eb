/*
 * Keeps the project header and a list of GNSS observation records, and renders them as a printable
 * report preview. The window is its own DataContext, so the XAML grids and fields bind to Project
 * and Records. Every change feeds one routine, RefreshPreview: project property changes, record
 * edits, collection adds and removes, and grid edit commits. RefreshPreview rebuilds the whole
 * FlowDocument as either the observation notebook or the analysis record, chosen by the _showKisbo
 * flag. Records come from sample data, the add-row button, a NormeTro JSON file or a CSV/TXT file,
 * and all of them are appended through Records. Export prints the current preview document.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RenleVel;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Project. The setter moves the PropertyChanged subscription from the old
    /// instance to the new one.
    /// </summary>
    private ProjectInfo? _project;

    public ProjectInfo? Project
    {
        get => _project;
        set
        {
            // The identity check skips re-subscribing and the full preview rebuild when the same
            // instance is assigned again.
            if (_project != value)
            {
                // Detach from the outgoing project so that edits to a replaced instance stop
                // rebuilding the preview.
                if (_project != null)
                    _project.PropertyChanged -= Project_PropertyChanged;
                _project = value;
                if (_project != null)
                    _project.PropertyChanged += Project_PropertyChanged;
                OnPropertyChanged(nameof(Project));
                // Rebuild the report so it shows the new project at once, not only after its next
                // property change.
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Change tracking (Records_CollectionChanged) is attached to the instance created in the
    /// constructor.
    /// </summary>
    public ObservableCollection<ObservationRecord> Records { get; set; }

    public MainWindow()
    {
        InitializeComponent();

        // Records must exist before Project is assigned below, because the Project setter calls
        // RefreshPreview and both document builders enumerate Records.
        Records = new ObservableCollection<ObservationRecord>();
        // Subscribe before the sample rows are added so that each of them gets its
        // Record_PropertyChanged handler.
        Records.CollectionChanged += Records_CollectionChanged;

        // Sample project values. Assigning through the setter hooks PropertyChanged and renders
        // the first preview.
        Project = new ProjectInfo
        {
            ProjectName = "令和○年度 GNSS基準点測量業務",
            ObservationDate = DateTime.Today,
            WorkTeam = "第1観測班",
            Equipment = "GNSS受信機一式",
            Weather = "晴",
            Method = "RTK",
            SessionName = "244-A",
            FixedPointNo = "346",
            FixedPointName = "TS7788",
            RoverReceiverName = "MGR-X2P/Ri",
            RoverReceiverNo = "1231",
            RoverAntennaNo = "1232",
            Frequency = "L1 L2 E1 E5b L1OF L2OF",
            DataInterval = "1.0",
            MinElevation = "15",
            AnalysisSoftware = "NormeTro Sigma 2.0.0",
            OrbitInfo = "放送歴",
            Ellipsoid = "GRS80",
            AnalysisMode = "RTK",
            CoordSysNo = "2 系",
            GeoidName = "日本のジオイド2011 V2.1",
            FixedCoordX = "24600.523",
            FixedCoordY = "-48176.791",
            FixedHeight = "592.660",
            FixedGeoidH = "42.254",
            FixedEllipsoidH = "634.914"
        };
        // Bindings in the XAML resolve against this window, and OnPropertyChanged(nameof(Project))
        // tells them when Project is replaced.
        this.DataContext = this;

        // Tab button colours are applied on Loaded. UpdateTabStyles returns early while either
        // button is still null.
        Loaded += (s, e) => UpdateTabStyles();

        // Sample row with full analysis values. Its Altitude matches EllipsoidH − GeoidH (634.906
        // − 42.254 = 592.652).
        var sampleRecord1 = new ObservationRecord
        {
            PointNo = "301",
            PointName = "R10",
            StartTime = "17:38:12",
            EndTime = "17:38:21",
            AntennaHeight = 0.0,
            SatG = 7,
            SatR = 4,
            SatE = 7,
            Weather = "晴",
            FixNo = "31061:1",
            Memo = "",
            SolutionType = "Fix", DeltaX = 1.021, DeltaY = -0.139, DeltaZ = 1.176, DistS = 1.563,
            PlaneX = 24599.069, PlaneY = -48176.219,
            EllipsoidH = 634.906, GeoidH = 42.254, Altitude = 592.652,
            SigmaHorz = 0.0034, SigmaVert = 0.0029
        };

        var sampleRecord2 = new ObservationRecord
        {
            PointNo = "302",
            PointName = "R11",
            StartTime = "17:38:29",
            EndTime = "17:38:38",
            AntennaHeight = 0.0,
            SatG = 6,
            SatR = 4,
            SatE = 6,
            Weather = "晴",
            FixNo = "31061:2",
            Memo = "",
            SolutionType = "Fix", DeltaX = 1.022, DeltaY = -0.138, DeltaZ = 1.179, DistS = 1.566,
            PlaneX = 24599.066, PlaneY = -48176.218,
            EllipsoidH = 634.904, GeoidH = 42.254, Altitude = 592.650,
            SigmaHorz = 0.0035, SigmaVert = 0.0036
        };

        // Each Add raises CollectionChanged, which hooks the record and rebuilds the preview.
        Records.Add(sampleRecord1);
        Records.Add(sampleRecord2);

        // The preview is rebuilt here even though each Add above already triggered a rebuild.
        RefreshPreview();
        SetStatus("初期データを読み込みました。");
    }

    private void Project_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshPreview();
    }

    /// <summary>
    /// Attaches the edit handler to added records and detaches it from removed ones, so that an
    /// edit to any field of a record in the list re-renders the report.
    /// </summary>
    private void Records_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (ObservationRecord r in e.NewItems)
                if (r != null) r.PropertyChanged += Record_PropertyChanged;
        if (e.OldItems != null)
            foreach (ObservationRecord r in e.OldItems)
                if (r != null) r.PropertyChanged -= Record_PropertyChanged;
        RefreshPreview();
    }

    private void Record_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshPreview();
    }

    /// <summary>
    /// Creates a blank row with a numbered name and current times. With 2 records the name is
    /// "No.3".
    /// </summary>
    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        // EndTime is 20 minutes after now and formatted as a time of day, so it wraps at midnight:
        // 23:50:00 gives 00:10:00.
        var record = new ObservationRecord
        {
            PointName = $"No.{Records.Count + 1}",
            StartTime = DateTime.Now.ToString("HH:mm:ss"),
            EndTime = DateTime.Now.AddMinutes(20).ToString("HH:mm:ss"),
            Memo = ""
        };

        Records.Add(record);

        // Select the new row and scroll to it so it can be edited at once. The grid's own binding
        // shows the row, since it is already in Records.
        ObservationGrid.SelectedItem = record;
        ObservationGrid.ScrollIntoView(record);

        SetStatus("新しい観測行を追加しました。");
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Deletion uses the selection of the grid that is shown: tab index 1 is the analysis
        // record grid, as in InputTab_SelectionChanged.
        var shownGrid = InputTabControl.SelectedIndex == 1 ? KisboGrid : ObservationGrid;
        // The type pattern rejects both a null selection and non-record items, such as the grid's
        // new-item placeholder row.
        if (shownGrid.SelectedItem is ObservationRecord selected)
        {
            var name = selected.PointName;
            // The removal raises CollectionChanged, which detaches the record's handler and
            // rebuilds the preview.
            Records.Remove(selected);
            SetStatus($"選択行「{name}」を削除しました。");
        }
        else
        {
            MessageBox.Show(
                "削除する行を選択してください。",
                "確認",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Switches which input grid container is visible: tab index 1 shows the analysis grid and any
    /// other index shows the notebook grid. This is separate from the preview choice held in
    /// _showKisbo.
    /// </summary>
    private void InputTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event arriving before both named grid containers exist.
        if (GridHanbo == null || GridKisbo == null) return;
        bool showKisboGrid = InputTabControl.SelectedIndex == 1;
        GridHanbo.Visibility = showKisboGrid ? Visibility.Collapsed : Visibility.Visible;
        GridKisbo.Visibility = showKisboGrid ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Chooses the preview document: false builds the observation notebook and true builds the
    /// analysis record. Only the two tab buttons change it.
    /// </summary>
    private bool _showKisbo = false;

    private void TabHanbo_Click(object sender, RoutedEventArgs e)
    {
        _showKisbo = false;
        UpdateTabStyles();
        RefreshPreview();
    }

    private void TabKisbo_Click(object sender, RoutedEventArgs e)
    {
        _showKisbo = true;
        UpdateTabStyles();
        RefreshPreview();
    }

    /// <summary>
    /// Highlights the button that matches _showKisbo. New brushes are created on each call.
    /// </summary>
    private void UpdateTabStyles()
    {
        if (BtnTabHanbo == null || BtnTabKisbo == null) return;
        var activeBg   = new SolidColorBrush(Color.FromRgb(0x1D, 0x4E, 0xD8));
        var inactiveBg = new SolidColorBrush(Color.FromRgb(0x25, 0x2A, 0x3A));
        BtnTabHanbo.Background = _showKisbo ? inactiveBg : activeBg;
        BtnTabKisbo.Background = _showKisbo ? activeBg   : inactiveBg;
        BtnTabHanbo.Foreground = Brushes.White;
        BtnTabKisbo.Foreground = Brushes.White;
    }

    /// <summary>
    /// Manual refresh. It does the same rebuild the change handlers do, plus a status message.
    /// </summary>
    private void RefreshPreview_Click(object sender, RoutedEventArgs e)
    {
        RefreshPreview();
        SetStatus("帳票プレビューを更新しました。");
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the bound record. Queuing the rebuild
    /// at Background priority lets it run after the commit, so the preview shows the new value.
    /// </summary>
    private void ObservationGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshPreview), DispatcherPriority.Background);
    }

    /// <summary>
    /// The same deferral applies to row commits, so values committed with the row appear in the
    /// preview.
    /// </summary>
    private void ObservationGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshPreview), DispatcherPriority.Background);
    }

    // ── Sigmaデータ読込ボタン ──────────────────────────────
    private void LoadSigma_Click(object sender, RoutedEventArgs e)
    {
        // Offers NormeTro files first, then CSV/TXT, then all files. The filter only narrows the
        // list; the extension check below decides which parser is used.
        var dlg = new OpenFileDialog
        {
            Title = "Sigmaデータを選択",
            Filter = "NormeTroファイル (*.normetro)|*.normetro|CSV/TXTファイル (*.csv;*.txt)|*.csv;*.txt|すべてのファイル (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool. Cancel and closing both give a value other than true
        // and end here.
        if (dlg.ShowDialog() != true)
            return;

        // Only the .normetro extension, in any case, is read as JSON. Every other file, including
        // "all files", goes to the CSV reader.
        if (Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".normetro")
            ImportNormeTroFile(dlg.FileName);
        else
            ImportCsvFile(dlg.FileName);
    }

    // NormeTro JSON ファイル読込
    private void ImportNormeTroFile(string filePath)
    {
        try
        {
            // The file is read as UTF-8 text and passed to System.Text.Json whole.
            var json = File.ReadAllText(filePath, Encoding.UTF8);
            // Case-insensitive matching lets either "projectName" or "ProjectName" bind to the
            // same property.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // Deserialize returns null for a JSON literal null. Malformed text throws
            // JsonException, which is caught below.
            var data = JsonSerializer.Deserialize<NormeTroImportData>(json, options);

            // A null result aborts before any project or record is changed.
            if (data == null)
            {
                MessageBox.Show("ファイルの読み込みに失敗しました。\nNormeTro形式のファイルか確認してください。",
                    "読込エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // バージョンチェック
            if (!string.IsNullOrEmpty(data.FormatVersion) && data.FormatVersion != "1.0")
            {
                // An empty or missing version counts as compatible. Any version other than "1.0"
                // asks first, and answering No cancels the whole import before anything changes.
                var vRes = MessageBox.Show(
                    $"このファイルはフォーマットバージョン {data.FormatVersion} です。\n現在のバージョン(1.0)と異なりますが、読み込みますか？",
                    "バージョン確認", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (vRes != MessageBoxResult.Yes) return;
            }

            // 業務情報を上書きするか確認
            bool overwriteProject = false;
            // The project section is optional. When it is absent, overwriteProject stays false and
            // only records are added.
            if (data.Project != null)
            {
                // The project counts as existing only when its name is not blank and differs from
                // the sample default. In a fresh window that still has the sample name, the file's
                // project data is applied without asking.
                var hasExisting = !string.IsNullOrWhiteSpace(Project.ProjectName) && Project.ProjectName != "令和○年度 GNSS基準点測量業務";
                if (hasExisting)
                {
                    var ans = MessageBox.Show(
                        "業務情報（業務名・観測日等）もSigmaのデータで上書きしますか？\n\n" +
                        $"  業務名: {data.Project.ProjectName}\n" +
                        $"  観測日: {data.Project.ObservationDate}\n\n" +
                        "[はい] 上書き\u3000[いいえ] 観測データのみ追加",
                        "業務情報の確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    // Yes overwrites the project info. No keeps it, and the file's records are
                    // still appended.
                    overwriteProject = ans == MessageBoxResult.Yes;
                }
                else
                {
                    // There is no meaningful project to protect, so the file's project data is
                    // applied without a prompt.
                    overwriteProject = true;
                }

                if (overwriteProject)
                    ApplyProjectInfo(data.Project);
            }

            // 観測記録を読み込む
            int imported = 0;
            // Imported records are always appended. Existing rows are never replaced or
            // de-duplicated, so importing the same file twice doubles the rows.
            if (data.Records != null)
            {
                foreach (var r in data.Records)
                {
                    // Null array entries are skipped and not counted in imported.
                    if (r == null) continue;
                    // Null strings become "". When SolutionType is absent, FixStatus "FIX" maps to
                    // "Fix" and "FLOAT" maps to "Float"; any other value, including lower-case
                    // "fix", gives "".
                    Records.Add(new ObservationRecord
                    {
                        PointNo        = r.PointNo ?? "",
                        PointName      = r.PointName ?? "",
                        StartTime      = r.StartTime ?? "",
                        EndTime        = r.EndTime ?? "",
                        AntennaHeight  = r.AntennaHeight,
                        SatCount       = r.SatCount,
                        SatG           = r.SatG,
                        SatR           = r.SatR,
                        SatE           = r.SatE,
                        SatB           = r.SatB,
                        Weather        = r.Weather ?? "",
                        FixNo          = r.FixNo ?? "",
                        Memo           = BuildMemoFromRecord(r),
                        SolutionType   = r.SolutionType ?? (r.FixStatus == "FIX" ? "Fix" : r.FixStatus == "FLOAT" ? "Float" : ""),
                        DeltaX         = r.DeltaX,
                        DeltaY         = r.DeltaY,
                        DeltaZ         = r.DeltaZ,
                        DistS          = r.DistS,
                        CoordX         = r.CoordX,
                        CoordY         = r.CoordY,
                        EllipsoidH     = r.EllipsoidH,
                        GeoidH         = r.GeoidH,
                        Altitude       = r.Altitude,
                        SigmaHorz      = r.SigmaHorz,
                        SigmaVert      = r.SigmaVert,
                        PlaneX         = r.PlaneX,
                        PlaneY         = r.PlaneY
                    });
                    // Counts only records actually added. This is the number shown in both the
                    // status bar and the dialog.
                    imported++;
                }
            }

            // Each Add already rebuilt the preview; this final rebuild also covers an import that
            // added no rows.
            RefreshPreview();
            SetStatus($"NormeTroファイルから {imported} 件を読み込みました。");
            // The summary reports whether the project was overwritten or only records were added.
            var summary = overwriteProject ? "業務情報も更新しました。" : "観測データのみ追加しました。";
            MessageBox.Show(
                $"{imported} 件の観測データを読み込みました。\n{summary}",
                "読込完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (JsonException jex)
        {
            // Syntax and type-mismatch errors from the deserializer are shown with the parser's
            // message.
            MessageBox.Show(
                $"JSONの解析に失敗しました。\nNormeTro Sigmaで出力したファイルか確認してください。\n\n{jex.Message}",
                "読込エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            // Any other failure, such as a file access error, lands here. Records added before the
            // failure stay in the list.
            MessageBox.Show($"読込中にエラーが発生しました。\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies only the non-empty fields of the file's project onto the current one, so empty or
    /// missing values keep the existing data. A date that DateTime.TryParse cannot read under the
    /// current culture leaves ObservationDate unchanged.
    /// </summary>
    private void ApplyProjectInfo(NormeTroProject src)
    {
        if (!string.IsNullOrEmpty(src.ProjectName))    Project.ProjectName    = src.ProjectName;
        if (!string.IsNullOrEmpty(src.ObservationDate) && DateTime.TryParse(src.ObservationDate, out var dt))
                                                        Project.ObservationDate = dt;
        if (!string.IsNullOrEmpty(src.Method))         Project.Method         = src.Method;
        if (!string.IsNullOrEmpty(src.ReferencePoint)) Project.ReferencePoint = src.ReferencePoint;
        if (!string.IsNullOrEmpty(src.Equipment))      Project.Equipment      = src.Equipment;
        if (!string.IsNullOrEmpty(src.Operator))       Project.Operator       = src.Operator;
        if (!string.IsNullOrEmpty(src.Checker))        Project.Checker        = src.Checker;
        if (!string.IsNullOrEmpty(src.Weather))        Project.Weather        = src.Weather;
        if (!string.IsNullOrEmpty(src.WorkTeam))       Project.WorkTeam       = src.WorkTeam;
        if (!string.IsNullOrEmpty(src.CommonMemo))     Project.CommonMemo     = src.CommonMemo;
        if (!string.IsNullOrEmpty(src.FixedCoordX))    Project.FixedCoordX    = src.FixedCoordX;
        if (!string.IsNullOrEmpty(src.FixedCoordY))    Project.FixedCoordY    = src.FixedCoordY;
        if (!string.IsNullOrEmpty(src.FixedHeight))    Project.FixedHeight    = src.FixedHeight;
        if (!string.IsNullOrEmpty(src.FixedEllipsoidH)) Project.FixedEllipsoidH = src.FixedEllipsoidH;
        if (!string.IsNullOrEmpty(src.FixedGeoidH))    Project.FixedGeoidH    = src.FixedGeoidH;
        if (!string.IsNullOrEmpty(src.CoordSysNo))     Project.CoordSysNo     = src.CoordSysNo;
        if (!string.IsNullOrEmpty(src.GeoidName))      Project.GeoidName      = src.GeoidName;
    }

    /// <summary>
    /// Joins the file memo, PDOP and baseline length with spaces, skipping any that are absent.
    /// Memo "A", Pdop 1.234 and BaselineLength 12.3456 give "A PDOP=1.2 基線長=12.346m"; with none of
    /// the three the result is "".
    /// </summary>
    private static string BuildMemoFromRecord(NormeTroRecord r)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(r.Memo)) parts.Add(r.Memo);
        if (r.Pdop.HasValue) parts.Add($"PDOP={r.Pdop.Value:F1}");
        if (r.BaselineLength.HasValue) parts.Add($"基線長={r.BaselineLength.Value:F3}m");
        return string.Join(" ", parts);
    }

    // 従来のCSV/TXT読込
    private void ImportCsvFile(string filePath)
    {
        try
        {
            // ReadAllLinesSafe falls back to Shift_JIS when the file is not valid UTF-8.
            var lines = ReadAllLinesSafe(filePath);
            int count = 0;
            foreach (var line in lines)
            {
                // Blank and whitespace-only lines are skipped without counting.
                if (string.IsNullOrWhiteSpace(line)) continue;
                var fields = ParseDelimitedLine(line);
                // Header detection runs on every line, not only the first, so any data row that
                // contains a header keyword is also skipped.
                if (fields.Length == 0 || IsHeaderRow(fields)) continue;
                // Rows with fewer than 5 fields give null and are dropped silently, and they are
                // not counted.
                var record = TryCreateRecord(fields);
                if (record != null) { Records.Add(record); count++; }
            }
            // The count covers only the rows added, not the lines read.
            RefreshPreview();
            SetStatus($"CSVから {count} 件のデータを取り込みました。");
            MessageBox.Show($"{count} 件のデータを読み込みました。", "取込完了",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"読込中にエラーが発生しました。\n{ex.Message}",
                "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── 印刷 → Microsoft Print to PDF ──
    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Rebuild first so the printed document reflects the latest data and the currently
            // chosen report type.
            RefreshPreview();

            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true)
                return;

            // PrintDocument でページネーション済み帳票を印刷
            // 「Microsoft Print to PDF」プリンタを選ぶとPDF保存ダイアログが出る
            IDocumentPaginatorSource source = PreviewViewer.Document;
            // When the viewer holds no document, nothing is printed and no message is shown.
            if (source != null)
            {
                // The FlowDocument's paginator splits the report into pages for the chosen
                // printer. The string is the print job description.
                dlg.PrintDocument(source.DocumentPaginator, "GNSS Observation Ledger");

                SetStatus("印刷を開始しました。PDF保存する場合は「Microsoft Print to PDF」を選択してください。");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"出力中にエラーが発生しました。\n{ex.Message}",
                "出力エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ────────────────────────────────────────────
    //  帳票プレビュー生成
    // ────────────────────────────────────────────
    private void RefreshPreview()
    {
        // The viewer is null during construction before InitializeComponent assigns it. Calls made
        // then, for example from the Project setter, do nothing.
        if (PreviewViewer == null)
            return;

        // The whole document is rebuilt on every call, not patched, so each field edit regenerates
        // every table.
        PreviewViewer.Document = _showKisbo
            ? BuildKisboDocument()
            : BuildPreviewDocument();
    }

    // ─────────────────────────────────────────
    //  GNSS基準点測量 観測手簿 (RTK方式)
    // ─────────────────────────────────────────
    private FlowDocument BuildPreviewDocument()
    {
        // The very large ColumnWidth keeps the FlowDocument to a single column across the page
        // instead of splitting it into several columns.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 10.0,
            LineHeight = 16,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            PagePadding = new Thickness(40, 36, 40, 36),
            ColumnWidth = 9999,
            Background = Brushes.White,
            Foreground = Brushes.Black
        };

        // p may be null, so every read uses ?. with ?? "" and an empty project renders blank
        // values.
        var p = Project;

        // ── 測地系つづり（最上段）
        doc.Blocks.Add(new Paragraph(new Run("（世界測地系）"))
        { TextAlignment = TextAlignment.Right, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 2) });

        // ── 手簿タイトル
        doc.Blocks.Add(new Paragraph(new Run("RTK 測量観測手簿"))
        { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 16) });

        // ── 観測日 / セッション名 / 観測方法
        doc.Blocks.Add(MakeSimpleLabelPara("観測 日", p?.ObservationDate?.ToString("yyyy年M月d日") ?? ""));
        doc.Blocks.Add(MakeSimpleLabelPara("セッション名", p?.SessionName ?? ""));
        doc.Blocks.Add(MakeSimpleLabelPara("観測方法", p?.Method ?? ""));

        // ── 基準局 / 移動局 情報ブロック ──
        doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 10, 0, 0) });
        // Two columns of 320 make a width of 640, the same total as the analysis record tables.
        var infoTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(320) });
        infoTable.Columns.Add(new TableColumn { Width = new GridLength(320) });
        var infoGroup = new TableRowGroup();
        infoTable.RowGroups.Add(infoGroup);

        // ヘッダー行：固定観測点 / 移動局
        var infoHeaderRow = new TableRow();
        infoHeaderRow.Cells.Add(MakeSectionHeaderCell("固定観測点", colSpan: 1));
        infoHeaderRow.Cells.Add(MakeSectionHeaderCell("移動局", colSpan: 1));
        infoGroup.Rows.Add(infoHeaderRow);

        // Each row pairs one fixed-point item on the left with one rover item on the right.
        infoGroup.Rows.Add(MakeStationRow("点番号",   p?.FixedPointNo ?? "",      "受信機名",      p?.RoverReceiverName ?? ""));
        infoGroup.Rows.Add(MakeStationRow("点名称",   p?.FixedPointName ?? "",    "受信機番号",    p?.RoverReceiverNo ?? ""));
        infoGroup.Rows.Add(MakeStationRow("受信機名", p?.FixedReceiverName ?? "", "アンテナ番号",  p?.RoverAntennaNo ?? ""));
        infoGroup.Rows.Add(MakeStationRow("受信機番号", p?.FixedReceiverNo ?? "",  "使用した周波数", p?.Frequency ?? ""));
        // The unit is appended only when a value is present: "1.0" gives "1.0 秒", and empty gives
        // a blank.
        infoGroup.Rows.Add(MakeStationRow("アンテナ番号", p?.FixedAntennaNo ?? "", "データ取得間隔", string.IsNullOrEmpty(p?.DataInterval) ? "" : p.DataInterval + " 秒"));
        // The left value in this row is the literal text "1.0 秒", not a Project field.
        infoGroup.Rows.Add(MakeStationRow("データ取得間隔", "1.0 秒",             "最低高度角",    string.IsNullOrEmpty(p?.MinElevation) ? "" : p.MinElevation + " 度"));
        doc.Blocks.Add(infoTable);

        // ── 観測状況テーブル ──
        doc.Blocks.Add(new Paragraph(new Run("移動局観測状況　（捕捉衛星 G:GPS  R:GLONASS  E:Galileo  B:Beidou）"))
        { FontSize = 9, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 4) });

        // The six column widths add up to 538.
        var obsTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(72) });   // 観測点
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(72) });   // アンテナ高
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(100) });  // 時刻
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(72) });   // 衛星数
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(56) });   // 天候
        obsTable.Columns.Add(new TableColumn { Width = new GridLength(166) });  // 備考
        var obsGroup = new TableRowGroup();
        obsTable.RowGroups.Add(obsGroup);

        // ヘッダー行
        var obsHeader = new TableRow { Background = new SolidColorBrush(Color.FromRgb(225,231,240)) };
        // Each header cell is split on '\n' by CreateMultilineBodyCell into stacked lines.
        obsHeader.Cells.Add(CreateMultilineBodyCell("観測点\n番 号\n名 称", isHeader: true));
        obsHeader.Cells.Add(CreateMultilineBodyCell("アンテナ高\n(m)", isHeader: true));
        obsHeader.Cells.Add(CreateMultilineBodyCell("観測開始時刻 (JST)\n観測終了時刻 (JST)", isHeader: true));
        obsHeader.Cells.Add(CreateMultilineBodyCell("共通受信\n衛星数", isHeader: true));
        obsHeader.Cells.Add(CreateMultilineBodyCell("天候",  isHeader: true));
        obsHeader.Cells.Add(CreateMultilineBodyCell("備\u3000考\n(Fix番号:No)", isHeader: true));
        obsGroup.Rows.Add(obsHeader);

        // rowNo is the 1-based order in Records. It becomes the bracketed fallback when a record
        // has no Fix number.
        int rowNo = 1;
        foreach (var record in Records)
        {
            // Each constellation count goes on its own line, for example "G:7\nR:4\nE:7". The
            // total "計:n" is used only when none of the four counts is set; with neither, the cell
            // is blank.
            var satParts = new List<string>();
            if (record.SatG.HasValue) satParts.Add($"G:{record.SatG}");
            if (record.SatR.HasValue) satParts.Add($"R:{record.SatR}");
            if (record.SatE.HasValue) satParts.Add($"E:{record.SatE}");
            if (record.SatB.HasValue) satParts.Add($"B:{record.SatB}");
            string satStr = satParts.Any()
                ? string.Join("\n", satParts)
                : (record.SatCount.HasValue ? $"計:{record.SatCount}" : "");
            // A blank FixNo on the third row gives "(3)". Otherwise the Fix number is bracketed,
            // for example "(31061:1)".
            string fixNoStr = string.IsNullOrEmpty(record.FixNo) ? $"({rowNo})" : $"({record.FixNo})";

            var row = new TableRow();
            row.Cells.Add(CreateMultilineBodyCell(record.PointNo + "\n" + record.PointName));
            // Three decimals with current-culture formatting: 0.0 gives "0.000", and null gives a
            // blank cell.
            row.Cells.Add(CreateMultilineBodyCell(record.AntennaHeight?.ToString("F3") ?? ""));
            row.Cells.Add(CreateMultilineBodyCell(record.StartTime + "\n" + record.EndTime));
            row.Cells.Add(CreateMultilineBodyCell(satStr));
            row.Cells.Add(CreateMultilineBodyCell(record.Weather ?? ""));
            // The memo cell is built by hand, not with CreateMultilineBodyCell, so that the Fix
            // number can be a separate 9-pt run placed after the memo text.
            var memoText = (record.Memo ?? "");
            var memoPara = new Paragraph();
            memoPara.Foreground = Brushes.Black;
            if (!string.IsNullOrEmpty(memoText))
                memoPara.Inlines.Add(new Run(memoText));
            var fixNoRun = new Run("\n" + fixNoStr);
            fixNoRun.FontSize = 9;
            memoPara.Inlines.Add(fixNoRun);
            row.Cells.Add(new TableCell(memoPara)
            {
                BorderBrush = Brushes.DimGray,
                BorderThickness = new Thickness(0.6),
                Padding = new Thickness(4)
            });
            obsGroup.Rows.Add(row);
            rowNo++;
        }

        // 空白行（合計8行に統一）
        { int filler = Math.Max(0, 8 - Records.Count);
          // Pads the table to 8 rows: 2 records add 6 blank rows, and 8 or more records add none.
          // Each blank cell holds a non-breaking space so the row keeps its height.
          for (int i = 0; i < filler; i++)
          {
            var emptyRow = new TableRow();
            // Six cells, one for each column of the observation table.
            for (int i2 = 0; i2 < 6; i2++)
            {
                emptyRow.Cells.Add(CreateMultilineBodyCell("\u00A0"));
            }
            obsGroup.Rows.Add(emptyRow);
          }
        }

        doc.Blocks.Add(obsTable);

        // Fix番号説明
        doc.Blocks.Add(new Paragraph(new Run("Fix番号：同一の場合Fix解の途切れがないことを示す。\u3000No：観測順"))
        { FontSize = 9, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 0) });

        // Returned to RefreshPreview, which assigns it to the viewer.
        return doc;
    }

    // ─────────────────────────────────────────
    //  観測記簿 (Kisbo)
    // ─────────────────────────────────────────
    private FlowDocument BuildKisboDocument()
    {
        // The page setup matches the notebook document, so both reports share margins and the
        // single-column layout.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Yu Gothic UI"),
            FontSize = 10.0,
            LineHeight = 16,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            PagePadding = new Thickness(40, 36, 40, 36),
            ColumnWidth = 9999,
            Background = Brushes.White,
            Foreground = Brushes.Black
        };
        var p = Project;

        // ── 測地系つづり
        doc.Blocks.Add(new Paragraph(new Run("（世界測地系）"))
        { TextAlignment = TextAlignment.Right, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 2) });

        // ── 記簿タイトル（詳細版）
        doc.Blocks.Add(new Paragraph(new Run("RTK 測量観測記簿"))
        { FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Foreground = Brushes.Black, Margin = new Thickness(0, 0, 0, 14) });

        // ── 観測日
        doc.Blocks.Add(MakeSimpleLabelPara("観測 日", p?.ObservationDate?.ToString("yyyy年M月d日") ?? ""));
        // Empty paragraphs are used here only for their top margin, as vertical spacing.
        doc.Blocks.Add(new Paragraph { Margin = new Thickness(0,6,0,0) });

        // ── 解析条件テーブル（Sigma Processing Info）──────────────
        doc.Blocks.Add(MakeKisboInfoTable(p));

        // ── セッション・基準点情報（手簿同様の体裁）──────────────
        doc.Blocks.Add(new Paragraph { Margin = new Thickness(0,4,0,0) });
        doc.Blocks.Add(MakeSimpleLabelPara("セッション名", p?.SessionName ?? ""));
        doc.Blocks.Add(MakeSimpleLabelPara("座標系番号",   p?.CoordSysNo  ?? ""));
        doc.Blocks.Add(MakeSimpleLabelPara("ジオイド名称", p?.GeoidName   ?? ""));
        doc.Blocks.Add(new Paragraph { Margin = new Thickness(0,4,0,0) });

        // ── 基準局座標（Base Station Coordinate）──────────────────
        doc.Blocks.Add(MakeKisboFixedStationBlock(p));

        // ── 解析結果ラベル ──
        doc.Blocks.Add(new Paragraph(new Run("移動局解析結果"))
        { FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, Margin = new Thickness(0,6,0,4) });

        // The results table reads Records directly, one row per record.
        doc.Blocks.Add(MakeKisboResultTable());

        doc.Blocks.Add(new Paragraph(new Run("Fix番号：同一の場合Fix解の途切れがないことを示す。\u3000No：観測順"))
        { FontSize = 9, Foreground = Brushes.Black, Margin = new Thickness(0, 2, 0, 0) });

        return doc;
    }

    // ─────────────────────────────────────────
    //  観測記簿ヘルパー
    // ─────────────────────────────────────────
    private static Table MakeKisboInfoTable(ProjectInfo? p)
    {
        // Column widths 130 + 510 give the shared report width of 640.
        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 2) };
        tbl.Columns.Add(new TableColumn { Width = new GridLength(130) });
        tbl.Columns.Add(new TableColumn { Width = new GridLength(510) });
        var g = new TableRowGroup();
        // The local function appends rows to g. Adding g to the table before the rows are filled
        // is fine, because the table holds a reference to the same row group.
        void AddRow(string label, string val) {
            var tr = new TableRow();
            tr.Cells.Add(KisboLabelCell(label));
            tr.Cells.Add(KisboValueCell(val));
            g.Rows.Add(tr);
        }
        tbl.RowGroups.Add(g);
        AddRow("解析ソフトウェア", p?.AnalysisSoftware ?? "");
        AddRow("使用した軌道情報", p?.OrbitInfo        ?? "");
        AddRow("使用した楕円体",   p?.Ellipsoid       ?? "");
        AddRow("使用した周波数",   p?.Frequency       ?? "");
        AddRow("基線解析モード",   p?.AnalysisMode    ?? "");
        return tbl;
    }

    /// <summary>
    /// Builds one framed box from a one-column table. The header cell has top and side borders and
    /// the cell below has side and bottom borders, so together they form a single outline.
    /// </summary>
    private static Block MakeKisboFixedStationBlock(ProjectInfo? p)
    {
        var outer = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        outer.Columns.Add(new TableColumn { Width = new GridLength(640) });
        var g = new TableRowGroup();
        outer.RowGroups.Add(g);

        // With a null project the label still prints, followed by empty number and name.
        string pointLabel = $"固定観測点　番号 名称：{p?.FixedPointNo}　{p?.FixedPointName}";
        var headerRow = new TableRow();
        headerRow.Cells.Add(new TableCell(new Paragraph(new Run(pointLabel))
            { Foreground = Brushes.Black }) {
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(210, 218, 232)),
            BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0.8, 0.8, 0.8, 0),
            Padding = new Thickness(6, 3, 6, 3)
        });
        g.Rows.Add(headerRow);

        // A nested four-column table (90 + 140 + 90 + 140 = 460) inside the 640-wide outer cell.
        var coordTbl = new Table { CellSpacing = 0 };
        coordTbl.Columns.Add(new TableColumn { Width = new GridLength(90)  });
        coordTbl.Columns.Add(new TableColumn { Width = new GridLength(140) });
        coordTbl.Columns.Add(new TableColumn { Width = new GridLength(90)  });
        coordTbl.Columns.Add(new TableColumn { Width = new GridLength(140) });
        var cg = new TableRowGroup();
        coordTbl.RowGroups.Add(cg);

        // " m" is appended only to non-empty values, so "24600.523" gives "24600.523 m". The
        // values are project strings printed as given, with no rounding.
        void CoordRow(string lbl1, string val1, string lbl2, string val2) {
            var tr = new TableRow();
            tr.Cells.Add(KisboLabelCell(lbl1));
            tr.Cells.Add(KisboValueCell(val1 != "" ? val1 + " m" : ""));
            tr.Cells.Add(KisboLabelCell(lbl2));
            tr.Cells.Add(KisboValueCell(val2 != "" ? val2 + " m" : ""));
            cg.Rows.Add(tr);
        }
        CoordRow("X 座 標", p?.FixedCoordX ?? "", "楕円体高", p?.FixedEllipsoidH ?? "");
        CoordRow("Y 座 標", p?.FixedCoordY ?? "", "ジオイド高", p?.FixedGeoidH ?? "");
        // The height row has no right-hand item, so both of its right cells are blank.
        CoordRow("標\u3000 高", p?.FixedHeight ?? "", "", "");

        // Zero padding lets the nested table's own cell borders sit against the outer frame.
        var coordCell = new TableCell(coordTbl) {
            BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0.8, 0, 0.8, 0.8),
            Padding = new Thickness(0)
        };
        var coordRow = new TableRow(); coordRow.Cells.Add(coordCell);
        g.Rows.Add(coordRow);

        return outer;
    }

    private Table MakeKisboResultTable()
    {
        // The seven column widths add up to 640.
        var tbl = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        tbl.Columns.Add(new TableColumn { Width = new GridLength(62)  }); // 観測点番号・名称
        tbl.Columns.Add(new TableColumn { Width = new GridLength(40)  }); // 解の種類 (Fix/Float)
        tbl.Columns.Add(new TableColumn { Width = new GridLength(120) }); // 基線ベクトル成分
        tbl.Columns.Add(new TableColumn { Width = new GridLength(120) }); // 平面直角座標値
        tbl.Columns.Add(new TableColumn { Width = new GridLength(130) }); // 高さ
        tbl.Columns.Add(new TableColumn { Width = new GridLength(80)  }); // σ
        tbl.Columns.Add(new TableColumn { Width = new GridLength(88)  }); // 備考

        var g = new TableRowGroup();
        tbl.RowGroups.Add(g);

        var hRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(225,231,240)) };
        hRow.Cells.Add(CreateMultilineBodyCell("観測点\n番 号\n名 称",              isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("解の\n種類",                         isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("基線ベクトル成分\n(m)\n固定点からの距離(m)", isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("平面直角座標値\n(m)",               isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("高\u3000さ\n(m)",                   isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("σ\n(m)",                             isHeader: true));
        hRow.Cells.Add(CreateMultilineBodyCell("備\u3000考\n(Fix番号:No)",           isHeader: true));
        g.Rows.Add(hRow);

        // 1-based order, used as the Fix number fallback in the remarks column.
        int rowNo = 1;
        foreach (var r in Records)
        {
            // A null sigma prints as the label alone, for example "σHorz= ".
            string sigHoriz = $"σHorz= {F4(r.SigmaHorz)}\n";
            string sigVert  = $"σVert= {F4(r.SigmaVert)}";

            // A null component leaves its line with only the label, so the cell keeps its
            // four-line shape.
            string deltaStr = $"ΔX= {F3(r.DeltaX)}\n" +
                              $"ΔY= {F3(r.DeltaY)}\n" +
                              $"ΔZ= {F3(r.DeltaZ)}\n" +
                              $"S=  {F3(r.DistS)}";

            string planeStr = $"X= {F3(r.PlaneX)}\n" +
                              $"Y= {F3(r.PlaneY)}";

            // 標高が無い場合は 楕円体高 − ジオイド高 で算出
            string heightStr;
            // With all three heights present, the stored altitude is shown. With ellipsoid and
            // geoid heights but no altitude, the altitude is computed: 634.906 − 42.254 = 592.652.
            // Otherwise the present values are shown and the missing ones are blank.
            if (r.EllipsoidH.HasValue && r.GeoidH.HasValue && r.Altitude.HasValue)
                heightStr = $"楕円体高= {F3(r.EllipsoidH)}\n" +
                            $"ジオイド高= {F3(r.GeoidH)}\n" +
                            $"標\u3000高= {F3(r.Altitude)}";
            else if (r.EllipsoidH.HasValue && r.GeoidH.HasValue)
            {
                double computedH = r.EllipsoidH.Value - r.GeoidH.Value;
                heightStr = $"楕円体高= {F3(r.EllipsoidH)}\n" +
                            $"ジオイド高= {F3(r.GeoidH)}\n" +
                            $"標\u3000高= {computedH.ToString("F3")}";
            }
            else
                heightStr = $"楕円体高= {F3(r.EllipsoidH)}\n" +
                            $"ジオイド高= {F3(r.GeoidH)}\n" +
                            $"標\u3000高= {F3(r.Altitude)}";

            string sigmaStr = $"{sigHoriz}{sigVert}";

            // A blank FixNo on row 2 gives "(2)".
            string fixNoStr  = string.IsNullOrEmpty(r.FixNo) ? $"({rowNo})" : $"({r.FixNo})";
            // The newline is added only when a memo exists. Memo "" with FixNo "31061:1" gives
            // just "(31061:1)".
            string memoStr   = (r.Memo ?? "") + (string.IsNullOrEmpty(r.Memo) ? "" : "\n") + fixNoStr;

            var row = new TableRow();
            row.Cells.Add(CreateMultilineBodyCell(r.PointNo + "\n" + r.PointName));
            row.Cells.Add(CreateMultilineBodyCell(r.SolutionType ?? "")); // Fix / Float
            row.Cells.Add(CreateMultilineBodyCell(deltaStr));
            row.Cells.Add(CreateMultilineBodyCell(planeStr));
            row.Cells.Add(CreateMultilineBodyCell(heightStr));
            row.Cells.Add(CreateMultilineBodyCell(sigmaStr));
            row.Cells.Add(CreateMultilineBodyCell(memoStr));
            g.Rows.Add(row);
            rowNo++;
        }

        // 空白行（合計6行に統一）
        { int filler = Math.Max(0, 6 - Records.Count);
          // Pads the table to 6 rows: 2 records add 4 blank rows, and 6 or more records add none.
          for (int i = 0; i < filler; i++)
          {
            var emptyRow = new TableRow();
            // Seven cells, one for each column of the results table.
            for (int i2 = 0; i2 < 7; i2++) emptyRow.Cells.Add(CreateMultilineBodyCell("\u00A0"));
            g.Rows.Add(emptyRow);
          }
        }

        return tbl;
    }

    /// <summary>
    /// Shaded, semi-bold label cell shared by the analysis-condition and coordinate tables.
    /// </summary>
    private static TableCell KisboLabelCell(string text)
    {
        var para = new Paragraph(new Run(text)) { Foreground = Brushes.Black, Margin = new Thickness(0) };
        return new TableCell(para) {
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(240,243,248)),
            BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0.6),
            Padding = new Thickness(5, 2, 5, 2)
        };
    }

    /// <summary>
    /// Plain bordered value cell. A null text renders as an empty run.
    /// </summary>
    private static TableCell KisboValueCell(string text)
    {
        var para = new Paragraph(new Run(text ?? "")) { Foreground = Brushes.Black, Margin = new Thickness(0) };
        return new TableCell(para) {
            BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(0.6),
            Padding = new Thickness(5, 2, 5, 2)
        };
    }
    /// <summary>
    /// ToString uses the current culture, so the decimal separator follows the system setting. Null
    /// gives "".
    /// </summary>
    private static string F3(double? v) => v.HasValue ? v.Value.ToString("F3") : "";   // 帳票は小数3桁
    private static string F4(double? v) => v.HasValue ? v.Value.ToString("F4") : "";   // σ(Sigma詳細)は小数4桁

    // ─────────────────────────────────────────
    //  帳票ヘルパー
    // ─────────────────────────────────────────
    private static Paragraph MakeSimpleLabelPara(string label, string value)
    {
        // 観測手簿・Kisbo共通の項目行フォーマット（ラベル10字左揃え＋全角スペース＋値）
        var p = new Paragraph();
        // A 1-pt top and bottom margin keeps the label lines tight.
        p.Foreground = Brushes.Black;
        p.Margin = new Thickness(0, 1, 0, 1);
        // {label,-10} pads with spaces to 10 characters, not to display width. "観測 日" has 4
        // characters and gets 6 spaces.
        p.Inlines.Add(new Run($"{label,-10}：\u3000{value}"));
        return p;
    }

    /// <summary>
    /// colSpan defaults to 1, and both call sites pass 1.
    /// </summary>
    private static TableCell MakeSectionHeaderCell(string text, int colSpan = 1)
    {
        // Bold, shaded cell with a uniform 0.8 border, used for the two station headings.
        var cell = new TableCell(new Paragraph(new Run(text)) { Foreground = Brushes.Black })
        {
            ColumnSpan = colSpan,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(210, 218, 232)),
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(0.8),
            Padding = new Thickness(6, 3, 6, 3)
        };
        return cell;
    }

    private static TableRow MakeStationRow(string labelL, string valueL, string labelR, string valueR)
    {
        // 左セルと右セルは同じ境界線で囲む（区切り線は囲みに統合）
        var row = new TableRow();
        var paraL = new Paragraph { Foreground = Brushes.Black, Margin = new Thickness(0) };
        // The label is padded to 8 characters and drawn in grey, and the value follows in black.
        paraL.Inlines.Add(new Run($"  {labelL,-8}：\u3000") { Foreground = new SolidColorBrush(Color.FromRgb(80,80,80)) });
        paraL.Inlines.Add(new Run(valueL));
        // 左右セル共通の囲み線（右辺は細線で区切る）
        row.Cells.Add(new TableCell(paraL) {
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(0.6, 0, 0.3, 0.6),
            Padding = new Thickness(4, 2, 4, 2)
        });
        // Each cell has no top border; the row or heading above supplies that line.
        var paraR = new Paragraph { Foreground = Brushes.Black, Margin = new Thickness(0) };
        paraR.Inlines.Add(new Run($"  {labelR,-8}：\u3000") { Foreground = new SolidColorBrush(Color.FromRgb(80,80,80)) });
        paraR.Inlines.Add(new Run(valueR));
        // The facing edges are 0.3 each, so the divider between the two cells comes out about as
        // thick as the 0.6 outer edges.
        row.Cells.Add(new TableCell(paraR) {
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(0.3, 0, 0.6, 0.6),
            Padding = new Thickness(4, 2, 4, 2)
        });
        return row;
    }

    /// <summary>
    /// Splits the text on '\n' into runs separated by LineBreak elements: "A\nB" becomes Run A,
    /// LineBreak, Run B. Null gives one empty run, and headers are shaded, semi-bold and centred.
    /// </summary>
    private static TableCell CreateMultilineBodyCell(string text, bool isHeader = false, int rowSpan = 1)
    {
        var para = new Paragraph { Foreground = Brushes.Black, Margin = new Thickness(0), LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        var lines = (text ?? "").Split('\n');
        bool first = true;
        foreach (var line in lines)
        {
            // A break goes before every line except the first, so there is no trailing empty line.
            if (!first) para.Inlines.Add(new LineBreak());
            para.Inlines.Add(new Run(line));
            first = false;
        }
        var cell = new TableCell(para)
        {
            RowSpan = rowSpan,
            FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
            Background = isHeader ? new SolidColorBrush(Color.FromRgb(225, 231, 240)) : null,
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(0.6),
            Padding = new Thickness(4, 3, 4, 3),
            TextAlignment = isHeader ? TextAlignment.Center : TextAlignment.Left
        };
        return cell;
    }

    /// <summary>
    /// Bold, shaded cell with a grey 0.8 border and 6 of padding.
    /// </summary>
    private TableCell CreateInfoHeaderCell(string text)
    {
        var cell = new TableCell(new Paragraph(new Run(text)) { Foreground = Brushes.Black })
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.8),
            Padding = new Thickness(6),
            Background = new SolidColorBrush(Color.FromRgb(225, 231, 240)),
            FontWeight = FontWeights.Bold
        };

        return cell;
    }

    /// <summary>
    /// Bordered cell matching CreateInfoHeaderCell, without shading. A null text renders empty.
    /// </summary>
    private TableCell CreateInfoValueCell(string text)
    {
        var cell = new TableCell(new Paragraph(new Run(text ?? "")) { Foreground = Brushes.Black })
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.8),
            Padding = new Thickness(6)
        };

        return cell;
    }

    /// <summary>
    /// Single-line cell; isHeader adds bold text and the header shade.
    /// </summary>
    private TableCell CreateBodyCell(string text, bool isHeader = false)
    {
        var cell = new TableCell(new Paragraph(new Run(text ?? "")) { Foreground = Brushes.Black })
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.6),
            Padding = new Thickness(5),
            FontWeight = isHeader ? FontWeights.Bold : FontWeights.Normal,
            Background = isHeader ? new SolidColorBrush(Color.FromRgb(225, 231, 240)) : null
        };

        return cell;
    }

    // ────────────────────────────────────────────
    //  ユーティリティ／データ取込
    // ────────────────────────────────────────────
    private string CalculateDuration(string start, string end)
    {
        // Both times are parsed with TimeSpan.TryParse. When the end is earlier than the start,
        // the end is moved to the next day: 23:50:00 to 00:10:00 gives "00:20:00". If either time
        // fails to parse, the result is "".
        if (TimeSpan.TryParse(start, out var s) && TimeSpan.TryParse(end, out var e))
        {
            if (e < s)
                e = e.Add(TimeSpan.FromDays(1));

            return (e - s).ToString(@"hh\:mm\:ss");
        }

        return "";
    }

    private ObservationRecord TryCreateRecord(string[] fields)
    {
        // At least five fields are needed; the sixth, the memo, is optional.
        if (fields.Length < 5)
            return null;

        // Column order: 0 point name, 1 start time, 2 end time, 3 antenna height, 4 satellite
        // total, 5 memo. PointNo is left unset and Weather is empty.
        return new ObservationRecord
        {
            PointName = fields.ElementAtOrDefault(0)?.Trim(),
            StartTime = fields.ElementAtOrDefault(1)?.Trim(),
            EndTime = fields.ElementAtOrDefault(2)?.Trim(),
            AntennaHeight = TryParseNullableDouble(fields.ElementAtOrDefault(3)),
            SatCount = TryParseNullableInt(fields.ElementAtOrDefault(4)),
            Weather = "",
            Memo = fields.ElementAtOrDefault(5)?.Trim() ?? ""
        };
    }

    private bool IsHeaderRow(string[] fields)
    {
        // Joins all fields and lower-cases them, then matches substrings anywhere in the row. A
        // row counts as a header when any field contains one of these words.
        var joined = string.Join(",", fields).ToLowerInvariant();

        return joined.Contains("点名")
            || joined.Contains("観測開始")
            || joined.Contains("観測終了")
            || joined.Contains("antenna")
            || joined.Contains("memo")
            || joined.Contains("sat");
    }

    private string[] ReadAllLinesSafe(string path)
    {
        try
        {
            // If the file is not valid UTF-8, the read throws and the file is read again as Shift_JIS.
            return File.ReadAllLines(path, new UTF8Encoding(false, true));
        }
        catch
        {
            // On .NET, code page 932 (Shift_JIS) can only be obtained after the code-pages
            // provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return File.ReadAllLines(path, Encoding.GetEncoding(932));
        }
    }

    /// <summary>
    /// The delimiter is chosen per line: tab if the line contains one, otherwise comma. Quotes
    /// switch quoted mode, and a doubled quote inside quotes becomes one literal quote, so
    /// a,"b,c","""" splits into a / b,c / ".
    /// </summary>
    private string[] ParseDelimitedLine(string line)
    {
        char delimiter = line.Contains('\t') ? '\t' : ',';
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // The doubled quote is consumed as a pair by skipping the second character, so it
                // does not end quoted mode.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == delimiter && !inQuotes)
            {
                // Delimiters inside quotes are kept as text. Each finished field is trimmed.
                result.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so "a,b," gives three fields with an empty last
        // one.
        result.Add(current.ToString().Trim());
        return result.ToArray();
    }

    /// <summary>
    /// Invariant culture is tried first, so "1.5" always parses. Current culture is tried next, so
    /// "1,5" parses on a system that uses a comma for decimals. Blank or unparsable text gives
    /// null.
    /// </summary>
    private double? TryParseNullableDouble(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            return d;

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
            return d;

        return null;
    }

    private int? TryParseNullableInt(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Parses with the current culture and default integer style, so "7.0" gives null.
        if (int.TryParse(value, out int i))
            return i;

        return null;
    }

    private void SetStatus(string message)
    {
        // Does nothing while the status element is absent. Every message gets the fixed prefix.
        if (StatusText != null)
            StatusText.Text = "NormeTro Logos - " + message;
    }

    // ── INotifyPropertyChanged ──────────────────────────────
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The notification that tells bindings Project was replaced; the Project setter raises it.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
