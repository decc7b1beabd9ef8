/*
 * Takes an invoice's card or UPI payment through a payment terminal, either over the cloud API or
 * over a serial link, and writes the outcome back onto the invoice's payment state.
 * RunCheckoutAsync is the entry point. It checks the minimum amount and builds credentials from
 * the settings singleton. It then either hands off to the wired flow or calls CheckoutAsync, and
 * maps the returned outcome to status text, dialog closing and saving. CheckoutAsync uploads a
 * transaction and polls its status by reference id until it sees approval, a final device result,
 * a timeout or cancellation; on the last two it dismisses the terminal prompt through
 * CancelOnTerminalAsync. The flags inv._posPayActive and invPay.PosPayPolling, and the text
 * invPay.PosPayStatus, are the shared state these paths clear or update on the way out.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SettingsModel;

namespace ZendeRix.Helper.PineLabs;

/// <summary>
/// Pine Labs helpers: cloud and wired checkout for the POS payment flow.
/// </summary>
public static class PineLabsHelper
{
    /// <summary>
    /// A reply counts as cleared when its code is 0 or its message contains "NOT FOUND" in any
    /// letter case, so a cancel answered with not-found is treated the same as a successful one. A
    /// null message gives false.
    /// </summary>
    public static bool IsCleared(PineLabsCloudResult r)
    {
        if (r.ResponseCode == 0) return true;
        return r.ResponseMessage?.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    /// <summary>
    /// Joins the ddMMyyyy date tag and the HHmmss time tag into one exact parse in the invariant
    /// culture. A time tag that is not six characters is replaced by 000000, so an eight-character
    /// date with a four-character time still parses, at midnight. A date tag that is not eight
    /// characters, or a failed parse, falls back to the local current time.
    /// </summary>
    public static DateTime ParseTxnDate(PineLabsCloudResult s)
    {
        var datePart = (s.GetTag("Transaction Date") ?? "").Trim();
        var timePart = (s.GetTag("Transaction Time") ?? "").Trim();
        if (datePart.Length == 8)
        {
            if (timePart.Length != 6) timePart = "000000";
            if (DateTime.TryParseExact(datePart + timePart, "ddMMyyyyHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                return d;
        }
        return DateTime.Now;
    }

    /// <summary>
    /// Returns (true, "") at once for a reference id of zero or less, because there is no
    /// transaction to cancel. Otherwise it asks the cloud API to cancel that reference for the
    /// given paisa amount. It reports cleared only when IsCleared accepts the reply, and any
    /// exception is caught and yields false. The diag text holds the request line, then either the
    /// reply code and message or the exception message; CheckoutAsync returns it as the result's
    /// Message.
    /// </summary>
    public static async Task<(bool cleared, string diag)> CancelOnTerminalAsync(
        PineLabsCreds c, long ptrn, long amountPaisa)
    {
        if (ptrn <= 0) return (true, "");
        var diag = new System.Text.StringBuilder();
        diag.AppendLine($"PTRN={ptrn}  Amount(paisa)={amountPaisa}");
        try
        {
            var r = await PineLabsCloudApiClient.CancelTransactionAsync(
                c.BaseUrl, c.MerchantId, c.SecurityToken, c.ClientId, c.StoreId, ptrn, amountPaisa)
                .ConfigureAwait(false);
            diag.AppendLine($"Cancel → {r.ResponseCode}: {r.ResponseMessage}");
            if (IsCleared(r)) return (true, diag.ToString());
        }
        catch (Exception ex) { diag.AppendLine("Cancel EX: " + ex.Message); }
        return (false, diag.ToString());
    }

    /// <summary>
    /// Runs one terminal payment of amount for the invoice, where upi picks UPI rather than card.
    /// The finally block clears inv.IsSaving and inv._posPayActive on every route that enters the
    /// try, including the wired hand-off and any exception.
    /// </summary>
    public static async Task RunCheckoutAsync(InvoiceMainDatas inv, decimal amount, bool upi, CancellationToken ct)
    {
        // Amounts under the 1-rupee floor get an alert and return before the try, so IsSaving and
        // _posPayActive keep whatever values the caller set.
        if (amount < PineLabMinimumAmount)
        {
            MessageBox2.GetService().Alert(
                $"Pine Labs does not support payments below ₹{PineLabMinimumAmount}. Please use cash or another method.",
                "Pine Labs", Constants.MessageType.Notification);
            return;
        }
        var invPay = inv.invPay;
        // Rupees become whole paisa, rounded away from zero, so 10.005 gives 1001 and 250.50 gives
        // 25050.
        var amountPaisa = (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);

        // Credentials are read from the settings singleton on each call. Null client and store ids
        // become empty strings, while base URL, merchant id and token are passed as stored.
        var s = ZendeRix.Models.SettingsModel._PelbevanSet;
        var c = new PineLabsCreds
        {
            BaseUrl = s.PineLabsBaseUrl,
            MerchantId = s.PineLabsMerchantId,
            SecurityToken = s.PineLabsSecurityToken,
            ClientId = s.PineLabsClientId ?? "",
            StoreId = s.PineLabsStoreId ?? ""
        };

        try
        {
            // A Wired integration type, matched in any letter case, skips the cloud flow entirely.
            // The callback handed over marks the payment inactive and closes the payment dialog,
            // swallowing any error from the close.
            if (string.Equals(s.PineLabsIntegrationType, "Wired", StringComparison.OrdinalIgnoreCase))
            {
                await RunWiredCheckoutAsync(inv, amount, upi, () =>
                    {
                        inv._posPayActive = false;
                        try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); }
                        catch { }
                    }, ct)
                    .ConfigureAwait(true);
                // Returning here still runs the finally block below, so the wired path also ends
                // with IsSaving and _posPayActive cleared.
                return;
            }

            // Progress messages from the checkout go straight to invPay.PosPayStatus.
            // ConfigureAwait(true) resumes on the caller's synchronization context, where the
            // property writes and dialog calls below then run.
            var result = await CheckoutAsync(c, amount, amountPaisa, upi, msg => invPay.PosPayStatus = msg, ct)
                .ConfigureAwait(true);

            switch (result.Outcome)
            {
                case PineLabsOutcome.Approved:
                    // On success, close the payment dialog first, then record/save the
                    // payment & invoice.
                    invPay.PosPayPolling = false;
                    inv._posPayActive = false;
                    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }
                    // Only the Approved return in CheckoutAsync produces this outcome, and it
                    // always sets Status, so the null-forgiving access holds.
                    var status = result.Status!;
                    var paymentMode = upi ? "UPI" : "Card";
                    // The stored transaction number prefers the RRN tag, then TransactionLogId,
                    // then the numeric reference id as text.
                    var cardRef = status.GetTag("RRN");
                    if (string.IsNullOrWhiteSpace(cardRef))
                        cardRef = status.GetTag("TransactionLogId");
                    if (string.IsNullOrWhiteSpace(cardRef))
                        cardRef = result.Ptrn.ToString();
                    invPay.TrxNo = cardRef;
                    invPay.CardNo = status.GetTag("Card Number");
                    invPay.CardName = status.GetTag("Acquirer Name");
                    invPay.TrxDate = ParseTxnDate(status);
                    invPay.Ptrn = result.Ptrn.ToString();

                    // A full capture selects the single card or UPI type and saves the invoice.
                    // Any other captured amount switches to part payment without saving here: for
                    // example, 50000 paisa captured against 80000 asked adds a 500.0 entry
                    // labelled Card or UPI.
                    if (result.CapturedPaisa == amountPaisa)
                    {
                        invPay.MakeSureOnlyOneSelected(upi ? PaymentType.UPI : PaymentType.Card);
                        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, true, inv.BillMode);
                    }
                    else
                    {
                        invPay.MakeSureOnlyOneSelected(PaymentType.Part);
                        invPay.XPart = true;
                        invPay.AddaddPay(new AdditionalPayment
                        {
                            ccc = paymentMode,
                            amt = result.CapturedPaisa / 100.0
                        });
                    }
                    break;

                // Cancelled and TimedOut share this handling. The notice appears only when the
                // terminal cancel did not clear, and its wording depends on which of the two
                // outcomes it was.
                case PineLabsOutcome.Cancelled:
                case PineLabsOutcome.TimedOut:
                    invPay.PosPayPolling = false;
                    invPay.PosPayStatus = "";
                    inv._posPayActive = false;
                    // Close the payment dialog first, then show the alert.
                    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }
                    if (!result.TerminalCleared)
                    {
                        MessageBox2.GetService().ShowN(
                            result.Outcome == PineLabsOutcome.Cancelled
                                ? "Could not cancel from PelbeVan — the transaction is in progress on the terminal. Please cancel it on the device."
                                : "Payment timed out. If a prompt is still showing on the terminal, cancel it on the device.",
                            "Pine Labs", 6);
                    }
                    break;

                // A void leaves a status message and closes the dialog without any alert.
                case PineLabsOutcome.Voided:
                    invPay.PosPayStatus = "Transaction voided.";
                    invPay.PosPayPolling = false;
                    inv._posPayActive = false;
                    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }
                    break;

                case PineLabsOutcome.Failed:
                    invPay.PosPayStatus = "";
                    invPay.PosPayPolling = false;
                    inv._posPayActive = false;
                    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }
                    MessageBox2.GetService().Alert(
                        "Pine Labs did not accept the transaction:\n" + result.Message,
                        "Pine Labs", Constants.MessageType.Notification);
                    break;

                // A network error keeps the dialog open with a status message; _posPayActive is
                // cleared only by the finally block.
                case PineLabsOutcome.NetworkError:
                    invPay.PosPayPolling = false;
                    invPay.PosPayStatus = "Network timeout — could not reach the Pine Labs server.";
                    break;

                case PineLabsOutcome.Error:
                    invPay.PosPayPolling = false;
                    invPay.PosPayStatus = "Error: " + result.Message;
                    // Only card payments have their selection flag turned off; a UPI selection is
                    // left as it was.
                    if (!upi) invPay.XCard = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the wired path, the invoice save or the outcome handling get the
            // same treatment as the Error outcome.
            invPay.PosPayPolling = false;
            invPay.PosPayStatus = "Error: " + ex.Message;
            if (!upi) invPay.XCard = false;
        }
        finally
        {
            inv.IsSaving = false;
            inv._posPayActive = false;
        }
    }

    /// <summary>Serial / on-device flow.</summary>
    private static async Task RunWiredCheckoutAsync(
        InvoiceMainDatas inv,
        decimal amount,
        bool upi,
        Action closeDialog,
        CancellationToken ct)
    {
        var invPay = inv.invPay;
        var s = ZendeRix.Models.SettingsModel._PelbevanSet;
        // With no COM port configured, the flow shows a settings hint, closes the dialog and makes
        // no serial call.
        if (string.IsNullOrWhiteSpace(s.PineLabsComPort))
        {
            invPay.PosPayPolling = false;
            invPay.PosPayStatus = "Configure the COM port under Settings → Third Party.";
            closeDialog();
            return;
        }

        invPay.PosPayStatus = "Processing on terminal (Wired, " + s.PineLabsComPort + ")…";

        // The bill reference is "SPOS" plus the first 16 hex digits of a new GUID in upper case,
        // 20 characters in all. It becomes the transaction number when the device returns no
        // approval code.
        var billRef = "SPOS" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
        // The serial sale gets a fixed 90-second limit and the caller's token. SaleAsync reports
        // port and device failures in its result's Error rather than by throwing.
        var wired = await PineLabsWiredSerialClient.SaleAsync(
            s.PineLabsComPort,
            s.PineLabsBaudRate,
            s.PineLabsDataBits,
            s.PineLabsParity,
            s.PineLabsStopBits,
            amount,
            billRef,
            TimeSpan.FromSeconds(90),
            ct).ConfigureAwait(true);

        invPay.PosPayPolling = false;

        // On approval the dialog is closed before the invoice is saved. The transaction date is
        // the local time now, because the serial result carries no date.
        if (wired.Approved)
        {
            invPay.PosPayStatus = "Payment approved!";
            closeDialog();
            invPay.MakeSureOnlyOneSelected(upi ? PaymentType.UPI : PaymentType.Card);
            invPay.TrxNo = string.IsNullOrWhiteSpace(wired.ApprovalCode) ? billRef : wired.ApprovalCode;
            if (!string.IsNullOrWhiteSpace(wired.CardType))
                invPay.CardName = wired.CardType;
            invPay.TrxDate = DateTime.Now;
            await PelbeVanInvoiceHelper.PaySaveInvoice(inv, true, inv.BillMode);
        }
        else
        {
            // The card flag is cleared even for UPI. The status shows the device or port error
            // unless the token was cancelled, in which case it is blanked, and a failure with no
            // error text gets a generic message.
            invPay.XCard = false;
            if (!string.IsNullOrEmpty(wired.Error) && !ct.IsCancellationRequested)
                invPay.PosPayStatus = "Error: " + wired.Error;
            else if (ct.IsCancellationRequested)
                invPay.PosPayStatus = "";
            else
                invPay.PosPayStatus = "Payment was not successful.";
            closeDialog();
        }
    }

    // Timeouts
    private static readonly TimeSpan WaitTimeout  = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Polling sleeps 4 seconds between status calls for up to 3 minutes, which is at most about 45
    /// polls before the terminal cancel runs.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);

    /// <summary>Pine Labs minimum transaction amount supported by the device (₹1.00).</summary>
    private static readonly decimal PineLabMinimumAmount = 1m;

    /// <summary>
    /// Cloud checkout: uploads a new transaction, polls its status by reference id and returns a
    /// result whose Outcome drives RunCheckoutAsync. Progress goes out through onStatus. Exceptions
    /// do not escape: OperationCanceledException becomes Cancelled or NetworkError depending on the
    /// token, and anything else becomes Error with its message.
    /// </summary>
    public static async Task<PineLabsCheckoutResult> CheckoutAsync(
        PineLabsCreds c, decimal amount, long amountPaisa, bool upi,
        Action<string> onStatus, CancellationToken ct)
    {
        // 10 = QR/UPI, 1 = card
        string requestId = upi ? "10" : "1";
        // Same 20-character SPOS format as the wired bill reference. It is reused unchanged if the
        // upload is retried.
        var transactionNumber = "SPOS" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
        long ptrn = 0;
        try
        {
            PineLabsCloudResult uploadResp;
            {
                onStatus("Uploading transaction…");
                // ItemFlag 5, Amount (paisa) + SequenceNumber 1.
                uploadResp = await PineLabsCloudApiClient.UploadTransactionAsync(
                    c.BaseUrl, c.MerchantId, c.SecurityToken, c.ClientId, c.StoreId,
                    transactionNumber, amountPaisa, sequenceNumber: 1,
                    allowedPaymentMode: requestId).ConfigureAwait(true);

                // Upload while the terminal still shows another open transaction:
                // cancel it, then upload again.
                if (uploadResp.ResponseCode != 0)
                {
                    // When the upload is refused with code 1 and an "APPROVE OPEN TXN" message,
                    // the transaction named by the ExistingReferenceId tag is cancelled. The
                    // cancel uses that transaction's Amount tag, or this sale's amount if the tag
                    // does not parse. The upload is then retried once. The cancel's own reply is
                    // not checked, and without a parsable ExistingReferenceId there is no cancel
                    // and no retry.
                    if (uploadResp.ResponseCode == 1 &&
                        uploadResp.ResponseMessage.Contains("APPROVE OPEN TXN", StringComparison.OrdinalIgnoreCase))
                    {
                        onStatus("Cancelling previous transaction…");
                        if (long.TryParse(uploadResp.GetTag("ExistingReferenceId"), out var existingRefId))
                        {
                            if (!long.TryParse(uploadResp.GetTag("Amount"), out var prevAmount))
                                prevAmount = amountPaisa;
                            await PineLabsCloudApiClient.CancelTransactionAsync(
                                c.BaseUrl, c.MerchantId, c.SecurityToken, c.ClientId, c.StoreId,
                                existingRefId, prevAmount).ConfigureAwait(true);

                            onStatus("Retrying upload…");
                            uploadResp = await PineLabsCloudApiClient.UploadTransactionAsync(
                                c.BaseUrl, c.MerchantId, c.SecurityToken, c.ClientId, c.StoreId,
                                transactionNumber, amountPaisa, sequenceNumber: 1,
                                allowedPaymentMode: requestId).ConfigureAwait(true);
                        }
                    }

                    // A nonzero code left after the optional retry ends the checkout as Failed
                    // with the service's message. No reference id is set, so no terminal cancel
                    // follows.
                    if (uploadResp.ResponseCode != 0)
                        return new PineLabsCheckoutResult
                        {
                            Outcome = PineLabsOutcome.Failed,
                            Message = uploadResp.ResponseMessage
                        };
                }
            }

            // This reference id is used by every status poll and by the final cancel. Zero or a
            // negative value is treated as a failed upload.
            ptrn = uploadResp.PlutusTransactionReferenceID;
            if (ptrn <= 0)
                return new PineLabsCheckoutResult
                {
                    Outcome = PineLabsOutcome.Failed,
                    Message = "Invalid transaction reference."
                };

            var pollStatus = upi
                ? "UPI QR is on the terminal — ask the customer to scan…"
                : "Waiting for approval on terminal…";
            onStatus(pollStatus);
            var startedAt = DateTime.UtcNow;

            // StatusByPTRN poll loop
            bool userCancelled = ct.IsCancellationRequested;
            while (!userCancelled && DateTime.UtcNow - startedAt < WaitTimeout)
            {
                try
                {
                    // Each pass waits first, so the first status request comes one interval after
                    // the upload. A token cancelled during the wait ends the delay early.
                    await Task.Delay(PollInterval, ct).ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                    // Stop polling and go straight to the terminal cancel below.
                    userCancelled = true;
                    break;
                }

                PineLabsCloudResult status;
                try
                {
                    status = await PineLabsCloudApiClient.GetStatusAsync(
                        c.BaseUrl, c.MerchantId, c.SecurityToken, c.ClientId, c.StoreId, ptrn)
                        .ConfigureAwait(true);
                }
                catch (Exception)
                {
                    // A failed poll is skipped; polling goes on until the wait runs out or the
                    // user cancels, and then the terminal cancel below runs.
                    userCancelled = ct.IsCancellationRequested;
                    continue;
                }

                // Give up polling now, but run the terminal cancel below (not in a catch), unless
                // this reply already reports the payment approved.
                if (ct.IsCancellationRequested && status.ResponseCode != 0)
                {
                    userCancelled = true;
                    break;
                }

                // ResponseCode 0 = transaction found
                if (status.ResponseCode == 0)
                {
                    onStatus("Payment approved!");
                    // Record the actually collected amount (AmountInPaisa) when present.
                    long capturedPaisa = amountPaisa;
                    // AmountInPaisa replaces the requested amount only when it parses to a
                    // positive number. For example, a reply of 50000 against 80000 requested
                    // becomes a part capture in RunCheckoutAsync.
                    if (long.TryParse(status.GetTag("AmountInPaisa"), out var ap) && ap > 0)
                        capturedPaisa = ap;
                    return new PineLabsCheckoutResult
                    {
                        Outcome       = PineLabsOutcome.Approved,
                        Status        = status,
                        Ptrn          = ptrn,
                        CapturedPaisa = capturedPaisa
                    };
                }

                // 1001: device prompt still in progress, keep polling
                if (status.ResponseCode == 1001) onStatus(pollStatus);
                // 1052: UPI was initiated on the device, keep polling for the result
                else if (status.ResponseCode == 1052) onStatus("UPI payment initiated on terminal…");

                // 1008 = transaction voided/cancelled on the device
                else if (status.ResponseCode == 1008)
                    return new PineLabsCheckoutResult
                    {
                        Outcome = PineLabsOutcome.Voided,
                        Ptrn    = ptrn
                    };

                // ResponseCode 1 — declined outright
                else if (status.ResponseCode == 1)
                    return new PineLabsCheckoutResult
                    {
                        Outcome = PineLabsOutcome.Failed,
                        Ptrn    = ptrn,
                        Message = status.ResponseMessage
                    };

                else onStatus($"Status: {status.ResponseMessage}");
            }

            // Poll timeout/cancel: always issue a terminal CancelTransaction so
            // the device prompt/amount screen dismisses.
            onStatus("Cancelling on terminal…");
            // The cancel runs on both the timeout exit and the cancel exit, using this sale's
            // amount, and its diagnostic text becomes the result's Message.
            var (cancelled, diag) = await CancelOnTerminalAsync(c, ptrn, amountPaisa).ConfigureAwait(true);

            // userCancelled is true when the token was already cancelled on entry, was cancelled
            // during a wait, was seen after a failed poll, or came with a non-approved reply.
            // Otherwise the wait simply ran out.
            return new PineLabsCheckoutResult
            {
                Outcome          = userCancelled ? PineLabsOutcome.Cancelled : PineLabsOutcome.TimedOut,
                Ptrn             = ptrn,
                TerminalCleared  = cancelled,
                Message          = diag
            };
        }
        catch (OperationCanceledException)
        {
            // User / UI cancel is reported as Cancelled, anything else as a network error.
            return new PineLabsCheckoutResult
            {
                Outcome = ct.IsCancellationRequested ? PineLabsOutcome.Cancelled : PineLabsOutcome.NetworkError
            };
        }
        catch (Exception ex)
        {
            // Other exceptions, such as one thrown by onStatus, end as Error with the exception's
            // message and no reference id.
            return new PineLabsCheckoutResult { Outcome = PineLabsOutcome.Error, Message = ex.Message };
        }
    }
}
