/*
 * Declares RestPosVM, an empty class with no members or base type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Text.Json;

namespace ZendeRix.VM.Sales;

public class RestPosVM {
}
