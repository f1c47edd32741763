/*
 * Shows a window with what a device needs to pair with this machine in hotel mode: a store code,
 * the LAN address and port, a pairing URL and a QR image of that URL. The constructor runs
 * LoadPairingInfo once. It reads values from the host application by reflection through
 * FindHostType, falls back to local defaults when lookups fail, and builds the URL.
 * AppendByocParamsIfConfigured may then add cloud-signaling parameters from a settings file before
 * the QR code is rendered. _pairingUrl keeps the final URL for the copy button.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;

namespace HotelPlugin.View {
    public partial class HotelPairingDialog : Window {
        /// <summary>
        /// Stays empty if building the URL fails, and then the copy button does nothing.
        /// </summary>
        private string _pairingUrl = string.Empty;

        public HotelPairingDialog() {
            InitializeComponent();
            LoadPairingInfo();
        }

        private void LoadPairingInfo() {
            try {
                // Get Store Code from Inventory core
                string storeCode = null;
                try {
                    // Each reflection step is null-conditional, so a missing type, property or
                    // method leaves storeCode null instead of throwing. Exceptions raised by the
                    // invoked members are swallowed by the empty catch below.
                    var managerType = FindHostType("InventoryPlus.Services.Rest.Security.ServerPairingManager", "InventoryPlus");

                    var instance = managerType?.GetProperty("Instance")?.GetValue(null);
                    var getStoreCodeMethod = managerType?.GetMethod("GetStoreCode");
                    storeCode = getStoreCodeMethod?.Invoke(instance, null) as string;

                    // Second source: the StoreCode of the current pairing cache, read only when
                    // the first lookup gave nothing.
                    if (string.IsNullOrWhiteSpace(storeCode)) {
                        var bridgeType = FindHostType("InventoryPlus.Services.Rest.Security.WebRtcPairingBridge", "InventoryPlus");
                        var bridgeInstance = bridgeType?.GetProperty("Instance")?.GetValue(null);
                        var currentCache = bridgeInstance?.GetType().GetProperty("CurrentPairingCache")?.GetValue(bridgeInstance);
                        storeCode = currentCache?.GetType().GetProperty("StoreCode")?.GetValue(currentCache) as string;
                    }
                } catch { }

                if (string.IsNullOrWhiteSpace(storeCode)) {
                    // Fallback to sanitized machine name if no store code is available
                    var machineName = Environment.MachineName ?? "DEV";
                    // Example: a machine named Front-Desk_01 gives frontdesk01, because every
                    // character that is not a letter or digit is dropped.
                    storeCode = new string(machineName.Where(char.IsLetterOrDigit).ToArray()).ToLower();
                }

                // Get local server port
                int port = 9090; // Default
                try {
                    var globalType = FindHostType("Business.Data.Common.GlobalProperty", "Business");
                    var instance = globalType?.GetProperty("Instance")?.GetValue(null);
                    var companySettings = instance?.GetType().GetProperty("CompanySettings")?.GetValue(instance);
                    if (companySettings != null) {
                        var portProp = companySettings.GetType().GetProperty("Port");
                        if (portProp != null) {
                            var p = portProp.GetValue(companySettings);
                            // Only a positive boxed int replaces 9090; a value of any other type
                            // or a non-positive number is ignored.
                            if (p is int pInt && pInt > 0) port = pInt;
                        }
                    }
                } catch { }

                var lan = GetLocalIpAddress();
                TxtStoreCode.Text = "Store: " + storeCode;
                TxtLanEndpoint.Text = $"LAN: {lan}:{port}";

                // Both parts are escaped, so the colon in address:port is sent as %3A inside the
                // lan query value.
                _pairingUrl = AppendByocParamsIfConfigured($"https://pos.retailhub.example/#/s/{Uri.EscapeDataString(storeCode)}?mode=hotel&lan={Uri.EscapeDataString($"{lan}:{port}")}");
                TxtUrl.Text = _pairingUrl;

                GenerateQRCode(_pairingUrl);
            } catch (Exception ex) {
                // Any failure while building the details shows the message in the URL box, and the
                // dialog stays open with the QR image blank.
                TxtUrl.Text = "Error generating pairing info: " + ex.Message;
            }
        }

        private static Type FindHostType(string typeName, string assemblyName) {
            // Tries the assembly-qualified name first. If that assembly cannot be resolved by
            // name, every loaded assembly is scanned and the first one defining the full type name
            // wins.
            return Type.GetType(typeName + ", " + assemblyName)
                   ?? AppDomain.CurrentDomain.GetAssemblies()
                      .Select(a => a.GetType(typeName, false))
                      .FirstOrDefault(t => t != null);
        }

        private static string GetLocalIpAddress() {
            try {
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                // Returns the first non-loopback IPv4 address in the order DNS lists them, which
                // on a machine with several adapters may not be the LAN one. A lookup failure or
                // having no such address gives 127.0.0.1.
                foreach (var ip in host.AddressList) {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip)) {
                        return ip.ToString();
                    }
                }
            } catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Appends the BYOC Firebase broker (and optional TURN token) to the
        /// pairing URL if BYOC cloud signaling is configured. The
        /// LocalApplicationData path is read first, with ApplicationData
        /// kept as a fallback.
        /// </summary>
        private static string AppendByocParamsIfConfigured(string url) {
            try {
                string primary = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "InventoryPlus", "Config", "ByocCloudSettings.json");
                string fallback = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "InventoryPlus", "Config", "ByocCloudSettings.json");
                // The first file is preferred. With neither present, the URL is returned
                // unchanged.
                string cfgPath = System.IO.File.Exists(primary)
                    ? primary
                    : (System.IO.File.Exists(fallback) ? fallback : null);
                if (cfgPath == null) return url;

                string json = System.IO.File.ReadAllText(cfgPath);
                // Reads the key with a case-insensitive pattern instead of a JSON parser.
                // Whitespace around the colon is accepted, and only the first occurrence is used.
                var fbMatch = System.Text.RegularExpressions.Regex.Match(
                    json, "\"FirebaseDatabaseUrl\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!fbMatch.Success) return url;

                // Unescape turns JSON escapes such as \/ back into plain characters. Trailing
                // slashes are removed, so a value with or without one gives the same parameter.
                string raw = System.Text.RegularExpressions.Regex.Unescape(fbMatch.Groups[1].Value).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(raw)) return url;
                if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    // A bare host name is assumed to be HTTPS.
                    raw = "https://" + raw;
                }
                // Anything that does not parse as an absolute http or https address leaves the URL
                // without the broker parameter and skips the token.
                if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri byocUri) ||
                    (byocUri.Scheme != Uri.UriSchemeHttps && byocUri.Scheme != Uri.UriSchemeHttp)) return url;

                url += "&fb=" + Uri.EscapeDataString(raw);

                var tokenMatch = System.Text.RegularExpressions.Regex.Match(
                    json, "\"CloudflareTurnToken\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The token is only considered after a valid broker address was added. A blank
                // token adds nothing.
                if (tokenMatch.Success) {
                    string tok = System.Text.RegularExpressions.Regex.Unescape(tokenMatch.Groups[1].Value).Trim();
                    if (!string.IsNullOrWhiteSpace(tok)) {
                        url += "&turn=" + Uri.EscapeDataString(tok);
                    }
                }
            } catch { }
            // After an exception the URL keeps whatever parameters were appended before it,
            // because the catch falls through to this return.
            return url;
        }

        /// <summary>
        /// Any rendering failure leaves the image empty, while the text fields still show the URL.
        /// </summary>
        private void GenerateQRCode(string text) {
            try {
                if (string.IsNullOrWhiteSpace(text)) return;

                // Byte mode takes any URL characters. Error correction level L leaves the most
                // room for data, and AutoVersion picks the smallest symbol size that fits.
                // AutoModule scales the modules to fill the 220 by 220 area.
                XRBarCode barCode = new XRBarCode {
                    Symbology = new QRCodeGenerator {
                        CompactionMode = QRCodeCompactionMode.Byte,
                        ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.L,
                        Version = QRCodeVersion.AutoVersion
                    },
                    AutoModule = true,
                    ShowText = false,
                    Text = text,
                    WidthF = 220f,
                    HeightF = 220f
                };

                // The barcode is placed alone on a single-band report sized to it with no margins,
                // so the PNG export holds just the code.
                var report = new XtraReport();
                report.Bands.Add(new DevExpress.XtraReports.UI.DetailBand());
                report.Bands[0].Controls.Add(barCode);
                report.PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
                report.PageWidth = 220;
                report.PageHeight = 220;
                report.Margins = new DevExpress.Drawing.DXMargins(0, 0, 0, 0);

                using (var stream = new MemoryStream()) {
                    report.ExportToImage(stream, new DevExpress.XtraPrinting.ImageExportOptions {
                        Format = DevExpress.Drawing.DXImageFormat.Png
                    });
                    // Rewinds the stream so the bitmap decoder reads the PNG from its start.
                    stream.Position = 0;

                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad makes the image read the whole stream during EndInit, so disposing
                    // the MemoryStream at the end of the using block leaves the displayed image
                    // intact.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = stream;
                    bmp.EndInit();

                    ImgQrCode.Source = bmp;
                }
            } catch {
            }
        }

        private void BtnCopyUrl_Click(object sender, RoutedEventArgs e) {
            try {
                if (!string.IsNullOrWhiteSpace(_pairingUrl)) {
                    Clipboard.SetText(_pairingUrl);
                    MessageBox.Show("Pairing URL copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            } catch (Exception ex) {
                MessageBox.Show("Failed to copy URL: " + ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
