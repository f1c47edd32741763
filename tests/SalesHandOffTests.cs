/*
 * Checks that the static bill hand-off packs a sales request into the event args and passes it to
 * the handler stored on the shared DBHelper instance. That handler is process-wide state, so each
 * test sets it, and the first test restores null in a finally block so no stale delegate leaks
 * into other tests.
 */
using System;
using System.Collections.Generic;
using HotelPlugin.Helper;
using InventoryPlusPlugIn;
using Xunit;

namespace HotelPlugin.Tests {
    // HotelBookingService can't be constructed under Mono (its tray manager needs WPF), so the
    // handler is put into DBHelper here as the Connection setter does with RaisePluginEvent.
    public class SalesHandOffTests {
        [Fact]
        public void GenerateBill_HandsTheEstimationToTheHost() {
            // It starts as a non-null marker, so the null assertion below proves the handler
            // received a null sender rather than never running.
            object sender = "not called";
            PluginEventArgs received = null;
            bool closed = false;
            DBHelper.Instance.EstimationTrigerParentMethodhandler = (s, e) => { sender = s; received = e; };
            try {
                var billDate = new DateTime(2026, 3, 6);
                // The location id is passed as an int and must arrive boxed as a long, which the
                // 42L assertion checks.
                HotelBookingService.TriggerOpenSalesForEstimation("EST-7", 42, "", billDate, () => closed = true);

                Assert.Null(sender);
                Assert.Equal(PluginType.DashboardModule, received.pluginType);
                var args = (IDictionary<string, object>)received.param;
                Assert.Equal("OpenSalesForEstimation", args["Action"]);
                Assert.Equal("EST-7", args["BillNo"]);
                Assert.Equal(42L, args["LocationId"]);
                Assert.Equal(billDate, args["BillDate"]);
                ((Action)args["OnClosed"])();
                Assert.True(closed);
            } finally {
                DBHelper.Instance.EstimationTrigerParentMethodhandler = null;
            }
        }

        [Fact]
        public void GenerateBill_WithNoHostHandler_DoesNothing() {
            DBHelper.Instance.EstimationTrigerParentMethodhandler = null;

            // With no handler set, the call must simply return without throwing; completing is the
            // whole assertion.
            HotelBookingService.TriggerOpenSalesForEstimation("EST-8", 1, "");
        }
    }
}
