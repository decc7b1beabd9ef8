using PdfSharp.Pdf.IO;
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.Print;

/// <summary>A continuous (thermal receipt) layout as the bill print renders it.</summary>
[Collection("db")]
public class ReceiptPrintTests
{
    public ReceiptPrintTests(DbFixture db) { }

    [Fact]
    public async Task Continuous_receipt_prints_its_last_page_footer()
    {
        // An 80 mm receipt: a heading, and a footer the designer marked "last page" at y 300.
        const string receipt = "{\"PageType\":\"continues\",\"PageWidthMM\":80,\"Rows\":1,\"Data\":[" +
            "{\"datatype\":\"fixed\",\"data\":\"CORNER SHOP\",\"x\":0,\"y\":10,\"w\":280,\"h\":20}," +
            "{\"datatype\":\"fixed\",\"data\":\"Thank you, visit again\",\"x\":0,\"y\":300,\"w\":280,\"h\":20,\"lastPage\":true}]}";

        var (pdf, _) = await PrintDocumentBuilder.CreatePdfDocument(receipt);

        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        Assert.Equal(1, doc.PageCount);
        var page = doc.Pages[0];
        // The receipt is cut below its content, so it reaches the footer only when the footer is drawn.
        Assert.True(page.Height.Point >= 300, $"receipt ends at {page.Height.Point}");
    }

    [Fact]
    public async Task Receipt_with_a_rentals_only_table_prints_for_a_bill_with_rental_and_other_lines()
    {
        // The bill: one rental line and one goods line; the receipt's item table lists rentals only.
        var lines = PrintDesignModel._PrintDataTablelList.sales;
        lines.dt1 = new List<PrintDataModel.SalesDt1Model>
        {
            new() { index = 0, Item = "Drill hire", PorcItem = ItemsType.Rental },
            new() { index = 1, Item = "Drill bits", PorcItem = ItemsType.goods },
        };
        const string receipt = "{\"PageType\":\"continues\",\"PageWidthMM\":80,\"Rows\":1,\"Data\":[" +
            "{\"datatype\":\"table\",\"dt\":\"1\",\"filter\":\"rental\",\"x\":0,\"y\":10,\"w\":280,\"h\":0," +
            "\"tableColumns\":[{\"Header\":\"Item\",\"Value\":\"Item\",\"Width\":100}]}]}";
        try
        {
            var (pdf, _) = await PrintDocumentBuilder.CreatePdfDocument(receipt);

            using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            Assert.Equal(1, doc.PageCount);
        }
        finally { lines.dt1 = new(); }
    }
}
