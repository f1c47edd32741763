/*
 * Plain row types that carry data for the hotel views' grids and pickers. Each is a set of
 * settable properties with no logic of its own, so any values they show, such as totals or
 * statuses, must be filled in by the code that builds them.
 */
using System;

namespace HotelPlugin.View {
    public class PendingBookingRow {
        public string BillNo { get; set; }
        public DateTime BillDate { get; set; }
        public long LocationId { get; set; }
        public string RoomName { get; set; }
        public string BookingNo { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Check-in and check-out are held as text rather than DateTime, so the row keeps whatever
        /// string the caller puts in.
        /// </summary>
        public string CheckIn { get; set; }
        public string CheckOut { get; set; }
        public string Status { get; set; }
        public decimal NetAmount { get; set; }
    }

    public class RoomConfigRow {
        public long LocationId { get; set; }
        public string Name { get; set; }
        public string NodeType { get; set; }
        public string Category { get; set; }
        public string DormGender { get; set; }
        public string HousekeepingStatus { get; set; }
        public long MappedItemId { get; set; }
    }

    public class RoomProductOption {
        public long Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class UserRoleRow {
        public string Username { get; set; }
        public string PosRole { get; set; }
    }

    public class RoomStatusRow {
        public long LocationId { get; set; }
        public string Name { get; set; }
        public string HousekeepingStatus { get; set; }
        public string AvailabilityStatus { get; set; }
        public string FutureBookingInfo { get; set; }
    }

    public class FolioItemRow {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public string ItemName { get; set; }
        public string Comment { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        /// <summary>
        /// Amount is stored on its own and not derived here, so changing Qty or Rate does not
        /// update it.
        /// </summary>
        public decimal Amount { get; set; }
    }

    public class CatalogItemRow {
        public long Id { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
    }
}
