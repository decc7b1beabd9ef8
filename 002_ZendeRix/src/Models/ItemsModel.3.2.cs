using ZendeRix.cs;
using ZendeRix.Constants;
using MySqlX.XDevAPI.Common;
using System.Data.SqlTypes;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System.Data.Common;
using ClosedXML.Excel;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
       
    }

}
