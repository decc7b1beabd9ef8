/*
 * Pairs one bank statement line with its reconciliation book row for display. Statement values,
 * the book date, How and DaysApart are copied once in the constructor. Particular, VoucherType,
 * Reference and SincAID are read from Row on each access.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanBankStatement;

namespace ZendeRix.VM.Finance
{
    /// <summary>A statement row paired with its matched book row. IsTicked is editable.</summary>
    public partial class StatementMatchRow : ObservableObject
    {
        public StatementMatchRow(Match m, ReconciliationModel row)
        {
            Row = row;
            StatementDate = m.Statement.Date;
            Narration = m.Statement.Narration;
            StatementReference = m.Statement.Reference;
            In = m.Statement.In;
            Out = m.Statement.Out;
            // BookDate is null when the match has no book entry.
            BookDate = m.Book?.Date;
            How = m.How;
            DaysApart = m.DaysApart;
        }

        public ReconciliationModel Row { get; }

        public DateTime StatementDate { get; }
        public string Narration { get; }
        public string StatementReference { get; }
        public double In { get; }
        public double Out { get; }
        public DateTime? BookDate { get; }
        /// <summary>
        /// These four are read through Row on every get rather than copied, and they raise no
        /// change notice of their own.
        /// </summary>
        public string Particular => Row.Name;
        public string VoucherType => Row.Type;
        public string Reference => Row.reference;
        public string SincAID => Row.SincAID;
        public string How { get; }
        public int DaysApart { get; }

        /// <summary>
        /// ObservableProperty generates an IsTicked property with change notification, which is why
        /// the class is partial. Every row starts ticked.
        /// </summary>
        [ObservableProperty] private bool _isTicked = true;
    }
}
