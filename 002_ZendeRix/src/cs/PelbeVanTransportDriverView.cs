using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.cs.PelbeVanTransport;

namespace ZendeRix.cs;

/// <summary>A step's recorded place (latitude, longitude, accuracy and time), kept with the trip in its
/// <c>moredetails</c>.</summary>
public sealed class TransportStepPoint
{
  /// <summary>What the driver is told when the location is asked for but does not come.</summary>
  public const string NeedLocation = "The office asks for your location with every step: turn on the phone's location (GPS), allow " + "PelbeVan Trip to use it, and tap again.";

  /// <summary>
  /// The property names match the JSON keys written by SaveAsync (Lat, Lng, Acc, At), which is what
  /// lets Of read them back.
  /// </summary>
  public double Lat { get; set; }
  public double Lng { get; set; }
  public double Acc { get; set; }
  public DateTime At { get; set; }

  /// <summary>The place as a web map address (no pin name — a latitude, longitude pair is all there is from the
  /// GPS).</summary>
  public string MapUrl => FormattableString.Invariant($"https://www.google.com/maps?q={Lat:0.######},{Lng:0.######}");

  /// <summary>The recorded steps of a stored record (<c>moredetails.Stamps</c>, by the step key).</summary>
  public static Dictionary<string, TransportStepPoint> Of(string moredetails)
  {
    // Any malformed content gives an empty map, so a damaged record never stops the trip view.
    try
    {
      if (string.IsNullOrWhiteSpace(moredetails)) return new Dictionary<string, TransportStepPoint>();
      // A Stamps value that is not an object counts as no steps. Entries that are not objects are
      // skipped.
      var o = Newtonsoft.Json.Linq.JObject.Parse(moredetails)["Stamps"] as Newtonsoft.Json.Linq.JObject;
      return o == null ? new Dictionary<string, TransportStepPoint>()
          : o.Properties().Where(p => p.Value is Newtonsoft.Json.Linq.JObject)
              .ToDictionary(p => p.Name, p => p.Value.ToObject<TransportStepPoint>() ?? new TransportStepPoint());
    }
    catch { return new Dictionary<string, TransportStepPoint>(); }
  }

  /// <summary>Reads the point from the application's payload (a value missing or not a number → null); a point
  /// outside the globe, or 0,0, is rejected.</summary>
  public static TransportStepPoint? From(Newtonsoft.Json.Linq.JObject? b, DateTime at)
  {
    // JSON numbers and numeric strings are both accepted, parsed with the invariant culture.
    // Anything else counts as missing.
    double? num(Newtonsoft.Json.Linq.JToken? v) => v != null && double.TryParse((v as Newtonsoft.Json.Linq.JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : null;
    // Exactly 0,0 is treated as no fix, as are values off the globe or missing. The result is null
    // and nothing is stored.
    if (num(b?["lat"]) is not double la || num(b?["lng"]) is not double ln || la < -90 || la > 90 || ln < -180 || ln > 180 || (la == 0 && ln == 0)) return null;
    // Coordinates keep 6 decimals, roughly a tenth of a metre. Accuracy becomes whole metres, with
    // a missing or negative value stored as 0.
    return new TransportStepPoint { Lat = Math.Round(la, 6), Lng = Math.Round(ln, 6), Acc = Math.Round(Math.Max(0, num(b?["acc"]) ?? 0)), At = at };
  }

  /// <summary>Saves a step's point into the trip's <c>moredetails</c> (a <c>Stamps</c> map keyed by the step;
  /// JSON_MERGE_PATCH keeps the other steps), by the trip number.</summary>
  public static async Task SaveAsync(string tripNo, string step, TransportStepPoint p, string cs = "") => await MySQLWorkAsync(
      "UPDATE `transport_trip` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Stamps', "
      + "JSON_MERGE_PATCH(COALESCE(JSON_EXTRACT(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Stamps'), JSON_OBJECT()), "
      + "JSON_OBJECT(@s, JSON_OBJECT('Lat', @la, 'Lng', @ln, 'Acc', @acc, 'At', @at)))) WHERE `trip_no` = @t;",
      new Dictionary<string, object?> { ["@s"] = step, ["@la"] = p.Lat, ["@ln"] = p.Lng, ["@acc"] = p.Acc, ["@at"] = p.At.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), ["@t"] = tripNo }, "", cs);
}

/// <summary>The trip as the driver works on it: the schedule, the readings (start, arrival, departure, end), the
/// expense list, the POD (proof of delivery) status — plus what the driver may do at this point.</summary>
public sealed class DriverTripView
{
  public string Shop { get; set; } = "";
  public string TripNo { get; set; } = "";
  public string Date { get; set; } = "";
  public string VehicleNo { get; set; } = "";
  public string DriverName { get; set; } = "";
  public string Customer { get; set; } = "";
  public string Site { get; set; } = "";
  public string From { get; set; } = "";
  public string To { get; set; } = "";
  public string Status { get; set; } = "";
  public List<string> Goods { get; set; } = new();
  // the trip's readings: what the driver sees and enters
  public string Started { get; set; } = "";
  public string Arrived { get; set; } = "";
  public string Departed { get; set; } = "";
  public string Ended { get; set; } = "";
  public double StartReading { get; set; }
  public double EndReading { get; set; }
  public double ArriveReading { get; set; }
  public double DepartReading { get; set; }
  /// <summary>The route column's label (Km / Hrs).</summary>
  public string ReadingLabel { get; set; } = "";
  /// <summary>
  /// When set, each step is expected to come with a point; NeedLocation is the text shown when none
  /// arrives.
  /// </summary>
  public bool LocationRequired { get; set; }

  // proof of delivery, plus the quantity actually unloaded
  public string PodBy { get; set; } = "";
  public string PodWhen { get; set; } = "";
  public bool PodReceived { get; set; }
  public bool PodByRequired { get; set; }
  public bool PodPhoto { get; set; }
  public double UnloadedQty { get; set; }
  public string UnloadedUnit { get; set; } = "";

  public List<DriverExpenseLine> Expenses { get; set; } = new();
  public List<DriverCategory> Categories { get; set; } = new();
  public string Currency { get; set; } = "";
  public string Expires { get; set; } = "";
  public bool CanEdit { get; set; }
  public bool CanExpense { get; set; }
}

/// <summary>One line of the trip's recorded expense list: a category, an amount, the litres and a note.</summary>
public sealed record DriverExpenseLine(string Category, double Amount, double Litres, string Note);
