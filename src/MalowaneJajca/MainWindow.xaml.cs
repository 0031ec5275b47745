/*
 * Runs a map overlay window that plots points found in two polled logs and lets the user mark,
 * unmark and delete them. Each 500 ms tick turns clientscript.log lines that match a rule's
 * detection pattern into marked points. In console.log, a "Pozycja gracza:" line puts the player's
 * coordinates on the next line, and rule matches there unmark the point nearest the player. Points
 * are kept in worldPoints, saved as versioned JSON and placed on a zoomable canvas through
 * WorldToPixel. Named profiles hold rules, log folder, map and hotkeys; ApplyProfile makes one
 * live, and ReadProfile turns the form back into one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Ellipse = System.Windows.Shapes.Ellipse;
using Polygon = System.Windows.Shapes.Polygon;

namespace MalowaneJajca
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These IDs link RegisterHotKey, UnregisterHotKeys and the switch in HwndHook. Each is
        /// named after its action; the keys come from currentHotkeys.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        private const int HOTKEY_FULLSCREEN = 9000;
        private const int HOTKEY_SIZE = 9001;
        private const int HOTKEY_OPACITY = 9002;
        private const int HOTKEY_ZOOM_OUT = 9003;
        private const int HOTKEY_ZOOM_IN = 9004;
        private const int HOTKEY_DELETE_NEAREST = 9005;
        /// <summary>
        /// MOD_NOREPEAT is OR-ed into every registration so holding a combination down sends one
        /// WM_HOTKEY instead of a stream of repeats.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// The default map is also the image whose pixel size sets width and height in the
        /// constructor, and those stay fixed when MapSourceCombo switches images.
        /// </summary>
        private const string DefaultMapFile = "map_base.jpg";
        private const string DefaultProfileName = "Domyślny";
        /// <summary>
        /// SavePoints writes this number; LoadPoints refuses files with a higher version and
        /// converts files with a lower one.
        /// </summary>
        private const int PointsFormatVersion = 4;

        private BitmapImage image;
        private Image mapControl;
        /// <summary>
        /// width and height are the unzoomed map size in pixels; every canvas size and pixel
        /// position is these values times zoomLevel.
        /// </summary>
        private double width;
        private double height;
        private bool isFullscreen;
        /// <summary>
        /// alpha is the window opacity outside fullscreen; ToggleAlpha switches it between 0.5 and
        /// 1 and ToggleFullscreen restores it on leaving fullscreen.
        /// </summary>
        private double alpha = 0.5;
        private double zoomLevel = 1d;
        private HashSet<int> selectedPoints = new HashSet<int>();
        /// <summary>
        /// worldPoints is keyed by ObjectRuleEngine.PointKey of type and coordinates. Deleted
        /// points keep their entry with Deleted set, are still saved and still block AddPoint at
        /// the same key.
        /// </summary>
        private Dictionary<string, PointData> worldPoints = new Dictionary<string, PointData>();
        /// <summary>
        /// LoadPoints rebuilds the index from worldPoints; AddPoint adds new points to it and
        /// builds it itself if it is still null.
        /// </summary>
        private PointSpatialIndex spatialIndex;
        /// <summary>
        /// playerPos and playerZ hold the last coordinates parsed from console.log and stay null
        /// until one arrives; they are cleared when the console log path changes or its reader
        /// reports a reset.
        /// </summary>
        private (double X, double Y)? playerPos;
        private double? playerZ;
        private (double X, double Y)? lastPlayerPos;
        private Ellipse playerMarker;
        private HwndSource hwndSource;
        private string loadedMapFile = DefaultMapFile;
        private readonly string pointsFile;
        private string clientLog = MtaPaths.DefaultDirectory + "\\MTA\\logs\\clientscript.log";
        private string consoleLog = MtaPaths.DefaultDirectory + "\\MTA\\logs\\console.log";
        private readonly IncrementalLogReader clientReader = new IncrementalLogReader(false);
        private readonly IncrementalLogReader consoleReader = new IncrementalLogReader(true);
        /// <summary>
        /// This is a field rather than a local so that a marker line read as the last line of one
        /// tick makes CheckConsole parse the first line of the next tick.
        /// </summary>
        private bool expectingPlayerCoordinates;
        /// <summary>
        /// draftObjectRules are the copies edited in the form, while objectRules and objectRuleMap
        /// come from the last applied profile and drive detection, unmarking and drawing until
        /// ApplyProfile runs again.
        /// </summary>
        private ObservableCollection<ObjectRule> draftObjectRules = new ObservableCollection<ObjectRule>();
        private List<CompiledObjectRule> objectRules = new List<CompiledObjectRule>();
        private Dictionary<string, CompiledObjectRule> objectRuleMap = new Dictionary<string, CompiledObjectRule>();
        /// <summary>
        /// Ids of rules whose regex timed out; CheckConsole and CheckClientscript skip them until
        /// ApplyProfile clears both sets.
        /// </summary>
        private readonly HashSet<string> timedOutUnmarkRules = new HashSet<string>();
        private readonly HashSet<string> timedOutDetectionRules = new HashSet<string>();
        private DispatcherTimer checkTimer;
        private bool isPanning;
        private Point panStart;
        private readonly string profilesPath;
        private Dictionary<string, ViewerProfile> profiles = new Dictionary<string, ViewerProfile>();
        private string activeProfile = DefaultProfileName;
        /// <summary>
        /// True while PopulateProfiles replaces the combo items, so the selection changes that
        /// causes are not taken as a profile switch.
        /// </summary>
        private bool loadingProfile;
        /// <summary>
        /// The bindings actually registered with Windows; they can differ from the key boxes until
        /// the profile is saved and applied.
        /// </summary>
        private HotkeySettings currentHotkeys = new HotkeySettings();
        private readonly List<string> hotkeyWarnings = new List<string>();
        private readonly ObjectCatalogClient objectCatalogClient = new ObjectCatalogClient(null);
        private readonly CancellationTokenSource updateCancellation = new CancellationTokenSource();
        private DispatcherTimer objectUpdateTimer;
        /// <summary>
        /// Rules from the last successful catalog fetch; empty until one succeeds.
        /// </summary>
        private List<ObjectRule> remoteObjectRules = new List<ObjectRule>();
        /// <summary>
        /// Stops a timer tick and a button click from running two fetches at once.
        /// </summary>
        private bool checkingObjectUpdates;
        /// <summary>
        /// Set first in OnClosed so code resuming after an await stops touching the closed window.
        /// </summary>
        private bool isClosed;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public MainWindow()
            : this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MalowaneJajca"))
        {
        }

        /// <summary>
        /// The data directory decides where map_points.json and profiles.json live; the public
        /// constructor passes a MalowaneJajca folder under LocalApplicationData.
        /// </summary>
        internal MainWindow(string dataDirectory)
        {
            pointsFile = System.IO.Path.Combine(dataDirectory, "map_points.json");
            profilesPath = System.IO.Path.Combine(dataDirectory, "profiles.json");
            try
            {
                InitializeComponent();
                // Catalog checks start on Loaded, once the window has been laid out and rendered,
                // instead of during construction.
                Loaded += StartObjectUpdateChecks;
                Title = typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? "MalowaneJajca";

                // The map and its control must exist before profiles are applied, because
                // ApplyZoom sizes mapControl and ApplyProfile calls ApplyMapStyle and DrawPoints.
                image = LoadMapImage(DefaultMapFile);
                width = image.PixelWidth;
                height = image.PixelHeight;
                mapControl = new Image
                {
                    Source = image,
                    Width = width,
                    Height = height,
                    Stretch = Stretch.Fill
                };
                MapCanvas.Children.Add(mapControl);
                MapCanvas.Width = width;
                MapCanvas.Height = height;
                ApplyZoom();

                // Profiles are applied before points load, so objectRuleMap is filled when
                // LoadPoints draws. hwndSource is still null here, so ApplyProfile registers no
                // hotkeys yet.
                LoadProfiles();
                PopulateProfiles();
                ApplyProfile(profiles[activeProfile]);

                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pointsFile));
                // With no points file yet, the first map_points.json found in another
                // LocalApplicationData folder, the program folder or the current directory is
                // copied in, without overwriting.
                if (!File.Exists(pointsFile))
                {
                    string legacyPoints = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MalowaneJajca (3.0)", "map_points.json");
                    if (!File.Exists(legacyPoints))
                    {
                        legacyPoints = System.IO.Path.Combine(AppContext.BaseDirectory, "map_points.json");
                    }
                    if (!File.Exists(legacyPoints))
                    {
                        legacyPoints = System.IO.Path.GetFullPath("map_points.json");
                    }
                    if (File.Exists(legacyPoints))
                    {
                        File.Copy(legacyPoints, pointsFile, false);
                    }
                }

                LoadPoints();
                SetupEvents();

                if (File.Exists(clientLog))
                {
                    Console.WriteLine("✓ Znaleziony clientscript.log: " + clientLog);
                }
                else
                {
                    Console.WriteLine("❌ Brak clientscript.log: " + clientLog);
                }
                if (File.Exists(consoleLog))
                {
                    Console.WriteLine("✓ Znaleziony console.log: " + consoleLog);
                }
                else
                {
                    Console.WriteLine("❌ Brak console.log: " + consoleLog);
                }

                // The lines returned by this first read are discarded and never pass through
                // CheckConsole's parsing.
                consoleReader.ReadLines(consoleLog);

                // A DispatcherTimer ticks on the UI thread, so both log handlers can update
                // controls directly.
                checkTimer = new DispatcherTimer();
                checkTimer.Interval = TimeSpan.FromMilliseconds(500);
                checkTimer.Tick += (s, e) =>
                {
                    CheckClientscript();
                    CheckConsole();
                };
                checkTimer.Start();

                Console.WriteLine("✓ Aplikacja uruchomiona pomyślnie");
            }
            catch (Exception ex)
            {
                // Any start-up failure is logged and shown with its stack trace, then the window
                // closes.
                Console.WriteLine("❌ Błąd inicjalizacji: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                MessageBox.Show("Błąd: " + ex.Message + "\n\n" + ex.StackTrace);
                Close();
            }
        }

        /// <summary>
        /// Going back to the map view registers the current hotkeys again and lists in a dialog any
        /// that another application already holds.
        /// </summary>
        private void MapTab_Click(object sender, RoutedEventArgs e)
        {
            MapView.Visibility = Visibility.Visible;
            ConfigView.Visibility = Visibility.Collapsed;
            MapTabButton.Background = (Brush)FindResource("Accent");
            ConfigTabButton.Background = new SolidColorBrush(Color.FromRgb(35, 42, 53));
            if (hwndSource != null)
            {
                UnregisterHotKeys();
                RegisterHotKeys(hwndSource.Handle);
                if (hotkeyWarnings.Count > 0)
                {
                    MessageBox.Show(string.Join("\n", hotkeyWarnings), "Zajęte skróty");
                }
            }
        }

        /// <summary>
        /// A registered hotkey reaches the window as WM_HOTKEY instead of a key press, so
        /// unregistering lets Keybind_PreviewKeyDown capture the same combinations while editing.
        /// </summary>
        private void ConfigTab_Click(object sender, RoutedEventArgs e)
        {
            UnregisterHotKeys();
            MapView.Visibility = Visibility.Collapsed;
            ConfigView.Visibility = Visibility.Visible;
            ConfigTabButton.Background = (Brush)FindResource("Accent");
            MapTabButton.Background = new SolidColorBrush(Color.FromRgb(35, 42, 53));
        }

        /// <summary>
        /// Reads profiles.json, or when it is missing a profiles.json from one of two other
        /// LocalApplicationData folders, which is then written to profilesPath at once.
        /// </summary>
        private void LoadProfiles()
        {
            try
            {
                string legacyPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MalowaneJajca (3.0)", "profiles.json");
                if (!File.Exists(legacyPath))
                {
                    legacyPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MtaMapViewer", "profiles.json");
                }
                string sourcePath = File.Exists(profilesPath) ? profilesPath : legacyPath;
                if (File.Exists(sourcePath))
                {
                    profiles = JsonSerializer.Deserialize<Dictionary<string, ViewerProfile>>(File.ReadAllText(sourcePath)) ?? new Dictionary<string, ViewerProfile>();
                    if (sourcePath != profilesPath)
                    {
                        PersistProfiles();
                    }
                }
            }
            catch (Exception ex)
            {
                // Profiles read before a failed write stay loaded. An unreadable profiles.json is
                // copied aside first, so the defaults saved later do not destroy it.
                string message = "Błąd pliku konfiguracji: " + ex.Message;
                if (File.Exists(profilesPath))
                {
                    message += "\nKopia pliku: " + CopyAside(profilesPath);
                }
                MessageBox.Show(message, "Konfiguracja");
            }
            // Whatever happened above, at least one profile exists afterwards and activeProfile
            // names an existing key, falling back to the first key.
            if (profiles.Count == 0)
            {
                profiles[DefaultProfileName] = new ViewerProfile();
            }
            activeProfile = profiles.ContainsKey(activeProfile) ? activeProfile : profiles.Keys.First();
        }

        private static string CopyAside(string path)
        {
            // Keeps an unreadable file under a timestamped name and returns that name.
            string copyPath = path + "." + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(path, copyPath);
            return copyPath;
        }

        /// <summary>
        /// The JSON goes to a .tmp file first and then replaces profiles.json in one move, so a
        /// write that fails midway leaves the old file in place.
        /// </summary>
        private void PersistProfiles()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(profilesPath));
            string tempPath = profilesPath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, profilesPath, true);
        }

        /// <summary>
        /// Lists profile names alphabetically and selects the active one under the loadingProfile
        /// guard.
        /// </summary>
        private void PopulateProfiles()
        {
            loadingProfile = true;
            ProfileCombo.ItemsSource = profiles.Keys.OrderBy(name => name).ToList();
            ProfileCombo.SelectedItem = activeProfile;
            loadingProfile = false;
        }

        /// <summary>
        /// Makes a profile live: compiled rules, editor copies, log paths, hotkeys, map file and
        /// style all come from it, and the points are redrawn with its rules.
        /// </summary>
        private void ApplyProfile(ViewerProfile profile)
        {
            List<ObjectRule> rules = profile.GetObjectRules();
            // Compile runs before any field changes, so a rule set that fails to compile throws
            // with the previous rules still active.
            objectRules = ObjectRuleEngine.Compile(rules);
            timedOutUnmarkRules.Clear();
            timedOutDetectionRules.Clear();
            objectRuleMap = objectRules.ToDictionary(rule => rule.Definition.Id);
            // The editor gets copies, so edits in the form change neither the stored profile nor
            // the compiled rules until a save.
            draftObjectRules = new ObservableCollection<ObjectRule>(rules.Select(rule => rule.Copy()));
            ObjectRuleCombo.ItemsSource = draftObjectRules;
            ObjectRuleCombo.SelectedIndex = draftObjectRules.Count > 0 ? 0 : -1;
            ObjectRuleEditor.IsEnabled = draftObjectRules.Count > 0;
            // The client log reader is reset on every apply, while ApplyMtaDirectory resets the
            // console reader only when its path changes.
            clientReader.Reset();
            ApplyMtaDirectory(profile.MtaDirectory);
            SetKeybindFields(profile.Hotkeys ?? new HotkeySettings());
            // Invalid stored hotkeys fall back to the defaults, and the key boxes are refilled so
            // they show what is actually bound.
            try
            {
                (profile.Hotkeys ?? new HotkeySettings()).Validate();
                currentHotkeys = profile.Hotkeys ?? new HotkeySettings();
            }
            catch
            {
                currentHotkeys = new HotkeySettings();
                SetKeybindFields(currentHotkeys);
            }
            // Keys are registered again only while the map view is showing, matching
            // ConfigTab_Click, which unregisters them.
            UnregisterHotKeys();
            if (hwndSource != null && ConfigView.Visibility != Visibility.Visible)
            {
                RegisterHotKeys(hwndSource.Handle);
            }
            // A map file not offered by MapSourceCombo leaves SelectedIndex at -1 and falls back
            // to the default map.
            MapSourceCombo.SelectedValue = profile.MapFile;
            if (MapSourceCombo.SelectedIndex < 0)
            {
                MapSourceCombo.SelectedValue = DefaultMapFile;
            }
            // Stored styles outside 0..2 are clamped; 5 becomes 2 and -1 becomes 0.
            MapStyleCombo.SelectedIndex = Math.Clamp(profile.MapStyle, 0, 2);
            ApplyMapStyle();
            DrawPoints();
            RefreshObjectUpdateButton();
        }

        private ViewerProfile ReadProfile()
        {
            return ReadProfileCore(true);
        }

        /// <summary>
        /// Builds a profile from the form, throwing on invalid hotkeys and, when asked, on rules
        /// that do not compile. The rules are copied so later form edits do not reach the returned
        /// profile.
        /// </summary>
        private ViewerProfile ReadProfileCore(bool validateObjectRules)
        {
            List<ObjectRule> rules = draftObjectRules.Select(rule => rule.Copy()).ToList();
            if (validateObjectRules)
            {
                ObjectRuleEngine.Compile(rules);
            }
            HotkeySettings hotkeys = ReadKeybindFields();
            hotkeys.Validate();
            return new ViewerProfile
            {
                ObjectRules = rules,
                AppliedCatalogUpdates = CurrentCatalogReceipts().ToDictionary(pair => pair.Key, pair => pair.Value),
                MapStyle = Math.Max(0, MapStyleCombo.SelectedIndex),
                MapFile = MapSourceCombo.SelectedValue as string ?? DefaultMapFile,
                MtaDirectory = MtaPaths.Normalize(MtaDirectoryBox.Text),
                Hotkeys = hotkeys
            };
        }

        /// <summary>
        /// Stores the form in the active profile, writes the file and applies it, so compiled
        /// rules, log paths and hotkeys follow the saved text; validation errors are shown before
        /// anything is stored.
        /// </summary>
        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                profiles[activeProfile] = ReadProfile();
                PersistProfiles();
                ApplyProfile(profiles[activeProfile]);
                StatusText.Text = "Zapisano konfigurację";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nieprawidłowa konfiguracja", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The current form is kept in the old profile and copied under the new name; calling
        /// ReadProfile twice gives the two profiles separate objects.
        /// </summary>
        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            // Names are trimmed; a blank name, or a cancelled box, which returns an empty string,
            // does nothing.
            string name = Microsoft.VisualBasic.Interaction.InputBox("Nazwa nowej konfiguracji:", "Nowa konfiguracja", "Nowa konfiguracja").Trim();
            if (name.Length == 0)
            {
                return;
            }
            if (profiles.ContainsKey(name))
            {
                MessageBox.Show("Taka konfiguracja już istnieje.");
                return;
            }
            try
            {
                profiles[activeProfile] = ReadProfile();
                profiles[name] = ReadProfile();
                activeProfile = name;
                PersistProfiles();
                PopulateProfiles();
                ApplyProfile(profiles[name]);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Nieprawidłowa konfiguracja");
            }
        }

        /// <summary>
        /// Moves the same profile object to the new key; its content does not change, so nothing is
        /// applied again.
        /// </summary>
        private void RenameProfile_Click(object sender, RoutedEventArgs e)
        {
            string name = Microsoft.VisualBasic.Interaction.InputBox("Nowa nazwa konfiguracji:", "Zmień nazwę", activeProfile).Trim();
            if (name.Length == 0 || name == activeProfile)
            {
                return;
            }
            if (profiles.ContainsKey(name))
            {
                MessageBox.Show("Taka konfiguracja już istnieje.");
                return;
            }
            profiles[name] = profiles[activeProfile];
            profiles.Remove(activeProfile);
            activeProfile = name;
            PersistProfiles();
            PopulateProfiles();
        }

        /// <summary>
        /// At least one profile must remain; afterwards the first key in dictionary order becomes
        /// active and is applied.
        /// </summary>
        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (profiles.Count < 2)
            {
                MessageBox.Show("Zostaw co najmniej jedną konfigurację.");
                return;
            }
            profiles.Remove(activeProfile);
            activeProfile = profiles.Keys.First();
            PersistProfiles();
            PopulateProfiles();
            ApplyProfile(profiles[activeProfile]);
        }

        /// <summary>
        /// Leaving a profile saves the form into it first; if that fails the combo is set back to
        /// the active profile and the switch is dropped.
        /// </summary>
        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loadingProfile || ProfileCombo.SelectedItem is not string name || !profiles.ContainsKey(name))
            {
                return;
            }
            try
            {
                profiles[activeProfile] = ReadProfile();
                PersistProfiles();
            }
            catch (Exception ex)
            {
                PopulateProfiles();
                MessageBox.Show(ex.Message, "Popraw konfigurację przed zmianą profilu");
                return;
            }
            activeProfile = name;
            ApplyProfile(profiles[name]);
        }

        /// <summary>
        /// An imported file replaces the content of the active profile rather than adding a new
        /// one, and it is validated before being stored.
        /// </summary>
        private void ImportProfile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Konfiguracja JSON (*.json)|*.json"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            try
            {
                ViewerProfile profile = JsonSerializer.Deserialize<ViewerProfile>(File.ReadAllText(dialog.FileName))
                    ?? throw new InvalidDataException("Plik jest pusty.");
                ValidateProfile(profile);
                profiles[activeProfile] = profile;
                PersistProfiles();
                ApplyProfile(profile);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie można wczytać konfiguracji: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports the form as it stands, including unsaved edits; an invalid form is reported and
        /// no file is written.
        /// </summary>
        private void ExportProfile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Konfiguracja JSON (*.json)|*.json",
                FileName = activeProfile + ".json"
            };
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }
            try
            {
                ViewerProfile profile = ReadProfile();
                File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
                StatusText.Text = "Wyeksportowano konfigurację";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Only the exceptions matter here; the compiled rules and the normalized path are
        /// discarded.
        /// </summary>
        private void ValidateProfile(ViewerProfile profile)
        {
            ObjectRuleEngine.Compile(profile.GetObjectRules());
            MtaPaths.Normalize(profile.MtaDirectory);
            (profile.Hotkeys ?? new HotkeySettings()).Validate();
        }

        /// <summary>
        /// A directory that MtaPaths.Normalize rejects falls back to MtaPaths.DefaultDirectory,
        /// which the box then shows.
        /// </summary>
        private void ApplyMtaDirectory(string directory)
        {
            try
            {
                directory = MtaPaths.Normalize(directory);
            }
            catch
            {
                directory = MtaPaths.DefaultDirectory;
            }
            MtaDirectoryBox.Text = directory;
            string logsDirectory = MtaPaths.LogsDirectory(directory);
            string newClientLog = System.IO.Path.Combine(logsDirectory, "clientscript.log");
            string newConsoleLog = System.IO.Path.Combine(logsDirectory, "console.log");
            // Paths compare case-insensitively; a reader is reset only when its file really
            // changes, and a new console log also drops the known player position.
            if (!string.Equals(newClientLog, clientLog, StringComparison.OrdinalIgnoreCase))
            {
                clientReader.Reset();
            }
            if (!string.Equals(newConsoleLog, consoleLog, StringComparison.OrdinalIgnoreCase))
            {
                consoleReader.Reset();
                expectingPlayerCoordinates = false;
                playerPos = null;
                playerZ = null;
                lastPlayerPos = null;
            }
            clientLog = newClientLog;
            consoleLog = newConsoleLog;
            MtaLogHint.Text = "Logi: " + logsDirectory + (Directory.Exists(logsDirectory) ? "" : " (folder jeszcze nie istnieje)");
        }

        /// <summary>
        /// Only fills the box and the hint; the folder takes effect when the profile is saved and
        /// applied.
        /// </summary>
        private void BrowseMta_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Wybierz folder instalacji MTA",
                Multiselect = false
            };
            if (Directory.Exists(MtaDirectoryBox.Text))
            {
                dialog.InitialDirectory = MtaDirectoryBox.Text;
            }
            if (dialog.ShowDialog(this).GetValueOrDefault())
            {
                MtaDirectoryBox.Text = dialog.FolderName;
                MtaLogHint.Text = "Logi: " + MtaPaths.LogsDirectory(dialog.FolderName) + " · kliknij Zapisz";
            }
        }

        private void ObjectRule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ObjectRuleEditor.IsEnabled = ObjectRuleCombo.SelectedItem != null;
        }

        private void AddObjectRule_Click(object sender, RoutedEventArgs e)
        {
            // New rules are numbered from the list size, so adding to three rules gives "Obiekt
            // 4".
            var rule = new ObjectRule { Name = $"Obiekt {draftObjectRules.Count + 1}" };
            draftObjectRules.Add(rule);
            ObjectRuleCombo.SelectedItem = rule;
        }

        private void RemoveObjectRule_Click(object sender, RoutedEventArgs e)
        {
            if (ObjectRuleCombo.SelectedItem is not ObjectRule rule)
            {
                return;
            }
            // Removal only changes the draft; the Update button is refreshed because its plan is
            // computed against the draft rules.
            draftObjectRules.Remove(rule);
            ObjectRuleCombo.SelectedIndex = draftObjectRules.Count > 0 ? 0 : -1;
            RefreshObjectUpdateButton();
        }

        /// <summary>
        /// Deleted points and points whose type has no rule in the active profile are hidden and
        /// skipped by clicks and hotkeys, but stay in worldPoints and in the saved file.
        /// </summary>
        private bool IsVisiblePoint(PointData point)
        {
            return !point.Deleted && objectRuleMap.ContainsKey(point.ObjectTypeId);
        }

        private async void CheckObjectUpdates_Click(object sender, RoutedEventArgs e)
        {
            await CheckForObjectUpdatesAsync();
        }

        private async void StartObjectUpdateChecks(object sender, RoutedEventArgs e)
        {
            // The catalog is checked once an hour, and once right away so the Update button can
            // show soon after start.
            objectUpdateTimer = new DispatcherTimer();
            objectUpdateTimer.Interval = TimeSpan.FromHours(1);
            objectUpdateTimer.Tick += async (s, args) => await CheckForObjectUpdatesAsync();
            objectUpdateTimer.Start();
            await CheckForObjectUpdatesAsync();
        }

        /// <summary>
        /// Fetches the catalog one request at a time. The window can close during the await, so
        /// isClosed is checked after it, and once closed the exception filters drop errors without
        /// touching controls.
        /// </summary>
        private async Task CheckForObjectUpdatesAsync()
        {
            if (checkingObjectUpdates || isClosed)
            {
                return;
            }
            checkingObjectUpdates = true;
            CheckObjectUpdatesButton.IsEnabled = false;
            ObjectUpdatesStatus.Text = "Sprawdzanie nowych typów…";
            try
            {
                List<ObjectRule> fetched = await objectCatalogClient.FetchAsync(updateCancellation.Token);
                if (isClosed)
                {
                    return;
                }
                remoteObjectRules = fetched;
                RefreshObjectUpdateButton();
                // The change count is planned against the draft rules and the stored profile's
                // receipts.
                int changes = CatalogUpdates.Plan(remoteObjectRules, draftObjectRules, CurrentCatalogReceipts()).Count;
                ObjectUpdatesStatus.Text = changes > 0
                    ? $"Zmiany w katalogu: {changes}. Kliknij Update w prawym górnym rogu."
                    : "Brak zmian w katalogu dla tego profilu.";
            }
            catch (Exception ex) when (!isClosed)
            {
                // OperationCanceledException gets its own message; other failures show their text.
                ObjectUpdatesStatus.Text = ex is OperationCanceledException
                    ? "Przekroczono czas sprawdzania. Spróbuj ponownie później."
                    : "Nie można sprawdzić obiektów online: " + ex.Message;
            }
            catch (Exception) when (isClosed)
            {
            }
            finally
            {
                checkingObjectUpdates = false;
                if (!isClosed)
                {
                    CheckObjectUpdatesButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Update is shown only when planning the fetched catalog against the draft rules yields at
        /// least one change, and its label carries that count.
        /// </summary>
        private void RefreshObjectUpdateButton()
        {
            int changes = CatalogUpdates.Plan(remoteObjectRules, draftObjectRules, CurrentCatalogReceipts()).Count;
            ObjectUpdateButton.Visibility = changes > 0 ? Visibility.Visible : Visibility.Collapsed;
            ObjectUpdateButton.Content = $"Update ({changes})";
            ObjectUpdateButton.ToolTip = "Zastosuj zmiany katalogu w profilu „" + activeProfile + "”: nowe typy oraz wymuszone aktualizacje i usunięcia.";
        }

        /// <summary>
        /// Returns the stored profile's receipts, or an empty dictionary when the profile or its
        /// receipts are missing.
        /// </summary>
        private IReadOnlyDictionary<string, string> CurrentCatalogReceipts()
        {
            if (profiles == null || !profiles.TryGetValue(activeProfile, out ViewerProfile profile))
            {
                return new Dictionary<string, string>();
            }
            return profile.AppliedCatalogUpdates ?? new Dictionary<string, string>();
        }

        private void ObjectUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The form is read without compiling rules, so unsaved draft edits are carried
                // into the updated profile.
                ViewerProfile profile = ReadProfileCore(false);
                CatalogUpdateResult result = CatalogUpdates.Apply(remoteObjectRules, profile.GetObjectRules(), profile.AppliedCatalogUpdates);
                // With nothing to add, update or remove, only the button is refreshed and no file
                // is written.
                if (result.Added + result.Updated + result.Removed == 0)
                {
                    RefreshObjectUpdateButton();
                    return;
                }
                profile.ObjectRules = result.Rules;
                profile.AppliedCatalogUpdates = result.Receipts;
                // The previous profile is put back if the write fails, keeping memory in step with
                // profiles.json.
                ViewerProfile previous = profiles[activeProfile];
                profiles[activeProfile] = profile;
                try
                {
                    PersistProfiles();
                }
                catch
                {
                    profiles[activeProfile] = previous;
                    throw;
                }
                ApplyProfile(profile);
                ObjectUpdatesStatus.Text = $"Dodano: {result.Added}, zaktualizowano: {result.Updated}, usunięto: {result.Removed}.";
                StatusText.Text = ObjectUpdatesStatus.Text;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Aktualizacja obiektów", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SetKeybindFields(HotkeySettings keys)
        {
            FullscreenKeyBox.Text = keys.Fullscreen;
            SizeKeyBox.Text = keys.Size;
            OpacityKeyBox.Text = keys.Opacity;
            ZoomOutKeyBox.Text = keys.ZoomOut;
            ZoomInKeyBox.Text = keys.ZoomIn;
            DeleteKeyBox.Text = keys.DeleteNearest;
        }

        private HotkeySettings ReadKeybindFields()
        {
            return new HotkeySettings
            {
                Fullscreen = FullscreenKeyBox.Text,
                Size = SizeKeyBox.Text,
                Opacity = OpacityKeyBox.Text,
                ZoomOut = ZoomOutKeyBox.Text,
                ZoomIn = ZoomInKeyBox.Text,
                DeleteNearest = DeleteKeyBox.Text
            };
        }

        /// <summary>
        /// Only refills the boxes; the defaults take effect after saving.
        /// </summary>
        private void ResetKeybinds_Click(object sender, RoutedEventArgs e)
        {
            SetKeybindFields(new HotkeySettings());
        }

        /// <summary>
        /// Turns the pressed combination into text such as "Ctrl+F5"; Tab is left alone so focus
        /// can still move between boxes.
        /// </summary>
        private void Keybind_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                return;
            }
            e.Handled = true;
            var box = (TextBox)sender;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Escape clears the binding to "Brak" instead of binding Escape.
            if (key == Key.Escape)
            {
                box.Text = "Brak";
                return;
            }
            // A modifier pressed alone is ignored, so the box waits for the main key.
            if (key is Key.LWin or Key.RWin
                or Key.LeftShift or Key.RightShift
                or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftAlt or Key.RightAlt)
            {
                return;
            }
            try
            {
                // KeyGesture rejects some plain keys without a modifier; the catch leaves the text
                // unchanged and shows a hint in the status bar.
                box.Text = new KeyGestureConverter().ConvertToInvariantString(new KeyGesture(key, Keyboard.Modifiers)) ?? "Brak";
            }
            catch
            {
                StatusText.Text = "Użyj klawisza F1–F24 lub kombinacji z Ctrl, Alt albo Shift.";
            }
        }

        /// <summary>
        /// Style 1 dims the map to 0.65 opacity, style 2 puts it on a black background, and style 0
        /// is a fully opaque map on the dark gray-blue background.
        /// </summary>
        private void ApplyMapStyle()
        {
            if (mapControl == null || MapStyleCombo.SelectedIndex < 0)
            {
                return;
            }
            mapControl.Opacity = MapStyleCombo.SelectedIndex == 1 ? 0.65 : 1d;
            MapCanvas.Background = MapStyleCombo.SelectedIndex == 2
                ? new SolidColorBrush(Color.FromRgb(0, 0, 0))
                : new SolidColorBrush(Color.FromRgb(11, 14, 20));
        }

        private void MapStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyMapStyle();
        }

        /// <summary>
        /// Loads a map file from the program folder. OnLoad reads the whole file at once, and
        /// Freeze makes the bitmap read-only.
        /// </summary>
        private static BitmapImage LoadMapImage(string fileName)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // This map is decoded only 4096 pixels wide; the Image still stretches it to the
            // canvas size set from the default map.
            if (fileName == "map_20k.jpg")
            {
                bitmap.DecodePixelWidth = 4096;
            }
            bitmap.UriSource = new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, fileName));
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private void MapSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // mapControl is null while InitializeComponent sets up the combo, and reselecting the
            // loaded map does nothing.
            if (mapControl == null || MapSourceCombo.SelectedValue is not string fileName || fileName == loadedMapFile)
            {
                return;
            }
            // Only these three file names are loaded.
            if (fileName != DefaultMapFile && fileName != "map_20k.jpg" && fileName != "map_dark.jpg")
            {
                return;
            }
            try
            {
                BitmapImage bitmap = LoadMapImage(fileName);
                mapControl.Source = bitmap;
                image = bitmap;
                loadedMapFile = fileName;
                ApplyMapStyle();
                StatusText.Text = "Mapa: " + fileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie można wczytać mapy: " + ex.Message, "Mapa", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reselecting the loaded map fires this handler again, which returns at once
                // because fileName equals loadedMapFile.
                MapSourceCombo.SelectedValue = loadedMapFile;
            }
        }

        private void SetupEvents()
        {
            MapCanvas.MouseWheel += MapCanvas_MouseWheel;
            MapCanvas.MouseLeftButtonDown += MapCanvas_MouseLeftButtonDown;
            MapCanvas.MouseLeftButtonUp += MapCanvas_MouseLeftButtonUp;
            MapCanvas.MouseMove += MapCanvas_MouseMove;
            MapCanvas.MouseRightButtonDown += MapCanvas_MouseRightButtonDown;
        }

        /// <summary>
        /// DragMove throws InvalidOperationException when the left button is no longer down; that
        /// case is ignored.
        /// </summary>
        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The window handle exists only from here on, so this is where the message hook is added
        /// and hotkeys are first registered.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                hwndSource.AddHook(HwndHook);
                RegisterHotKeys(hwndSource.Handle);
            }
        }

        /// <summary>
        /// Registers each binding under its fixed ID; unparsable or empty bindings are skipped, and
        /// refused ones are collected as warnings for the status bar and MapTab_Click.
        /// </summary>
        private void RegisterHotKeys(IntPtr handle)
        {
            hotkeyWarnings.Clear();
            foreach ((int id, string name, string keys) in currentHotkeys.Bindings())
            {
                KeyGesture gesture = HotkeySettings.Parse(keys);
                // WPF ModifierKeys values (Alt 1, Control 2, Shift 4, Windows 8) equal the Win32
                // MOD_ flags, so the cast can be passed as is.
                if (gesture != null && !RegisterHotKey(handle, id, (uint)gesture.Modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)))
                {
                    hotkeyWarnings.Add(name + ": " + keys + " jest zajęty przez inną aplikację.");
                }
            }
            if (hotkeyWarnings.Count > 0)
            {
                StatusText.Text = string.Join(" · ", hotkeyWarnings);
            }
        }

        /// <summary>
        /// Unregisters all six IDs whether or not each was registered.
        /// </summary>
        private void UnregisterHotKeys()
        {
            if (hwndSource == null)
            {
                return;
            }
            UnregisterHotKey(hwndSource.Handle, HOTKEY_FULLSCREEN);
            UnregisterHotKey(hwndSource.Handle, HOTKEY_SIZE);
            UnregisterHotKey(hwndSource.Handle, HOTKEY_OPACITY);
            UnregisterHotKey(hwndSource.Handle, HOTKEY_ZOOM_OUT);
            UnregisterHotKey(hwndSource.Handle, HOTKEY_ZOOM_IN);
            UnregisterHotKey(hwndSource.Handle, HOTKEY_DELETE_NEAREST);
        }

        /// <summary>
        /// wParam carries the ID passed to RegisterHotKey. Hotkeys do nothing while the config view
        /// is open; handled tells WPF the message was consumed.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && ConfigView.Visibility != Visibility.Visible)
            {
                switch (wParam.ToInt32())
                {
                    case HOTKEY_FULLSCREEN:
                        ToggleFullscreen();
                        handled = true;
                        break;
                    case HOTKEY_SIZE:
                        ToggleSize();
                        handled = true;
                        break;
                    case HOTKEY_OPACITY:
                        ToggleAlpha();
                        handled = true;
                        break;
                    case HOTKEY_ZOOM_OUT:
                        ZoomOut();
                        handled = true;
                        break;
                    case HOTKEY_ZOOM_IN:
                        ZoomIn();
                        handled = true;
                        break;
                    case HOTKEY_DELETE_NEAREST:
                        DeleteNearestPoint();
                        handled = true;
                        break;
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Fullscreen maximizes and makes the window opaque; leaving it restores a 400 by 400
        /// window at opacity alpha.
        /// </summary>
        private void ToggleFullscreen()
        {
            isFullscreen = !isFullscreen;
            if (isFullscreen)
            {
                WindowState = WindowState.Maximized;
                Opacity = 1d;
            }
            else
            {
                WindowState = WindowState.Normal;
                Width = 400d;
                Height = 400d;
                Opacity = alpha;
            }
            // The viewport size changed, so the view is centred on the player again.
            if (playerPos.HasValue)
            {
                CenterOnPlayer();
            }
            Console.WriteLine($"Fullscreen: {isFullscreen}");
        }

        /// <summary>
        /// Has no effect in fullscreen.
        /// </summary>
        private void ToggleSize()
        {
            if (isFullscreen)
            {
                return;
            }
            // A width within 1 of 400 grows to 800 by 800; any other width, such as 800 or a size
            // set by hand, goes back to 400 by 400.
            if (Math.Abs(Width - 400d) < 1d)
            {
                Width = 800d;
                Height = 800d;
                Console.WriteLine("Rozmiar: 800x800");
            }
            else
            {
                Width = 400d;
                Height = 400d;
                Console.WriteLine("Rozmiar: 400x400");
            }
            if (playerPos.HasValue)
            {
                CenterOnPlayer();
            }
        }

        private void ToggleAlpha()
        {
            alpha = alpha == 0.5 ? 1d : 0.5;
            Opacity = alpha;
            Console.WriteLine($"Przezroczystość: {alpha}");
        }

        /// <summary>
        /// Marks the visible point closest to the player in 3D as deleted, but only within 50
        /// units; the hotkey does nothing else.
        /// </summary>
        private void DeleteNearestPoint()
        {
            if (!playerPos.HasValue)
            {
                Console.WriteLine("❌ Brak pozycji gracza");
                return;
            }
            (double px, double py) = playerPos.Value;
            // An unknown Z counts as 0 in the distance.
            double pz = playerZ.GetValueOrDefault();
            PointData nearest = null;
            string nearestKey = null;
            double nearestDistance = double.MaxValue;
            foreach (KeyValuePair<string, PointData> entry in worldPoints)
            {
                if (!IsVisiblePoint(entry.Value))
                {
                    continue;
                }
                double dx = entry.Value.X - px;
                double dy = entry.Value.Y - py;
                double dz = entry.Value.Z - pz;
                // A point 30 units away in X and 40 in Y at the same height is 50 away and still
                // counts.
                double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = entry.Value;
                    nearestKey = entry.Key;
                }
            }
            if (nearest != null && nearestDistance <= 50d)
            {
                // Setting Deleted keeps the entry, so AddPoint will not create a point again under
                // the same key.
                nearest.Deleted = true;
                SavePoints();
                DrawPoints();
                Console.WriteLine($"🗑\uFE0F Usunięto punkt {nearestKey} (odległość: {nearestDistance:F2}m) - współrzędne: ({nearest.X}, {nearest.Y}, {nearest.Z})");
                return;
            }
            if (nearest != null)
            {
                Console.WriteLine($"⚠\uFE0F Najbliższy punkt jest za daleko ({nearestDistance:F2}m > 50)");
                return;
            }
            Console.WriteLine("❌ Nie znaleziono żadnych punktów");
        }

        /// <summary>
        /// Maps world coordinates in -3000..3000 onto the zoomed canvas with Y flipped. With width
        /// 4096 and zoom 1, x = 1500 gives (4500 / 6000) × 4096 = 3072; y = 3000 gives the top edge
        /// and y = 0 the middle.
        /// </summary>
        private (double X, double Y) WorldToPixel(double x, double y)
        {
            double pixelX = (x + 3000d) / 6000d * (width * zoomLevel);
            double pixelY = (3000d - y) / 6000d * (height * zoomLevel);
            return (pixelX, pixelY);
        }

        /// <summary>
        /// A point within 50 horizontal units of the player is drawn as a triangle when its height
        /// differs by more than 2: up if above, down if below. For example, 10 units away and 5
        /// higher gives triangle_up; otherwise a circle.
        /// </summary>
        private string GetPointShape(PointData point)
        {
            if (playerPos.HasValue && playerZ.HasValue)
            {
                double dx = point.X - playerPos.Value.X;
                double dy = point.Y - playerPos.Value.Y;
                if (Math.Sqrt(dx * dx + dy * dy) <= 50d)
                {
                    double dz = point.Z - playerZ.Value;
                    if (dz > 2d)
                    {
                        return "triangle_up";
                    }
                    if (dz < -2d)
                    {
                        return "triangle_down";
                    }
                }
            }
            return "circle";
        }

        private void DrawPoints()
        {
            // Removes every point shape while keeping the map Image and the player marker, whose
            // position DrawPlayer keeps up to date.
            foreach (UIElement element in MapCanvas.Children.Cast<UIElement>().Where(child => child is not Image && child != playerMarker).ToList())
            {
                MapCanvas.Children.Remove(element);
            }

            int drawn = 0;
            foreach (KeyValuePair<string, PointData> entry in worldPoints)
            {
                PointData point = entry.Value;
                if (!IsVisiblePoint(point))
                {
                    continue;
                }
                (double px, double py) = WorldToPixel(point.X, point.Y);
                string shape = GetPointShape(point);
                // Markers grow with the square root of zoom, so at zoom 4 the radius is 6 pixels
                // rather than 12.
                double radius = 3d * Math.Sqrt(zoomLevel);
                // The lookup finds an entry because IsVisiblePoint already required the key in
                // objectRuleMap.
                CompiledObjectRule rule = objectRuleMap[point.ObjectTypeId];
                Brush fill = point.Marked ? rule.SelectedBrush : rule.UnselectedBrush;
                string tooltip = $"{rule.Definition.Name} · {(point.Marked ? "zaznaczony" : "odznaczony")}\nX: {point.X:F2}, Y: {point.Y:F2}, Z: {point.Z:F2}";

                if (shape == "circle")
                {
                    var ellipse = new Ellipse
                    {
                        Width = radius * 2d,
                        Height = radius * 2d,
                        Fill = fill,
                        ToolTip = tooltip,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1d
                    };
                    Canvas.SetLeft(ellipse, px - radius);
                    Canvas.SetTop(ellipse, py - radius);
                    MapCanvas.Children.Add(ellipse);
                    drawn++;
                }
                else if (shape == "triangle_up")
                {
                    // Triangle vertices are absolute canvas coordinates, so no Canvas.SetLeft or
                    // SetTop is needed; size is 1.5 times the circle radius.
                    double size = radius * 1.5;
                    var triangle = new Polygon
                    {
                        Points = new PointCollection
                        {
                            new Point(px, py - size),
                            new Point(px - size, py + size),
                            new Point(px + size, py + size)
                        },
                        Fill = fill,
                        ToolTip = tooltip,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1d
                    };
                    MapCanvas.Children.Add(triangle);
                    drawn++;
                }
                else if (shape == "triangle_down")
                {
                    double size = radius * 1.5;
                    var triangle = new Polygon
                    {
                        Points = new PointCollection
                        {
                            new Point(px, py + size),
                            new Point(px - size, py - size),
                            new Point(px + size, py - size)
                        },
                        Fill = fill,
                        ToolTip = tooltip,
                        Stroke = Brushes.Black,
                        StrokeThickness = 1d
                    };
                    MapCanvas.Children.Add(triangle);
                    drawn++;
                }
            }
            // The count covers drawn points only, not deleted or hidden ones.
            PointCountText.Text = $"{drawn} punktów";
            Console.WriteLine($"🎨 DrawPoints: narysowano {drawn} z {worldPoints.Count} punktów");
        }

        private void DrawPlayer()
        {
            if (!playerPos.HasValue)
            {
                return;
            }
            (double px, double py) = WorldToPixel(playerPos.Value.X, playerPos.Value.Y);
            double radius = 3d * Math.Sqrt(zoomLevel);
            // The marker is created once and then only moved and resized, which lets DrawPoints
            // keep it when clearing the canvas.
            if (playerMarker != null)
            {
                Canvas.SetLeft(playerMarker, px - radius);
                Canvas.SetTop(playerMarker, py - radius);
                playerMarker.Width = radius * 2d;
                playerMarker.Height = radius * 2d;
                return;
            }
            playerMarker = new Ellipse
            {
                Width = radius * 2d,
                Height = radius * 2d,
                Fill = Brushes.White,
                Stroke = Brushes.Black,
                StrokeThickness = 1d
            };
            Canvas.SetLeft(playerMarker, px - radius);
            Canvas.SetTop(playerMarker, py - radius);
            MapCanvas.Children.Add(playerMarker);
        }

        /// <summary>
        /// Adds a marked point unless the spatial index reports one of the same type nearby or the
        /// exact key already exists; returns whether a point was added.
        /// </summary>
        private bool AddPoint(double x, double y, double z, string objectTypeId)
        {
            if (spatialIndex == null)
            {
                // The index is built on first use if LoadPoints has not created it yet.
                spatialIndex = new PointSpatialIndex(worldPoints.Values);
            }
            if (spatialIndex.ContainsNearby(objectTypeId, x, y, z))
            {
                return false;
            }
            string key = ObjectRuleEngine.PointKey(objectTypeId, x, y, z);
            if (worldPoints.ContainsKey(key))
            {
                return false;
            }
            var point = new PointData { X = x, Y = y, Z = z, ObjectTypeId = objectTypeId, Marked = true };
            worldPoints[key] = point;
            spatialIndex.Add(point);
            return true;
        }

        /// <summary>
        /// Needs both position and height; a non-null result from UnmarkNearest counts as a change.
        /// </summary>
        private bool UnmarkPointNearPlayer(string objectTypeId)
        {
            if (!playerPos.HasValue || !playerZ.HasValue)
            {
                return false;
            }
            return ObjectRuleEngine.UnmarkNearest(worldPoints.Values, objectTypeId, playerPos.Value.X, playerPos.Value.Y, playerZ.Value) != null;
        }

        /// <summary>
        /// Reads the new clientscript.log lines, collects every rule whose detection pattern
        /// matches each line, and adds a point per matching rule at the coordinates found in that
        /// line.
        /// </summary>
        private void CheckClientscript()
        {
            try
            {
                bool added = false;
                foreach (string line in clientReader.ReadLines(clientLog))
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var matching = new List<CompiledObjectRule>();
                    foreach (CompiledObjectRule rule in objectRules)
                    {
                        if (timedOutDetectionRules.Contains(rule.Definition.Id))
                        {
                            continue;
                        }
                        try
                        {
                            if (rule.MatchesDetection(line))
                            {
                                matching.Add(rule);
                            }
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            // The rule is skipped for the rest of the session with this profile,
                            // and the other rules keep running.
                            timedOutDetectionRules.Add(rule.Definition.Id);
                            StatusText.Text = rule.Definition.Name + ": regex wykrywania działa zbyt długo. Popraw go i zapisz profil.";
                        }
                    }
                    // Coordinates are parsed only when at least one rule matched; a line matching
                    // two rules adds one point for each type.
                    if (matching.Count != 0 && ObjectRuleEngine.TryCoordinates(line, out double x, out double y, out double z))
                    {
                        foreach (CompiledObjectRule rule in matching)
                        {
                            // added stays true once any call succeeds, so one save and one redraw
                            // cover the whole batch of lines.
                            added |= AddPoint(x, y, z, rule.Definition.Id);
                        }
                    }
                }
                if (added)
                {
                    SavePoints();
                    DrawPoints();
                }
            }
            catch (Exception ex)
            {
                // Any read error is shown in the status bar and the next tick tries again.
                StatusText.Text = "Błąd odczytu clientscript.log: " + ex.Message;
            }
        }

        /// <summary>
        /// Reads new console.log lines to follow the player's position and to unmark the point
        /// nearest the player when a rule's console pattern matches.
        /// </summary>
        private void CheckConsole()
        {
            try
            {
                IEnumerable<string> lines = consoleReader.ReadLines(consoleLog);
                // After a reader reset the position is forgotten and the marker is removed;
                // nulling playerMarker makes DrawPlayer create a new one.
                if (consoleReader.WasReset)
                {
                    expectingPlayerCoordinates = false;
                    playerPos = null;
                    playerZ = null;
                    lastPlayerPos = null;
                    if (playerMarker != null)
                    {
                        MapCanvas.Children.Remove(playerMarker);
                        playerMarker = null;
                    }
                }

                bool unmarked = false;
                bool playerMoved = false;
                foreach (string line in lines)
                {
                    if (expectingPlayerCoordinates)
                    {
                        // The flag is cleared before parsing, so only the single line after the
                        // marker is tried, whether or not it parses.
                        expectingPlayerCoordinates = false;
                        int outputIndex = line.IndexOf("[Output] : ", StringComparison.Ordinal);
                        if (outputIndex >= 0)
                        {
                            // Finds signed decimal numbers, with an optional exponent, after the
                            // prefix; "[Output] : 1234.5, -20.25, 13" yields 1234.5, -20.25 and
                            // 13.
                            MatchCollection numbers = Regex.Matches(line.Substring(outputIndex + "[Output] : ".Length), @"[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?");
                            // X and Y must lie on the -3000..3000 map that WorldToPixel covers; Z
                            // has no range check.
                            if (numbers.Count >= 3
                                && double.TryParse(numbers[0].Value, CultureInfo.InvariantCulture, out double px)
                                && double.TryParse(numbers[1].Value, CultureInfo.InvariantCulture, out double py)
                                && double.TryParse(numbers[2].Value, CultureInfo.InvariantCulture, out double pz)
                                && double.IsFinite(px) && double.IsFinite(py) && double.IsFinite(pz)
                                && Math.Abs(px) <= 3000d && Math.Abs(py) <= 3000d)
                            {
                                // Moves under 0.1 in X and Y are ignored unless Z changed: 100.00
                                // to 100.05 with the same Z is not a move.
                                bool moved = !playerPos.HasValue
                                    || Math.Abs(playerPos.Value.X - px) > 0.1
                                    || Math.Abs(playerPos.Value.Y - py) > 0.1
                                    || playerZ != pz;
                                playerMoved |= moved;
                                playerPos = (px, py);
                                playerZ = pz;
                                lastPlayerPos = playerPos;
                            }
                        }
                    }

                    // This check comes after the coordinate check, so the coordinates are taken
                    // from the next line rather than the marker line itself.
                    if (line.Contains("Pozycja gracza:", StringComparison.OrdinalIgnoreCase))
                    {
                        expectingPlayerCoordinates = true;
                    }

                    // Every line is tested against each unmark rule, and unmarking uses the
                    // position as updated by earlier lines in this same batch.
                    foreach (CompiledObjectRule rule in objectRules)
                    {
                        if (timedOutUnmarkRules.Contains(rule.Definition.Id))
                        {
                            continue;
                        }
                        try
                        {
                            if (rule.MatchesConsole(line))
                            {
                                unmarked |= UnmarkPointNearPlayer(rule.Definition.Id);
                            }
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            timedOutUnmarkRules.Add(rule.Definition.Id);
                            StatusText.Text = rule.Definition.Name + ": regex działa zbyt długo. Popraw regułę i zapisz profil.";
                        }
                    }
                }

                if (unmarked)
                {
                    SavePoints();
                }
                // Points are redrawn on movement too, because triangle or circle shapes depend on
                // the player's position.
                if (unmarked || playerMoved)
                {
                    DrawPoints();
                }
                if (playerMoved)
                {
                    DrawPlayer();
                    CenterOnPlayer();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Błąd odczytu console.log: " + ex.Message;
            }
        }

        /// <summary>
        /// Scrolls so the player sits in the middle of the viewport, clamped to the map edges.
        /// </summary>
        private void CenterOnPlayer()
        {
            if (!playerPos.HasValue)
            {
                return;
            }
            (double px, double py) = WorldToPixel(playerPos.Value.X, playerPos.Value.Y);
            // Before layout the actual sizes are 0, so 400 is assumed, matching the default window
            // size.
            double viewWidth = ScrollViewer.ActualWidth > 0d ? ScrollViewer.ActualWidth : 400d;
            double viewHeight = ScrollViewer.ActualHeight > 0d ? ScrollViewer.ActualHeight : 400d;
            double scrollX = px - viewWidth / 2d;
            double scrollY = py - viewHeight / 2d;
            // With the player at pixel (3072, 2048) and a 400 by 400 view, the offsets are (2872,
            // 1848), limited to 0 up to the zoomed map size minus the view.
            double maxScrollX = Math.Max(0d, width * zoomLevel - viewWidth);
            double maxScrollY = Math.Max(0d, height * zoomLevel - viewHeight);
            scrollX = Math.Max(0d, Math.Min(scrollX, maxScrollX));
            scrollY = Math.Max(0d, Math.Min(scrollY, maxScrollY));
            ScrollViewer.ScrollToHorizontalOffset(scrollX);
            ScrollViewer.ScrollToVerticalOffset(scrollY);
            Console.WriteLine($"✓ Mapa wycentrowana na graczu: scrollX={scrollX:F0}, scrollY={scrollY:F0}");
        }

        private void MapCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch of 120 zooms by 1.15, -120 by 1/1.15 and two notches of 240 by
            // 1.3225.
            ZoomAt(e.GetPosition(ScrollViewer), Math.Pow(1.15, e.Delta / 120d));
            e.Handled = true;
        }

        private void ZoomIn()
        {
            ZoomAt(new Point(ScrollViewer.ViewportWidth / 2d, ScrollViewer.ViewportHeight / 2d), 1.15);
        }

        private void ZoomOut()
        {
            ZoomAt(new Point(ScrollViewer.ViewportWidth / 2d, ScrollViewer.ViewportHeight / 2d), 1 / 1.15);
        }

        /// <summary>
        /// Zooms by a factor while keeping the content under the cursor point in place.
        /// </summary>
        private void ZoomAt(Point cursor, double factor)
        {
            if (width <= 0d || height <= 0d)
            {
                return;
            }
            double oldZoom = zoomLevel;
            // The least zoom lets the map still cover the viewport in both directions: an 800
            // pixel wide viewport on a 4096 pixel map needs at least 0.195, and never less than
            // 0.05.
            double minZoom = Math.Max(0.05, Math.Max(ScrollViewer.ViewportWidth / width, ScrollViewer.ViewportHeight / height));
            // Zoom is capped at 12 unless the minimum is already larger.
            zoomLevel = Math.Clamp(oldZoom * factor, minZoom, Math.Max(minZoom, 12d));
            double scale = zoomLevel / oldZoom;
            // The content coordinate under the cursor is scaled and the cursor distance
            // subtracted: offset 100, cursor 200 and scale 2 give (300 × 2) − 200 = 400.
            double offsetX = (ScrollViewer.HorizontalOffset + cursor.X) * scale - cursor.X;
            double offsetY = (ScrollViewer.VerticalOffset + cursor.Y) * scale - cursor.Y;
            ApplyZoom();
            // Layout is forced so the ScrollViewer knows the new canvas size before scrolling;
            // otherwise the offsets would be limited to the old extent.
            ScrollViewer.UpdateLayout();
            ScrollViewer.ScrollToHorizontalOffset(offsetX);
            ScrollViewer.ScrollToVerticalOffset(offsetY);
        }

        /// <summary>
        /// Points are redrawn because their pixel positions are computed from zoomLevel.
        /// </summary>
        private void ApplyZoom()
        {
            MapCanvas.Width = width * zoomLevel;
            MapCanvas.Height = height * zoomLevel;
            mapControl.Width = width * zoomLevel;
            mapControl.Height = height * zoomLevel;
            DrawPoints();
            DrawPlayer();
        }

        /// <summary>
        /// A left click within 10 canvas pixels of a visible point flips its Marked flag; a click
        /// elsewhere starts panning.
        /// </summary>
        private void MapCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point windowPosition = e.GetPosition(this);
            // The hit radius is a fixed 10 canvas pixels whatever the zoom.
            double nearestDistance = 10d;
            string nearestKey = null;
            Point canvasPosition = e.GetPosition(MapCanvas);
            foreach (KeyValuePair<string, PointData> entry in worldPoints)
            {
                if (!IsVisiblePoint(entry.Value))
                {
                    continue;
                }
                (double px, double py) = WorldToPixel(entry.Value.X, entry.Value.Y);
                double distance = Math.Sqrt(Math.Pow(canvasPosition.X - px, 2d) + Math.Pow(canvasPosition.Y - py, 2d));
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestKey = entry.Key;
                }
            }
            if (nearestKey != null)
            {
                PointData point = worldPoints[nearestKey];
                point.Marked = !point.Marked;
                SavePoints();
                DrawPoints();
                Console.WriteLine("Punkt " + nearestKey + " " + (point.Marked ? "oznaczony" : "odznaczony"));
                return;
            }
            isPanning = true;
            // Panning works in window coordinates, since the canvas scrolls under the mouse during
            // the drag and its own coordinates would shift with every scroll.
            panStart = windowPosition;
            // Capturing the mouse keeps move and release events coming when the cursor leaves the
            // canvas.
            MapCanvas.CaptureMouse();
        }

        private void MapCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isPanning)
            {
                isPanning = false;
                MapCanvas.ReleaseMouseCapture();
            }
        }

        private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isPanning)
            {
                return;
            }
            Point position = e.GetPosition(this);
            // The offset moves opposite to the mouse, so dragging right shows more of the map's
            // left side.
            double dx = panStart.X - position.X;
            double dy = panStart.Y - position.Y;
            // Moves under half a pixel are skipped and panStart is kept, so small motions add up
            // until they count.
            if (Math.Abs(dx) > 0.5 || Math.Abs(dy) > 0.5)
            {
                ScrollViewer.ScrollToHorizontalOffset(ScrollViewer.HorizontalOffset + dx);
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset + dy);
                panStart = position;
            }
        }

        /// <summary>
        /// A right click within 10 canvas pixels of a visible point marks it deleted; there is no
        /// undo here.
        /// </summary>
        private void MapCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point canvasPosition = e.GetPosition(MapCanvas);
            double nearestDistance = 10d;
            string nearestKey = null;
            foreach (KeyValuePair<string, PointData> entry in worldPoints)
            {
                if (!IsVisiblePoint(entry.Value))
                {
                    continue;
                }
                (double px, double py) = WorldToPixel(entry.Value.X, entry.Value.Y);
                double distance = Math.Sqrt(Math.Pow(canvasPosition.X - px, 2d) + Math.Pow(canvasPosition.Y - py, 2d));
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestKey = entry.Key;
                }
            }
            if (nearestKey != null)
            {
                worldPoints[nearestKey].Deleted = true;
                SavePoints();
                DrawPoints();
                Console.WriteLine("Punkt " + nearestKey + " został usunięty");
            }
        }

        /// <summary>
        /// Writes every point, including deleted ones and those of types absent from the active
        /// profile, tagged with the current format version.
        /// </summary>
        private void SavePoints()
        {
            var data = new SaveData { Points = worldPoints, Version = PointsFormatVersion };
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                // A write failure is shown in the status bar. The points stay in memory and are
                // written again on the next change.
                File.WriteAllText(pointsFile, JsonSerializer.Serialize(data, options));
                Console.WriteLine($"Zapisano {worldPoints.Count} punktów");
            }
            catch (Exception ex)
            {
                StatusText.Text = "Błąd zapisu punktów: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads points, converting older formats, and rebuilds the spatial index and the drawing
        /// in every case.
        /// </summary>
        private void LoadPoints()
        {
            if (!File.Exists(pointsFile))
            {
                return;
            }
            try
            {
                string json = File.ReadAllText(pointsFile);
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    // A file without a Version property is treated as version 2.
                    int version = document.RootElement.TryGetProperty("Version", out JsonElement versionElement) ? versionElement.GetInt32() : 2;
                    if (version > PointsFormatVersion)
                    {
                        throw new InvalidDataException("Nowszy format punktów nie jest obsługiwany.");
                    }
                    // The JsonDocument above only checks the version before the full
                    // deserialization.
                    SaveData data = JsonSerializer.Deserialize<SaveData>(json);
                    worldPoints = new Dictionary<string, PointData>();
                    Dictionary<string, PointData> loaded = data?.Points ?? new Dictionary<string, PointData>();
                    foreach (PointData point in loaded.Values)
                    {
                        // Points saved without a type get ObjectRule.LegacyId.
                        if (string.IsNullOrWhiteSpace(point.ObjectTypeId))
                        {
                            point.ObjectTypeId = ObjectRule.LegacyId;
                        }
                        if (version < PointsFormatVersion)
                        {
                            // For older versions Marked is inverted on load, so a version 3 point
                            // stored with Marked false loads as marked.
                            point.Marked = !point.Marked;
                        }
                        // Keys are rebuilt from type and coordinates, so entries that give the
                        // same PointKey collapse into one, the later one winning.
                        worldPoints[ObjectRuleEngine.PointKey(point.ObjectTypeId, point.X, point.Y, point.Z)] = point;
                    }
                    // The older file is backed up once, then rewritten as the current version, so
                    // the next load does not invert Marked again.
                    if (version < PointsFormatVersion)
                    {
                        string backupPath = pointsFile + ".v3.bak";
                        if (!File.Exists(backupPath))
                        {
                            File.Copy(pointsFile, backupPath);
                        }
                        SavePoints();
                    }
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is copied aside first, so the empty set that SavePoints
                // writes after the next change does not destroy the stored points.
                MessageBox.Show("Nie można wczytać punktów: " + ex.Message + "\nKopia pliku: " + CopyAside(pointsFile), "Punkty");
                // After a failed load the program continues with no points.
                worldPoints = new Dictionary<string, PointData>();
            }
            // The index is rebuilt even after a failed load, so AddPoint works with the empty set.
            spatialIndex = new PointSpatialIndex(worldPoints.Values);
            DrawPoints();
        }

        protected override void OnClosed(EventArgs e)
        {
            // isClosed is set before cancelling, so a catalog fetch still awaiting ends without
            // touching controls; then both timers stop, hotkeys are released and the message hook
            // is removed.
            isClosed = true;
            objectUpdateTimer?.Stop();
            updateCancellation.Cancel();
            objectCatalogClient.Dispose();
            updateCancellation.Dispose();
            checkTimer?.Stop();
            UnregisterHotKeys();
            if (hwndSource != null)
            {
                hwndSource.RemoveHook(HwndHook);
            }
            base.OnClosed(e);
        }
    }
}
