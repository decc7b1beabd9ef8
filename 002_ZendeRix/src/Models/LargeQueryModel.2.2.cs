using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        void ArrangeStock(DateTime _fromDate,DateTime _toDate,string _uid)
        {
            
            // Clearing first stops repeated calls from piling rows onto earlier results.
            _stockList.Clear();
            if(string.IsNullOrEmpty(_uid))
            {
                //show all
                var parentItems=ItemsModel._itemList.ItemList.Where(x=>x.moredetails.isChild==false && x.moredetails.isVariant==false).ToList();
                // These placeholder rows carry only a UID. They make sure each top-level item gets
                // a history group even when it has no movements.
                _stockList.AddRange(parentItems.Select(x=>new StockSingle{UID=x.uidx}));
            }
            else
            {
                //show selected uid
                _stockList.Add(new StockSingle{UID=_uid});
            }
            
            
            // All is used as a loop here and below. Every branch returns true so enumeration never
            // stops early, and returning true acts as continue.
            tbSales.SalesData.SelectMany(x=>x.Data).All(x=>
            {

                
                
                // Rows after _toDate are skipped. The time part counts, so if _toDate is midnight,
                // later rows that day are left out. Rows before _fromDate go only to StockOpening,
                // and the rest go to StockIn or StockOut.
                if(x._date>_toDate)return true;
                

                StockSingle stockSingle= new StockSingle
                {
                    UID = x.UID,_date=x._date,
                    descri=x.IsReturn?"Sales Return":"Sales",
                    StockOpening=x._date<_fromDate?x.Qty*x.Bundle*-1:0,
                    StockOut= x._date>=_fromDate ? x.Qty*x.Bundle :0
                };
                _stockList.Add(stockSingle);

                // Without extra details, no production or ingredient rows are added.
                if(x.salesitems_more==null)return true;
                if(x.salesitems_more.InStock.Any())
                {
                    //production on returned item for sale
                    
                      _stockList.Add(new StockSingle
                         {
                                UID = x.UID,_date=x._date,
                                descri=x.IsReturn?"Production on Sales Return":"Production on Sales",
                                StockOpening=x._date<_fromDate? x.Qty*x.Bundle   :0 ,
                                StockIn= x._date>=_fromDate ? (x.IsReturn ? x.Qty*x.Bundle :0) :0,
                                StockOut=x._date>=_fromDate ? (x.IsReturn ?0: x.Qty*x.Bundle*-1 ):0
                    });
                    // Ingredient use is sale Qty × ingredient_qty, without Bundle. For example, 3
                    // × 0.5 = 1.5.
                    _stockList.AddRange(x.salesitems_more.InStock.Select(y => new StockSingle
                    {
                                UID = y.ingredient_id,_date=x._date,
                                descri=x.IsReturn?"Ingredients/materials used in Sales Return production":"Ingredients/materials used in Sales production",
                                StockOpening= x._date<_fromDate?x.Qty*y.ingredient_qty*-1:0,
                                StockIn= 0,
                                StockOut=x._date>=_fromDate? x.Qty*y.ingredient_qty :0
                    })); 
                }
                
                return true;
            });
 


            tbPurchases.PurchaseData.SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                   _stockList.Add(new StockSingle
                    {
                        UID = x.UID,_date=x._date,
                        descri=$"{x.Mode}",
                        StockOpening=x._date<_fromDate? x.Qty:0 ,
                        StockIn=x._date>=_fromDate ? (x.Mode== Constants.PurchaseMode.Purchase || x.Mode== Constants.PurchaseMode.InterBranchPurchase || (x.Mode==Constants.PurchaseMode.OpeningStock ) ? x.Qty :(x.Mode==Constants.PurchaseMode.StockAdjustment && x.Qty>0)? x.Qty :0   ):0,
                        StockOut=x._date>=_fromDate ? (x.Mode==Constants.PurchaseMode.Return || x.Mode== Constants.PurchaseMode.Damage ||(x.Mode==Constants.PurchaseMode.StockAdjustment && x.Qty<0)? x.Qty*-1 :0   ):0,
                        Loc_id=x.Loc_id,Loc=x.Loc
                    });

                return true;      
            });

            


            tbProduction.ProductionData.All(x=>
            {
                
                
                
                if(x._date>_toDate)return true;
                
                StockSingle stockSingle= new StockSingle
                {
                    UID = x.UID,_date=x._date,
                    descri="Production",AverageBuyingCost=x.BuyingTotal==0 ? 0 : x.BuyingTotal,
                    StockOpening=x._date<_fromDate ? x.Qty :0,
                    StockIn=x._date>=_fromDate ? x.Qty :0,
                    StockOut=0
                };
                _stockList.Add(stockSingle);
                
                 _stockList.AddRange(x.Data.Select(y=> new StockSingle
                    {
                        UID = y.uid,_date=x._date,
                        descri="Ingredients/materials used in Production",
                        StockOpening=x._date<_fromDate ? x.Qty  * y.qty :0,
                        StockIn=0,
                        StockOut=x._date>=_fromDate ?  x.Qty  * y.qty :0
                    }));
                return true;
                
            });
             
            
            tbStockTransfer.StockTransferData.Where(x=>x.IsLocalTransfer==true).SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                                    _stockList.Add(new StockSingle
                                    {
                                        UID = x.UID,
                                        _date=x._date,
                                        descri= x.IsStockIn ? "Received from " + x.location : "Transfered to " + x.location,
                                        AverageBuyingCost= x.IsStockIn ? (x.bp * x.Qty==0?0: x.bp * x.Qty):0,
                                        Loc_id=x.loc_id, Loc=x.location,
                                        StockOpening=x._date<_fromDate ? !x.IsStockIn ? x.Qty :  x.Qty * -1 :0,
                                        StockIn=x._date>=_fromDate ? x.IsStockIn ? x.Qty  :0 :0,
                                        StockOut=x._date>=_fromDate ? !x.IsStockIn ? x.Qty :0 :0
                                    });
                                      
                return true;
                
            });


            tbStockTransfer.StockTransferData.Where(x=>x.IsLocalTransfer==false).SelectMany(x=>x.Data).All(x=>
            {
                if(x._date>_toDate)return true;
                                    _stockList.Add(new StockSingle
                                    {
                                        UID = x.UID,
                                        _date=x._date,
                                        descri= x.IsStockIn ? "Received from " + x.location : "Transfered to " + x.location,
                                        AverageBuyingCost= x.IsStockIn ? (x.bp * x.Qty==0?0: x.bp * x.Qty):0,
                                        Loc_id="Main Stock", Loc="",
                                        StockOpening=x._date < _fromDate ? x.IsStockIn ? x.Qty :  x.Qty * -1 :0,
                                        StockIn=x._date >= _fromDate ? x.IsStockIn ? x.Qty  :0 :0,
                                        StockOut=x._date >= _fromDate ? !x.IsStockIn ? x.Qty :0 :0
                                    });
                                      
                return true;
                
            });



            //now add this to items
            _stockList.Where(a=>!string.IsNullOrEmpty(a.UID)).GroupBy(group=>group.UID).OrderBy(x=>x.Key).All(x=>
            {
                
                var it=ItemsModel._itemList.ItemList?.FirstOrDefault(y=>y.uidx==x.Key);
                // UIDs that match no item, or a null ItemList, are skipped.
                if(it!=null)
                {
                    it.TempStockView.UID=x.Key;
                    // History is replaced, not appended. Rows stay in insertion order (sales,
                    // purchases, production, transfers), not date order.
                    it.TempStockView.history=x.ToList();
                }

                return true;
            }); 
            
        }
     
    }
    
}
