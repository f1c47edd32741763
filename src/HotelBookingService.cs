/*
 * Plugs a hotel booking dashboard into a host application through MEF and runs a notification-area
 * icon on its own thread. HotelBookingService is the exported visual plugin. Its Connection
 * setter, or a reflective scan of the host's loaded assemblies in EnsureConnectionString, feeds
 * the connection string and database file path into the shared DBHelper before GetView builds the
 * dashboard. Requests go back to the host through the handler stored in the helper, which
 * TriggerOpenSalesForEstimation invokes, and come into the plugin through Func. TrayIconManager,
 * created by the service constructor, builds its menu and icon on an STA thread, marshals window
 * work onto the WPF dispatcher and tears everything down in Dispose.
 */
using InventoryPlusPlugIn;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HotelPlugin.Helper;
using System.Linq;
using Dapper;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace HotelPlugin
{
    /// <summary>
    /// Exported under the IVisualPlugin contract, so a composition container importing that
    /// contract discovers the service and creates it through its parameterless constructor.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class HotelBookingService : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        /// <summary>
        /// Holds the raw value last assigned through Connection; EnsureConnectionString treats it
        /// as resolved only when it and the helper's file path are both non-empty.
        /// </summary>
        private string _connection;
        /// <summary>
        /// Cache for the image property; it stays null while the embedded resource can't be read.
        /// </summary>
        private byte[] _imageBytes;
        /// <summary>
        /// Created in the constructor and released in Dispose; it is null if construction threw
        /// before it was assigned, and after disposal.
        /// </summary>
        private TrayIconManager _trayManager;

        /// <summary>
        /// Every constructor call sets this, so it refers to the most recently created service; the
        /// tray's Refresh item reaches the service through it.
        /// </summary>
        public static HotelBookingService Instance { get; private set; }
        public string Connection
        {
            get => _connection;
            set
            {
                _connection = value;
                // Extract data source path from connection string
                if (!string.IsNullOrEmpty(value))
                {
                    // Null or empty values skip this block, so the helper keeps its previous
                    // connection string and path.
                    DBHelper.Instance._ConnectionString = value;
                    var filePath = ExtractFilePath(value);
                    // When no Data Source can be extracted, the whole value becomes the path; for
                    // example "Server=x" has no such key and is stored unchanged.
                    DBHelper.Instance.DBCompanyNamePath = !string.IsNullOrEmpty(filePath) ? filePath : value;
                }
                // Runs even for empty values and copies the current subscribers of
                // RaisePluginEvent into the helper, so a host that subscribes before assigning
                // Connection can be reached by TriggerOpenSalesForEstimation.
                DBHelper.Instance.EstimationTrigerParentMethodhandler = RaisePluginEvent;
            }
        }
        public string ImagePath { get; set; }
        /// <summary>
        /// Loaded on first access; a null result isn't cached, so a missing resource is looked up
        /// again on every access.
        /// </summary>
        public byte[] image => _imageBytes ?? (_imageBytes = LoadEmbeddedResourceBytes("HotelPlugin.Images.Hotel32x32.png"));

        /// <summary>
        /// Returns the resource's full contents, or null when the name isn't in this assembly or
        /// reading fails.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        // Keep the single PluginType we use
        public List<PluginType> Extention => new List<PluginType> { PluginType.DashboardModule };

        public object param { get; set; }

        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Never raised directly here; its handlers are handed to DBHelper, and
        /// TriggerOpenSalesForEstimation invokes that stored copy.
        /// </summary>
        public event EventHandler<PluginEventArgs> RaisePluginEvent;
        public string Name { get; set; } = "Hotel Booking";

        public HotelBookingService()
        {
            Instance = this;
            Name = "Hotel Booking";
            // Failures are only traced, so the service still constructs even if the connection
            // lookup or the tray creation threw.
            try
            {
                // No host can have subscribed yet inside the constructor, so this stores null; the
                // Connection setter assigns the handler again later.
                DBHelper.Instance.EstimationTrigerParentMethodhandler = RaisePluginEvent;
                EnsureConnectionString();

                // Initialize tray icon
                _trayManager = new TrayIconManager();
            }
            catch (Exception ex)
            {
                Trace.TraceError("HotelBookingService init error: " + ex.Message);
            }
        }

        /// <summary>
        /// Packs the request into an ExpandoObject whose Action is "OpenSalesForEstimation", with
        /// onClosed passed through as given, and sends it to the host with a null sender; nothing
        /// happens when the helper or its handler is unset.
        /// </summary>
        public static void TriggerOpenSalesForEstimation(string billNo, long locationId, string staffHint, DateTime? billDate = null, Action onClosed = null)
        {
            dynamic args = new System.Dynamic.ExpandoObject();
            args.Action = "OpenSalesForEstimation";
            args.BillNo = billNo;
            args.BillDate = billDate;
            args.LocationId = locationId;
            args.WaiterHint = staffHint;
            args.OnClosed = onClosed;

            DBHelper.Instance?.EstimationTrigerParentMethodhandler?.Invoke(null, new PluginEventArgs
            {
                pluginType = PluginType.DashboardModule,
                param = args
            });
        }

        public void Proc()
        {
        }

        /// <summary>
        /// Clearing the field means a second call finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            _trayManager?.Dispose();
            _trayManager = null;
        }

        /// <summary>
        /// Runs the connection lookup again before each view, so a connection the host set after
        /// construction is picked up; the dashboard binds to this service as its DataContext.
        /// </summary>
        public object GetView()
        {
            EnsureConnectionString();
            return new View.HotelConfigDashboard { DataContext = this };
        }

        public void Func(object parm)
        {
            try
            {
                // Reads Action through dynamic binding. A null parm gives null, and a non-string
                // Action becomes null through the as cast. An object without an Action member
                // throws a binder exception, which the catch below traces.
                string action = (parm as dynamic)?.Action as string;
                if (string.Equals(action, "RefreshBookings", StringComparison.OrdinalIgnoreCase))
                {
                    // Called from TrayIconManager context menu or user manual trigger
                    View.HotelConfigDashboard.CurrentInstance?.RefreshFromHost();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning("HotelBookingService.Func error: " + ex.Message);
            }
        }

        // Try to pick up connection from the host if Connection wasn't set via constructor injection.
        public void EnsureConnectionString()
        {
            // Either value missing starts a new search, even if the other is already set.
            if (!string.IsNullOrEmpty(_connection) &&
                !string.IsNullOrEmpty(DBHelper.Instance.DBCompanyNamePath))
                return;
            try
            {
                // Search all loaded assemblies for host DBHelper
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Tries two full type names in each assembly; an assembly defining neither
                    // gives null, and the null checks below skip it.
                    Type dbHelperType = asm.GetType("InventoryPlus.DBHelper") ??
                                        asm.GetType("InventoryPlus.Clients.Library.DBHelper");
                    // Instance may be public or non-public but must be static; ConnectionString
                    // and DBCompanyNamePath are then read as public instance properties.
                    var instanceProp = dbHelperType?.GetProperty("Instance",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    var instance = instanceProp?.GetValue(null);
                    if (instance == null) continue;

                    string connStr = instance.GetType().GetProperty("ConnectionString")?.GetValue(instance) as string;
                    string filePath = instance.GetType().GetProperty("DBCompanyNamePath")?.GetValue(instance) as string;

                    // Prefer the file path for DBCompanyNamePath
                    if (!string.IsNullOrEmpty(connStr) || !string.IsNullOrEmpty(filePath))
                    {
                        // Assigning Connection runs its setter, which fills the helper's
                        // connection string and an extracted path; the host's own file path then
                        // overrides that path when present. Example: connStr "Data Source=C:\d.db"
                        // with an empty filePath leaves the path as "C:\d.db".
                        Connection = !string.IsNullOrEmpty(connStr) ? connStr : filePath;
                        if (!string.IsNullOrEmpty(filePath))
                            DBHelper.Instance.DBCompanyNamePath = filePath;
                        // The first assembly that yields either value wins, and later assemblies
                        // are not examined.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // A reflection error ends the search and leaves any state already set in place.
                Trace.TraceWarning("EnsureConnectionString lookup: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts the file path from a SQLite connection string.
        /// E.g. "Data Source=D:\Data\COMPANY.BDB;Version=3;" → "D:\Data\COMPANY.BDB"
        /// </summary>
        private static string ExtractFilePath(string connStr)
        {
            if (string.IsNullOrWhiteSpace(connStr))
                return null;

            // If it's already a plain file path (not a connection string), return it directly
            if (File.Exists(connStr))
                return connStr;

            // DbConnectionStringBuilder throws on malformed text, and the catch turns that into a
            // null result; key lookup ignores case, so "data source=..." also matches.
            try
            {
                // Parse connection string key=value pairs
                var builder = new DbConnectionStringBuilder { ConnectionString = connStr };
                if (builder.TryGetValue("Data Source", out var ds) && ds != null)
                    return ds.ToString();
            }
            catch
            {
                // Not a valid connection string format
            }
            // A well-formed string without a Data Source key also ends here, and the Connection
            // setter then stores the whole string as the path.
            return null;
        }
    }

    /// <summary>
    /// Owns the notification-area icon and its menu, which live on a dedicated thread running a
    /// WinForms message loop, and opens WPF windows by posting to the dispatcher captured at
    /// construction.
    /// </summary>
    public class TrayIconManager : IDisposable
    {
        // User32 Win32 import so the cached HICON is always released on dispose.
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);
        /// <summary>
        /// Created on the tray thread inside RunTrayLoop, so these stay null until that thread has
        /// run.
        /// </summary>
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private Thread _trayThread;
        /// <summary>
        /// Created together with the object, so Dispose always has a context to exit, however far
        /// the tray thread got.
        /// </summary>
        private readonly ApplicationContext _trayContext = new ApplicationContext();
        private Icon _currentCustomIcon; // tracked so Dispose can release the HICON
        /// <summary>
        /// Makes Dispose run its cleanup only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Either the WPF application's dispatcher or, when no application is current, the
        /// dispatcher of the thread that constructed this manager.
        /// </summary>
        private readonly Dispatcher _wpfDispatcher;
        /// <summary>
        /// Read and written only inside dispatcher callbacks, so only the dispatcher thread touches
        /// it; it holds the single pairing window that ShowPairingWindow reuses.
        /// </summary>
        private HotelPlugin.View.HotelPairingDialog _activePairingWindow;

        /// <summary>
        /// Points to the latest manager constructed; Dispose does not clear it.
        /// </summary>
        public static TrayIconManager Instance { get; private set; }

        public TrayIconManager()
        {
            Instance = this;
            // Resolve WPF dispatcher using the static app context
            _wpfDispatcher = System.Windows.Application.Current?.Dispatcher
                          ?? Dispatcher.CurrentDispatcher;

            // The thread is a background thread so an undisposed tray doesn't keep the process
            // alive. It uses STA because WinForms controls such as the context menu need a
            // single-threaded apartment, and the apartment must be set before Start.
            _trayThread = new Thread(RunTrayLoop) { IsBackground = true };
            _trayThread.SetApartmentState(ApartmentState.STA);
            _trayThread.Start();
        }

        private void RunTrayLoop()
        {
            try
            {
                _contextMenu = new ContextMenuStrip();
                // The disabled first item serves as a status caption.
                _contextMenu.Items.Add("Hotel Booking Active", null, null).Enabled = false;
                _contextMenu.Items.Add(new ToolStripSeparator());

                _contextMenu.Items.Add("📱 Connect Hotel POS (Show QR Code)", null, (s, e) => ShowPairingWindow());
                _contextMenu.Items.Add("📖 Open User Manual", null, (s, e) => OpenUserManual());
                _contextMenu.Items.Add("Refresh Dashboard", null, (s, e) =>
                {
                    // Passes an anonymous object from this assembly, so the dynamic read of Action
                    // in Func can bind.
                    HotelBookingService.Instance?.Func(new { Action = "RefreshBookings" });
                });

                _notifyIcon = new NotifyIcon
                {
                    Text = "InventoryPlus Hotel Booking",
                    ContextMenuStrip = _contextMenu,
                    Icon = LoadTrayIcon(),
                    Visible = true
                };

                // A left-click opens the pairing window, and a right-click is left to the context
                // menu.
                _notifyIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowPairingWindow();
                    }
                };

                // ShowPairingWindow brings an already loaded window forward rather than opening
                // another.
                _notifyIcon.DoubleClick += (s, e) => ShowPairingWindow();

                // Runs a message loop with no form so menu and icon clicks are processed; it
                // returns once Dispose exits the tray context, from any thread.
                Application.Run(_trayContext);
            }
            catch { }
        }

        /// <summary>
        /// Callable from any thread: the work is queued onto the WPF dispatcher with BeginInvoke
        /// and the call returns at once. It does nothing when no dispatcher was captured.
        /// </summary>
        public void ShowPairingWindow()
        {
            if (_wpfDispatcher == null) return;

            _wpfDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // An existing loaded window is restored if minimized and then activated,
                    // instead of creating a second one.
                    if (_activePairingWindow != null && _activePairingWindow.IsLoaded)
                    {
                        if (_activePairingWindow.WindowState == System.Windows.WindowState.Minimized)
                        {
                            _activePairingWindow.WindowState = System.Windows.WindowState.Normal;
                        }
                        _activePairingWindow.Activate();
                        return;
                    }

                    _activePairingWindow = new HotelPlugin.View.HotelPairingDialog();
                    // Clearing the field when the window closes lets the next call create a fresh
                    // window.
                    _activePairingWindow.Closed += (s, e) => _activePairingWindow = null;
                    _activePairingWindow.Show();
                    _activePairingWindow.Activate();
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user instead of thrown, because no caller waits on
                    // the BeginInvoke.
                    System.Windows.MessageBox.Show("Failed to open QR pairing dialog: " + ex.Message,
                        "Hotel Plugin", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                }
            }));
        }

        /// <summary>
        /// Null arguments fall back to the executing assembly's folder and the app domain's base
        /// directory. Candidates are checked in order and the first existing file is returned; null
        /// means none exists. Example: with baseDir "C:\App" and no copy next to the assembly,
        /// "C:\App\Plugin\HotelPlugin\Hotel_UserManual.html" is tried second.
        /// </summary>
        public static string ResolveUserManualPath(string asmDir = null, string baseDir = null)
        {
            asmDir = asmDir ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            baseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            var pluginDir = System.IO.Path.Combine(baseDir, "Plugin", "HotelPlugin");

            string[] candidates =
            {
                System.IO.Path.Combine(asmDir, "Hotel_UserManual.html"),
                System.IO.Path.Combine(pluginDir, "Hotel_UserManual.html"),
                System.IO.Path.Combine(baseDir, "Hotel_UserManual.html"),
                System.IO.Path.Combine(baseDir, "HotelPlugin", "Hotel_UserManual.html"),
                // Absolute fallback; a deployed copy (if any) wins earlier.
                @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\HotelPlugin\Hotel_UserManual.html",
            };

            foreach (var c in candidates)
            {
                if (!string.IsNullOrEmpty(c) && System.IO.File.Exists(c)) return c;
            }

            return null;
        }

        /// <summary>
        /// Opens the file through the shell so its default handler shows it. Errors appear as
        /// WinForms message boxes on the calling thread, which is the tray thread when this runs
        /// from the menu.
        /// </summary>
        public static void OpenUserManual()
        {
            try
            {
                var path = ResolveUserManualPath();

                if (!string.IsNullOrEmpty(path))
                {
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                else
                {
                    MessageBox.Show(
                        "Hotel_UserManual.html could not be found in the plugin directory.",
                        "User Manual Not Found",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open User Manual: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Converts the embedded PNG to an HICON and keeps the Icon in _currentCustomIcon, because
        /// Icon.FromHandle doesn't take ownership of the handle and Dispose must destroy it. A
        /// missing resource or any failure falls back to the stock application icon, which is not
        /// tracked and so is never destroyed.
        /// </summary>
        private Icon LoadTrayIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream("HotelPlugin.Images.Hotel32x32.png"))
                {
                    if (stream != null)
                    {
                        // The bitmap can be disposed right after GetHicon because the icon handle
                        // is created separately from it.
                        using (var bitmap = new System.Drawing.Bitmap(stream))
                        {
                            var hIcon = bitmap.GetHicon();
                            _currentCustomIcon = System.Drawing.Icon.FromHandle(hIcon);
                            return _currentCustomIcon;
                        }
                    }
                }
            }
            catch { }
            return SystemIcons.Application;
        }

        /// <summary>
        /// Runs once: it hides and disposes the icon and menu, releases the custom HICON, and then
        /// ends the tray thread's message loop so RunTrayLoop returns.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                if (_notifyIcon != null)
                {
                    // Hiding the icon before disposing it removes it from the notification area at
                    // once.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                _contextMenu?.Dispose();

                if (_currentCustomIcon != null)
                {
                    // The handle is destroyed before the wrapper is disposed, because disposing a
                    // FromHandle icon leaves its HICON allocated.
                    DestroyIcon(_currentCustomIcon.Handle);
                    _currentCustomIcon.Dispose();
                }
                
                // Ends the tray thread's message loop, not the caller's
                _trayContext.ExitThread();
            }
            catch { }
        }
    }
}
