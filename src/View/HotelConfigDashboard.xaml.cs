/*
 * A WPF page for viewing and editing a hotel's setup, kept partly in the POS database and partly
 * through HotelConfigService. It covers default stay times, booking sources, room and bed nodes
 * with their mapped stay products, staff roles, open bookings and the charge lines on each
 * booking's folio. RefreshAll is the one reload path: it reads the config, rebuilds the rooms,
 * bookings, statuses and roles from the database, reloads the catalog and then restores the folio
 * selection. The observable collections are created once and bound in the constructor, so loaders
 * clear and refill them instead of replacing them. The room-save and folio-add handlers write to
 * the database and then call RefreshAll, while the config and role saves only write through
 * HotelConfigService.
 */
using Dapper;
using HotelPlugin.Data;
using HotelPlugin.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Controls;

namespace HotelPlugin.View
{
    public partial class HotelConfigDashboard : Page
    {
        /// <summary>
        /// Set while a request to open sales for a booking is running, and cleared by that
        /// request's callback or when it throws. While set, further Generate Bill clicks return at
        /// once, so a double click cannot start a second request.
        /// </summary>
        private bool _isOpeningSales;

        /// <summary>
        /// Bound to both GridPendingBookings and GridFolioBookings. Clearing it therefore also
        /// drops the folio grid's selection, which is why RefreshAll saves the selected bill number
        /// before reloading.
        /// </summary>
        public ObservableCollection<PendingBookingRow> PendingBookings { get; } = new ObservableCollection<PendingBookingRow>();
        public ObservableCollection<RoomConfigRow> Rooms { get; } = new ObservableCollection<RoomConfigRow>();
        public ObservableCollection<RoomStatusRow> RoomStatuses { get; } = new ObservableCollection<RoomStatusRow>();
        public ObservableCollection<UserRoleRow> UserRoles { get; } = new ObservableCollection<UserRoleRow>();
        public ObservableCollection<FolioItemRow> FolioItems { get; } = new ObservableCollection<FolioItemRow>();
        public ObservableCollection<CatalogItemRow> CatalogItems { get; } = new ObservableCollection<CatalogItemRow>();
        /// <summary>
        /// Source for the mapped-product combo column. The entry with Id 0 stands for "not mapped"
        /// and matches a RoomConfigRow whose MappedItemId is 0.
        /// </summary>
        public ObservableCollection<RoomProductOption> RoomProducts { get; } = new ObservableCollection<RoomProductOption>();
        /// <summary>
        /// Every constructor call overwrites this, so it always points at the most recently built
        /// page.
        /// </summary>
        public static HotelConfigDashboard CurrentInstance { get; private set; }

        public HotelConfigDashboard()
        {
            InitializeComponent();
            CurrentInstance = this;
            // Bindings are set before Loaded fires, so the grids are attached to the collections
            // before the first RefreshAll fills them.
            GridPendingBookings.ItemsSource = PendingBookings;
            GridRoomStatus.ItemsSource = RoomStatuses;
            GridRooms.ItemsSource = Rooms;
            GridUserRoles.ItemsSource = UserRoles;
            GridFolioBookings.ItemsSource = PendingBookings;
            GridFolioItems.ItemsSource = FolioItems;
            CmbFolioItem.ItemsSource = CatalogItems;
            ColNodeType.ItemsSource = new[] { "FLOOR", "ROOM", "DORM", "BED" };
            ColDormGender.ItemsSource = new[] { "Mixed", "Male", "Female" };
            ColHousekeeping.ItemsSource = new[] { "Clean", "Dirty", "Inspected", "Maintenance" };
            ColMappedProduct.ItemsSource = RoomProducts;
            ColPosRole.ItemsSource = new[] { "Admin", "Front Desk", "Housekeeping" };
            // Loaded can fire again each time the page is put back into the visual tree, so the
            // data reloads whenever the page is shown again.
            Loaded += (s, e) => RefreshAll();
        }

        public void RefreshFromHost()
        {
            // BeginInvoke queues RefreshAll on the page's UI thread and returns without waiting,
            // so callers on other threads can use this safely.
            Dispatcher.BeginInvoke(new Action(RefreshAll));
        }

        private void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e) => RefreshAll();

