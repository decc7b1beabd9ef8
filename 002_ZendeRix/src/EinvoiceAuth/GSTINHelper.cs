/*
 * Builds the e-invoice payload from a sales invoice and provides the cryptographic and
 * text-fitting helpers around it. ConvertPelbeVanInvoiceToEInvoice reads the invoice, the seller
 * profile in PelbevanPref._govRules and the runtime currency decimals. It fills a
 * GstinEInvoiceMain section by section and passes text fields through SetStringFormat or
 * SetMobileNumber to fit length ranges. Base64 payloads are AES-encrypted or decrypted with a
 * caller-supplied key in ECB mode with PKCS7 padding, and Encrypt wraps text with an RSA public
 * key. GetPOS and GetPOSName turn a GSTIN prefix into a state code and a label from the shared
 * country list.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using ZendeRix.cs;
using ZendeRix.Models;
using static System.Runtime.InteropServices.JavaScript.JSType;
using System.Text;
using ZendeRix;
using static ZendeRix.Models.GstinEInvoiceModel;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZendeRix.Constants;

namespace EinvoiceAuth
{
    /// <summary>
    /// Every member is static, so callers never need an instance.
    /// </summary>
    public class GSTINHelper
    {
        /// <summary>
        /// Decodes the Base64 ciphertext, decrypts it with the given key and returns the plaintext
        /// re-encoded as Base64 rather than as text, so callers still have to decode it, for
        /// example with Base64ToString. Any failure, such as bad Base64, a wrong key length or bad
        /// padding, shows an error, logs the message and returns "". Callers must therefore test
        /// for "" instead of catching an exception.
        /// </summary>
        public static string DecryptBySymmerticKey(string encryptedText, byte[] key)
        {
            // Encrypted Data
            try

            {
                byte[] encryptedData = Convert.FromBase64String(encryptedText);
                byte[] Key = key;

                using (Aes aesAlgo = Aes.Create())
                {
                    // Assigning Key below resizes the algorithm to the key's length. A key that is
                    // not 16, 24 or 32 bytes throws and ends up in the catch.
                    aesAlgo.KeySize = 256;
                    aesAlgo.BlockSize = 128;
                    aesAlgo.Key = Key;
                    // ECB takes no IV, so both sides only need to agree on the key.
                    aesAlgo.Mode = CipherMode.ECB;
                    aesAlgo.Padding = PaddingMode.PKCS7;
                    var decrypter = aesAlgo.CreateDecryptor();
                    byte[] plainByte = decrypter.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                    // Base64 output lets binary plaintext pass through unchanged.
                    return Convert.ToBase64String(plainByte);
                }
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE("Text decryption error", "", 2);
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "DecryptBySymmerticKey");
                return "";
            }
        }

        /// <summary>
        /// Works like the decrypt method in reverse. jsondata must already be Base64, because it is
        /// decoded rather than UTF-8 encoded, and sek is a Base64 key. The method returns Base64
        /// ciphertext, or "" after showing and logging an error.
        /// </summary>
        public static string EncryptBySymmetricKey(string jsondata, string sek)
        {
            try
            {
                byte[] input = Convert.FromBase64String(jsondata);
                byte[] iv = Convert.FromBase64String(sek);
                using (Aes aesAlgo = Aes.Create())
                {
                    aesAlgo.KeySize = 256;
                    aesAlgo.BlockSize = 128;
                    // iv holds the decoded sek and is used as the AES key.
                    aesAlgo.Key = iv;
                    aesAlgo.Mode = CipherMode.ECB;
                    aesAlgo.Padding = PaddingMode.PKCS7;
                    var encrypter = aesAlgo.CreateEncryptor();
                    // The whole input is encrypted in one call. PKCS7 pads the output to a
                    // multiple of 16 bytes, so 20 input bytes give 32.
                    byte[] plainByte = encrypter.TransformFinalBlock(input, 0, input.Length);
                    return Convert.ToBase64String(plainByte);
                }
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowE("Text encryption error", "", 2);
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, "EncryptBySymmetricKey");
                return "";
            }
        }

        /// <summary>
        /// Returns the random key that Aes.Create generates, which is 32 bytes with the default
        /// 256-bit size. It is read before the using block disposes the instance.
        /// </summary>
        public static byte[] generateSecureKey()
        {
            using (Aes aesAlgo = Aes.Create())
            {
                return aesAlgo.Key;
            }
        }


        /// <summary>
        /// key must be the Base64 of an encoded RSA public key. BouncyCastle parses it, and its
        /// modulus and exponent are copied into .NET RSA parameters. A non-RSA key fails the cast.
        /// Nothing here is caught, unlike in the AES helpers.
        /// </summary>
        public static string Encrypt(string data, string key)
        {
            // 1. Decode Base64 public key
            var keyBytes = Convert.FromBase64String(key);
            var publicKey = (RsaKeyParameters)PublicKeyFactory.CreateKey(keyBytes);

            // 2. Convert to .NET RSA parameters
            var rsaParams = new RSAParameters
            {
                Modulus = publicKey.Modulus.ToByteArrayUnsigned(),
                Exponent = publicKey.Exponent.ToByteArrayUnsigned()
            };

            // 3. Encrypt using .NET RSA
            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(rsaParams);

            var dataBytes = Encoding.UTF8.GetBytes(data);
            // With PKCS#1 v1.5 padding the data can be at most the modulus length minus 11 bytes,
            // for example 245 bytes for a 2048-bit key. Longer UTF-8 data throws.
            var encryptedBytes = rsa.Encrypt(dataBytes, false); // false =  PKCS#1 v1.5 padding

            // 4. Return as Base64 encoded string for readability
            return Convert.ToBase64String(encryptedBytes);
        }



        /// <summary>
        /// Returns the first two characters of a 15-character GSTIN, so a value starting "27" gives
        /// "27". Errors come back as text, "Error " for empty and "Invalid GST#" for a wrong
        /// length, so they flow into Pos unchanged. A null argument throws.
        /// </summary>
        public static string GetPOS(string _ctin)
        {
            if (_ctin.Length == 0)
            {
                return "Error ";
            }
            if (_ctin.Length != 15)
            {
                return "Invalid GST#";
            }
            return _ctin.Substring(0, 2);
        }

        /// <summary>
        /// Loads the default country list only when it is empty, then returns "code-name" from the
        /// list of the entry whose country is "india", compared case-insensitively. "96" is
        /// answered before any lookup. A missing country or an unknown code gives "Unknown Area".
        /// </summary>
        public static string GetPOSName(string statecode)
        {
            if (PelbevanPref._govRules.countryCode.countryList.Count == 0)
            {
                PelbevanPref._govRules.countryCode.LoadDefault();
            }
            if (statecode == "96") { return "Outside the country"; }
            int indiaCount = PelbevanPref._govRules.countryCode.countryList.Where(x => x.country.Equals("india", StringComparison.OrdinalIgnoreCase)).Count();
            if (indiaCount == 0) { return "Unknown Area"; }
            // The country is searched again in each clause, and the first matching entry wins, so
            // any later duplicates are ignored.
            if (PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(x => x.country.Equals("india", StringComparison.OrdinalIgnoreCase)) is not null
                && PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(x => x.country.Equals("india", StringComparison.OrdinalIgnoreCase)).list.Where(x => x.code == statecode).Any())
            {
                return statecode + "-" + PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(x => x.country.Equals("india", StringComparison.OrdinalIgnoreCase))?.list.FirstOrDefault(x => x.code == statecode)?.name;
            }
            return "Unknown Area";
        }


        /// <summary>
        /// Fills the payload in a fixed order: transaction, document, seller, buyer, optional
        /// dispatch and shipping, items, totals, payment and references. After that come the
        /// credit-note references, export and e-way bill sections, each only when its condition
        /// holds. The method changes its input: SetSupplyType may set SupTyp, and FindDocumentType
        /// flips the quantities of returns.
        /// </summary>
        public static async Task<GstinEInvoiceMain> ConvertPelbeVanInvoiceToEInvoice(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            // Later fields test SupTyp.StartsWith("EXP"), so an empty supply type is filled in
            // first.
            if (invoiceDtx.Shipmentx.SupTyp == "")
            {
                PelbeVanInvoiceHelper.SetSupplyType(invoiceDtx, true);
            }
            GstinEInvoiceMain gstinEInvoice = new GstinEInvoiceMain();
            // This check runs after the supply-type step, so the invoice may already have changed
            // even when an unfilled payload is returned.
            if (invoiceDtx.Data.Count == 0)
            {
                ZendeRix.cs.MessageBox2.GetService().Alert("Invoice Data is empty", "", MessageType.Notification);
                return gstinEInvoice;
            }
            gstinEInvoice.TranDtls = new TransactionDetails
            {
                TaxSch = "GST",
                SupTyp = invoiceDtx.Shipmentx.SupTyp,
                RegRev = invoiceDtx.Shipmentx.RCM ? "Y" : "N",
                IgstOnIntra = (!invoiceDtx.Shipmentx.Interstate && invoiceDtx.Shipmentx.IgstOnIntra) ? "Y" : "N",
            };

            // No keeps the last 16 characters of a longer number, so a 20-character number loses
            // its first 4. FindDocumentType runs here, before the item loop reads the quantities
            // it may change.
            gstinEInvoice.DocDtls = new DocumentDetails
            {
                Typ = FindDocumentType(invoiceDtx),
                No = invoiceDtx.InvoiceNo.Length <= 16 ? invoiceDtx.InvoiceNo : invoiceDtx.InvoiceNo.Substring(invoiceDtx.InvoiceNo.Length - 16, 16),
                Dt = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
            };

            // Seller data comes from the stored profile. The GSTIN has its spaces removed, and Pin
            // and Stcd are copied as they are.
            gstinEInvoice.SellerDtls = new GstinUserInfo
            {
                Gstin = PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Replace(" ", ""),
                LglNm = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.LglNm, 3, 100, ' ', false),
                TrdNm = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.TrdNm, 3, 100, ' ', false),
                Addr1 = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.Addr1, 3, 100, ' ', false),
                Addr2 = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.Addr2, 3, 100, ' ', false),
                Loc = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.Loc, 3, 50, ' ', false),
                Pin = PelbevanPref._govRules.gstinInfo.userInfo.Pin,
                Stcd = PelbevanPref._govRules.gstinInfo.userInfo.Stcd,
                Ph = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.Ph, 3, 12, ' ', false),
                Em = SetStringFormat(PelbevanPref._govRules.gstinInfo.userInfo.Em, 6, 100, ' ', false),
            };
            // For supply types starting "EXP", the GSTIN, place of supply, state code and PIN take
            // fixed values instead of the customer's. Otherwise Pos comes from GetPOS and can
            // carry its error text. The phone number is cleaned and zero-padded to at least 6
            // characters.
            gstinEInvoice.BuyerDtls = new GstinUserInfo
            {
                Gstin = invoiceDtx.Shipmentx.SupTyp.StartsWith("EXP") ? "URP" : invoiceDtx.Customerx.GSTIN.Replace(" ", ""),
                LglNm = SetStringFormat(invoiceDtx.Customerx.cosname, 3, 100, ' ', false),
                TrdNm = SetStringFormat(invoiceDtx.Customerx.cosname, 3, 100, ' ', false),
                Addr1 = SetStringFormat(invoiceDtx.Customerx.CusAddress, 3, 100, ' ', false),
                Addr2 = "",
                Loc = SetStringFormat(invoiceDtx.Customerx.CusCity, 3, 100, ' ', false),
                Pos = invoiceDtx.Shipmentx.SupTyp.StartsWith("EXP") ? "96" : GetPOS(invoiceDtx.Customerx.GSTIN),
                Pin = invoiceDtx.Shipmentx.SupTyp.StartsWith("EXP") ? 999999 : ZendeRixHelper.ConvertToInt(invoiceDtx.Customerx.mores.cusmores.pincode),
                Stcd = invoiceDtx.Shipmentx.SupTyp.StartsWith("EXP") ? "96" : invoiceDtx.Customerx.statecode,
                Ph = SetMobileNumber(invoiceDtx.Customerx.CusMob, 6, 12, '0'),
                Em = SetStringFormat(invoiceDtx.Customerx.mores.cusmores.email, 6, 100, ' ', false),
            };
            if (invoiceDtx.Shipmentx.DispatchDtls != null)
            {
                gstinEInvoice.DispDtls = new DispatchDetails()
                {
                    Nm = SetStringFormat(invoiceDtx.Shipmentx.DispatchDtls.Nm, 3, 100, ' ', false),
                    Addr1 = SetStringFormat(invoiceDtx.Shipmentx.DispatchDtls.Addr1, 1, 100, ' ', false),
                    Addr2 = SetStringFormat(invoiceDtx.Shipmentx.DispatchDtls.Addr2, 3, 100, ' ', false),
                    Loc = SetStringFormat(invoiceDtx.Shipmentx.DispatchDtls.Loc, 3, 100, ' ', false),
                    Pin = invoiceDtx.Shipmentx.DispatchDtls.Pin,
                    Stcd = SetStringFormat(invoiceDtx.Shipmentx.DispatchDtls.Stcd, 1, 2),
                };
            }

            if (!string.IsNullOrEmpty(invoiceDtx.Shipmentx.ShippingDtls.LglNm) && !string.IsNullOrEmpty(invoiceDtx.Shipmentx.ShippingDtls.Addr1) && !string.IsNullOrEmpty(invoiceDtx.Shipmentx.ShippingDtls.Loc))
            {

                if (invoiceDtx.Shipmentx.ShippingDtls.Pin != null && !string.IsNullOrEmpty(invoiceDtx.Shipmentx.ShippingDtls.Stcd))
                {
                    gstinEInvoice.ShipDtls = new ShippingDetails
                    {
                        Gstin = invoiceDtx.Shipmentx.ShippingDtls.Gstin.Replace(" ", ""),
                        LglNm = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.LglNm, 3, 100, ' ', false),
                        TrdNm = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.TrdNm, 3, 100, ' ', false),
                        Addr1 = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.Addr1, 1, 100, ' ', false),
                        Addr2 = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.Addr2, 3, 100, ' ', false),
                        Loc = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.Loc, 3, 100, ' ', false),
                        Pin = invoiceDtx.Shipmentx.ShippingDtls.Pin,
                        Stcd = SetStringFormat(invoiceDtx.Shipmentx.ShippingDtls.Stcd, 1, 2, ' ', false),
                    };
                }
            }
            // Every amount is rounded to this number of currency decimals, so with 2 decimals
            // 118.456 becomes 118.46.
            int curDecimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            int cnt = 0;

            foreach (var item in invoiceDtx.Data)
            {
                // SlNo runs 1, 2, 3 in Data order. Barcde falls back to uid when Code is empty.
                cnt++; string code = !string.IsNullOrEmpty(item.Code) ? item.Code : item.uid;
                // Services, packages, rentals and subscriptions are flagged as services. The
                // discount is already inside TotalWithDiscount, so Discount is sent as 0, and
                // UnitPrice is that total divided by qty, so 250 over 4 gives 62.5. Interstate
                // invoices put all of TaxAmt into IGST. Otherwise each half is rounded separately
                // into CGST and SGST, so the two halves can differ from TaxAmt by one rounding
                // step. An empty batch number falls back to uid.
                gstinEInvoice.ItemList.Add(new ItemDetails
                {

                    SlNo = cnt.ToString(),
                    PrdDesc = SetStringFormat(item.Name, 3, 300, ' ', false),
                    IsServc = ZendeRix.Constants.ItemsTypeHelper.IsServiceType(item.Porc) || item.Porc == ItemsType.package || item.Porc == ItemsType.Rental || item.Porc == ItemsType.Subscription ? "Y" : "N",
                    HsnCd = SetStringFormat(item.alias, 4, 8, '0', false),
                    Barcde = SetStringFormat(code, 3, 30, ' ', true),
                    Qty = item.qty,
                    FreeQty = 0,
                    Unit = item.qtyin == null ? "NOS" : SetStringFormat(item.qtyin.UoM, 3, 8, ' ', true),
                    UnitPrice = Math.Round(item.TotalWithDiscount / item.qty, curDecimals),
                    TotAmt = Math.Round(item.TotalWithDiscount, curDecimals),
                    Discount = 0,
                    PreTaxVal = 0,
                    AssAmt = Math.Round(item.TotalWithDiscount, curDecimals),
                    GstRt = item.TotalTaxPercent,
                    IgstAmt = invoiceDtx.Shipmentx.Interstate ? Math.Round(item.TaxAmt, curDecimals) : 0,
                    CgstAmt = invoiceDtx.Shipmentx.Interstate ? 0 : Math.Round(item.TaxAmt / 2, curDecimals),
                    SgstAmt = invoiceDtx.Shipmentx.Interstate ? 0 : Math.Round(item.TaxAmt / 2, curDecimals),
                    CesRt = 0,
                    CesAmt = 0,
                    CesNonAdvlAmt = 0,
                    StateCesRt = 0,
                    StateCesAmt = 0,
                    StateCesNonAdvlAmt = 0,
                    OthChrg = 0,
                    TotItemVal = Math.Round(item.total, curDecimals),
                    OrdLineRef = "",
                    OrgCntry = "",
                    PrdSlNo = "",

                    BchDtls = new GstinEInvoiceModel.BatchDetails
                    {
                        Nm = SetStringFormat(item.moreDetails.Batch.BatchNo == "" ? item.uid.ToString() : item.moreDetails.Batch.BatchNo, 3, 20, ' ', true), //Lot or batch no
                        ExpDt = item.moreDetails.Batch.Exp is null ? string.Empty : item.moreDetails.Batch.Exp.Value.ToString("dd/MM/yyyy"),
                        WrDt = item.moreDetails.Batch.Mfg is null ? string.Empty : item.moreDetails.Batch.Mfg.Value.ToString("dd/MM/yyyy")
                    }
                });
            }



            // The tax and assessable totals re-sum the item amounts, which are already rounded.
            // The round-off and the invoice total come from the invoice itself, not from these
            // sums. TotInvValFc divides totalSumRound by ConvRate, so 8300 at a rate of 83 gives
            // 100.
            gstinEInvoice.ValDtls = new ValuationDetails
            {
                AssVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.AssAmt), curDecimals),
                CgstVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.CgstAmt), curDecimals),
                SgstVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.SgstAmt), curDecimals),
                IgstVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.IgstAmt), curDecimals),
                CesVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.CesAmt), curDecimals),
                StCesVal = Math.Round(gstinEInvoice.ItemList.Sum(x => x.StateCesAmt), curDecimals),
                Discount = 0,
                OthChrg = Math.Round(gstinEInvoice.ItemList.Sum(x => x.OthChrg), curDecimals),
                RndOffAmt = Math.Round(invoiceDtx.roundoff, curDecimals),
                TotInvVal = Math.Round(invoiceDtx.InvoiceTotalWithTax, curDecimals),
                TotInvValFc = Math.Round((invoiceDtx.totalSumRound / invoiceDtx.invPay.ConvRate), curDecimals)
            };

            // The payment name and mode both take ccc.
            gstinEInvoice.PayDtls = new PaymentDetails
            {
                Nm = invoiceDtx.invPay.ccc,
                Mode = invoiceDtx.invPay.ccc,
                PaidAmt = invoiceDtx.invPay.TPaid
            };
            // The document period starts and ends on the invoice date.
            gstinEInvoice.RefDtls = new ReferenceDetails
            {
                InvRm = SetStringFormat(invoiceDtx.InvoiceNo, 3, 100, ' ', true),
                DocPerdDtls = new DocumentPeriodDetails()
                {
                    InvStDt = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
                    InvEndDt = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
                }
            };

            if (gstinEInvoice.DocDtls.Typ == "CRN" || gstinEInvoice.DocDtls.Typ == "DBN")//Credit and debit Notes
            {
                gstinEInvoice.AddlDocDtls = new List<AdditionalDocumentDetails>();
                // Reads the previous document's IRN from the moredetails JSON of the sales record
                // matching PrevMode and PrevInvno. Only the invoice number is escaped before it
                // goes into the SQL.
                var pinvoiceirn = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Shipmentx.Irn.Irn') FROM moredetails WHERE `Table` = 'sales_items' AND `mode` = '" + invoiceDtx.Orderx.PrevMode.ToString() + "' AND `RefNo`='" + MySqlConnector.MySqlHelper.EscapeString(invoiceDtx.Orderx.PrevInvno ?? "") + "'; ", "", false);
                // Both entries are added, Base64-encoded, only when an IRN was found. Otherwise
                // AddlDocDtls stays an empty list.
                if (!string.IsNullOrEmpty(pinvoiceirn))
                {
                    //For credit and debit notes the IRN of the original invoice is provided when it exists.
                    gstinEInvoice.AddlDocDtls.Add(new AdditionalDocumentDetails { Docs = PelbeVanHelper1.StringToBase64(invoiceDtx.Orderx.PrevInvno), Info = "Previous Invoice Number" });
                    gstinEInvoice.AddlDocDtls.Add(new AdditionalDocumentDetails { Docs = PelbeVanHelper1.StringToBase64(pinvoiceirn), Info = "Previous IRN Number" });
                }
            }

            // Export details are copied only for export invoices that have them and are not deemed
            // exports.
            if (invoiceDtx.Shipmentx.ExportInv && invoiceDtx.Shipmentx.exportDetails is not null && !invoiceDtx.Shipmentx.DeemedExp)
            {
                gstinEInvoice.ExpDtls = new ExportDetails()
                {
                    CntCode = invoiceDtx.Shipmentx.exportDetails.CntCode,
                    ExpDuty = invoiceDtx.Shipmentx.exportDetails.ExpDuty,
                    ForCur = invoiceDtx.Shipmentx.exportDetails.ForCur,
                    Port = invoiceDtx.Shipmentx.exportDetails.Port,
                    RefClm = invoiceDtx.Shipmentx.exportDetails.RefClm,
                    ShipBDt = invoiceDtx.Shipmentx.exportDetails.ShipBDt,
                    ShipBNo = invoiceDtx.Shipmentx.exportDetails.ShipBNo,
                    ExpOpt1 = invoiceDtx.Shipmentx.exportDetails.ExpOpt1,
                    ExpOpt2 = invoiceDtx.Shipmentx.exportDetails.ExpOpt2,
                    ExpFinalD = invoiceDtx.Shipmentx.exportDetails.ExpFinalD,
                    ExpGT = invoiceDtx.Shipmentx.exportDetails.ExpGT,
                    ExpIEC = invoiceDtx.Shipmentx.exportDetails.ExpIEC,
                    ExpNW = invoiceDtx.Shipmentx.exportDetails.ExpNW,
                    PortLoading = invoiceDtx.Shipmentx.exportDetails.PortLoading,
                    Country = invoiceDtx.Shipmentx.exportDetails.Country

                };
            }

            // The e-way bill section needs a positive distance. TransId is forced to exactly 15
            // characters: it is left-padded with spaces or cut to its last 15.
            if (invoiceDtx.Shipmentx.Distance > 0)
            {

                gstinEInvoice.EwbDtls = new EWayBillDetails()
                {
                    Distance = invoiceDtx.Shipmentx.Distance,
                    TransId = SetStringFormat(invoiceDtx.Shipmentx.TransId, 15, 15, ' ', true),
                    TransDocDt = invoiceDtx.invDate.ToString("dd/MM/yyyy"),
                    TransDocNo = invoiceDtx.InvoiceNo,
                    TransMode = invoiceDtx.Shipmentx.TransMode,
                    VehNo = invoiceDtx.Shipmentx.vehicleno,
                    VehType = invoiceDtx.Shipmentx.VehType,
                    VehTypeMode = invoiceDtx.Shipmentx.VehTypeMode,
                    TransName = invoiceDtx.Shipmentx.TransName,
                    Transportation = invoiceDtx.Shipmentx.Transportation
                };
            }

            // The finished payload is logged as indented JSON before it is returned.
            ZendeRix.cs.MessageBox2.GetService().Debug(JsonConvert.SerializeObject(gstinEInvoice, Formatting.Indented), "");
            return gstinEInvoice;
        }





        /// <summary>
        /// Returns "" for an empty input. Otherwise it strips '+', spaces, '-', '(' and ')' and
        /// fits the result with SetStringFormat. With the buyer call (6, 12, '0'), "+1 (23)
        /// 456-7890" becomes "1234567890", "1234" becomes "001234", and 14 digits keep their last
        /// 12.
        /// </summary>
        private static string SetMobileNumber(string mobile, int minLenght, int maxLength, char FillSpaceWith = '0', bool TakeLastChar = true)
        {
            if (mobile == "")
            {
                return "";
            }
            if (mobile.Contains("+"))
            {
                mobile = mobile.Replace("+", "");
            }
            if (mobile.Contains(" "))
            {
                mobile = mobile.Replace(" ", "");
            }
            if (mobile.Contains("-"))
            {
                mobile = mobile.Replace("-", "");
            }
            if (mobile.Contains("("))
            {
                mobile = mobile.Replace("(", "");
            }
            if (mobile.Contains(")"))
            {
                mobile = mobile.Replace(")", "");
            }
            return SetStringFormat(mobile, minLenght, maxLength, FillSpaceWith, TakeLastChar);
        }
        /// <summary>
        /// Fits a string into the range minLenght to maxLength. Empty stays empty and in-range
        /// values pass through. Shorter values are left-padded with FillSpaceWith, and longer ones
        /// are cut to maxLength from the start, or from the end when TakeLastChar is set. So ("12",
        /// 4, 8, '0') gives "0012", and ("ABCDEFGHIJ", 3, 8, ' ', true) gives "CDEFGHIJ". A null
        /// input throws at the Length check.
        /// </summary>
        private static string SetStringFormat(string stringValue, int minLenght, int maxLength, char FillSpaceWith = ' ', bool TakeLastChar = true)
        {
            if (stringValue == "")
            {
                return "";
            }
            if (stringValue.Length >= minLenght && stringValue.Length <= maxLength)
            {
                return stringValue;
            }
            if (stringValue.Length < minLenght)
            {
                return stringValue.PadLeft(minLenght, FillSpaceWith);
            }
            if (!TakeLastChar)
            {
                return stringValue.Substring(0, maxLength);
            }
            return stringValue.Substring(stringValue.Length - maxLength, maxLength);
        }

        private static string FindDocumentType(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceDtx)
        {
            if (invoiceDtx.BillMode == BillMode.Return)
            {
                // The lambda always returns true, so All visits every item, making negative
                // quantities positive and calling inputchenge on each.
                invoiceDtx.Data.All(x => { if (x.qty < 0) { x.qty = x.qty * -1; } x.inputchenge(); return true; });
                return "CRN";
            }
            return "INV"; //Even for Debit notes we need to use INV
        }

        /// <summary>
        /// Turns Base64, such as the output of DecryptBySymmerticKey, back into UTF-8 text. Invalid
        /// Base64 throws FormatException, which is not caught here.
        /// </summary>
        public static string Base64ToString(string base64)
        {
            // Decode Base64 string to byte array
            byte[] bytes = Convert.FromBase64String(base64);

            // Convert bytes to UTF-8 string
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
