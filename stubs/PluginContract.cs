// Stand-in for the host program's plugin contract: the interface the host imports through MEF and
// the event arguments a plugin raises to it. Only the members this plugin uses.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn {
    public enum PluginType {
        DashboardModule
    }

    public class PluginEventArgs : EventArgs {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    public interface IVisualPlugin {
        string Name { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        int Permission { get; }
        object param { get; set; }
        string ImagePath { get; set; }
        string Connection { get; set; }
        event EventHandler<PluginEventArgs> RaisePluginEvent;
        object GetView();
        void Func(object parm);
        void Proc();
    }
}
