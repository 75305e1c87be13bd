/*
 * Lists the open VSCode and Chrome windows reported by 監視.現状取得 as rows in a scrolling list,
 * refreshed every three seconds, with a usage panel from 使用量 above them. Per-window settings in 設定
 * (order, color, alias, parent, expanded), keyed by キー名, decide how rows are ordered and how
 * Chrome rows nest under a VSCode row. Drag-and-drop, the ＋－ button and the context menu change
 * those settings, save them through 保管 and call 更新 to redraw. Window bounds, topmost and text
 * scale are written through a 700 ms debounce timer and on closing, but only once
 * SourceInitialized has set 起動済.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Watchtower
{
    /// <summary>
    /// 開いている Claude Code（VSCode）の窓を一覧し、失念を防ぐ。
    /// </summary>

    public sealed class 監視塔窓 : Window
    {
        #region 色

        /// <summary>
        /// Shared brushes are parsed once from hex strings through 刷毛 and reused by every row.
        /// </summary>
        private static readonly Brush 地色 = 刷毛("#FF1B1B1F");
        private static readonly Brush 板色 = 刷毛("#FF26262C");
        private static readonly Brush 帯既定 = 刷毛("#FF3A3A42");
        private static readonly Brush 溝色 = 刷毛("#FF3A3A45");
        private static readonly Brush 主字 = 刷毛("#FFF0F0F4");
        private static readonly Brush 副字 = 刷毛("#FF9A9AA5");
        private static readonly Brush 薄字 = 刷毛("#FF75757F");
        private static readonly Brush 並字 = 刷毛("#FFBBBBC4");
        /// <summary>
        /// A null or empty string gives Transparent without calling the converter; any other string
        /// goes to BrushConverter, which throws on text it cannot parse.
        /// </summary>
        private static Brush 刷毛(string s)
        {
            return string.IsNullOrEmpty(s)
                ? Brushes.Transparent
                : (Brush)new BrushConverter().ConvertFromString(s);
        }

        // 見出し色の選択肢
        private static readonly (string 名, string 値)[] 色候補 =
        {
            ("01 稼働中・主力（青）", "#FF2E86D8"),
            ("02 稼働中・別案件（水色）", "#FF12A5B8"),
            ("03 検証・テスト（緑）", "#FF3EA653"),
            ("04 実験・試作（紫）", "#FF8B62C8"),
            ("05 要対応・詰まり（橙）", "#FFE07B39"),
            ("06 本番・触注意（赤）", "#FFD8464F"),
            ("07 資料・ツール（藍）", "#FF5B7A99"),
            ("08 完了・寝かせ（深緑）", "#FF4A8A72"),
            ("99 休眠・当面使わない（灰）", "#FF6A6A72"),
            ("（色なし）", "")
        };

        #endregion

        /// <summary>
        /// Reads 配置.倍率 on every use, so controls created after a scale change get the new size.
        /// </summary>
        private double 倍 => 配置.倍率;

        private readonly StackPanel 一覧 = new StackPanel();
        private readonly StackPanel 使用量欄;
        private readonly TextBlock 使用量見出し;
        private readonly TextBlock 要約;
        private readonly TextBlock 手引き;
        private readonly CheckBox 最前面;
        /// <summary>
        /// Row controls keyed by window handle text. Filled only when 更新 rebuilds the list, and
        /// looked up on every tick to update text and colors in place.
        /// </summary>
        private readonly Dictionary<string, 行部品> 行控え = new Dictionary<string, 行部品>();
        /// <summary>
        /// Pairs each remaining-time text with its usage entry, so 残り更新 can refresh the text
        /// without rebuilding the panel.
        /// </summary>
        private readonly List<(TextBlock 残り, 使用量項目 枠)> 使用量行 = new List<(TextBlock, 使用量項目)>();

        /// <summary>
        /// Keys starting with "Ch:" are treated as Chrome rows by the menu and drag logic; other
        /// keys are treated as VSCode rows.
        /// </summary>
        private Dictionary<string, 行設定> 設定 = 保管.行設定読込();
        private 配置設定 配置 = 保管.配置読込();
        private List<窓行> VS一覧 = new List<窓行>();

        /// <summary>
        /// 拍 drives the list refresh, 使用量拍 the usage reload, and 保存待ち the debounced layout save.
        /// </summary>
        private readonly DispatcherTimer 拍 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        private readonly DispatcherTimer 使用量拍 = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
        private readonly DispatcherTimer 保存待ち = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        /// <summary>
        /// Set to the right-clicked row's key when its menu opens; the color, alias and parent
        /// items act on this value rather than on the row that built them.
        /// </summary>
        private string 選択中;
        /// <summary>
        /// Layout signature from the last rebuild; compared in 更新 to decide whether rows must be
        /// recreated.
        /// </summary>
        private string 前回鍵 = "";
        /// <summary>
        /// Forces the next 更新 to recreate rows even if the signature is unchanged. Needed after a
        /// scale change because row sizes are fixed when the rows are created.
        /// </summary>
        private bool 再構築 = true;
        /// <summary>
        /// Stays false until SourceInitialized has finished, so size and position events raised
        /// during construction and initial placement do not save the layout.
        /// </summary>
        private bool 起動済;
        private Point 押下点;
        private Border 押下対象;

        /// <summary>
        /// Keeps the controls of one row, so 更新 can change their text and brushes without
        /// recreating them.
        /// </summary>
        private sealed class 行部品
        {
            public Border 枠;
            public Border 帯;
            public Button 開閉;
            public Ellipse ランプ;
            public TextBlock 名前;
            public TextBlock 副題;
            public TextBlock 状態;
            public TextBlock 時刻;
            public ContextMenu 品書き;
            public MenuItem 所属;
        }

        /// <summary>
        /// Builds the layout and wires handlers. The timers start only in SourceInitialized.
        /// </summary>
        public 監視塔窓()
        {
            Title = "Claude Code 監視塔";
            Background = 地色;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Size and topmost come from the saved layout here; the saved position is applied
            // later in 位置決め.
            Width = 配置.Width; Height = 配置.Height; Topmost = 配置.Topmost;

            要約 = new TextBlock { Foreground = 刷毛("#FF8A8A95"), Margin = new Thickness(0, 4, 0, 0) };
            使用量見出し = new TextBlock { Foreground = 並字, VerticalAlignment = VerticalAlignment.Center };
            使用量欄 = new StackPanel { Margin = new Thickness(0, 4, 0, 1) };
            手引き = new TextBlock
            {
                Foreground = 薄字,
                Margin = new Thickness(4, 6, 4, 0),
                TextWrapping = TextWrapping.Wrap
            };
            最前面 = new CheckBox
            {
                Content = "常に手前",
                Foreground = 並字,
                VerticalAlignment = VerticalAlignment.Center
            };
            // At this point 起動済 is still false, so even if the check fires a save request, 保存予約
            // ignores it.
            最前面.IsChecked = 配置.Topmost;
            最前面.Checked += (s, e) => { Topmost = true; 保存予約(); };
            最前面.Unchecked += (s, e) => { Topmost = false; 保存予約(); };
            LocationChanged += (s, e) => 保存予約();
            SizeChanged += (s, e) => 保存予約();
            PreviewKeyDown += 打鍵処理;
            PreviewMouseWheel += 車輪処理;
            // Closing writes the layout at once instead of waiting for the debounce.
            Closing += (s, e) => 配置書き出し();
            // The timer stops itself on its first tick, so a burst of moves leads to one write.
            保存待ち.Tick += (s, e) => { 保存待ち.Stop(); 配置書き出し(); };

            var 土台 = new DockPanel { Margin = new Thickness(6) };
            var 見出し = new Border
            {
                Background = 板色,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9, 6, 9, 6),
                Margin = new Thickness(0, 0, 0, 6)
            };
            var 見出し中身 = new StackPanel();
            var 行一 = new DockPanel();
            // The check box is docked right before 使用量見出し is added; as the last child, the heading
            // fills the rest of the line.
            DockPanel.SetDock(最前面, Dock.Right);
            行一.Children.Add(最前面);
            行一.Children.Add(使用量見出し);
            見出し中身.Children.Add(行一);
            見出し中身.Children.Add(使用量欄);
            見出し中身.Children.Add(要約);
            見出し.Child = 見出し中身;
            DockPanel.SetDock(見出し, Dock.Top);
            土台.Children.Add(見出し);
            手引き.Text = "ダブルクリック→切替 ／ ドラッグ→並べ替え・ぶら下げ ／ ＋−→Chrome開閉 ／ 右クリック→色・別名・所属 ／ Ctrl+ - 0→文字の大きさ";
            // 手引き is docked at the bottom before the ScrollViewer is added, so the ScrollViewer,
            // as last child, fills the space that remains.
            DockPanel.SetDock(手引き, Dock.Bottom);
            土台.Children.Add(手引き);
            土台.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = 一覧
            });
            Content = 土台;

            // Runs in this order: place the window, load usage, fetch when the stored value is
            // missing or 10 or more minutes old, apply the scale (which draws usage and runs the
            // first 更新), then mark startup done and start the timers. For example, a value fetched
            // 12 minutes ago triggers a fetch.
            SourceInitialized += (s, e) =>
            {
                位置決め();
                使用量.読込();
                if (!使用量.取得時刻.HasValue || (DateTime.Now - 使用量.取得時刻.Value).TotalMinutes >= 10)
                {
                    保管.記録("起動時: 値が古いので取得を試みる");
                    使用量.必要なら取得(true);
                }
                倍率反映();
                起動済 = true;
                拍.Start(); 使用量拍.Start();
            };
            拍.Tick += (s, e) =>
            {
                // Errors are logged instead of thrown, so one failing tick does not stop later
                // ticks.
                try
                {
                    使用量.必要なら取得(false);
                    if (使用量.再読込要求)
                    {
                        // The flag is cleared before reloading, so a new request raised during the
                        // reload is not lost.
                        使用量.再読込要求 = false;
                        使用量.読込();
                        使用量描画();
                    }
                    更新();
                }
                catch (Exception ex) { 保管.記録("更新で失敗: " + ex.Message); }
            };
            // The three-minute tick only reloads and redraws the usage panel; the window list is
            // left to 拍.
            使用量拍.Tick += (s, e) => { 使用量.読込(); 使用量描画(); };
            使用量見出し.Cursor = System.Windows.Input.Cursors.Hand;
            使用量見出し.ToolTip = "クリックで今すぐ取得（連打は60秒間隔で抑えます）";
            使用量見出し.MouseLeftButtonUp += (s, e) =>
            {
                保管.記録("使用量の手動取得を指示");
                使用量.必要なら取得(true);    // 間引きは内部で効く
            };
        }

        /// <summary>表示先へ小窓の位置を合わせる。外されていれば右上へ戻す。</summary>
        private void 位置決め()
        {
            // WorkArea is the primary screen's work area, while the test below uses the whole
            // virtual screen. A saved place on another screen is therefore kept, but the fallback
            // corner is always on the primary screen.
            var 域 = SystemParameters.WorkArea;
            // A NaN Left or Top means no saved position, and so does a saved place that no screen
            // shows now (a minimized window's -32000, or a screen since removed). The window then
            // goes to the top-right corner of the work area with a 12-unit inset. For example, with
            // a work area right edge of 1920 and a width of 400, Left is 1508.
            var 全画面 = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (double.IsNaN(配置.Left) || double.IsNaN(配置.Top)
                || !全画面.IntersectsWith(new Rect(配置.Left, 配置.Top, Width, Height)))
            {
                Left = 域.Right - Width - 12;
                Top = 域.Top + 12;
                return;
            }
            Left = 配置.Left;
            Top = 配置.Top;
        }

        #region 配置の保存

        private void 保存予約()
        {
            // Layout changes before startup finishes are ignored.
            if (!起動済) return;
            // Stopping before starting restarts the 700 ms wait, so the write happens only after
            // the window has been still for that long.
            保存待ち.Stop();
            保存待ち.Start();   // 最後に動かしてから少し経って書く
        }

        private void 配置書き出し()
        {
            // Before startup the window bounds are not yet the restored ones, so nothing is
            // written.
            if (!起動済) return;
            配置.Left = Left;
            配置.Top = Top;
            配置.Width = Width;
            配置.Height = Height;
            // Topmost is read from the check box, not from the window.
            配置.Topmost = 最前面.IsChecked == true;
            保管.配置保存(配置);
        }

        #endregion

        #region 文字の大きさ

        /// <summary>Ctrl＋＋／−／0、Ctrl＋車輪で大きさを変える。</summary>
        private void 打鍵処理(object s, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl is only tested as present, so other modifiers held with it still count. Plus
            // works from the main keys or the number pad, and 0 resets the scale by passing the
            // difference to 1.0; for example, 1.4 passes -0.4.
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
            if (e.Key == System.Windows.Input.Key.OemPlus || e.Key == System.Windows.Input.Key.Add)
            { 倍率変更(+0.1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.OemMinus || e.Key == System.Windows.Input.Key.Subtract)
            { 倍率変更(-0.1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.D0 || e.Key == System.Windows.Input.Key.NumPad0)
            { 倍率変更(1.0 - 配置.倍率); e.Handled = true; }
        }

        private void 車輪処理(object s, System.Windows.Input.MouseWheelEventArgs e)
        {
            if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
            // Any positive wheel delta counts as one 0.1 step, whatever its size.
            倍率変更(e.Delta > 0 ? 0.1 : -0.1);
            e.Handled = true;
        }

        private void 倍率変更(double 差)
        {
            // Rounding to two places stops repeated 0.1 steps from drifting, and the clamp keeps
            // the range 0.7 to 2.5. At 2.5, another +0.1 gives 2.6, which clamps back to 2.5, so
            // the method returns without logging or saving.
            double 値 = Math.Round(配置.倍率 + 差, 2);
            値 = Math.Max(0.7, Math.Min(2.5, 値));
            if (Math.Abs(値 - 配置.倍率) < 0.001) return;
            配置.倍率 = 値;
            保管.記録($"文字の大きさ: {値} 倍");
            倍率反映();
            // Scale changes are written at once rather than through the debounce.
            配置書き出し();
        }

        /// <summary>置いてある部品の字の大きさを合わせる。枠組み自体は組み直し時に作る。</summary>
        private void 倍率反映()
        {
            // Only these fixed controls are resized here. The usage rows are redrawn, and list
            // rows are recreated on the next 更新 through 再構築.
            使用量見出し.FontSize = 11 * 倍;
            要約.FontSize = 11 * 倍;
            最前面.FontSize = 11 * 倍;
            手引き.FontSize = 10.5 * 倍;
            使用量描画();
            再構築 = true;
            更新();
        }

        #endregion

        #region 使用量の欄

        /// <summary>枠の色。残りが少ないほど赤くする（90%超は強く）。</summary>
        private static Brush 使用量色(int 率)
        {
            // Thresholds are checked from the top: 90 or more, then 80 or more, else the default.
            // For example, 85 gets the middle brush.
            return 刷毛(率 >= 90 ? "#FFE05555" : 率 >= 80 ? "#FFE08A3C" : "#FF5B8DEF");
        }

        /// <summary>取得済みの使用量から欄を組み直す。</summary>
        private void 使用量描画()
        {
            // The panel and 使用量行 are cleared together, so the pairs always match the rows on
            // screen.
            使用量欄.Children.Clear();
            使用量行.Clear();
            // With no entries, a message is shown with 障害 in parentheses when present. 使用量行 stays
            // empty, so 残り更新 then only updates the heading.
            if (使用量.一覧.Count == 0)
            {
                使用量欄.Children.Add(new TextBlock
                {
                    Text = "使用量を取得できていません" + (string.IsNullOrEmpty(使用量.障害) ? "" : "（" + 使用量.障害 + "）"),
                    Foreground = 副字,
                    FontSize = 11 * 倍
                });
                return;
            }
            foreach (var 枠 in 使用量.一覧)
            {
                var 行 = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                // Four columns: label at a fixed 104 times scale, the bar track filling the rest,
                // then the percentage and the remaining time sized to content.
                行.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104 * 倍) });
                行.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                行.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                行.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var 名 = new TextBlock
                {
                    Text = 枠.見出し,
                    Foreground = 刷毛("#FFE6E6EA"),
                    FontSize = 11.5 * 倍,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(名, 0);
                行.Children.Add(名);

                var 溝 = new Border
                {
                    Height = 9 * 倍,
                    CornerRadius = new CornerRadius(4.5 * 倍),
                    Background = 溝色,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 8, 0)
                };
                var 目盛 = new Grid();
                // The two star columns split the track in proportion to 率 and 100 − 率; with 率 37
                // the bar covers 37 parts out of 100. Math.Max keeps the weights non-negative,
                // because a negative GridLength throws. A rate above 100 gives the second column
                // zero, so the bar fills the track.
                目盛.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(Math.Max(0, 枠.率), GridUnitType.Star) });
                目盛.ColumnDefinitions.Add(new ColumnDefinition
                { Width = new GridLength(Math.Max(0, 100 - 枠.率), GridUnitType.Star) });
                var 棒 = new Border
                {
                    CornerRadius = new CornerRadius(4.5 * 倍),
                    Background = 使用量色(枠.率)
                };
                Grid.SetColumn(棒, 0);
                目盛.Children.Add(棒);
                溝.Child = 目盛;
                Grid.SetColumn(溝, 1);
                行.Children.Add(溝);

                var 率 = new TextBlock
                {
                    Text = $"{枠.率}% 使用済み",
                    Foreground = 刷毛("#FFD5D5DC"),
                    FontSize = 11 * 倍,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    Width = 84 * 倍,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetColumn(率, 2);
                行.Children.Add(率);

                var 残り = new TextBlock
                {
                    Foreground = 副字,
                    FontSize = 10.5 * 倍,
                    VerticalAlignment = VerticalAlignment.Center,
                    Width = 130 * 倍,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(残り, 3);
                行.Children.Add(残り);

                使用量欄.Children.Add(行);
                使用量行.Add((残り, 枠));
            }
            // Fills the remaining-time texts and the heading for the rows just built.
            残り更新();
        }

        /// <summary>残り表記だけを更新する（枠は組み直さない）。</summary>
        private void 残り更新()
        {
            使用量.枠を追う();
            foreach (var (残り, 枠) in 使用量行)
            {
                // Entries whose 残要 is false show no remaining time.
                if (!枠.残要) { 残り.Text = ""; continue; }
                string 表記 = 使用量.残り表記(枠.リセット);
                // When the session entry's remaining text is "更新待ち" and an estimated reset exists,
                // the estimate is shown instead, prefixed with "約" and in another brush. The
                // heading then adds "青字は推定".
                if (表記 == "更新待ち" && 枠.見出し == "現在のセッション")
                {
                    if (使用量.推定リセット.HasValue)
                    {
                        残り.Text = "約" + 使用量.残り表記(使用量.推定リセット);
                        残り.Foreground = 刷毛("#FF7E9FC7");
                        continue;
                    }
                }
                残り.Text = 表記;
                残り.Foreground = 副字;
            }

            string 文 = "Claude 使用量";
            if (使用量.取得時刻.HasValue)
            {
                var 経過 = DateTime.Now - 使用量.取得時刻.Value;
                文 += $"　更新 {使用量.取得時刻.Value:HH:mm}";
                if (経過.TotalMinutes >= 6)
                    文 += "（" + (経過.TotalMinutes < 60 ? $"{(int)経過.TotalMinutes}分前" : $"{経過.TotalHours:0.0}時間前") + "の値）";
            }
            // When 前回値 is set, 障害 is appended and the heading brush changes to mark that the shown
            // values are earlier ones.
            if (使用量.前回値 && !string.IsNullOrEmpty(使用量.障害))
                文 += "　" + 使用量.障害;
            if (使用量.推定リセット.HasValue)
                文 += "　青字は推定";
            使用量見出し.Text = 文;
            使用量見出し.Foreground = 使用量.前回値 ? 刷毛("#FFE0A03C") : 並字;
        }

        #endregion

        private void 順序確定(IEnumerable<窓行> 並び)
        {
            // New keys go after the current highest order. With settings holding a maximum of 7,
            // two new windows get 8 and 9; with empty settings the first gets 0. Existing keys are
            // never removed here, so closed windows keep their settings. Because every listed
            // window gets an entry, the 設定[...] indexers in 更新 find a value.
            int 最後尾 = 設定.Count > 0 ? 設定.Values.Max(v => v.順) : -1;
            bool 変更あり = false;
            foreach (var w in 並び)
            {
                if (設定.ContainsKey(w.キー名)) continue;
                最後尾++;
                設定[w.キー名] = new 行設定 { 順 = 最後尾 };
                保管.記録($"新規ウインドウを末尾へ: [{w.キー名}] 順={最後尾}");
                変更あり = true;
            }
            // Settings are saved only when a key was added.
            if (変更あり) 保管.行設定保存(設定);
        }

        private int 順(窓行 w)
        {
            // 500 is used only for keys with no settings entry.
            return 設定.TryGetValue(w.キー名, out var s) ? s.順 : 500;
        }

        private void 更新()
        {
            // Every tick follows this order: read windows, register new keys, sort, guess parents,
            // compute the display order, rebuild rows only if the layout changed, then update each
            // row's content and the summary.
            var 生 = 監視.現状取得();
            順序確定(生);

            // Both lists are sorted by saved order, with ties broken by display name.
            var vs = 生.Where(w => w.種 == 種別.VSCode).OrderBy(順).ThenBy(w => w.表示名).ToList();
            var ch = 生.Where(w => w.種 == 種別.Chrome).OrderBy(順).ThenBy(w => w.表示名).ToList();
            VS一覧 = vs;   // 右クリックの「どの VSCode にぶら下げるか」で使う

            // 所属の自動補完：未設定のまま孤立しているものに当たりを付けて入れる。
            // 取り違えても右クリックから外せば元に戻る。
            foreach (var c in ch)
            {
                // The indexer finds an entry because 順序確定 has just added one for every listed
                // window.
                var 状態 = 設定[c.キー名];
                if (string.IsNullOrEmpty(状態.親))
                {
                    // A guess is made only for rows with no parent. The guess is stored in 設定 in
                    // memory and written with the next settings save.
                    string 親 = 監視.所属推定(c, vs, 設定);
                    if (!string.IsNullOrEmpty(親))
                    {
                        状態.親 = 親;
                        保管.記録($"所属を推定: [{c.キー名}] → [{親}]");
                    }
                }
                // 迷子 marks a Chrome row whose saved parent matches no open VSCode window. Such a
                // row is listed at the top level, but its parent setting is kept.
                c.迷子 = !string.IsNullOrEmpty(状態.親) && vs.All(v => v.キー名 != 状態.親);
            }

            // どの窓にもぶら下がっていないものは、VSCode の見出しと並べて混ぜる
            var 孤立 = ch.Where(c => string.IsNullOrEmpty(設定[c.キー名].親) || c.迷子);
            var 描画順 = new List<窓行>();
            foreach (var w in vs.Concat(孤立).OrderBy(順).ThenBy(x => x.表示名))
            {
                // Depth and child count are reset here, so an orphan Chrome row is shown at depth
                // 0.
                w.段 = 0;
                w.子数 = 0;
                描画順.Add(w);
                if (w.種 != 種別.VSCode) continue;
                // Children keep the order of ch and are added under their parent only when that
                // parent is expanded. 子数 counts them either way for the toggle button.
                var 子 = ch.Where(c => 設定[c.キー名].親 == w.キー名 && !c.迷子).ToList();
                w.子数 = 子.Count;
                if (子.Count > 0 && 設定[w.キー名].展開)
                {
                    foreach (var c in 子)
                    {
                        c.段 = 1;
                        描画順.Add(c);
                    }
                }
            }

            // The signature joins handle, key, depth and child count for each row in order. Any
            // change in the set of rows, their order, nesting or child counts forces a rebuild; an
            // equal signature reuses the existing controls.
            var 鍵 = string.Join("|", 描画順.Select(w => $"{w.Hwnd}:{w.キー名}:{w.段}:{w.子数}"));
            if (再構築 || 鍵 != 前回鍵)
            {
                一覧.Children.Clear();
                行控え.Clear();
                foreach (var w in 描画順)
                {
                    var 部品 = 行作成(w.段);
                    行控え[w.Hwnd.ToString()] = 部品;
                    一覧.Children.Add(部品.枠);
                }
                前回鍵 = 鍵; 再構築 = false;
            }

            foreach (var w in 描画順)
            {
                // A row with no stored controls is skipped.
                if (!行控え.TryGetValue(w.Hwnd.ToString(), out var 部品)) continue;
                var cfg = 設定[w.キー名];
                // Tag holds the handle, used by double-click and hover; DataContext holds the key,
                // used by the menus, the toggle and drag-and-drop.
                部品.枠.Tag = w.Hwnd;
                部品.枠.DataContext = w.キー名;

                if (!string.IsNullOrEmpty(cfg.色))
                {
                    部品.帯.Background = 刷毛(cfg.色);
                    // The row background is the chosen color with each channel scaled to 34%; for
                    // example, a channel of 200 becomes 68.
                    部品.枠.Background = 暗く(cfg.色, 0.34);
                }
                else
                {
                    部品.帯.Background = 帯既定;
                    部品.枠.Background = 板色;
                }

                if (w.種 == 種別.VSCode && w.子数 > 0)
                {
                    部品.開閉.Visibility = Visibility.Visible;
                    // The button shows the action sign with the child count; an expanded row with
                    // 3 children reads "－3".
                    部品.開閉.Content = (cfg.展開 ? "－" : "＋") + w.子数;
                }
                else 部品.開閉.Visibility = Visibility.Collapsed;

                // Only VSCode rows show the lamp.
                部品.ランプ.Visibility = w.種 == 種別.Chrome ? Visibility.Collapsed : Visibility.Visible;
                部品.ランプ.Fill = 刷毛(w.ランプ色);
                string 名前 = string.IsNullOrEmpty(cfg.別名) ? w.表示名 : cfg.別名;
                // A tab count is appended only when it is above one.
                if (w.タブ数 > 1) 名前 += $"  ×{w.タブ数}";
                部品.名前.Text = 名前;
                部品.副題.Text = w.副題;
                部品.状態.Text = w.状態;
                部品.時刻.Text = 経過表記(w.経過分);
            }

            // 順位 0 is counted as running, and 1 or 2 as needing attention.
            int 実行中数 = vs.Count(w => w.順位 == 0);
            int 要対応数 = vs.Count(w => w.順位 == 1 || w.順位 == 2);
            要約.Text = $"VSCode {vs.Count}窓（実行中 {実行中数}・要対応 {要対応数}） ／ Chrome {ch.Count}窓" +
                        $"    {DateTime.Now:HH:mm:ss}";
            // Runs on every tick, so remaining times keep advancing without rebuilding the usage
            // panel.
            残り更新();
        }

        private static string 経過表記(double 分)
        {
            // Values of 99998 or more show nothing. Below one minute the value is shown in seconds
            // (0.5 gives "30秒前"), below 60 in whole minutes, below 1440 in hours with one decimal
            // (90 gives "1.5時間前"), and otherwise in whole days (3000 gives "2日前").
            if (分 >= 99998) return "";
            if (分 < 1) return $"{(int)(分 * 60)}秒前";
            if (分 < 60) return $"{(int)分}分前";
            if (分 < 1440) return $"{分 / 60:0.0}時間前";
            return $"{(int)(分 / 1440)}日前";
        }

        private static Brush 暗く(string hex, double 率)
        {
            try
            {
                // FromRgb drops the alpha, so the result is always opaque. If the text cannot be
                // parsed, 板色 is returned instead.
                var 色 = (Color)ColorConverter.ConvertFromString(hex);
                return new SolidColorBrush(Color.FromRgb((byte)(色.R * 率), (byte)(色.G * 率), (byte)(色.B * 率)));
            }
            catch
            {
                return 板色;
            }
        }

        #region 行の組み立て

        private 行部品 行作成(int 段)
        {
            // Only empty controls are built here; 更新 fills them in. Child rows are indented by 30,
            // and sizes are multiplied by the scale at creation. The 2-unit transparent border
            // leaves room for the drag highlight without shifting the layout.
            var 枠 = new Border
            {
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(段 > 0 ? 30 : 0, 0, 0, 4),
                Background = 板色,
                Cursor = System.Windows.Input.Cursors.Hand,
                AllowDrop = true,
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent
            };
            var 部品 = new 行部品 { 枠 = 枠 };

            var 土台 = new Grid();
            // Columns: the 16-unit color strip, the toggle, the name and subtitle, and the status
            // block.
            土台.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            土台.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            土台.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            土台.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 左の色の帯
            部品.帯 = new Border { CornerRadius = new CornerRadius(5, 0, 0, 5) };
            Grid.SetColumn(部品.帯, 0); 土台.Children.Add(部品.帯);

            部品.開閉 = new Button
            {
                Width = 30 * 倍, Height = 20 * 倍,
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = 10.5 * 倍,
                Padding = new Thickness(0),
                Background = 刷毛("#FF3A3A45"),
                Foreground = 刷毛("#FFD0D0D8"),
                BorderBrush = 刷毛("#FF50505C"),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false
            };
            部品.開閉.Click += (s, e) =>
            {
                // The key is read from DataContext at click time, because 更新 sets it after the row
                // is built.
                if (枠.DataContext is string キー && !string.IsNullOrEmpty(キー)) 開閉切替(キー);
                e.Handled = true;   // 枠のドラッグへ流さない
            };
            Grid.SetColumn(部品.開閉, 1); 土台.Children.Add(部品.開閉);

            var 中身 = new StackPanel { Margin = new Thickness(9, 3, 4, 3) };
            部品.名前 = new TextBlock { Foreground = 主字, FontSize = 13 * 倍, FontWeight = FontWeights.SemiBold,
                                        TextTrimming = TextTrimming.CharacterEllipsis };
            部品.副題 = new TextBlock { Foreground = 副字, FontSize = 10.5 * 倍, TextTrimming = TextTrimming.CharacterEllipsis };
            中身.Children.Add(部品.名前);
            中身.Children.Add(部品.副題);
            Grid.SetColumn(中身, 2); 土台.Children.Add(中身);

            var 右 = new StackPanel { Margin = new Thickness(6, 3, 9, 3), HorizontalAlignment = HorizontalAlignment.Right };
            var ランプ行 = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            部品.ランプ = new Ellipse { Width = 7 * 倍, Height = 7 * 倍, VerticalAlignment = VerticalAlignment.Center,
                                      Margin = new Thickness(0, 0, 5, 0) };
            部品.状態 = new TextBlock { FontSize = 11 * 倍, Foreground = 並字 };
            ランプ行.Children.Add(部品.ランプ);
            ランプ行.Children.Add(部品.状態);
            部品.時刻 = new TextBlock { Foreground = 薄字, FontSize = 10 * 倍, HorizontalAlignment = HorizontalAlignment.Right };
            右.Children.Add(ランプ行);
            右.Children.Add(部品.時刻);
            Grid.SetColumn(右, 3); 土台.Children.Add(右);

            枠.Child = 土台;

            枠.MouseLeftButtonDown += 押下;
            枠.MouseMove += 移動;
            枠.DragOver += 滑走中;
            枠.DragLeave += (s, e) => { 枠.BorderBrush = Brushes.Transparent; };
            枠.Drop += 投下;
            // Only rows that already have a handle in Tag dim on hover.
            枠.MouseEnter += (s, e) => { if (枠.Tag != null) 枠.Opacity = 0.85; };
            枠.MouseLeave += (s, e) => { 枠.Opacity = 1.0; };

            // 右クリックメニュー（色・別名）
            var 品書き = new ContextMenu();
            foreach (var (名, 値) in 色候補)
            {
                var 項 = new MenuItem { Header = 名, Tag = 値 };
                if (!string.IsNullOrEmpty(値))
                {
                    項.Icon = new Border
                    {
                        Width = 15,
                        Height = 15,
                        CornerRadius = new CornerRadius(3),
                        Background = 刷毛(値)
                    };
                }
                項.Click += (s, e) =>
                {
                    // Acts on the key recorded when the menu opened. 更新 is called without a
                    // rebuild, because colors are updated in place on existing rows.
                    string 対象 = 選択中;
                    保管.記録($"色選択: 対象=[{対象}] 色=[{項.Tag}]");
                    if (!string.IsNullOrEmpty(対象) && 設定.TryGetValue(対象, out var st))
                    {
                        st.色 = (string)項.Tag;
                        保管.行設定保存(設定);
                        更新();
                    }
                };
                品書き.Items.Add(項);
            }
            品書き.Items.Add(new Separator());
            var 別名 = new MenuItem { Header = "別名を付ける…" };
            別名.Click += (s, e) => { if (!string.IsNullOrEmpty(選択中)) 別名設定(選択中); };
            品書き.Items.Add(別名);

            // Chromeの行は、どのVSCodeの下にぶら下げるか選べる
            部品.所属 = new MenuItem { Header = "どの VSCode にぶら下げるか" };
            品書き.Items.Add(部品.所属);

            枠.ContextMenu = 品書き;
            部品.品書き = 品書き;

            品書き.Opened += (s, e) =>
            {
                // The target key comes from the element the menu opened on. The parent submenu is
                // rebuilt on every opening from the latest VS一覧 and is shown only for keys
                // starting with "Ch:".
                選択中 = (品書き.PlacementTarget as FrameworkElement)?.DataContext as string;
                保管.記録($"右クリック対象=[{選択中}]");
                部品.所属.Items.Clear();
                bool ch = 選択中 != null && 選択中.StartsWith("Ch:");
                部品.所属.Visibility = ch ? Visibility.Visible : Visibility.Collapsed;
                if (!ch) return;

                var 外す = new MenuItem { Header = "（ぶら下げない）" };
                外す.Click += (s2, e2) => { if (!string.IsNullOrEmpty(選択中)) 所属設定(選択中, ""); };
                部品.所属.Items.Add(外す);

                foreach (var v in VS一覧)
                {
                    // Each choice is labeled with the VSCode row's alias, or its key when it has
                    // none; its Tag carries the key.
                    string 表示名 = 設定.TryGetValue(v.キー名, out var st) && !string.IsNullOrEmpty(st.別名)
                        ? st.別名 : v.キー名;
                    var 項 = new MenuItem { Header = 表示名, Tag = v.キー名 };
                    項.Click += (s2, e2) =>
                    { if (!string.IsNullOrEmpty(選択中)) 所属設定(選択中, (string)項.Tag); };
                    部品.所属.Items.Add(項);
                }
            };

            return 部品;
        }

        #endregion

        #region 開閉・所属

        private void 開閉切替(string キー)
        {
            // Unknown keys are ignored. After toggling, the settings are saved and the rows are
            // recreated, since child rows appear or disappear.
            if (!設定.TryGetValue(キー, out var s)) return;
            s.展開 = !s.展開;
            保管.記録($"開閉: [{キー}] → {s.展開}");
            保管.行設定保存(設定);
            再構築 = true;
            更新();
        }

        private void 所属設定(string 子, string 親)
        {
            if (!設定.TryGetValue(子, out var 状態)) return;
            // An empty parent detaches the row, and null is stored as "". A parent that matches no
            // open VSCode window makes the row 迷子 on the next 更新.
            状態.親 = 親 ?? "";
            保管.記録($"所属: [{子}] → [{親}]");
            保管.行設定保存(設定);
            再構築 = true;
            更新();
        }

        #endregion

        #region 並べ替え（ドラッグ）

        private void 押下(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            var 枠 = (Border)s;
            // The press point and row are kept so 移動 can tell a click from a drag.
            押下点 = e.GetPosition(this);
            押下対象 = 枠;
            // A double-click on a row whose Tag holds an nint handle passes that handle to
            // Win32.前面へ.
            if (e.ClickCount >= 2 && 枠.Tag is nint ハンドル)
                Win32.前面へ(ハンドル);
        }

        private void 移動(object s, System.Windows.Input.MouseEventArgs e)
        {
            var 枠 = (Border)s;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            if (押下対象 != 枠) return;
            var 点 = e.GetPosition(this);
            // A drag starts only while the left button is held on the same row that was pressed,
            // once the pointer has moved 10 or more units on either axis; a move of 6 across and 4
            // down stays a click.
            if (Math.Abs(点.Y - 押下点.Y) < 10 && Math.Abs(点.X - 押下点.X) < 10) return;
            // 押下対象 is cleared before DoDragDrop, so further moves cannot start a second drag. The
            // dragged data is the row's key string.
            押下対象 = null;
            try
            {
                DragDrop.DoDragDrop(枠, 枠.DataContext, DragDropEffects.Move);
            }
            catch (Exception ex) { 保管.記録("ドラッグに失敗: " + ex.Message); }
        }

        private void 滑走中(object s, DragEventArgs e)
        {
            var 枠 = (Border)s;
            e.Effects = DragDropEffects.Move;
            string 元 = e.Data.GetData(typeof(string)) as string ?? "";
            string 先 = 枠.DataContext as string ?? "";
            // One brush marks a Chrome row over a VSCode row, which will nest it; the other marks
            // a plain reorder.
            枠.BorderBrush = 刷毛(元.StartsWith("Ch:") && !先.StartsWith("Ch:") ? "#FF6FA8FF" : "#FFE08A3C");
            e.Handled = true;
        }

        private void 投下(object s, DragEventArgs e)
        {
            var 枠 = (Border)s;
            枠.BorderBrush = Brushes.Transparent;
            try
            {
                string 元 = e.Data.GetData(typeof(string)) as string;
                string 先 = 枠.DataContext as string;
                var 点 = e.GetPosition(枠);
                // Dropping on the lower half inserts after the target, the upper half before it;
                // with ActualHeight 40, a drop at Y 25 goes after.
                投下処理(元, 先, 点.Y > 枠.ActualHeight / 2);
            }
            catch (Exception ex) { 保管.記録("ドロップに失敗: " + ex.Message); }
            e.Handled = true;
        }

        private void 投下処理(string 元, string 先, bool 後ろへ)
        {
            // Drops with a missing key, or onto the same row, do nothing.
            if (string.IsNullOrEmpty(元) || string.IsNullOrEmpty(先) || 元 == 先) return;
            // A Chrome row dropped on a VSCode row is nested and not reordered. Dropped on another
            // Chrome row, it takes that row's parent and is then reordered. A VSCode row dropped
            // anywhere is only reordered.
            if (元.StartsWith("Ch:"))
            {
                if (!先.StartsWith("Ch:"))
                {
                    所属設定(元, 先);   // VSCodeの上へ落とせば、その下にぶら下げる
                    return;
                }
                // Chromeの上へ落としたなら、落とし先と同じ所属に合わせる
                if (設定.TryGetValue(元, out var 状態元) && 設定.TryGetValue(先, out var 状態先)
                    && 状態元.親 != 状態先.親)
                {
                    状態元.親 = 状態先.親;
                    保管.記録($"所属を落とし先に合わせた: [{元}] → [{状態先.親}]");
                }
            }
            並び挿入(元, 先, 後ろへ);
        }

        private void 並び挿入(string 元, string 先, bool 後ろへ)
        {
            try
            {
                // The order covers every saved key, including windows no longer open. For example,
                // with [A, B, C, D], moving A after C removes it to give [B, C, D], finds C at
                // index 1 and inserts at 2, giving [B, C, A, D]. All orders are then renumbered 0
                // to 3.
                var 順序 = 設定.Keys.OrderBy(k => 設定[k].順).ToList();
                int i = 順序.IndexOf(元);
                // When either key is missing, the method returns before anything is saved or
                // redrawn.
                if (i < 0) return;
                順序.RemoveAt(i);
                int j = 順序.IndexOf(先);
                if (j < 0) return;
                if (後ろへ) j++;
                順序.Insert(j, 元);
                for (int k = 0; k < 順序.Count; k++) 設定[順序[k]].順 = k;
                保管.行設定保存(設定);
                保管.記録($"並べ替え: [{元}] を [{先}] の {(後ろへ ? "後ろ" : "手前")} へ");
                再構築 = true;
                更新();
            }
            catch (Exception ex) { 保管.記録("並べ替えに失敗: " + ex.Message); }
        }

        #endregion

        #region 別名

        private void 別名設定(string キー)
        {
            if (!設定.TryGetValue(キー, out var 状態)) return;
            // Replace removes "Ch:" wherever it appears in the key, not only at the start.
            var 元の名 = キー.Replace("Ch:", "");
            // The dialog starts with the current alias, or with the stripped key when there is
            // none.
            var 表紙 = string.IsNullOrEmpty(状態.別名) ? 元の名 : 状態.別名;
            string 新しい = 別名入力(表紙);
            if (新しい == null)
            {
                保管.記録("別名: 取り消し");
                return;
            }
            // When the entered name equals the key, or the key with "Ch:" stripped as it is
            // prefilled for browser rows, the alias is cleared.
            状態.別名 = (新しい == キー || 新しい == 元の名) ? "" : 新しい;   // 元の名前と同じなら別名なし扱いに戻す
            保管.記録($"別名: [{キー}] → [{新しい}]");
            保管.行設定保存(設定);
            再構築 = true;
            更新();
        }

        private string 別名入力(string 初期)
        {
            // The dialog is modal and owned by this window. Its sizes are fixed and do not follow
            // the text scale.
            var ダイアログ = new Window
            {
                Title = "別名を付ける",
                Width = 360,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = 板色,
                WindowStyle = WindowStyle.ToolWindow
            };
            var 中身 = new StackPanel { Margin = new Thickness(14) };
            中身.Children.Add(new TextBlock
            {
                Text = "この行に表示する名前",
                Foreground = 並字,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 6)
            });
            var 入力欄 = new TextBox
            {
                Text = 初期 ?? "",
                FontSize = 13,
                Padding = new Thickness(4, 3, 4, 3),
                Background = 地色,
                Foreground = 刷毛("#FFE6E6EA"),
                BorderBrush = 刷毛("#FF4A4A55")
            };
            中身.Children.Add(入力欄);
            var ボタン行 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var 了 = new Button { Content = "OK", Width = 78, Height = 26, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
            var やめる = new Button { Content = "やめる", Width = 78, Height = 26, IsCancel = true };
            // OK sets DialogResult to true; the IsCancel button and closing the dialog give false.
            了.Click += (s, e) => { ダイアログ.DialogResult = true; };
            ボタン行.Children.Add(了);
            ボタン行.Children.Add(やめる);
            中身.Children.Add(ボタン行);
            ダイアログ.Content = 中身;
            ダイアログ.ContentRendered += (s, e) =>
            {
                // Selecting the prefilled text once the dialog is shown lets typing replace it.
                入力欄.SelectAll();
                入力欄.Focus();
            };
            // The text is returned as typed, with no trimming; null means cancelled.
            return ダイアログ.ShowDialog() == true ? 入力欄.Text : null;
        }

        #endregion
    }
}
