namespace ZendeRix.Models
{
    public partial class SalesPoint
    {
        /// <summary>
        /// The loyalty points a sale of this amount earns: none below MinSales, else one point per
        /// PointSlab (an amount of 250 at slab 100 earns 2.5, or 2 when RoundoffPoint drops the
        /// fraction).
        /// </summary>
        public double EarnPoints(double saleAmount)
        {
            if (!isActive || saleAmount <= 0 || saleAmount < MinSales || PointSlab <= 0)
                return 0;
            double points = saleAmount / PointSlab;
            return RoundoffPoint ? Math.Floor(points) : points;
        }
    }
}
