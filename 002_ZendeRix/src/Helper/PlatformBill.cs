/*
 * Holds one order bill as init-only data: header fields for customer, delivery, payment and
 * discount, plus a list of lines, each pairing an ItemsMain with a name, quantity and unit price.
 */
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Generic;

namespace ZendeRix.Helper
{
    public sealed record PlatformBillLine(
        ItemsMain Item,
        string Name,
        double Quantity,
        double UnitPriceIncTax,
        string Description = "");

    public sealed class PlatformBill
    {
        public string Platform { get; init; } = "";
        public string OrderId { get; init; } = "";
        public string DisplayNo { get; init; } = "";
        public List<PlatformBillLine> Lines { get; init; } = new();
        public string CustomerName { get; init; } = "";
        public string CustomerPhone { get; init; } = "";
        public string DeliveryAddress { get; init; } = "";
        public double OrderDiscount { get; init; }
        public bool Cash { get; init; }
        public List<string> Notes { get; init; } = new();
        /// <summary>
        /// Defaults to the local clock time at construction unless an initializer sets it.
        /// </summary>
        public DateTime PlacedAt { get; init; } = DateTime.Now;
    }
}
