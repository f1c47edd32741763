// Example host: does the host program's part for the hotel plugin and no more.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using InventoryPlusPlugIn;
using Microsoft.Data.Sqlite;

namespace HotelExample {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            var app = new Application();
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var container = new CompositionContainer(new DirectoryCatalog(baseDir, "HotelPlugin.dll"));
            var plugin = container.GetExportedValue<IVisualPlugin>();

            // Stands in for the host's sales screen. Attached before Connection is set, because the
            // plugin copies its handlers into DBHelper when Connection is set.
            plugin.RaisePluginEvent += (s, e) => {
                if (!(e.param is IDictionary<string, object> p) || !Equals(p["Action"], "OpenSalesForEstimation")) return;
                MessageBox.Show($"Bill {p["BillNo"]} of {p["BillDate"]}, location {p["LocationId"]}", "Sales");
                (p["OnClosed"] as Action)?.Invoke();
            };

            string db = args.Length > 0 ? args[0] : Path.Combine(baseDir, "company.bdb");
            if (!File.Exists(db)) {
                using (var cn = new SqliteConnection("Data Source=" + db)) {
                    cn.Open();
                    var cmd = cn.CreateCommand();
                    cmd.CommandText = File.ReadAllText(Path.Combine(baseDir, "company.sql"));
                    cmd.ExecuteNonQuery();
                }
            }
            plugin.Connection = "Data Source=" + db;

            var window = new Window { Title = plugin.Name, Content = new Frame { Content = plugin.GetView() } };
            window.Closed += (s, e) => (plugin as IDisposable)?.Dispose();
            app.Run(window);
        }
    }
}
