/*
 * One group line of a trial balance, holding its accounts and its opening, debit and credit sums.
 * Name, balance, opening, Debit and Credit repeat the group values under other names.
 */
using System;
using System.Collections.Generic;
using static ZendeRix.cs.PelbeVanDb;
using static ZendeRix.Models.LargeQueryModel;

namespace ZendeRix.Models
{
    public class TBGroup
    {
        public string MainHead { get; set; }
        public string MainGroupName { get; set; }
        public string MainGroupSub { get; set; }
        /// <summary>
        /// Uses MainGroupName unless it is null or empty, then MainGroupSub, and otherwise returns
        /// an empty string.
        /// </summary>
        public string MainGroup => String.IsNullOrEmpty(MainGroupName) ? MainGroupSub ?? "" : MainGroupName ?? "";
        public List<TBSingle> AccList { get; set; }

        public string Heading { get; set; }
        public string SubHeading { get; set; }
        public string Ref { get; set; }
        public string Mode { get; set; }
        public double SumOpening { get; set; }
        public double SumDebit { get; set; }
        public double SumCredit { get; set; }
        public double SumBalance => SumOpening + SumDebit - SumCredit;
        /// <summary>
        /// For example, opening 100, debit 50 and credit 300 gives a balance of -150, shown here as
        /// 150 and coloured Red by BalanceColor.
        /// </summary>
        public double SumBalancePositive => SumBalance < 0 ? SumBalance * -1 : SumBalance;
        public string BalanceColor => SumBalance >= 0 ? "Green" : "Red";
        public DateTime reportFrom { get; set; }
        public DateTime reportTo { get; set; }
        public string Name => MainGroup;
        public double balance => SumBalance;
        public double opening => SumOpening;
        public double Debit => SumDebit;
        public double Credit => SumCredit;
    }
}
