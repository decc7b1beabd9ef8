using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM;
using Wpf.Ui.Controls;
using PelbeVan.Utilities;

namespace PelbeVan.Controls
{
    /// <summary>Event data for a change of an item's bounds (X, Y, W, H), together with
    /// the bounds the item had before the change.</summary>
    public sealed class DesignItemBoundsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing is checked here: item may be null, and w or h may be any double.
        /// </summary>
        public DesignItemBoundsChangedEventArgs(DesignCanvasItem item, Rect before, double x, double y, double w, double h)
        {
            Item   = item;
            Before = before;
            X = x; Y = y; W = w; H = h;
        }
        public DesignCanvasItem Item   { get; }
        /// <summary>
        /// With X, Y, W and H, these old bounds let a handler undo the change.
        /// </summary>
        public Rect             Before { get; }
        public double X { get; }
        public double Y { get; }
        public double W { get; }
        public double H { get; }
    }
}
