/*
 * Reads the license state from the COM shredder engine and activates or renews a license by
 * fetching an activation code from a web server. The constructor calls Initialize, which sorts the
 * engine's trial count, trial support and expiry date into a LicenseState. RequestLicense builds
 * the request from the engine, asks the server, stores the returned code in the engine and calls
 * Initialize again so the properties reflect the new license. Read failures fall back to
 * evaluation with no trials, and activation failures come back as messages.
 */
using System;
using ShredderCOM.net;
using System.Net;
using System.IO;
using ShredderComInterop.Misc;
using ShredderComInterop.Properties;

namespace ShredderComInterop.Wiper {
	public class LicenseChecker {
		public int TrialCount { get; private set; }
		public LicenseState State { get; private set; }
		public DateTime ExpireDate { get; private set; }
		public string LisenceKey { get; private set; }

		public LicenseChecker() {
            Initialize();
		}

        /// <summary>
        /// A negative trial count from the engine marks a stored license: its key is read, and the
        /// state is Registered before the expiry date and Expired after it. Otherwise, trial
        /// support decides between evaluation with the reported count and IsLimited with TrialCount
        /// left at 0.
        /// </summary>
        private void Initialize() {
            ShredderClass shredder = null;
            int trails = 0;
            this.TrialCount = trails;

            try {
                shredder = new ShredderClass();
                DateTime expDate;
                shredder.GetLicenseState(out trails, out expDate);
                int res = shredder.IsTrialSupported();
                this.ExpireDate = expDate;

                if (res != 0) {
                    if (trails < 0) {
                        // update license from GetLicenseRequest
                        string em, key, sign, id;
                        // can throw exception;
                        ExceptionHelper.HandleErrorResult(shredder.GetLicenseRequest(out em, out key, out sign, out id));
                        this.LisenceKey = key;
                        // -1 marks a non-trial license. BaseWipeOperation ignores it when the
                        // state is Registered, but for Expired it becomes a negative budget that
                        // stops before the first item.
                        this.TrialCount = -1;
                        this.State = DateTime.Now < this.ExpireDate ? LicenseState.Registered : LicenseState.Expired;
                    } else {
                        this.TrialCount = trails;
                        this.State = LicenseState.IsEvaluation;
                    }

                } else {
                    if (trails < 0) {
                        // update license from GetLicenseRequest
                        string em, key, sign, id;
                        // can throw exception;
                        ExceptionHelper.HandleErrorResult(shredder.GetLicenseRequest(out em, out key, out sign, out id));
                        this.LisenceKey = key;

                        this.TrialCount = -1;
                        this.State = DateTime.Now < this.ExpireDate ? LicenseState.Registered : LicenseState.Expired;
                    } else {
                        this.State = LicenseState.IsLimited;
                    }
                }

            } catch (Exception ex) {
                // just here to assure LisenceChecker works.
                this.State = LicenseState.IsEvaluation;
                // Any failure yields evaluation with zero trials, which BaseWipeOperation turns
                // into a run that wipes nothing.
                this.TrialCount = 0;
                Log.Info(ex.Message);
                ex.Trace();
            } finally {
                shredder = null;
            }
        }

		/// <summary>
		/// Stores the license number and mailbox in the engine, then activates. An error whose
		/// message contains the invalid-license text becomes that message; any other error becomes
		/// a generic retry message.
		/// </summary>
		public bool SetLicense(string l, string mailbox, out String error) {
            error = null;
			ShredderClass shredder = null;
			try {
				shredder = new ShredderClass();
				shredder.SetLicenseNumber(l, mailbox);
				return this.RequestLicense(shredder, out error);

			} catch (Exception ex) {
                Log.Info(ex.Message);
				ex.Trace();
				if( ex.Message.Contains("License is invalid") ) {
					error = "License is invalid";
				} else {
					error = "Error, please try later.";
				}
				return false;
			} finally {
				shredder = null;
			}
		}

		/// <summary>
		/// Repeats activation with whatever license data the engine already holds.
		/// </summary>
		public bool RenewLicense(out string error) {
            ShredderClass shredder = new ShredderClass();
            error = "";
			try {
				return this.RequestLicense(shredder, out error);
			} catch (Exception ex) {
                Log.Info(ex.Message);
				ex.Trace();
                error = "Error, please try later.";
				return false;
			} finally {
                shredder = null;
			}
		}

		/// <summary>
		/// Both engine calls pass through HandleErrorResult, so a failing result code surfaces as
		/// an exception to SetLicense or RenewLicense. Initialize runs only when the server
		/// returned a code.
		/// </summary>
		private bool RequestLicense(ShredderClass shredder, out string error){
            string sn, key, sign, em;
            ExceptionHelper.HandleErrorResult(shredder.GetLicenseRequest(out key, out sn, out em, out sign));
			string license, exc;
			var result = this.GetLicenseKeyFromLicenseServer(key, sn, sign, em, out license, out exc);
			if(result){
                ExceptionHelper.HandleErrorResult(shredder.SetLicense(license));
				// update licese info.
				this.Initialize();
			}
			error = exc;
			return result;
		}

		/// <summary>
		/// Sends the four values, URL-escaped, as query parameters and scans the HTML reply. A
		/// reply containing Unknown command means the serial was rejected; otherwise the trimmed
		/// text between the activation_code textarea tag and its closing tag is the license.
		/// </summary>
		private bool GetLicenseKeyFromLicenseServer(string installKey, string licenseKey, string sign, String mailbox, out string license, out string exception) {
            exception = null;
            license = "";

			try {
                string res = "http://www.license-server.example/activate/activate.php?L={0}&I={1}&S={2}&M={3}";
                System.Net.WebRequest hr = WebRequest.Create(string.Format(res, Escape(licenseKey), Escape(installKey), Escape(sign), Escape(mailbox)));
                var resp = hr.GetResponse() as HttpWebResponse;
                var resStream = resp.GetResponseStream();
                using (var sr = new StreamReader(resStream)) {
                    string text = sr.ReadToEnd();
                    if (text.Contains("Unknown command")) {
                        // wrong license key
                        exception = Resources.Bad_Serial;
                        return false;
                    }
                    var hrStart = text.IndexOf("name=\"activation_code\">") + "name=\"activation_code\">".Length;
                    var hrEnd = text.IndexOf("</textarea>");
                    var keyFrag = text.Substring(hrStart, hrEnd - hrStart).Trim();
                    license = keyFrag;
                    return true;
                }
			} catch {
				exception = Resources.You_should_have_internet;
				return false;
			}
		}

		private static string Escape(string value) {
			// A null value becomes an empty parameter instead of an exception.
			return Uri.EscapeDataString(value ?? string.Empty);
		}
	}
}
