using static ZendeRix.Models.Zomato;

// Stand-in for the Zomato partner-site client. The program signs in to the partner site in its web
// view and reads the orders through that session; that vendor service cannot be had here, so this
// class holds no session: the widget shows no orders, a status change is refused and the history
// is empty.
namespace ZendeRix.cs
{
    public static class ZomatoHelper
    {
        public enum ShopStatus { Online, Offline }

        /// <summary>Checks the partner session and refreshes the widget; with no session the widget is cleared.</summary>
        public static Task AuthCheck()
        {
            _ZomVM.OrderSummary = new ZomOrderSummary();
            _ZomRestInfo.entities.Clear();
            return Task.CompletedTask;
        }

        /// <summary>Opens the order window on the order group (the desk's OpenZomatoOrder selects it first).</summary>
        public static void openOrder(ZomAllOrderData data) => PelbeVanInvoiceHelper2.GetService().OpenZomatoOrder(data);

        /// <summary>Asks the partner site to put the shop on or off line; refused without a session.</summary>
        public static Task<bool> changeOnlineStatus(ShopStatus status) => Task.FromResult(false);

        /// <summary>Reads the restaurant details; with no session there are none.</summary>
        public static Task RestaurantInfo()
        {
            _ZomRestInfo.entities.Clear();
            return Task.CompletedTask;
        }

        /// <summary>Reads the order history between the two days; empty with no session.</summary>
        public static Task<ZomOrderHistory> OrderHistory(DateTime from, DateTime to) => Task.FromResult(new ZomOrderHistory());

        /// <summary>Ends the partner session and clears the widget.</summary>
        public static void Logout()
        {
            _ZomVM.OrderSummary = new ZomOrderSummary();
            _ZomVM.SelectedOrderGroup = null;
            _ZomRestInfo.entities.Clear();
        }
    }
}