        private void BtnConnectQr_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // When no tray manager instance exists, a standalone pairing dialog is opened modally
            // instead.
            if (TrayIconManager.Instance != null)
            {
                TrayIconManager.Instance.ShowPairingWindow();
            }
            else
            {
                var dialog = new HotelPairingDialog();
                dialog.ShowDialog();
            }
        }

        private void BtnUserManual_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TrayIconManager.OpenUserManual();
        }

        /// <summary>
        /// LoadRoomsAndBookings must run before the selection is restored because it rebuilds
        /// PendingBookings with new row objects. An exception from any loader is caught here and
        /// shown in the status bar, and collections already refilled by then keep their new
        /// contents.
        /// </summary>
        private void RefreshAll()
        {
            try
            {
                // Preserve the active-stay folio selection across refreshes so a
                // background tick can refresh the in-view list without jumping back
                // to the first row.
                string previousBillNo = (GridFolioBookings.SelectedItem as PendingBookingRow)?.BillNo;

                LoadConfig();
                LoadRoomsAndBookings();
                LoadCatalogItems();

                // The match is by bill number, ignoring case, because the old row object is gone
                // after the reload. A blank previous bill number skips the lookup.
                var restored = string.IsNullOrWhiteSpace(previousBillNo)
                    ? null
                    : PendingBookings.FirstOrDefault(p => string.Equals(p.BillNo, previousBillNo, StringComparison.OrdinalIgnoreCase));
                if (restored != null)
                {
                    GridFolioBookings.SelectedItem = restored;
                    LoadFolioItems(restored.BillNo);
                }
                else if (PendingBookings.Count > 0)
                {
                    // With no earlier selection that still exists, the first booking is selected
                    // and its folio is loaded.
                    GridFolioBookings.SelectedIndex = 0;
                    var first = GridFolioBookings.SelectedItem as PendingBookingRow;
                    if (first != null) LoadFolioItems(first.BillNo);
                }
                else
                {
                    FolioItems.Clear();
                    TxtSelectedFolio.Text = "No active stays found.";
                }

                TxtStatus.Text = $"Loaded {PendingBookings.Count} pending booking(s) and {Rooms.Count} room(s)/bed(s).";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error loading hotel dashboard: " + ex.Message;
            }
        }

        /// <summary>
        /// Null times fall back to 14:00 and 11:00. The booking sources are joined with ", ", which
        /// BtnSaveConfig_Click splits again on commas.
        /// </summary>
        private void LoadConfig()
        {
            var config = HotelConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
            TxtCheckInTime.Text = config.DefaultCheckInTime ?? "14:00";
            TxtCheckOutTime.Text = config.DefaultCheckOutTime ?? "11:00";
            ChkAutoDirty.IsChecked = config.AutoDirtyOnCheckOut;
            TxtBookingSources.Text = string.Join(", ", config.BookingSources ?? new List<string>());
        }

        /// <summary>
        /// Rebuilds rooms, bookings and statuses from one connection in a fixed order: stay
        /// products first, then locations (which need the product map), then open estimations, then
        /// statuses (which need both rooms and bookings). User roles are loaded afterwards on a
        /// second connection.
        /// </summary>
        private void LoadRoomsAndBookings()
        {
            PendingBookings.Clear();
            Rooms.Clear();
            RoomStatuses.Clear();
            RoomProducts.Clear();
            // The placeholder is added first so it stays at the top of the product list.
            RoomProducts.Add(new RoomProductOption { Id = 0, DisplayName = "(Not Mapped)" });

            using (var cn = DBHelper.Instance.GetNewConnection())
            {
                if (cn.State != ConnectionState.Open) cn.Open();

                // Load only stay products. Regular stock items created by the
                // POS resource master are also Item_rates/packing rows, but they are products,
                // not selectable resources, and must not appear as available rooms.
                var items = cn.Query<dynamic>(@"
                    SELECT i.Id, i.name, i.packing, i.default_Loc_Id,
                           COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate
                    FROM Items i
                    INNER JOIN Item_groups g ON g.Id = i.group_Id
                    WHERE i.is_deleted = 0
                      AND g.is_deleted = 0
                      AND LOWER(TRIM(COALESCE(g.packing_label, ''))) IN ('room', 'rooms')
                    ORDER BY i.name, i.packing;").ToList();

                // Maps each location to the first stay product that names it as its default
                // location, in name-then-packing order. For example, if Deluxe and Suite both
                // point at location 7, location 7 maps to Deluxe.
                var locToItem = new Dictionary<long, long>();
                foreach (var it in items)
                {
                    long id = (long)it.Id;
                    // A null default location becomes 0. Because of the loc > 0 check below, such
                    // a product is never mapped to a room.
                    long loc = it.default_Loc_Id != null ? (long)it.default_Loc_Id : 0;
                    decimal rate = it.rate != null ? Convert.ToDecimal(it.rate) : 0m;
                    string packing = ((string)it.packing ?? "").Trim();
                    // For example, name Deluxe, packing Night and rate 1500 give "Deluxe Night
                    // (1,500.00)" under an en-US culture. Without a packing, the label is "Deluxe
                    // (1,500.00)".
                    string label = !string.IsNullOrWhiteSpace(packing)
                        ? $"{(string)it.name} {packing} ({rate:N2})"
                        : $"{(string)it.name} ({rate:N2})";

                    RoomProducts.Add(new RoomProductOption
                    {
                        Id = id,
                        DisplayName = label
                    });

                    if (loc > 0 && !locToItem.ContainsKey(loc))
                    {
                        locToItem[loc] = id;
                    }
                }

                var allLocs = cn.Query<dynamic>(@"SELECT Id, name, splFld1, splFld2, splFld3 FROM Locations WHERE is_deleted = 0 ORDER BY name;").ToList();

                foreach (var row in allLocs)
                {
                    long locId = (long)row.Id;

                    string rawType = ((string)row.splFld1 ?? "").Trim();
                    // The match is case-sensitive, so a blank, unknown or lower-case value such as
                    // "floor" is shown as ROOM.
                    string nodeType = (rawType == "FLOOR" || rawType == "ROOM" || rawType == "DORM" || rawType == "BED") ? rawType : "ROOM";

                    string roomTypeFld = ((string)row.splFld2 ?? "").Trim();
                    // splFld2 holds "Category|Gender", for example "Deluxe|Female" gives Deluxe
                    // and Female. A blank part gives Standard or Mixed, so "|Female" gives
                    // Standard and Female.
                    string[] splitFld = roomTypeFld.Split('|');
                    string category = splitFld[0].Trim().Length > 0 ? splitFld[0].Trim() : "Standard";
                    // Any text after a second '|' is ignored. Non-DORM nodes are parsed the same
                    // way, so "Deluxe" alone gives the gender Mixed.
                    string dormGender = splitFld.Length > 1 && splitFld[1].Trim().Length > 0 ? splitFld[1].Trim() : "Mixed";

                    string rawHk = ((string)row.splFld3 ?? "").Trim();
                    // An unknown or differently cased housekeeping value is shown as Clean.
                    string hk = (rawHk == "Clean" || rawHk == "Dirty" || rawHk == "Inspected" || rawHk == "Maintenance") ? rawHk : "Clean";

                    // MappedItemId is 0 when no stay product points at this location, which
                    // selects the "(Not Mapped)" option.
                    Rooms.Add(new RoomConfigRow
                    {
                        LocationId = locId,
                        Name = (string)row.name,
                        NodeType = nodeType,
                        Category = category,
                        DormGender = dormGender,
                        HousekeepingStatus = hk,
                        MappedItemId = locToItem.TryGetValue(locId, out var pid) ? pid : 0
                    });
                }

                // Load estimation headers that are still NOT converted to sales
                var openBills = cn.Query<dynamic>(@"
                    SELECT bill_no, bill_dt, Loc_Id, net_amount, fld1, fld2, fld5, fld6, fld7, splFld2
                    FROM Estimation_header 
                    WHERE (splFld1 = @Marker OR splFld1 IS NULL OR splFld1 = '') 
                      AND (sales_bill_no IS NULL OR sales_bill_no = '' OR sales_bill_no = '0')
                    ORDER BY bill_dt DESC;", new { Marker = "HOTEL" }).ToList();

                // Bills arrive newest first, and that order decides which booking wins the
                // FirstOrDefault checks below. A bill whose location is not in Rooms gets the name
                // "Room #id".
                foreach (var b in openBills)
                {
                    long locId = b.Loc_Id != null ? (long)b.Loc_Id : 0;
                    var room = Rooms.FirstOrDefault(r => r.LocationId == locId);

                    PendingBookings.Add(new PendingBookingRow
                    {
                        BillNo = (string)b.bill_no,
                        BillDate = Convert.ToDateTime(b.bill_dt),
                        LocationId = locId,
                        RoomName = room?.Name ?? $"Room #{locId}",
                        BookingNo = string.IsNullOrWhiteSpace((string)b.fld1) ? (string)b.bill_no : (string)b.fld1,
                        Source = string.IsNullOrWhiteSpace((string)b.fld2) ? "Walk-in" : (string)b.fld2,
                        CheckIn = (string)b.fld6 ?? "",
                        CheckOut = (string)b.fld7 ?? "",
                        Status = (string)b.splFld2 ?? "Reserved",
                        NetAmount = b.net_amount != null ? Convert.ToDecimal(b.net_amount) : 0m
                    });
                }

                // Check-in and check-out strings are compared ordinally against this stamp. That
                // comparison follows time order only when fld6 and fld7 are stored in the same
                // fixed-width format that FormatTimestamp produces.
                var nowStamp = HotelFieldMap.FormatTimestamp(DateTime.Now);
                foreach (var room in Rooms)
                {
                    var roomBookings = PendingBookings.Where(p => p.LocationId == room.LocationId).ToList();
                    // A booking is current when its status is CheckedIn in any case, or when
                    // check-in is at or before now and check-out is strictly after now. If several
                    // qualify, the newest bill wins.
                    var current = roomBookings.FirstOrDefault(p =>
                        string.Equals(p.Status, "CheckedIn", StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(p.CheckIn) && !string.IsNullOrWhiteSpace(p.CheckOut) &&
                         string.CompareOrdinal(p.CheckIn, nowStamp) <= 0 &&
                         string.CompareOrdinal(p.CheckOut, nowStamp) > 0));

                    // Every other booking counts as future if its check-in is after now or blank.
                    // A booking with no check-in time is therefore always listed as future.
                    var future = roomBookings.Where(p => p != current &&
                        (string.IsNullOrWhiteSpace(p.CheckIn) || string.CompareOrdinal(p.CheckIn, nowStamp) > 0)).ToList();

                    string statusText;
                    // Occupancy takes precedence: a room under Maintenance that has a current
                    // booking still shows the booking.
                    if (current != null)
                        statusText = $"{current.Status} (#{current.BookingNo})";
                    else if (string.Equals(room.HousekeepingStatus, "Maintenance", StringComparison.OrdinalIgnoreCase))
                        statusText = "Maintenance";
                    else
                        statusText = "Available";

                    // For example, two future bookings give "B12 (stampA), B15 (stampB)". With
                    // none, the text is "None".
                    string futureText = future.Count > 0 ? string.Join(", ", future.Select(f => $"{f.BookingNo} ({f.CheckIn})")) : "None";

                    RoomStatuses.Add(new RoomStatusRow
                    {
                        LocationId = room.LocationId,
                        Name = room.Name,
                        HousekeepingStatus = room.HousekeepingStatus,
                        AvailabilityStatus = statusText,
                        FutureBookingInfo = futureText
                    });
                }
            }

            TxtKpiPending.Text = PendingBookings.Count.ToString();
            TxtKpiRooms.Text = Rooms.Count.ToString();

            // The config is reloaded here rather than passed in, so the roles come from the file
            // as it is now. Each user is looked up by trimmed name, and users without an entry
            // default to Front Desk.
            UserRoles.Clear();
            var config = HotelConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
            using (var cn = DBHelper.Instance.GetNewConnection())
            {
                if (cn.State != ConnectionState.Open) cn.Open();
                var usernames = cn.Query<string>(@"SELECT Username FROM Users WHERE is_deleted = 0 ORDER BY Username;").ToList();
                foreach (var u in usernames)
                {
                    // Blank usernames are skipped, so they never reach the role dictionary that
                    // BtnSaveUserRoles_Click builds.
                    if (string.IsNullOrWhiteSpace(u)) continue;
                    string trimmed = u.Trim();
                    string role = (config.UserRoles != null && config.UserRoles.TryGetValue(trimmed, out var r)) ? r : "Front Desk";
                    UserRoles.Add(new UserRoleRow { Username = trimmed, PosRole = role });
                }
            }
        }

        private void BtnGenerateBill_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isOpeningSales) return;
            // The booking comes from the DataContext of the clicked element, which is the row the
            // button sits on. A click outside a row does nothing.
            var row = (sender as System.Windows.FrameworkElement)?.DataContext as PendingBookingRow;
            if (row == null) return;

            _isOpeningSales = true;
            try
            {
                // The flag is cleared and the page refreshed only inside the callback, so the
                // guard stays up until the service reports back.
                HotelBookingService.TriggerOpenSalesForEstimation(row.BillNo, row.LocationId, "", row.BillDate, () =>
                {
                    _isOpeningSales = false;
                    RefreshAll();
                });
            }
            catch
            {
                // When the call throws synchronously, the guard is reset before rethrowing so that
                // later clicks still work.
                _isOpeningSales = false;
                throw;
            }
        }

        private void BtnSaveConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The current config is loaded first, so settings not on this form, such as UserRoles,
            // are written back unchanged.
            var config = HotelConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
            config.DefaultCheckInTime = TxtCheckInTime.Text?.Trim();
            config.DefaultCheckOutTime = TxtCheckOutTime.Text?.Trim();
            config.AutoDirtyOnCheckOut = ChkAutoDirty.IsChecked == true;
            // Parts are split on commas, trimmed, emptied parts dropped, and duplicates removed
            // ignoring case, keeping the first. For example, " OTA, walk-in,,Walk-in " becomes OTA
            // and walk-in.
            config.BookingSources = (TxtBookingSources.Text ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            HotelConfigService.Save(DBHelper.Instance.DBCompanyNamePath, config);
            TxtStatus.Text = "Hotel configuration saved.";
            System.Windows.MessageBox.Show("Hotel configuration saved.", "Hotel Configuration", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnSaveRooms_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The cell edit is committed first and then the row edit, so a value still being
                // typed reaches the bound RoomConfigRow before it is saved.
                GridRooms?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                GridRooms?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

                using (var cn = DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();

                    foreach (var row in Rooms)
                    {
                        // Only DORM nodes store Category|Gender. Other types store just the
                        // category, so a ROOM set to Female is read back as Mixed on the next
                        // load.
                        string roomTypeFld = string.Equals(row.NodeType, "DORM", StringComparison.OrdinalIgnoreCase) ? $"{row.Category}|{row.DormGender}" : row.Category;

                        // Every row is written, not only the edited ones.
                        cn.Execute(@"UPDATE Locations SET splFld1 = @Type, splFld2 = @Cat, splFld3 = @Hk WHERE Id = @Id;",
                            new { Type = row.NodeType, Cat = roomTypeFld, Hk = row.HousekeepingStatus, Id = row.LocationId });

                        // Remove OTHER Items that are mapped to THIS location to ensure a clean 1:1 mapping
                        cn.Execute(@"
                            UPDATE Items
                            SET default_Loc_Id = 0
                            WHERE default_Loc_Id = @LocId
                              AND group_Id IN (
                                  SELECT Id FROM Item_groups
                                  WHERE is_deleted = 0 AND LOWER(TRIM(COALESCE(packing_label, ''))) IN ('room', 'rooms')
                              );", new { LocId = row.LocationId });

                        // Each location's stay products are cleared before the chosen item is
                        // assigned, so the last row choosing an item wins. For example, if rows A
                        // and B both choose item X, the loop sets X to A, then moves X to B, and A
                        // shows as unmapped after the refresh.
                        if (row.MappedItemId > 0)
                        {
                            // Assign this unique row location to the chosen item
                            cn.Execute(@"UPDATE Items SET default_Loc_Id = @LocId WHERE Id = @ItemId;",
                                new { LocId = row.LocationId, ItemId = row.MappedItemId });
                        }
                    }
                }

                // The grid is reloaded from the database, so it shows what was actually stored.
                // The message counts every row, whether or not it changed.
                RefreshAll();
                string msg = $"Saved {Rooms.Count} room/bed configuration(s).";
                TxtStatus.Text = msg;
                System.Windows.MessageBox.Show(msg, "Room Setup", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error saving room setup: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void BtnSaveUserRoles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                GridUserRoles?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                GridUserRoles?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

                var config = HotelConfigService.Load(DBHelper.Instance.DBCompanyNamePath);
                // This replaces the whole role map with the grid's contents. Two usernames that
                // differ only in case make ToDictionary throw, and the catch below reports it. A
                // blank role is saved as Front Desk.
                config.UserRoles = UserRoles.Where(r => !string.IsNullOrWhiteSpace(r.Username))
                    .ToDictionary(r => r.Username, r => string.IsNullOrWhiteSpace(r.PosRole) ? "Front Desk" : r.PosRole, StringComparer.OrdinalIgnoreCase);

                HotelConfigService.Save(DBHelper.Instance.DBCompanyNamePath, config);
                string msg = $"Saved {config.UserRoles.Count} user role(s) to hotel_config.json.";
                TxtStatus.Text = msg;
                System.Windows.MessageBox.Show(msg, "Hotel User Roles", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error saving user roles: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the folio item picker. Each item's rate becomes the default rate when it is picked
        /// in CmbFolioItem.
        /// </summary>
        private void LoadCatalogItems()
        {
            CatalogItems.Clear();
            using (var cn = DBHelper.Instance.GetNewConnection())
            {
                if (cn.State != ConnectionState.Open) cn.Open();
                // Stay products are excluded and items with no group are included. At most 200
                // items are loaded, by name, each with the rate of its first price row.
                var items = cn.Query<dynamic>(@"SELECT i.Id, i.name, COALESCE((SELECT r.rate FROM Item_rates r WHERE r.item_Id = i.Id ORDER BY r.price_Id LIMIT 1), 0) AS rate FROM Items i WHERE i.is_deleted = 0   AND COALESCE(i.group_Id, 0) NOT IN (SELECT Id FROM Item_groups WHERE is_deleted = 0 AND LOWER(TRIM(COALESCE(packing_label, ''))) IN ('room', 'rooms')) ORDER BY i.name LIMIT 200;").ToList();
                foreach (var it in items)
                {
                    // A null rate becomes 0.
                    CatalogItems.Add(new CatalogItemRow
                    {
                        Id = (long)it.Id,
                        Name = (string)it.name,
                        Rate = it.rate != null ? Convert.ToDecimal(it.rate) : 0m
                    });
                }
            }
        }

        private void LoadFolioItems(string billNo)
        {
            // The list is cleared before the blank check, so a blank bill number leaves the folio
            // empty.
            FolioItems.Clear();
            if (string.IsNullOrWhiteSpace(billNo)) return;

            // This is an exact, case-sensitive match. When it fails, the header shows only the
            // bill number.
            var activeBooking = PendingBookings.FirstOrDefault(p => p.BillNo == billNo);
            TxtSelectedFolio.Text = activeBooking != null
                ? $"Folio #{activeBooking.BillNo} — {activeBooking.RoomName} ({activeBooking.BookingNo})"
                : $"Folio #{billNo}";

            using (var cn = DBHelper.Instance.GetNewConnection())
            {
                if (cn.State != ConnectionState.Open) cn.Open();
                // The comment comes from fld1 first, then splFld2, then splFld1, but a splFld1
                // starting with NIGHT_AUDIT: gives an empty comment. The Id falls back to rowid
                // when the Id column is null.
                var details = cn.Query<dynamic>(@"SELECT COALESCE(d.Id, d.rowid, 0) AS Id, COALESCE(d.Item_Id, 0) AS Item_Id, COALESCE(i.name, 'Item #' || d.Item_Id) AS item_name, COALESCE(d.qty, 0) AS qty, COALESCE(d.rate, 0) AS rate, COALESCE(d.amount, 0) AS amount, COALESCE(NULLIF(TRIM(d.fld1), ''), NULLIF(TRIM(d.splFld2), ''), CASE WHEN d.splFld1 LIKE 'NIGHT_AUDIT:%' THEN '' ELSE COALESCE(d.splFld1, '') END) AS comment FROM Estimation_details d LEFT JOIN Items i ON i.Id = d.Item_Id WHERE d.bill_no = @BillNo ORDER BY COALESCE(d.Id, d.rowid);", new { BillNo = billNo }).ToList();
                foreach (var d in details)
                {
                    decimal qty = d.qty != null ? Convert.ToDecimal(d.qty) : 0m;
                    decimal rate = d.rate != null ? Convert.ToDecimal(d.rate) : 0m;
                    decimal amount = d.amount != null ? Convert.ToDecimal(d.amount) : 0m;

                    FolioItems.Add(new FolioItemRow
                    {
                        Id = d.Id != null ? Convert.ToInt64(d.Id) : 0L,
                        ItemId = d.Item_Id != null ? Convert.ToInt64(d.Item_Id) : 0L,
                        ItemName = (string)d.item_name,
                        Qty = qty,
                        Rate = rate,
                        Amount = amount > 0 ? amount : (qty * rate),
                        Comment = d.comment == null ? string.Empty : (string)d.comment
                    });
                }
            }
        }

        private void GridFolioBookings_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // When the selection is cleared, the current folio lines are kept.
            if (GridFolioBookings.SelectedItem is PendingBookingRow row)
            {
                LoadFolioItems(row.BillNo);
            }
        }

        private void CmbFolioItem_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CmbFolioItem.SelectedItem is CatalogItemRow item)
            {
                // The "0.##" format drops trailing zeros, so 150 shows as "150" and 150.5 as
                // "150.5".
                TxtFolioRate.Text = item.Rate.ToString("0.##");
            }
        }

        private void BtnAddFolioItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var pending = GridFolioBookings.SelectedItem as PendingBookingRow;
            if (pending == null)
            {
                TxtStatus.Text = "Select an active stay on the left first.";
                return;
            }

            if (!(CmbFolioItem.SelectedItem is CatalogItemRow selectedItem))
            {
                TxtStatus.Text = "Select a Room Service item to add.";
                return;
            }

            decimal qty;
            // An unreadable or non-positive quantity becomes 1. Parsing uses the current culture.
            if (!decimal.TryParse(TxtFolioQty.Text, out qty) || qty <= 0m) qty = 1m;

            decimal rate;
            // An unreadable or negative rate falls back to the catalog rate. Zero is accepted,
            // which allows free items.
            if (!decimal.TryParse(TxtFolioRate.Text, out rate) || rate < 0m) rate = selectedItem.Rate;

            // For example, 3 × 33.335 = 100.005 rounds away from zero to 100.01.
            decimal amount = Math.Round(qty * rate, 2, MidpointRounding.AwayFromZero);
            var comment = TxtFolioComment?.Text?.Trim();

            try
            {
                using (var cn = DBHelper.Instance.GetNewConnection())
                {
                    if (cn.State != ConnectionState.Open) cn.Open();
                    // Only rows with those ids whose label is blank are updated, so labels that
                    // are already set are left alone.
                    cn.Execute(@"UPDATE Custom_field_master SET label='Room Service Note', MaskType='Simple', show=1, print=1 WHERE Id IN (51, 86) AND COALESCE(TRIM(label), '') = '';");

                    // Estimation_details uses application-generated detail ids, so compute
                    // the next explicit value before inserting the folio line.
                    var detailId = cn.ExecuteScalar<long>(
                        "SELECT COALESCE(MAX(Id), 0) + 1 FROM Estimation_details;");

                    // Branch, head, bill number and date are copied from the booking header. A
                    // null or zero location becomes 1, and the unit comes from the item, with null
                    // or zero becoming 1. The comment is written to three columns, or null when
                    // blank. If no header has this bill number, the SELECT returns no row and
                    // nothing is inserted, without any error.
                    cn.Execute(@"INSERT INTO Estimation_details 
                        (Id, Branch_Id, Head_Id, bill_no, bill_dt, Loc_Id, Item_Id, uom, gby, qty, rate, amount, fld1, splFld1, splFld2)
                        SELECT @DetailId, h.Branch_Id, h.Head_Id, h.bill_no, h.bill_dt, 
                               COALESCE(NULLIF(h.Loc_Id, 0), 1), @ItemId, 
                               COALESCE((SELECT NULLIF(unit, 0) FROM Items WHERE Id = @ItemId LIMIT 1), 1), 1, 
                               @Qty, @Rate, @Amount, @Comment, @Comment, @Comment 
                        FROM Estimation_header h WHERE h.bill_no = @BillNo LIMIT 1;",
                        new { DetailId = detailId, BillNo = pending.BillNo, ItemId = selectedItem.Id, Qty = qty, Rate = rate, Amount = amount, Comment = string.IsNullOrWhiteSpace(comment) ? null : comment });

                    // The header total is recomputed from every line of the bill, using qty × rate
                    // where the amount is null. A bill with no lines gets 0.
                    cn.Execute(@"UPDATE Estimation_header SET net_amount = COALESCE((SELECT SUM(COALESCE(amount, qty * rate)) FROM Estimation_details WHERE bill_no = @BillNo), 0) WHERE bill_no = @BillNo;", new { BillNo = pending.BillNo });
                }

                if (TxtFolioComment != null) TxtFolioComment.Text = string.Empty;
                // RefreshAll reloads the bookings so the new net amount shows. The folio for this
                // bill is then loaded explicitly, even if the refresh selected a different row.
                RefreshAll();
                LoadFolioItems(pending.BillNo);
                TxtStatus.Text = $"Added {qty} × {selectedItem.Name} to Folio #{pending.BillNo}.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error adding item to folio: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
