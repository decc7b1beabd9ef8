using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.UI.Sales;

/// <summary>
/// Boton-tile del grid de articulos en modo POS/Restaurante.
///
/// Qué expone al AutomationTree de UIA:
///   Name          — el Name del articulo (para humanos y screen readers).
///   ClassName     — "RestTileButton".
///   ControlType   — Button (heredado).
/// </summary>
public class RestTileButton : Button
{
    protected override AutomationPeer OnCreateAutomationPeer()
        => new TilePeer(this);

    /// <summary>
    /// Peer que toma el Name directamente del DataContext
    /// del boton (que es un <see cref="ItemsMain"/>).
    /// </summary>
    private sealed class TilePeer : ButtonAutomationPeer
    {
        public TilePeer(RestTileButton owner) : base(owner) { }

        /// <summary>
        /// Returning null keeps the tile's template content out of the automation tree, so UIA sees
        /// one leaf button.
        /// </summary>
        protected override List<AutomationPeer> GetChildrenCore() => null;

        /// <summary>
        /// Lookups by ClassName depend on this fixed string.
        /// </summary>
        protected override string GetClassNameCore() => "RestTileButton";

        protected override string GetNameCore()
        {
            // Falls back to the base name when DataContext is not an ItemsMain or its Name is
            // null. An empty Name is still returned.
            if (Owner is RestTileButton tile && tile.DataContext is ItemsMain im
                && im.Name != null)
            {
                return im.Name;
            }
            return base.GetNameCore();
        }
    }
}
