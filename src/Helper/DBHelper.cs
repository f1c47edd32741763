/*
 * Keeps one lazily created database helper for the plugin. Its ConnectionString override returns
 * whatever callers assign to the public _ConnectionString field, so it stays null until that field
 * is set.
 */
using InventoryPlusPlugIn;
using System;

namespace HotelPlugin.Helper {
    public class DBHelper : InvPlusDBProvider.DBHelperInvPlus {
        public EventHandler<PluginEventArgs> EstimationTrigerParentMethodhandler;
        public string _ConnectionString;

        static DBHelper instance;

        public override string ConnectionString {
            get { return _ConnectionString; }
        }

        private DBHelper() { }

        public static DBHelper Instance {
            get {
                if (instance == null)
                    instance = new DBHelper();
                return instance;
            }
        }
    }
}
