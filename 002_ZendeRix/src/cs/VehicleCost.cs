/*
 * Carries a vehicle's id, number and cost centre with its expenses and hire charges.
 */
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs
{
    public sealed record VehicleCost(string VehicleId, string VehicleNo, string CostCentre, double Expenses, double HireCharges);
}
