using ZendeRix.cs;
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class SalesPoint : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        private bool _isActive;

        /// <summary>
        /// pointSys IsActive flag
        /// </summary>
        public bool isActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive == value) { return; }
                _isActive = value; OnPropertyChanged("isActive");
            }
        }

        private double _minSales = 0;
        /// <summary>
        /// Minimum Sales needed to Earn points
        /// </summary>
        public double MinSales
        {
            get { return _minSales; }
            set { if (_minSales != value) { _minSales = value; OnPropertyChanged("MinSales"); } }
        }

        private double _pointSlab = 100;
        /// <summary>
        /// Point Slabs in whole number
        /// ex: at 100 point slab, 1 point earned for a 100 rs sales included with discount
        /// </summary>
        public double PointSlab
        {
            get { return _pointSlab; }
            set { if (_pointSlab != value) { _pointSlab = value; OnPropertyChanged("PointSlab"); } }
        }

        private double _minRedeem = 100;
        /// <summary>
        /// Minimum points enough to redeem
        /// </summary>
        public double MinRedeem
        {
            get { return _minRedeem; }
            set { if (_minRedeem != value) { _minRedeem = value; OnPropertyChanged("MinRedeem"); } }
        }

        private double _pointCash = 1;
        /// <summary>
        /// 1 Point equals to ? value in customer currency
        /// </summary>
        public double PointCash
        {
            get { return _pointCash; }
            set { if (_pointCash != value) { _pointCash = value; OnPropertyChanged("PointCash"); } }
        }

        private bool _roundoffPoint = true;
        /// <summary>
        /// Rolund of Point if true else no IntegerPart or fraction part Example: 12.6666 = 12 , 13.54678 = 13
        /// </summary>
        public bool RoundoffPoint
        {
            get { return _roundoffPoint; }
            set { if (_roundoffPoint != value) { _roundoffPoint = value; OnPropertyChanged("RoundoffPoint"); } }
        }


        private double _totalpoint = 0;

        /// <summary>
        /// Customer Available Total Point
        /// </summary>
        [JsonIgnore]
        public double Totalpoint
        {
            get { return _totalpoint; }
            set { if (_totalpoint != value) { _totalpoint = value; OnPropertyChanged("Totalpoint"); } }
        }

        private double _redeempoint = 0;
        /// <summary>The points as entered, before RedeemCash checks them against the balance and MinRedeem.</summary>
        [Newtonsoft.Json.JsonIgnore] public double RedeemPointsInput => _redeempoint;

        /// <summary>
        /// Customer redeemble Points value
        /// </summary>
        [JsonIgnore]
        public double Redeempoint
        {
            // Every read clamps the value the same way as RedeemCash, without showing a message box. With
            // Totalpoint 250 and MinRedeem 100, a stored 300 reads as 250, 50 reads as 0, and 150
            // reads as 150.
            get { return _redeempoint > Totalpoint ? Totalpoint : (MinRedeem > _redeempoint ? 0 : _redeempoint); }
            set { if (_redeempoint != value) { _redeempoint = value; OnPropertyChanged("Redeempoint"); OnPropertyChanged("Redeemcash"); } }
        }


        /// <summary>
        /// Redeem point value in customer currency value
        /// </summary>
        [JsonIgnore]
        public double Redeemcash
        {
            // Two decimals, with halves rounded away from zero. 150 points at PointCash 0.25 gives
            // 37.50, and 0.5 points at 0.25 gives 0.125, which becomes 0.13.
            get { return Math.Round(Redeempoint * PointCash, 2, MidpointRounding.AwayFromZero); }

        }

        /// <summary>
        /// The total is checked first. A request above Totalpoint returns the total, a request
        /// below MinRedeem returns 0, and anything else is returned unchanged and refreshes
        /// Redeemcash.
        /// </summary>
        public double RedeemCash(double red)
        {


            double redPoint = red;
            if (redPoint > Totalpoint)
            {
                MessageBox2.GetService().ShowI("You have only " + Totalpoint.ToString() + " Points");
                return Totalpoint;
            }
            else if (MinRedeem > redPoint)
            {
                MessageBox2.GetService().ShowI("You Must have Min Redeem Point " + MinRedeem.ToString());
                return 0;
            }
            else
            {
                OnPropertyChanged("Redeemcash");
                return redPoint;
            }
        }


        [JsonIgnore]
        private int _Cosid = 0;
        /// <summary>
        /// Company ID
        /// </summary>
        public int Cosid
        {
            get { return _Cosid; }
            set { if (_Cosid == value) { return; } _Cosid = value; OnPropertyChanged("Cosid"); }
        }



        /// <summary>
        /// Puts back the same defaults as the field initializers. _isActive is set directly, so no
        /// change notice goes out for it.
        /// </summary>
        public void Dispose()
        {
            _isActive = false;
            MinSales = 0;
            PointSlab = 100;
            MinRedeem = 100;
            PointCash = 1;
            Totalpoint = 0;
            Redeempoint = 0;
            RoundoffPoint = true;
        }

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
