/*
 * Loads a licence and version record from a response file into the shared runtime record,
 * reporting each step in the login status text. CheckVersionDLL may first request a version write,
 * then reads the file. When the file is missing, ReadVersionDLL waits and calls CheckVersionDLL
 * again, so the two repeat until a file appears. After reading, the code checks expiry and the
 * system clock, then chooses how WhatsApp starts. UpdateVersionDLL writes the record back with a
 * pending flag, and checkactive sets the shared block flag.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZendeRix.cs

{
    public class PelbeVanVersionHelper 
    {
        public static async Task CheckVersionDLL()
        {
            LoginStatic._vmLogin.StatusTxt = "Checking DLL...";
            // A version write is requested only while Attempts is at most 10; the read below
            // happens in every case.
            if (LoginStatic._vmLogin.Attempts <= 10)

            {
                await Versionwright();
            }
            await ReadVersionDLL();

            // The menu reload is skipped when no menu object exists.
            PelbevanPref._runtime.Menu?.ReloadData();

            
        }

        public static async Task Versionwright()
        {
            await PelbeVanMainHelper2.GetService().VersionWrite();
        }

        public static void checkactive(string msg) {

            // "Not registered" sets the status and blocks without a dialog; any other message,
            // such as "Blocked", is shown first.
            if (msg != "Not registered") { 
               MessageBox2.GetService().ShowMD(msg, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
            }
            LoginStatic._vmLogin.StatusTxt = msg;
            PelbevanPref._runtime.blockPelbevan = true;
        }

        public static async Task ReadVersionDLL()
        {

            LoginStatic._vmLogin.StatusTxt = "Reading response...";

            // A null or empty result is handled as a missing key file in the else branch.
            string json = await PelbeVanHelper2.GetService().LoginResponseFileX("", "pelbevan");

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    // Invalid JSON leaves the previously loaded record in place, so the expiry
                    // check below runs against it. An empty list makes the [0] index throw, which
                    // is reported as an invalid key file.
                    if (ZendeRixHelper.IsValidJson(json))
                    {
                        PelbevanPref._runtime._pelbevanVersionFileData = JsonConvert.DeserializeObject<List<PelbeVanVersionFileData>>(json)[0];
                    }

                    
                    var valid = LicenceExpiry.EndLocal(PelbevanPref._runtime._pelbevanVersionFileData) ;
                    // A null end date counts as ready. The service is expired only when the end
                    // date is at or before now, and the message uses a 12-hour clock with AM/PM.
                    if (valid != null && valid<= DateTime.Now) {
                       
                        LoginStatic._vmLogin.StatusTxt = "Service expired on : "+ valid.Value.ToString("dd MMMM yyyy - hh:mm tt");
                    }
                    else
                    {
                        LoginStatic._vmLogin.StatusTxt = "Ready!";
                    }
                }
                catch (Exception e)
                {
                    LoginStatic._vmLogin.StatusTxt = "Invalid key file : "+ e.Message;
                }
            } else
            {
                LoginStatic._vmLogin.StatusTxt = "Key file not found";
                // The nested check reads the file again. When it returns, this call still runs the
                // steps below, so they run once per retry level.
                await Task.Delay(3000);
                await CheckVersionDLL();
            }

            EInvoiceVMStatic._EInvoiceVM.ReloadView();

            CheckSystemDateTime();

            // A purchased WhatsApp takes precedence; the local server starts only when WhatsApp is
            // not purchased and the record is not expired.
            if (PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppPurchased)
            {
                WhatsappHelper.loadqrAsync("FirstCheck");
            }
            else if (PelbevanPref._runtime._pelbevanVersionFileData.isWhatsAppLocal && !PelbevanPref._runtime._pelbevanVersionFileData.IsExpired)
            {
                StartWALocalServer();
            }

        }

        /// <summary>
        /// Because this is async void, ReadVersionDLL starts the server without waiting for it.
        /// </summary>
        private static async void StartWALocalServer()
        {
            await PelbeVanHelper2.GetService().StartWhatsAppLocalServer();
        }

        public static void CheckSystemDateTime()
        {
            // The difference must stay within ten minutes either way. For example, 12 minutes or
            // -11 minutes blocks access, while exactly 10 minutes passes because both comparisons
            // are strict.
            TimeSpan utcTimeDifference = PelbevanPref._runtime._pelbevanVersionFileData.TimeDiff;
            TimeSpan threshold = TimeSpan.FromMinutes(10);

            // Without a server time there is nothing to compare, so no block happens.
            if (string.IsNullOrEmpty(PelbevanPref._runtime._pelbevanVersionFileData.ServerTime))
                return;

                if (utcTimeDifference > threshold)
            {
                MessageBox2.GetService ().Show("Access to PelbeVan is blocked due to changes in the system date and time. Please set the correct time to restore access.", "Invalid System Time");

                MessageBox2.GetService().Debug($"\nServerTime : {PelbevanPref._runtime._pelbevanVersionFileData.ServerTime}" +
                    $"\nServerUTC : {PelbevanPref._runtime._pelbevanVersionFileData.ServerUTC}" +
                    $"\nLocalUTC : {PelbevanPref._runtime._pelbevanVersionFileData.LocalUTC}" +
                    $"\nTimeDiff : {PelbevanPref._runtime._pelbevanVersionFileData.TimeDiff}"
                    , "The TimeSpan is more than +10 minutes.");
                checkactive("Blocked");
            }
            else if (utcTimeDifference < -threshold)
            {
                MessageBox2.GetService().Show("Access to PelbeVan is blocked due to changes in the system date and time. Please set the correct time to restore access.", "Invalid System Time");

                MessageBox2.GetService().Debug($"\nServerTime : {PelbevanPref._runtime._pelbevanVersionFileData.ServerTime}" +
                    $"\nServerUTC : {PelbevanPref._runtime._pelbevanVersionFileData.ServerUTC}" +
                    $"\nLocalUTC : {PelbevanPref._runtime._pelbevanVersionFileData.LocalUTC}" +
                    $"\nTimeDiff : {PelbevanPref._runtime._pelbevanVersionFileData.TimeDiff}"
                    , "The TimeSpan is less than -10 minutes.");
                checkactive("Blocked");
            }
            
        }

        public static void UpdateVersionDLL(bool pending)
        {
            try
            {


                // When nothing is pending, an empty name is stored so that no stale file name
                // remains.
                string pendingFileName = "";
                if (pending)
                {
                    pendingFileName = PelbevanPref._runtime._pelbevanVersionFileData.Version + ".zip";
                }
                PelbevanPref._runtime._pelbevanVersionFileData.pending = pending;
                PelbevanPref._runtime._pelbevanVersionFileData.pendingFile = pendingFileName;
                // The record is wrapped in a one-element list, matching the shape that
                // ReadVersionDLL deserializes and indexes.
                var json = JsonConvert.SerializeObject(new List<PelbeVanVersionFileData>() { PelbevanPref._runtime._pelbevanVersionFileData });

                LoginStatic._vmLogin.StatusTxt = "Requeting access...";
                PelbeVanHelper2.GetService().LoginResponseFile(json, "pelbevan");
                LoginStatic._vmLogin.StatusTxt = "Response received...";
            }
            catch (Exception ex)
            {
                // Any serialization or write failure is shown as an error dialog rather than
                // raised to the caller.
                MessageBox2.GetService().ShowE(ex.Message, "VersionPelbeVan update error", 2);
            }
        }
    }

}
