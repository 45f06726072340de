/*
 * Collects the paths and options for converting a Revit model to an older release, checks them,
 * and runs a Pipeline while progress and log lines flow back to the UI thread. On load,
 * RevitLocator supplies the installed Revit versions. The target list keeps those that have a
 * worker module and are older than the year read from the source file. Text-change handlers keep
 * the data folder and output name derived from the source path until the user chooses an output
 * file. After a run, a report is written beside the result or into the data folder, and the
 * buttons that open it are enabled. A dialog built in code activates a license against this
 * machine's code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using RevitDowngrader.App.Services;
using RevitDowngrader.Shared;

namespace RevitDowngrader.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled once at load and filtered later by HasWorker and Year, both for the target list
        /// and for choosing the Revit that exports.
        /// </summary>
        private List<RevitInstall> _installs = new List<RevitInstall>();
        /// <summary>
        /// Year read from the selected .rvt. Zero means no readable .rvt is selected: FillTargets
        /// then skips its year filter and BuildOptions refuses to export.
        /// </summary>
        private int _sourceYear;
        /// <summary>
        /// Replaced on each run. OnCancel cancels the latest one and does nothing while it is still
        /// null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Where the last report was written, or null if writing failed, which keeps the
        /// open-report button disabled.
        /// </summary>
        private string _reportPath;
        /// <summary>
        /// The data folder for export-only runs, otherwise the folder of the output file.
        /// </summary>
        private string _resultFolder;
        /// <summary>
        /// Once set, UpdateOutputName stops overwriting the output box. It is reset only when a new
        /// source is picked through the browse dialog.
        /// </summary>
        private bool _outputTouched;

        public MainWindow()
        {
            InitializeComponent();
            // Init is deferred to Loaded so the install search and the first log lines run once
            // the window is up.
            Loaded += (s, e) => Init();
        }

        private void Init()
        {
            _installs = RevitLocator.Find();
            var workersYears = RevitLocator.SupportedYears();
            Log("Найдены версии Revit: " + (_installs.Count == 0 ? "нет" : string.Join(", ", _installs.Select(i => i.Year))));
            Log("Служебные модули есть для: " + (workersYears.Count == 0 ? "нет (папка Workers пуста)" : string.Join(", ", workersYears)));
            UpdateMode();
            UpdateLicense();
            // The focus test tells typing apart from text set by code, so names assigned by
            // UpdateOutputName never mark the output as touched.
            TbOutput.TextChanged += (s, e) => { if (TbOutput.IsKeyboardFocusWithin) _outputTouched = true; };
        }

        // ------------------------------------------------------------------ лицензия

        private void UpdateLicense()
        {
            // The label is green for a valid license and amber otherwise, and the button caption
            // switches between managing and activating.
            var lic = Licensing.Current();
            TxtLicense.Text = lic.Describe();
            TxtLicense.Foreground = lic.Valid
                ? new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32))
                : new SolidColorBrush(Color.FromRgb(0x8A, 0x5A, 0x00));
            BtnLicense.Content = lic.Valid ? "Лицензия…" : "Активировать…";
        }

        /// <summary>
        /// Builds the activation dialog in code: the machine code with a copy button, a key box, a
        /// status line and the two buttons. A key is saved only after it parses as valid.
        /// </summary>
        private void OnLicense(object sender, RoutedEventArgs e)
        {
            var code = Licensing.MachineCode();

            var win = new Window
            {
                Title = "Активация RevitDowngrader",
                Width = 560,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                FontFamily = FontFamily,
                FontSize = 13
            };

            var pnl = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };

            pnl.Children.Add(new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Text = "1. Отправьте код этого компьютера в ООО «Пример» (license@vendor.example).\n" +
                       "2. Вставьте полученный ключ ниже и нажмите «Активировать»."
            });

            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var btnCopy = new System.Windows.Controls.Button
            {
                Content = "Копировать", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0)
            };
            System.Windows.Controls.DockPanel.SetDock(btnCopy, System.Windows.Controls.Dock.Right);
            var tbCode = new System.Windows.Controls.TextBox
            {
                Text = code, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 15,
                Padding = new Thickness(6, 4, 6, 4)
            };
            // Copies the captured machine code rather than the text box contents. The caption
            // change is the only feedback.
            btnCopy.Click += (s2, e2) => { Clipboard.SetText(code); btnCopy.Content = "Скопировано"; };
            row.Children.Add(btnCopy);
            row.Children.Add(tbCode);

            pnl.Children.Add(new System.Windows.Controls.TextBlock { Text = "Код компьютера:", Foreground = Brushes.DimGray });
            pnl.Children.Add(row);

            pnl.Children.Add(new System.Windows.Controls.TextBlock { Text = "Ключ лицензии:", Foreground = Brushes.DimGray });
            var tbKey = new System.Windows.Controls.TextBox
            {
                Height = 90, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                FontFamily = new FontFamily("Consolas"), FontSize = 11
            };
            // Prefills the box with the stored license text, so a previously saved key can be
            // checked again or replaced.
            if (File.Exists(Licensing.LicensePath)) tbKey.Text = File.ReadAllText(Licensing.LicensePath);
            pnl.Children.Add(tbKey);

            // Starts with the current license description and is overwritten by the outcome of
            // each activation attempt.
            var status = new System.Windows.Controls.TextBlock { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap, Text = Licensing.Current().Describe() };
            pnl.Children.Add(status);

            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnOk = new System.Windows.Controls.Button { Content = "Активировать", Padding = new Thickness(14, 4, 14, 4), IsDefault = true };
            var btnClose = new System.Windows.Controls.Button { Content = "Закрыть", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };

            btnOk.Click += (s2, e2) =>
            {
                // The pasted key is checked with the RSA public key given in XML form together
                // with this machine's code. The result carries Valid, an Error text and a
                // description.
                var lic = Licensing.Parse(tbKey.Text, "<RSAKeyValue><Modulus>15rvYFRhpQUvkRfkGWRbSUkETi4Jq77doAapNzIlqhebozQ8HypwCcZoeDpOwGGBkx2oCgUXCGf8De1Q3zJx7rVmtswTaJf79nO1yS7wbmIcd+Xw8UVTFZOig+SHKKpMELrW6MGvKcQIWPH7XHi/K0VxF8vDRKp5vQxXmb7mu1G9IFN+/YGspWGIt/djN/N107japolsRkX6Wg0LeitfBU5gHQCiRF6GFjG0Nq5Jq/ZLA5ymFWMuQTlpHcqzdOAZSZ8073d/uF+11OcnZz1c0VWLhbr2idu4abqfTvhUqNSml2PJ7gPZ7HfLZh4EN9tqM9/0x+gWaxmhzbFzVyolLQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", code);
                if (!lic.Valid)
                {
                    status.Text = "Ключ не подходит: " + lic.Error;
                    return;
                }
                // The key is written only after a successful parse, so a rejected key never
                // replaces the stored one.
                Licensing.Save(tbKey.Text);
                status.Text = lic.Describe();
                // Refreshes the main window's label and button while the dialog stays open.
                UpdateLicense();
                Log("Активирована " + lic.Describe());
            };

            buttons.Children.Add(btnOk);
            buttons.Children.Add(btnClose);
            pnl.Children.Add(buttons);

            win.Content = pnl;
            // Modal: the main window is blocked until the dialog is closed.
            win.ShowDialog();
        }

        // ------------------------------------------------------------------ режимы и пути

        private RunMode Mode => ModeExport.IsChecked == true ? RunMode.ExportOnly :
            ModeImport.IsChecked == true ? RunMode.ImportOnly : RunMode.Full;

        private void OnModeChanged(object sender, RoutedEventArgs e) => UpdateMode();

        private void UpdateMode()
        {
            // Radio button events can fire while the XAML is still loading; the null check skips
            // them until the controls exist.
            if (TbSource == null) return;
            var m = Mode;
            // Import-only builds from the data folder, so the source is unused. Export-only
            // produces no model, so the target and output are unused.
            TbSource.IsEnabled = m != RunMode.ImportOnly;
            CbTarget.IsEnabled = m != RunMode.ExportOnly;
            TbOutput.IsEnabled = m != RunMode.ExportOnly;
            BtnRun.Content = m == RunMode.ExportOnly ? "Выгрузить" : m == RunMode.ImportOnly ? "Собрать модель" : "Понизить версию";
            // The target list depends on the mode, because import-only lists every year.
            FillTargets();
        }

        private void OnSourceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The year is cleared first, so any path that is not a readable .rvt leaves it at
            // zero.
            _sourceYear = 0;
            var path = TbSource.Text.Trim('"', ' ');
            if (File.Exists(path) && path.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A null result means the version could not be found. An exception shows its
                    // message instead. In both cases the year stays zero.
                    var info = RvtFileInfo.Read(path);
                    if (info != null)
                    {
                        _sourceYear = info.Year;
                        TxtSourceInfo.Text = $"Сохранена в Revit {info.Year}" +
                                             (info.Workshared ? " · совместная работа (будет отсоединена)" : "");
                    }
                    else TxtSourceInfo.Text = "Не удалось определить версию файла";
                }
                catch (Exception ex)
                {
                    TxtSourceInfo.Text = "Файл не читается: " + ex.Message;
                }

                // пути по умолчанию от имени файла
                var dir = Path.GetDirectoryName(path);
                var baseName = Path.GetFileNameWithoutExtension(path);
                // Example: C:\p\House.rvt gives C:\p\House_rdg. The folder is refilled while it is
                // blank or the output has not been touched.
                if (string.IsNullOrWhiteSpace(TbData.Text) || !_outputTouched)
                    TbData.Text = Path.Combine(dir, baseName + "_rdg");
            }
            else TxtSourceInfo.Text = "";

            // Refilled because the year filter may have changed with the source.
            FillTargets();
        }

        /// <summary>
        /// Keeps installs with a worker. Outside import-only, with a known source year, only
        /// strictly older years are kept. Example: source 2024 with 2022, 2023 and 2024 installed
        /// lists 2023 then 2022. The previously selected year stays selected if still listed,
        /// otherwise the newest is chosen.
        /// </summary>
        private void FillTargets()
        {
            var prev = (CbTarget.SelectedItem as RevitInstall)?.Year;
            var list = _installs
                .Where(i => i.HasWorker && (Mode == RunMode.ImportOnly || _sourceYear == 0 || i.Year < _sourceYear))
                .OrderByDescending(i => i.Year).ToList();
            CbTarget.ItemsSource = list;
            CbTarget.SelectedItem = list.FirstOrDefault(i => i.Year == prev) ?? list.FirstOrDefault();
            UpdateOutputName();
        }

        private void OnTargetChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateOutputName();

        /// <summary>
        /// Example: House.rvt with target 2022 gives House_R2022.rvt beside the source. In
        /// import-only with no source file, the name becomes model_R2022.rvt in the data folder.
        /// Nothing changes once the output was touched or no target is selected.
        /// </summary>
        private void UpdateOutputName()
        {
            if (_outputTouched || TbOutput == null) return;
            var path = TbSource.Text.Trim('"', ' ');
            var target = CbTarget.SelectedItem as RevitInstall;
            if (target == null) return;
            if (File.Exists(path))
                TbOutput.Text = Path.Combine(Path.GetDirectoryName(path),
                    $"{Path.GetFileNameWithoutExtension(path)}_R{target.Year}.rvt");
            else if (Mode == RunMode.ImportOnly && Directory.Exists(TbData.Text))
                TbOutput.Text = Path.Combine(TbData.Text, $"model_R{target.Year}.rvt");
        }

        private void OnBrowseSource(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Модель Revit (*.rvt)|*.rvt", Title = "Исходная модель" };
            if (dlg.ShowDialog(this) == true)
            {
                // Cleared before the text is set, so the new source gets freshly derived data and
                // output names.
                _outputTouched = false;
                TbSource.Text = dlg.FileName;
            }
        }

        private void OnBrowseOutput(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Модель Revit (*.rvt)|*.rvt", FileName = Path.GetFileName(TbOutput.Text)
            };
            if (dlg.ShowDialog(this) == true)
            {
                TbOutput.Text = dlg.FileName;
                // A file chosen here is treated as a user choice and is no longer renamed
                // automatically.
                _outputTouched = true;
            }
        }

        private void OnBrowseData(object sender, RoutedEventArgs e) => PickFolder(TbData, "Папка промежуточных данных");
        private void OnBrowseLibrary(object sender, RoutedEventArgs e) => PickFolder(TbLibrary, "Библиотека семейств целевой версии");

        private void OnBrowseTemplate(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Шаблон проекта (*.rte)|*.rte" };
            if (dlg.ShowDialog(this) == true) TbTemplate.Text = dlg.FileName;
        }

        private void OnBrowseMapping(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Сопоставление (*.json)|*.json" };
            if (dlg.ShowDialog(this) == true) TbMapping.Text = dlg.FileName;
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog, starting at the box's folder when that folder
        /// exists. The box changes only on OK.
        /// </summary>
        private void PickFolder(System.Windows.Controls.TextBox tb, string title)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title, ShowNewFolderButton = true
            })
            {
                if (Directory.Exists(tb.Text)) dlg.SelectedPath = tb.Text;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) tb.Text = dlg.SelectedPath;
            }
        }

        private void OnCreateMappingSample(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Сопоставление (*.json)|*.json",
                FileName = "сопоставление_семейств.json"
            };
            if (dlg.ShowDialog(this) != true) return;
            // Two example entries, one with a wildcard source type and one with explicit types.
            // Their meaning is logged after saving.
            var sample = new List<FamilyMapEntry>
            {
                new FamilyMapEntry
                {
                    SourceFamily = "Дверь_Однопольная_Пример", SourceType = "*",
                    TargetFamily = "М_Дверь_Однопольная", TargetType = ""
                },
                new FamilyMapEntry
                {
                    SourceFamily = "Окно_ПВХ", SourceType = "1500x1500",
                    TargetFamily = "М_Окно_Одностворчатое", TargetType = "1500 x 1500 мм"
                }
            };
            Json.Save(dlg.FileName, sample);
            TbMapping.Text = dlg.FileName;
            Log("Образец сопоставления сохранён: " + dlg.FileName);
            Log("  SourceType \"*\" — любой типоразмер; пустой TargetType — типоразмер с тем же именем или первый в семействе.");
        }

        // ------------------------------------------------------------------ запуск

        private RunOptions BuildOptions(out string error)
        {
            // Checks stop at the first failure and return null with a message. The order is: data
            // folder, then source checks unless import-only, then target and output checks unless
            // export-only.
            error = null;
            var o = new RunOptions
            {
                Mode = Mode,
                SourcePath = TbSource.Text.Trim('"', ' '),
                OutputPath = TbOutput.Text.Trim('"', ' '),
                DataDir = TbData.Text.Trim('"', ' '),
                TargetRevit = CbTarget.SelectedItem as RevitInstall,
                TemplatePath = NullIfEmpty(TbTemplate.Text),
                FamilyLibrary = NullIfEmpty(TbLibrary.Text),
                MappingPath = NullIfEmpty(TbMapping.Text),
                UseDirectShape = CbDirectShape.IsChecked == true
            };
            if (string.IsNullOrWhiteSpace(o.DataDir)) { error = "Укажите папку данных."; return null; }

            if (o.Mode != RunMode.ImportOnly)
            {
                if (!File.Exists(o.SourcePath)) { error = "Выберите исходный файл .rvt."; return null; }
                if (_sourceYear == 0) { error = "Не удалось определить версию исходного файла."; return null; }
                // The exporter is the oldest installed Revit with a worker whose year is at least
                // the source year. Example: source 2022 with 2023 and 2025 installed picks 2023.
                o.SourceRevit = _installs.Where(i => i.HasWorker && i.Year >= _sourceYear).OrderBy(i => i.Year).FirstOrDefault();
                if (o.SourceRevit == null)
                {
                    error = $"Для выгрузки нужен установленный Revit {_sourceYear} или новее (с модулем RevitDowngrader).";
                    return null;
                }
            }
            else if (!File.Exists(Path.Combine(o.DataDir, "model.json")))
            {
                // Import-only needs the model.json written by an earlier export into the data
                // folder.
                error = "В папке данных нет model.json — сначала выполните выгрузку.";
                return null;
            }

            if (o.Mode != RunMode.ExportOnly)
            {
                if (o.TargetRevit == null) { error = "Выберите целевую версию Revit."; return null; }
                if (string.IsNullOrWhiteSpace(o.OutputPath)) { error = "Укажите файл результата."; return null; }
                // An empty source is skipped because GetFullPath rejects empty strings. Comparing
                // full paths without case catches relative or differently cased spellings of the
                // same file.
                if (o.SourcePath != "" && string.Equals(Path.GetFullPath(o.OutputPath), Path.GetFullPath(o.SourcePath), StringComparison.OrdinalIgnoreCase))
                { error = "Файл результата совпадает с исходным — выберите другое имя."; return null; }
            }
            return o;
        }

        /// <summary>
        /// Blank optional fields become null rather than empty strings, with quotes and spaces
        /// trimmed as for the main paths.
        /// </summary>
        private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim('"', ' ');

        /// <summary>
        /// Invalid options only show a warning. Otherwise cancellation and any exception become a
        /// failed JobResult, so a report is always built and the controls are always re-enabled.
        /// </summary>
        private async void OnRun(object sender, RoutedEventArgs e)
        {
            var opts = BuildOptions(out var err);
            if (opts == null) { MessageBox.Show(this, err, "RevitDowngrader", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            SetBusy(true);
            TbLog.Clear();
            _cts = new CancellationTokenSource();
            // The pipeline's callbacks may arrive off the UI thread, so each one goes through
            // Dispatcher.Invoke before touching controls.
            var pipeline = new Pipeline(
                (p, t) => Dispatcher.Invoke(() => { Progress.Value = p; TxtStatus.Text = t; }),
                line => Dispatcher.Invoke(() => Log(line)));

            JobResult result;
            try
            {
                result = await pipeline.RunAsync(opts, _cts.Token);
            }
            catch (OperationCanceledException) { result = new JobResult { Success = false, Error = "Отменено пользователем" }; }
            catch (Exception ex) { result = new JobResult { Success = false, Error = ex.Message }; }

            var report = Pipeline.BuildReport(opts, result);
            // Export-only runs and failures write to the data folder. A successful build writes
            // beside the output, for example House_R2022.rvt gives House_R2022_отчёт.txt.
            _reportPath = opts.Mode == RunMode.ExportOnly || !result.Success
                ? Path.Combine(opts.DataDir, "отчёт.txt")
                : Path.ChangeExtension(opts.OutputPath, null) + "_отчёт.txt";
            try
            {
                // The folder is created first. Any failure clears the report path, which disables
                // the open-report button.
                Directory.CreateDirectory(Path.GetDirectoryName(_reportPath));
                File.WriteAllText(_reportPath, report, Encoding.UTF8);
            }
            catch { _reportPath = null; }

            _resultFolder = opts.Mode == RunMode.ExportOnly ? opts.DataDir : Path.GetDirectoryName(opts.OutputPath);
            Log("");
            Log(report);
            // On failure the bar stays where the run stopped.
            Progress.Value = result.Success ? 100 : Progress.Value;
            TxtStatus.Text = result.Success ? "Готово" : "Ошибка: " + result.Error;
            SetBusy(false);
            UpdateLicense();
            BtnOpenReport.IsEnabled = _reportPath != null;
            // The folder button is enabled only if the folder actually exists, since a failed run
            // may never have created it.
            BtnOpenFolder.IsEnabled = Directory.Exists(_resultFolder);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Cancel only signals the token. OnRun finishes and reports the cancellation once the
            // pipeline stops.
            if (MessageBox.Show(this, "Остановить работу? Запущенный Revit будет закрыт без сохранения.",
                "RevitDowngrader", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _cts?.Cancel();
        }

        private void SetBusy(bool busy)
        {
            BtnRun.IsEnabled = !busy;
            BtnCancel.IsEnabled = busy;
            // Mode, Run and Cancel are toggled together, so only Cancel is usable while a job
            // runs.
            ModeFull.IsEnabled = ModeExport.IsEnabled = ModeImport.IsEnabled = !busy;
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            // The path is quoted so Explorer receives folders with spaces as a single argument.
            if (Directory.Exists(_resultFolder))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _resultFolder + "\"") { UseShellExecute = true });
        }

        private void OnOpenReport(object sender, RoutedEventArgs e)
        {
            // The shell opens the report with whatever program handles .txt files.
            if (File.Exists(_reportPath))
                Process.Start(new ProcessStartInfo(_reportPath) { UseShellExecute = true });
        }

        private void Log(string s)
        {
            // Scrolls after each line so the newest output stays visible during long runs.
            TbLog.AppendText(s + Environment.NewLine);
            TbLog.ScrollToEnd();
        }
    }
}
