/*
 * Declares the settings held by the nested class MSet as private fields. The CommunityToolkit
 * source generator turns each [ObservableProperty] field into a public property, such as
 * smtpFromName into SmtpFromName. Each generated setter raises PropertyChanging and
 * PropertyChanged only when the new value differs from the current one. The fields cover mail
 * sending, printing and label layout, closing options and batch numbering.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.entity;
using CommunityToolkit.Mvvm.Messaging;
using ZendeRix.Server;
using System.Text.Json;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet : ObservableObject, IDisposable
        {
            [ObservableProperty] string smtpFromName;
            [ObservableProperty] bool smtpUseTls;
            [ObservableProperty] string emailGreetings;
            [ObservableProperty] bool twoPPrint;
            [ObservableProperty] bool printPreview;
            [ObservableProperty] bool counterClosing;
            [ObservableProperty] bool reportByClosing;
            [ObservableProperty] bool singleCounter;
            /// <summary>
            /// The generator upper-cases only the first character, so this field becomes the
            /// property PLClosingStock.
            /// </summary>
            [ObservableProperty] bool pLClosingStock;
            [ObservableProperty] bool onlineDb;
            [ObservableProperty] bool childPopup;
            [ObservableProperty] bool printKOTx;
            [ObservableProperty] bool dailySales;
            [ObservableProperty] bool bookingDetShow;
            /// <summary>
            /// Height and width are held as strings, unlike the double offsets and gaps that
            /// follow. Unassigned strings stay null, and numbers and bools start at zero or false.
            /// </summary>
            [ObservableProperty] string barH;
            [ObservableProperty] string barW;
            [ObservableProperty] double barOffset;
            [ObservableProperty] double barGapV;
            [ObservableProperty] double barGapH;
            [ObservableProperty] bool barTwoLable;
            [ObservableProperty] bool barPeel;
            [ObservableProperty] int pageSize;
            [ObservableProperty] bool barCutter;
            [ObservableProperty] bool barPartialCutter;
            [ObservableProperty] bool barTear;
            [ObservableProperty] bool prnUseCustomTemplate;
            [ObservableProperty] string prnTemplate;
            [ObservableProperty] string prnLanguage;
            [ObservableProperty] double prnXOffset;
            [ObservableProperty] bool chequeManDate;
            [ObservableProperty] bool showBatchNo;
            [ObservableProperty] bool batchAutoGen;
            /// <summary>
            /// The batch format, prefix and suffix are plain strings.
            /// </summary>
            [ObservableProperty] string batchFormat;
            [ObservableProperty] string batchPref;
            [ObservableProperty] string batchSuff;
            [ObservableProperty] string sPriceText;
            [ObservableProperty] string whatappApi;
        }


    }
}
