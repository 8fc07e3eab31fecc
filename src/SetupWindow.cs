/*
 * Builds a borderless, custom-drawn setup window entirely in code, with no XAML, and hands the
 * actual install, update or uninstall work to InstallerEngine. The constructor creates the header,
 * the target-folder display, two option panels, the progress bar and the button row. It then calls
 * ApplyModeUi, which fills in texts, colours and visibility for the current mode, and runs again
 * when the user switches to uninstall. OnPrimaryClick is the only place work starts. Before
 * deleting stored data it reads the data files for rollback snapshots or licence keys and asks for
 * confirmation, then runs the engine on a thread-pool task and sends progress back through the
 * dispatcher. Two flags hold the state that matters: _busy blocks closing, cancelling, mode
 * switching and re-entry for the whole run, and _completed turns the primary button into a
 * finish-and-optionally-launch action.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Threading.Tasks;

namespace ZeroTickSetup
{
    /// <summary>
    /// Window whose whole visual tree is created in the constructor; the control fields below are
    /// kept so ApplyModeUi and OnPrimaryClick can restyle and update them later.
    /// </summary>
    public class SetupWindow : Window
    {
        /// <summary>
        /// Set from the constructor argument; after that only the switch button writes it, and only
        /// to true, so the window can go from install mode to uninstall mode but never back.
        /// </summary>
        private bool _uninstallMode;
        /// <summary>
        /// True from just before the engine task starts until the finally block in OnPrimaryClick;
        /// while set, the close button, Cancel, the mode switch, the Closing event and a second
        /// primary click all do nothing.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only after a successful engine run and cleared by every ApplyModeUi call; while
        /// true, the primary button launches and closes instead of running the engine again.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Fixed once in the constructor; the same path is shown in the folder box, checked by
        /// IsAlreadyInstalled, passed to Install or Uninstall, and used to find the executable to
        /// launch.
        /// </summary>
        private readonly string _installDir;

        /// <summary>
        /// The badge text and its pill border are recoloured and relabelled by ApplyModeUi for
        /// install, update or uninstall.
        /// </summary>
        private TextBlock _txtBadge;
        private Border _badgePill;
        private TextBlock _txtSubtitle;
        private TextBlock _txtInfo;
        /// <summary>
        /// Exactly one of these two panels is visible at a time, chosen by ApplyModeUi from
        /// _uninstallMode.
        /// </summary>
        private StackPanel _pnlInstallOpts;
        private StackPanel _pnlUninstallOpts;
        private CheckBox _chkDesktop;
        private CheckBox _chkStartMenu;
        private CheckBox _chkLaunch;
        private CheckBox _chkRemoveData;
        /// <summary>
        /// Runs from 0 to 100; the progress callback writes engine percentages into it, and a
        /// successful run forces it to 100.
        /// </summary>
        private ProgressBar _pb;
        private TextBlock _txtStatus;
        private Button _btnSwitchUninstall;
        private Button _btnCancel;
        private Button _btnPrimary;

        /// <summary>
        /// ColorConverter throws on a string it cannot parse; every caller in this file passes a
        /// literal hex colour.
        /// </summary>
        private static Color ParseColor(string hex)
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }

        /// <summary>
        /// Returns a new brush on every call and freezes it, so it is immutable and can be shared
        /// by templates, triggers and threads without copying.
        /// </summary>
        private static SolidColorBrush BrushOf(string hex)
        {
            var b = new SolidColorBrush(ParseColor(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Gives a button a rounded, chrome-free look. Background, border brush, border thickness
        /// and padding are template-bound to the button's own properties, so later assignments to
        /// them, as ApplyModeUi does to _btnPrimary, show up immediately. The text and the colours
        /// are fixed at creation, and the font is 13-point semi-bold.
        /// </summary>
        private static Button MakeStyledButton(string text, string bgHex, string fgHex, string borderHex, Thickness pad)
        {
            var btn = new Button
            {
                Content = text,
                Foreground = BrushOf(fgHex),
                Background = BrushOf(bgHex),
                BorderBrush = BrushOf(borderHex),
                BorderThickness = new Thickness(1),
                Padding = pad,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            // The template is assembled with FrameworkElementFactory because the window has no
            // XAML to declare it in.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "bd";
            // TemplateBinding is what lets a later change to the button's Background repaint this
            // border; a fixed brush here would ignore those assignments.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            // Only the corner radius is hard-coded; the 8-pixel rounding is the same for every
            // styled button.
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            template.VisualTree = borderFactory;
            // Triggers act through Opacity instead of colours, so any background passed in dims
            // the same way: 0.55 when disabled and 0.9 under the mouse.
            var disabledTrigger = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.55));
            template.Triggers.Add(disabledTrigger);
            var hoverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Button.OpacityProperty, 0.9));
            template.Triggers.Add(hoverTrigger);
            btn.Template = template;
            return btn;
        }

        /// <summary>
        /// Builds a checkbox with its own look: an 18×18 rounded box docked left and a wrapping
        /// label filling the rest. The label text is written straight into the template, not bound
        /// to Content, so changing the checkbox's Content afterwards does not change what is shown.
        /// IsChecked values of false and null look the same, because only the true value has a
        /// trigger.
        /// </summary>
        private static CheckBox MakeDarkCheckBox(string text, bool isChecked, string accentHex)
        {
            var cb = new CheckBox
            {
                IsChecked = isChecked,
                Foreground = BrushOf("#E2E8F0"),
                FontSize = 13,
                Margin = new Thickness(0, 5, 0, 5),
                Cursor = Cursors.Hand
            };
            var template = new ControlTemplate(typeof(CheckBox));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            // LastChildFill lets the label take all remaining width so long texts, such as the one
            // that includes the data folder path, wrap instead of being clipped.
            panel.SetValue(DockPanel.LastChildFillProperty, true);
            var box = new FrameworkElementFactory(typeof(Border));
            box.Name = "box";
            box.SetValue(DockPanel.DockProperty, Dock.Left);
            box.SetValue(WidthProperty, 18.0);
            box.SetValue(HeightProperty, 18.0);
            box.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            box.SetValue(Border.BackgroundProperty, BrushOf("#111827"));
            box.SetValue(Border.BorderBrushProperty, BrushOf("#334155"));
            box.SetValue(Border.BorderThicknessProperty, new Thickness(1.4));
            box.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The tick glyph always exists in the box but starts collapsed; only the checked
            // trigger makes it visible.
            var tick = new FrameworkElementFactory(typeof(TextBlock));
            tick.Name = "tick";
            tick.SetValue(TextBlock.TextProperty, "✓");
            tick.SetValue(TextBlock.ForegroundProperty, BrushOf("#FFFFFF"));
            tick.SetValue(TextBlock.FontSizeProperty, 12.0);
            tick.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            tick.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tick.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            tick.SetValue(VisibilityProperty, Visibility.Collapsed);
            box.AppendChild(tick);
            var label = new FrameworkElementFactory(typeof(TextBlock));
            label.SetValue(TextBlock.TextProperty, text);
            // Label margin of 10 after an 18-wide box puts the text 28 pixels from the left edge,
            // which the uninstall note below matches.
            label.SetValue(MarginProperty, new Thickness(10, 0, 0, 0));
            label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            label.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            panel.AppendChild(box);
            panel.AppendChild(label);
            template.VisualTree = panel;
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            // These setters reach into the template through the names "box" and "tick"; renaming
            // either factory without updating these strings would stop the checked state from
            // showing.
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, BrushOf(accentHex), "box"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, BrushOf(accentHex), "box"));
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "tick"));
            template.Triggers.Add(checkedTrigger);
            cb.Template = template;
            return cb;
        }

        /// <summary>
        /// Reads the icon embedded as a manifest resource and returns its widest frame frozen, or
        /// null when the resource is missing, has no frames, or anything in decoding throws.
        /// </summary>
        private ImageSource LoadEmbeddedIconSource()
        {
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ZeroTickSetup.AppIcon"))
                {
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        // The resource is copied into a MemoryStream and decoded with OnLoad, so
                        // the frames are fully loaded before both using blocks dispose their
                        // streams.
                        stream.CopyTo(ms);
                        ms.Position = 0;
                        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
                            ms,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        if (decoder.Frames.Count > 0)
                        {
                            // Only wider frames replace the current choice, so ties keep the
                            // earlier one; for frames 16, 32, 48 and 256 pixels wide, the 256
                            // frame is returned.
                            var best = decoder.Frames[0];
                            foreach (var f in decoder.Frames)
                                if (f.PixelWidth > best.PixelWidth) best = f;
                            // A frozen image can be shared by the window Icon and the header Image
                            // without either holding a mutable reference.
                            if (best.CanFreeze) best.Freeze();
                            return best;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Forwards the four text variants (Turkish, English, and optionally Russian and Chinese,
        /// which default to null) unchanged to InstallerEngine.T and returns its result.
        /// </summary>
        private static string T(string tr, string en, string ru = null, string zh = null)
        {
            return InstallerEngine.T(tr, en, ru, zh);
        }

        /// <summary>
        /// Shows a borderless modal window owned by this one and returns true only when the confirm
        /// button was clicked. The cancel button, or closing the dialog any other way, leaves the
        /// result false. When cancelLabel is null or empty no cancel button is created, which the
        /// error dialog relies on. The confirm button always sits rightmost.
        /// </summary>
        private bool ShowDarkModalDialog(string title, string message, string confirmLabel, string cancelLabel, string borderHex, string titleHex, string btnBgHex, string btnBorderHex)
        {
            // Captured by both click handlers; it starts false so that any way of dismissing
            // without the confirm button counts as a refusal.
            bool accepted = false;
            var dlg = new Window
            {
                Owner = this,
                Title = title,
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new FontFamily("Segoe UI"),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // Uses the same Display text formatting as the main window so text in both looks
            // alike.
            TextOptions.SetTextFormattingMode(dlg, TextFormattingMode.Display);

            // The 8-pixel margin inside the transparent window keeps the rounded border's edge
            // from touching the window bounds.
            var mainBorder = new Border
            {
                Background = BrushOf("#0B0F1A"),
                BorderBrush = BrushOf(borderHex),
                BorderThickness = new Thickness(1.3),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(22),
                Margin = new Thickness(8)
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = BrushOf(titleHex),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = BrushOf("#E2E8F0"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 0, 0, 18)
            });

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // The cancel button is added first so that, when present, it sits left of the confirm
            // button in the right-aligned row.
            if (!string.IsNullOrEmpty(cancelLabel))
            {
                var btnNo = MakeStyledButton(cancelLabel, "#151C2C", "#E2E8F0", "#263147", new Thickness(16, 7, 16, 7));
                btnNo.Margin = new Thickness(0, 0, 10, 0);
                btnNo.Click += (s, e) => { accepted = false; dlg.Close(); };
                btnRow.Children.Add(btnNo);
            }

            // The confirm button takes btnBorderHex as its border colour; hovering itself
            // only changes opacity through the template trigger.
            var btnYes = MakeStyledButton(confirmLabel, btnBgHex, "#FFFFFF", btnBorderHex, new Thickness(16, 7, 16, 7));
            btnYes.Click += (s, e) => { accepted = true; dlg.Close(); };
            btnRow.Children.Add(btnYes);

            panel.Children.Add(btnRow);
            mainBorder.Child = panel;
            dlg.Content = mainBorder;
            // ShowDialog blocks until one of the click handlers calls Close, so accepted already
            // holds its final value when it is returned.
            dlg.ShowDialog();
            return accepted;
        }

        /// <summary>
        /// Confirmation variant with amber border and title and a red confirm button, used only
        /// before deleting stored data.
        /// </summary>
        private bool ShowDarkConfirmDialog(string title, string message, string confirmLabel, string cancelLabel)
        {
            return ShowDarkModalDialog(title, message, confirmLabel, cancelLabel, "#F59E0B", "#FBBF24", "#DC2626", "#F87171");
        }

        /// <summary>
        /// Single-button error variant; passing null as the cancel label removes the cancel button,
        /// and the returned value is ignored.
        /// </summary>
        private void ShowDarkErrorDialog(string title, string message)
        {
            ShowDarkModalDialog(title, message, T("Tamam", "OK", "ОК", "确定"), null, "#EF4444", "#F87171", "#DC2626", "#F87171");
        }

        /// <summary>
        /// Resolves the install directory, then builds the whole UI before calling ApplyModeUi. In
        /// uninstall mode, or when the custom folder is blank or rejected by
        /// InstallerEngine.IsSafeInstallDir, it uses InstallerEngine.GetInstalledDir, falling back
        /// to DefaultInstallDir when that returns null. Otherwise the custom folder is trimmed,
        /// made absolute and stripped of trailing slashes: "  D:\Apps\Tool\ " becomes
        /// "D:\Apps\Tool".
        /// </summary>
        public SetupWindow(bool uninstallMode, string customInstallDir = null)
        {
            _uninstallMode = uninstallMode;
            // Uninstall mode never honours a custom folder, so it always targets the directory the
            // engine reports as installed, or its default.
            if (uninstallMode || string.IsNullOrWhiteSpace(customInstallDir) || !InstallerEngine.IsSafeInstallDir(customInstallDir))
            {
                _installDir = InstallerEngine.GetInstalledDir() ?? InstallerEngine.DefaultInstallDir;
            }
            else
            {
                _installDir = Path.GetFullPath(customInstallDir.Trim()).TrimEnd('\\', '/');
            }

            Title = T(
                "ZeroTick Optimizer — Kurulum Sihirbazı",
                "ZeroTick Optimizer — Setup Wizard",
                "ZeroTick Optimizer — Мастер установки",
                "ZeroTick Optimizer — 安装向导");
            // Fixed width with height following content; together with no window style and a
            // transparent background, the rounded border and its drop shadow form the visible
            // window.
            Width = 540;
            SizeToContent = SizeToContent.Height;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // The same image serves as the taskbar icon and the header picture; when it is null
            // the default icon stays and the header board is left empty.
            ImageSource iconSrc = LoadEmbeddedIconSource();
            if (iconSrc != null) Icon = iconSrc;

            // The 12-pixel margin leaves room inside the transparent window for the drop shadow to
            // be drawn.
            var mainBorder = new Border
            {
                Background = BrushOf("#0D111A"),
                BorderBrush = BrushOf("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(12),
                Padding = new Thickness(22),
                Effect = new DropShadowEffect
                {
                    ShadowDepth = 4, BlurRadius = 14, Opacity = 0.45, Color = Colors.Black
                }
            };

            var stack = new StackPanel();

            // Three columns: icon (auto), title block (takes the rest), close button (auto).
            var headerGrid = new Grid
            {
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 0, 0, 14)
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Replaces the missing title bar as a drag handle; DragMove throws when the left
            // button is not actually down, and that exception is swallowed.
            headerGrid.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    try { DragMove(); } catch { }
                }
            };

            var iconBoard = new Border
            {
                Width = 44, Height = 44,
                CornerRadius = new CornerRadius(10),
                Background = BrushOf("#111827"),
                BorderBrush = BrushOf("#1F2937"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            if (iconSrc != null)
            {
                iconBoard.Child = new Image
                {
                    Source = iconSrc,
                    Width = 32, Height = 32,
                    Stretch = Stretch.Uniform
                };
            }
            Grid.SetColumn(iconBoard, 0);
            headerGrid.Children.Add(iconBoard);

            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = "ZeroTick Optimizer",
                Foreground = BrushOf("#F8FAFC"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The initial badge text is replaced by ApplyModeUi before the window is shown.
            _txtBadge = new TextBlock
            {
                Text = T("KURULUM", "INSTALL", "УСТАНОВКА", "安装"),
                Foreground = BrushOf("#34D399"),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            };
            _badgePill = new Border
            {
                Background = BrushOf("#072920"),
                BorderBrush = BrushOf("#10B981"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _txtBadge
            };
            titleRow.Children.Add(_badgePill);
            titleStack.Children.Add(titleRow);
            _txtSubtitle = new TextBlock
            {
                Text = T("Windows FPS, Kernel & Düşük Gecikme Optimizasyonu — Kurulum Sihirbazı", "Windows FPS, Kernel & Low-Latency Optimizer — Setup Wizard", "Оптимизация FPS, ядра и задержек Windows — Мастер установки", "Windows 帧率、内核与低延迟优化引擎 — 安装向导"),
                Foreground = BrushOf("#94A3B8"),
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0)
            };
            titleStack.Children.Add(_txtSubtitle);
            Grid.SetColumn(titleStack, 1);
            headerGrid.Children.Add(titleStack);

            // The close button is ignored while an operation runs; the Closing handler below
            // covers other ways of closing.
            var closeBtn = MakeStyledButton("✕", "#111827", "#94A3B8", "#1E293B", new Thickness(10, 4, 10, 4));
            closeBtn.VerticalAlignment = VerticalAlignment.Top;
            closeBtn.Click += (s, e) => { if (!_busy) Close(); };
            Grid.SetColumn(closeBtn, 2);
            headerGrid.Children.Add(closeBtn);
            stack.Children.Add(headerGrid);

            // Shows _installDir as resolved in the constructor; it is never refreshed, and long
            // paths are cut with an ellipsis.
            var pathBoard = new Border
            {
                Background = BrushOf("#111827"),
                BorderBrush = BrushOf("#1E293B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var pathStack = new StackPanel();
            pathStack.Children.Add(new TextBlock
            {
                Text = T("HEDEF KURULUM KLASÖRÜ", "TARGET INSTALL FOLDER", "ЦЕЛЕВАЯ ПАПКА УСТАНОВКИ", "目标安装文件夹"),
                Foreground = BrushOf("#64748B"),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            pathStack.Children.Add(new TextBlock
            {
                Text = _installDir,
                Foreground = BrushOf("#E2E8F0"),
                FontSize = 13,
                FontFamily = new FontFamily("Consolas"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            pathBoard.Child = pathStack;
            stack.Children.Add(pathBoard);

            // Starts empty; ApplyModeUi writes the mode-specific explanation into it.
            _txtInfo = new TextBlock
            {
                Foreground = BrushOf("#CBD5E1"),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            stack.Children.Add(_txtInfo);

            _pnlInstallOpts = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // All three install options start checked; OnPrimaryClick reads the desktop and Start
            // Menu choices before the task starts, and reads the launch choice again when the
            // window finishes.
            _chkDesktop = MakeDarkCheckBox(T("Masaüstü kısayolu oluştur", "Create Desktop shortcut", "Создать ярлык на Рабочем столе", "创建桌面快捷方式"), true, "#10B981");
            _chkStartMenu = MakeDarkCheckBox(T("Başlat Menüsü kısayolları oluştur (Başlat + Kaldır)", "Create Start Menu shortcuts (Launch + Uninstall)", "Создать ярлыки в меню «Пуск» (Запуск + Удаление)", "创建开始菜单快捷方式（启动 + 卸载）"), true, "#10B981");
            _chkLaunch = MakeDarkCheckBox(T("Kurulum bitince ZeroTick Optimizer'ı başlat", "Launch ZeroTick Optimizer after setup", "Запустить ZeroTick Optimizer после установки", "安装完成后启动 ZeroTick Optimizer"), true, "#10B981");

            _pnlInstallOpts.Children.Add(_chkDesktop);
            _pnlInstallOpts.Children.Add(_chkStartMenu);
            _pnlInstallOpts.Children.Add(_chkLaunch);
            stack.Children.Add(_pnlInstallOpts);

            // The shared data folder under CommonApplicationData. OnPrimaryClick builds the same
            // path again for its confirmation check, so the two must stay in step.
            string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTick PRO");
            _pnlUninstallOpts = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Data removal starts unchecked, so a default uninstall leaves settings, licence and
            // backups in place.
            _chkRemoveData = MakeDarkCheckBox(T("Ayar, lisans ve sistem yedeklerini (" + dataRoot + ") de sil", "Also delete settings, license & system backups (" + dataRoot + ")", "Также удалить настройки, лицензию и резервные копии (" + dataRoot + ")", "同时删除设置、许可证和系统备份 (" + dataRoot + ")"), false, "#EF4444");
            _pnlUninstallOpts.Children.Add(_chkRemoveData);
            // The 28-pixel left margin lines the note up with the checkbox label text (18 box + 10
            // label margin).
            _pnlUninstallOpts.Children.Add(new TextBlock
            {
                Text = T("Not: Uygulanan sistem/oyun ayarlarını eski haline almak için kaldırmadan önce ZeroTick Optimizer içindeki 'Varsayılana Döndür' butonunu kullanmanız önerilir.", "Note: To revert applied system tweaks, use 'Restore Defaults' inside ZeroTick Optimizer before uninstalling.", "Примечание: чтобы вернуть исходные параметры системы, используйте «Сбросить по умолчанию» в ZeroTick Optimizer перед удалением.", "提示：若要恢复已应用的系统优化项，请在卸载前先在 ZeroTick Optimizer 内点击“恢复默认设置”。"),
                Foreground = BrushOf("#FBBF24"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(28, 4, 0, 0)
            });
            stack.Children.Add(_pnlUninstallOpts);

            // ClipToBounds with a 4-pixel corner radius keeps the thin progress bar inside the
            // rounded track.
            var pbBorder = new Border
            {
                Background = BrushOf("#111827"),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 4, 0, 6),
                ClipToBounds = true
            };
            // A 0–100 range lets the percentages passed to the progress callback go in unchanged.
            _pb = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Height = 6,
                Background = Brushes.Transparent,
                Foreground = BrushOf("#10B981"),
                BorderThickness = new Thickness(0)
            };
            pbBorder.Child = _pb;
            stack.Children.Add(pbBorder);

            _txtStatus = new TextBlock
            {
                Text = T("Hazır.", "Ready.", "Готово.", "就绪。"),
                Foreground = BrushOf("#94A3B8"),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 14)
            };
            stack.Children.Add(_txtStatus);

            // The star first column pushes the mode switch to the left edge and keeps Cancel and
            // the primary button together on the right.
            var btnGrid = new Grid();
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _btnSwitchUninstall = MakeStyledButton(T("Mevcut Kurulumu Kaldır", "Uninstall Existing", "Удалить установленную", "卸载现有版本"), "#2B1215", "#FCA5A5", "#7F1D1D", new Thickness(12, 8, 12, 8));
            _btnSwitchUninstall.HorizontalAlignment = HorizontalAlignment.Left;
            // Only switches toward uninstall, then rerenders through ApplyModeUi; it is ignored
            // while busy.
            _btnSwitchUninstall.Click += (s, e) => { if (!_busy) { _uninstallMode = true; ApplyModeUi(); } };
            Grid.SetColumn(_btnSwitchUninstall, 0);
            btnGrid.Children.Add(_btnSwitchUninstall);

            _btnCancel = MakeStyledButton(T("İptal", "Cancel", "Отмена", "取消"), "#151C2C", "#CBD5E1", "#263147", new Thickness(16, 8, 16, 8));
            _btnCancel.Margin = new Thickness(0, 0, 10, 0);
            _btnCancel.Click += (s, e) => { if (!_busy) Close(); };
            Grid.SetColumn(_btnCancel, 1);
            btnGrid.Children.Add(_btnCancel);

            // Its label and colours are replaced by ApplyModeUi; only the Click handler set here
            // stays the same.
            _btnPrimary = MakeStyledButton(T("Kurulumu Başlat", "Start Install", "Начать установку", "开始安装"), "#10B981", "#FFFFFF", "#34D399", new Thickness(18, 8, 18, 8));
            _btnPrimary.Click += OnPrimaryClick;
            Grid.SetColumn(_btnPrimary, 2);
            btnGrid.Children.Add(_btnPrimary);

            stack.Children.Add(btnGrid);

            mainBorder.Child = stack;
            Content = mainBorder;

            // Cancelling Closing while busy also blocks Alt+F4 and any other Close call during the
            // engine run.
            Closing += (s, e) => { if (_busy) e.Cancel = true; };

            // Must run after every control above exists, because it writes to all of them.
            ApplyModeUi();
        }

        /// <summary>
        /// Recomputes whether the target is already installed on every call, resets _completed and
        /// the progress bar, then restyles the whole window. Uninstall mode uses red styling, shows
        /// the data-removal panel and hides the switch button. Install mode picks update or install
        /// wording from the installed check and shows the switch button only when there is
        /// something to uninstall.
        /// </summary>
        private void ApplyModeUi()
        {
            bool installed = InstallerEngine.IsAlreadyInstalled(_installDir);
            // Clearing _completed means that after a finished update, clicking the re-enabled
            // switch button makes the primary button run an uninstall instead of closing the
            // window.
            _completed = false;
            _pb.Value = 0;

            if (_uninstallMode)
            {
                Title = T("ZeroTick Optimizer — Kaldır", "ZeroTick Optimizer — Uninstall", "ZeroTick Optimizer — Удаление", "ZeroTick Optimizer — 卸载");
                _txtBadge.Text = T("KALDIR", "UNINSTALL", "УДАЛЕНИЕ", "卸载");
                _txtBadge.Foreground = BrushOf("#F87171");
                _badgePill.Background = BrushOf("#2B1215");
                _badgePill.BorderBrush = BrushOf("#DC2626");
                _txtSubtitle.Text = T("Program Dosyaları, Kısayollar ve Program Ekle/Kaldır Temizliği", "Program Files, Shortcuts & Apps & Features Cleanup", "Очистка файлов программы, ярлыков и реестра удаления", "清理程序文件、快捷方式及应用列表注册项");
                _txtInfo.Text = T("ZeroTick Optimizer bu bilgisayardan kaldırılacak. Zamanlanmış otomatik başlatma görevi ve oluşturulan kısayollar temizlenir.", "ZeroTick Optimizer will be removed from this PC along with its scheduled autostart task and shortcuts.", "ZeroTick Optimizer будет удалён с этого ПК вместе с задачей автозапуска и созданными ярлыками.", "ZeroTick Optimizer 将从此电脑卸载，并清理开机自启计划任务与快捷方式。");
                _pnlInstallOpts.Visibility = Visibility.Collapsed;
                _pnlUninstallOpts.Visibility = Visibility.Visible;
                _btnSwitchUninstall.Visibility = Visibility.Collapsed;
                _btnPrimary.Content = T("ZeroTick Optimizer'ı Kaldır", "Uninstall ZeroTick Optimizer", "Удалить ZeroTick Optimizer", "卸载 ZeroTick Optimizer");
                _btnPrimary.Background = BrushOf("#DC2626");
                _btnPrimary.BorderBrush = BrushOf("#F87171");
                _pb.Foreground = BrushOf("#EF4444");
                _txtStatus.Text = T("Kaldırmaya hazır.", "Ready to uninstall.", "Готово к удалению.", "准备卸载。");
                _txtStatus.Foreground = BrushOf("#94A3B8");
            }
            else
            {
                Title = T("ZeroTick Optimizer — Kurulum Sihirbazı", "ZeroTick Optimizer — Setup Wizard", "ZeroTick Optimizer — Мастер установки", "ZeroTick Optimizer — 安装向导");
                // An existing install changes the badge, the info text and the primary label to
                // update wording; the engine call is still Install either way.
                _txtBadge.Text = installed ? T("GÜNCELLEME", "UPDATE", "ОБНОВЛЕНИЕ", "更新") : T("KURULUM", "INSTALL", "УСТАНОВКА", "安装");
                _txtBadge.Foreground = BrushOf("#34D399");
                _badgePill.Background = BrushOf("#072920");
                _badgePill.BorderBrush = BrushOf("#10B981");
                _txtSubtitle.Text = T("Windows FPS, Kernel & Düşük Gecikme Optimizasyonu — Kurulum Sihirbazı", "Windows FPS, Kernel & Low-Latency Optimizer — Setup Wizard", "Оптимизация FPS, ядра и задержек Windows — Мастер установки", "Windows 帧率、内核与低延迟优化引擎 — 安装向导");
                _txtInfo.Text = installed
                    ? T("Sisteminizde mevcut bir ZeroTick Optimizer kurulumu algılandı. Ayarlarınız, lisansınız ve yedekleriniz korunarak en güncel sürüme yükseltilecektir.", "An existing ZeroTick Optimizer installation was detected. Your settings, license, and backups will be preserved while updating to the latest version.", "Обнаружена установленная версия ZeroTick Optimizer. Ваши настройки, лицензия и резервные копии будут сохранены при обновлении до последней версии.", "检测到已安装的 ZeroTick Optimizer。您的设置、许可证和备份将在更新至最新版本时完整保留。")
                    : T("ZeroTick Optimizer sisteminize kurulacak ve Windows Program Ekle/Kaldır listesine eklenecektir. İlk ayarlar C:\\ProgramData\\ZeroTick PRO altında güvenle saklanır.", "ZeroTick Optimizer will be installed and registered in Windows Apps & Features. Backups are securely stored under C:\\ProgramData\\ZeroTick PRO.", "ZeroTick Optimizer будет установлен и зарегистрирован в Windows. Резервные копии надёжно хранятся в C:\\ProgramData\\ZeroTick PRO.", "ZeroTick Optimizer 将安装并注册到 Windows 应用列表中，系统备份安全保存在 C:\\ProgramData\\ZeroTick PRO。");
                _pnlInstallOpts.Visibility = Visibility.Visible;
                _pnlUninstallOpts.Visibility = Visibility.Collapsed;
                // The switch button is offered only when IsAlreadyInstalled reports an existing
                // install at _installDir.
                _btnSwitchUninstall.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
                _btnPrimary.Content = installed ? T("Güncelle / Yeniden Kur", "Update / Reinstall", "Обновить / Переустановить", "更新 / 重新安装") : T("Kurulumu Başlat", "Start Install", "Начать установку", "开始安装");
                _btnPrimary.Background = BrushOf("#10B981");
                _btnPrimary.BorderBrush = BrushOf("#34D399");
                _pb.Foreground = BrushOf("#10B981");
                _txtStatus.Text = T("Kuruluma hazır.", "Ready to install.", "Готово к установке.", "准备安装。");
                _txtStatus.Foreground = BrushOf("#94A3B8");
            }
        }

        /// <summary>
        /// Decides from the raw JSON text, without parsing it, whether the rollback file holds real
        /// saved state. It returns true when a "Reg" or "Power" property opens an object whose
        /// first member is a quoted key, or when any listed property name appears followed by a
        /// colon, whatever its value. Matching ignores case. {"Reg":{}} gives false,
        /// {"Reg":{"A":1}} gives true, and blank text gives false.
        /// </summary>
        private static bool HasRealRollbackSnapshot(string rawState)
        {
            if (string.IsNullOrWhiteSpace(rawState)) return false;
            if (System.Text.RegularExpressions.Regex.IsMatch(rawState, "\"(Reg|Power)\"\\s*:\\s*\\{\\s*\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return true;
            // Any one of these names is enough, even with a null or empty value, because the
            // pattern stops at the colon.
            return System.Text.RegularExpressions.Regex.IsMatch(rawState,
                "\"(OrigScheme|UltimateGuid|UltimateGuids|SwitchedToExistingUlt|ExistingUltPower|DisabledTasks|HiberOrigOn|MemCompOrig|MemCompOrigOn|OneDriveRunVal|LogiLdaRunVal|OrigTcpAutoTune|AutoTuningOrig|HypervisorOrig|HypervisorVsmOrig|AutoPagefileOrig|AutoPagefileOrigOff|WSearchWasRunning|OrigDns|DnsBackup|OrigNicPm|NicAdvOrig|OrigNicRsc|NicPmChanged|QosPolicies|ResStorOrig|ClassicRcCreated|AuditBcdBackup|OrigHz|OrigHzMap|WuSvcOrig|TempLiftedNoWu|TimerLockCreatedGlobal|SmartPrevScheme|SmartCrashGuard)\"\\s*:",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True only when a property named exactly "Key" or "KeyDpapi", ignoring case, has a
        /// non-empty string value. {"Key":""} and {"Key":null} give false, and "LicenseKey" does
        /// not match because the name must start right after a quote.
        /// </summary>
        private static bool HasStoredActiveLicense(string rawLic)
        {
            if (string.IsNullOrWhiteSpace(rawLic)) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(rawLic,
                "\"(KeyDpapi|Key)\"\\s*:\\s*\"[^\"]+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Async click handler with three stages: after completion it optionally launches and
        /// closes; for an uninstall that deletes data it may ask for confirmation first; otherwise
        /// it runs the engine off the UI thread and updates the window with the result.
        /// </summary>
        private async void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            if (_completed)
            {
                // Launching happens only after an install, never after an uninstall, and only when
                // the launch box is still checked at this click.
                if (!_uninstallMode && _chkLaunch.IsChecked == true)
                {
                    string target = Path.Combine(_installDir, "ZeroTick.exe");
                    // A missing executable, or a failure to start it, is skipped without a
                    // message; the window closes in every case.
                    if (File.Exists(target))
                    {
                        try
                        {
                            // The process starts through the shell with the install folder as its
                            // working directory.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = target,
                                WorkingDirectory = _installDir,
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                }
                Close();
                return;
            }

            // The mode and checkbox states are copied on the UI thread, because WPF controls
            // cannot be read from inside Task.Run.
            bool uninst = _uninstallMode;
            bool desktop = _chkDesktop.IsChecked == true;
            bool startMenu = _chkStartMenu.IsChecked == true;
            bool rmData = _chkRemoveData.IsChecked == true;

            // The check runs only for an uninstall that would delete the shared data folder; a
            // plain uninstall or an install goes straight to the engine.
            if (uninst && rmData)
            {
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTick PRO");
                    // Each kind of data is looked for in its main file and a .bak copy; the first
                    // file that qualifies ends that loop.
                    string[] backupCandidates = {
                        Path.Combine(root, "orijinal_degerler.json"),
                        Path.Combine(root, "orijinal_degerler.json.bak")
                    };
                    string[] licCandidates = {
                        Path.Combine(root, "zerotick_license.json"),
                        Path.Combine(root, "zerotick_license.json.bak")
                    };
                    bool hasBackup = false;
                    bool hasLic = false;
                    foreach (string p in backupCandidates)
                    {
                        if (!File.Exists(p)) continue;
                        try
                        {
                            // Reparse points such as symbolic links or junctions are skipped and
                            // never read, and a file that fails to read is skipped on its own.
                            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) continue;
                            if (HasRealRollbackSnapshot(File.ReadAllText(p, System.Text.Encoding.UTF8)))
                            {
                                hasBackup = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    foreach (string p in licCandidates)
                    {
                        if (!File.Exists(p)) continue;
                        try
                        {
                            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) continue;
                            if (HasStoredActiveLicense(File.ReadAllText(p, System.Text.Encoding.UTF8)))
                            {
                                hasLic = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    // With neither snapshot nor licence found, no dialog appears and deletion goes
                    // ahead as checked.
                    if (hasBackup || hasLic)
                    {
                        // Title and message come from three cases: both found, only backups, or
                        // only a licence.
                        string tTitle = (hasBackup && hasLic)
                            ? T("Sistem Yedekleri ve Aktif PRO Lisansı Algılandı", "System Backups & Active PRO License Detected", "Обнаружены резервные копии и активная PRO-лицензия", "检测到未还原的系统备份与已激活的 PRO 许可证")
                            : (hasBackup ? T("Geri Alınmamış Sistem Yedekleri Var", "Unreverted System Backups Detected", "Обнаружены невозвращённые резервные копии", "检测到尚未还原的系统备份") : T("Kayıtlı Aktif PRO Lisansı Algılandı", "Saved Active PRO License Detected", "Обнаружена сохранённая PRO-лицензия", "检测到本地保存的 PRO 许可证"));
                        string tMsg = (hasBackup && hasLic)
                            ? T("C:\\ProgramData\\ZeroTick PRO klasöründe hem geri alınmamış sistem yedekleriniz (orijinal_degerler.json / ZeroTick_Recovery.bat) hem de kayıtlı PRO lisansınız (zerotick_license.json) bulunuyor.\n\nBu klasörü silerseniz otomatik geri alma verileriniz ve yerel lisans dosyanız kalıcı olarak silinir (önce 'Varsayılana Döndür' yapmanız ve aktivasyon kodunuzu saklamanız önerilir).\n\nYine de tüm verileri kalıcı olarak silmek istiyor musunuz?", "Both unreverted system backups (orijinal_degerler.json / ZeroTick_Recovery.bat) and your saved PRO license (zerotick_license.json) exist under C:\\ProgramData\\ZeroTick PRO.\n\nDeleting this folder permanently removes automatic rollback data and your local license file (run 'Restore Defaults' first and keep your activation code safe).\n\nPermanently delete all data anyway?", "В папке C:\\ProgramData\\ZeroTick PRO хранятся как резервные копии системы (orijinal_degerler.json / ZeroTick_Recovery.bat), так и ваша PRO-лицензия (zerotick_license.json).\n\nУдаление папки навсегда сотрёт данные автоотката и локальный файл лицензии. Рекомендуется сначала выполнить «Сбросить по умолчанию» и сохранить код активации.\n\nВсё равно удалить все данные навсегда?", "C:\\ProgramData\\ZeroTick PRO 下同时存在尚未还原的系统备份 (orijinal_degerler.json / ZeroTick_Recovery.bat) 与本地 PRO 许可证 (zerotick_license.json)。\n\n删除此文件夹将永久清除自动回滚数据及本地许可证文件（建议先执行“恢复默认设置”并妥善保管激活码）。\n\n确定仍要永久删除全部数据吗？")
                            : (hasBackup ? T("C:\\ProgramData\\ZeroTick PRO altında kayıtlı orijinal sistem ayarlarınız (orijinal_degerler.json ve ZeroTick_Recovery.bat) bulunuyor.\n\nBu klasörü silerseniz uygulanan optimizasyonları sonradan otomatik geri alma şansınız kalmaz. Önce ZeroTick içinden 'Varsayılana Döndür' yapmanız önerilir.\n\nYine de yedekleri kalıcı olarak silmek istiyor musunuz?", "Original system backups (orijinal_degerler.json and ZeroTick_Recovery.bat) exist under C:\\ProgramData\\ZeroTick PRO.\n\nDeleting this folder permanently removes automatic rollback data. Use 'Restore Defaults' inside ZeroTick first.\n\nPermanently delete backups anyway?", "В C:\\ProgramData\\ZeroTick PRO найдены резервные копии исходных параметров (orijinal_degerler.json и ZeroTick_Recovery.bat).\n\nПри удалении папки автоматический откат станет невозможен. Сначала используйте «Сбросить по умолчанию».\n\nУдалить резервные копии навсегда?", "C:\\ProgramData\\ZeroTick PRO 下存在原始系统备份 (orijinal_degerler.json 与 ZeroTick_Recovery.bat)。\n\n删除此文件夹后将无法自动回滚已应用的优化，建议先在软件内执行“恢复默认设置”。\n\n确定仍要永久删除备份吗？")
                            : T("C:\\ProgramData\\ZeroTick PRO altında bu cihaza mühürlenmiş aktif PRO lisans dosyanız (zerotick_license.json) bulunuyor.\n\nBu klasörü silerseniz yeniden kurulum sonrasında ZTACT-... aktivasyon kodunuzu veya lisans anahtarınızı tekrar girmeniz gerekecektir.\n\nYine de lisans ve ayar klasörünü silmek istiyor musunuz?", "Your active PRO license file (zerotick_license.json) is stored under C:\\ProgramData\\ZeroTick PRO.\n\nIf you delete this folder, you will need to re-enter your ZTACT-... activation code or license key if you reinstall ZeroTick later.\n\nDelete the license and settings folder anyway?", "В папке C:\\ProgramData\\ZeroTick PRO сохранён файл активной PRO-лицензии (zerotick_license.json).\n\nЕсли удалить эту папку, при повторной установке потребуется заново ввести код активации ZTACT-... или ключ лицензии.\n\nУдалить папку лицензии и настроек?", "C:\\ProgramData\\ZeroTick PRO 下保存有当前设备的已激活 PRO 许可证文件 (zerotick_license.json)。\n\n如果删除此文件夹，日后重新安装时需重新输入 ZTACT-... 激活码或许可证密钥。\n\n确定仍要删除许可证与设置文件夹吗？"));

                        // Declining unchecks the removal box and returns before anything runs, so
                        // a second click on the primary button uninstalls while keeping the data.
                        if (!ShowDarkConfirmDialog(tTitle, tMsg,
                            T("Evet, Kalıcı Olarak Sil", "Yes, Permanently Delete", "Да, удалить навсегда", "是，永久删除"),
                            T("Vazgeç (Verileri Koru)", "Cancel (Keep Data)", "Отмена (Сохранить)", "取消（保留数据）")))
                        {
                            _chkRemoveData.IsChecked = false;
                            return;
                        }
                    }
                }
                catch { }
            }

            // The buttons are disabled and _busy is set before the first await, so no click can
            // start a second run while this one is in progress.
            _busy = true;
            _btnPrimary.IsEnabled = false;
            _btnCancel.IsEnabled = false;
            _btnSwitchUninstall.IsEnabled = false;

            // Called from the worker thread; BeginInvoke queues each update on the UI thread
            // without making the worker wait for it.
            Action<int, string> prog = (pct, msg) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _pb.Value = pct;
                    _txtStatus.Text = msg;
                }));
            };

            try
            {
                // Engine work runs on the thread pool so the window stays responsive; an exception
                // thrown inside comes back at this await and lands in the catch below.
                await Task.Run(() =>
                {
                    if (uninst)
                        InstallerEngine.Uninstall(_installDir, rmData, prog);
                    else
                        InstallerEngine.Install(_installDir, desktop, startMenu, prog);
                });

                // Success: the bar is forced to 100 because the engine's last reported percentage
                // may be lower.
                _completed = true;
                _pb.Value = 100;
                _txtStatus.Foreground = BrushOf("#34D399");
                // The finish label depends on the mode and the launch box at this moment; the
                // launch box is read again when the button is clicked.
                _btnPrimary.Content = uninst
                    ? T("Tamam / Kapat", "OK / Close", "ОК / Закрыть", "完成 / 关闭")
                    : (_chkLaunch.IsChecked == true ? T("Başlat ve Kapat", "Launch & Close", "Запустить и закрыть", "启动并关闭") : T("Bitir", "Finish", "Готово", "完成"));
                // Cancel is hidden after success, leaving the primary button and the header close
                // button.
                _btnCancel.Visibility = Visibility.Collapsed;

            }
            catch (Exception ex)
            {
                // The exception message is shown both in the status line and in a modal dialog;
                // _completed stays false, so the primary button runs the same operation again.
                _txtStatus.Text = T("Hata: ", "Error: ", "Ошибка: ", "错误：") + ex.Message;
                _txtStatus.Foreground = BrushOf("#F87171");
                ShowDarkErrorDialog(uninst ? T("ZeroTick Optimizer — Kaldırma Hatası", "ZeroTick Optimizer — Uninstall Error", "ZeroTick Optimizer — Ошибка удаления", "ZeroTick Optimizer — 卸载错误") : T("ZeroTick Optimizer — Kurulum Hatası", "ZeroTick Optimizer — Setup Error", "ZeroTick Optimizer — Ошибка установки", "ZeroTick Optimizer — 安装错误"),
                    (uninst ? T("Kaldırma hatası:\n", "Uninstall error:\n", "Ошибка удаления:\n", "卸载出错：\n") : T("Kurulum hatası:\n", "Setup error:\n", "Ошибка установки:\n", "安装出错：\n")) + ex.Message);
            }
            finally
            {
                // Runs after success and failure alike, clearing _busy and re-enabling all three
                // buttons, including the mode switch after a successful run.
                _busy = false;
                _btnPrimary.IsEnabled = true;
                _btnCancel.IsEnabled = true;
                _btnSwitchUninstall.IsEnabled = true;
            }
        }
    }
}
