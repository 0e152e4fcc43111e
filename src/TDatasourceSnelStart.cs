/*
 * Loads contacts from a remote REST API into datasource rows. InitializeDatasource reads the
 * settings and calls Login, which posts the client key for a bearer token and then fetches the
 * administration identifier used in popup links. Each AddDatasourceRows call requests one page of
 * relations and turns each relation into a four-column row through ContactRecord. The paging
 * fields _skip, _top, _recordLength and _continue keep their values between calls. Login must have
 * run first, because every API request sends the token it stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using CloudCTI.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanneVo
{
    public class TDatasourceSnelStart : TDatasourceBase
    {
        private string _subscriptionKey = "YOUR_SUBSCRIPTION_KEY";

        /// <summary>
        /// Bearer token set by Login and sent on every API request; it stays empty until Login
        /// succeeds.
        /// </summary>
        private string _accessToken = "";
        /// <summary>
        /// Set by administrationId and inserted into every popup link that ContactRecord builds.
        /// </summary>
        private string _administrationID = "";
        /// <summary>
        /// Running threshold for _recordLength; it grows by 500 each time the counted records reach
        /// it.
        /// </summary>
        private int _top = 500;
        /// <summary>
        /// Whether another page may be requested; it is cleared before each request and set again
        /// only when the count reaches _top.
        /// </summary>
        private bool _continue = true;     

        private TSnelStartDatasourceSettings mSettings;

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Offset of the next page, raised by 500 together with _top.
        /// </summary>
        int _skip = 0;
        /// <summary>
        /// Total relations received across all pages, counting those ContactRecord rejects.
        /// </summary>
        int _recordLength = 0;

        /// <summary>
        /// Does at most one HTTP request per call and returns true after a page is processed, or
        /// false when enough rows exist, paging has ended or a request failed.
        /// </summary>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {                
                // Stop when we have enough records
                if (aIndex >= aRequestSize)
                    return false;

                if(!_continue)
                    return false;
          
                try {
                    // Cleared first, so a page that never brings the count up to _top ends paging
                    // and a failed request leaves it cleared as well; the query sends $top as _top
                    // minus _skip, which stays 500 because both grow by 500 at the same time.
                    _continue = false;
                    
                    // https://b2bapi.snelstart.nl/v1/relaties?skip=0&top=10                    
                    HttpWebRequest WebApiRequest = (HttpWebRequest)WebRequest.Create("https://b2bapi.snelstart.nl/v1/relaties?$skip="+_skip+"&$top="+(_top-_skip));                                      
                    WebApiRequest.ContentType = "application/x-www-form-urlencoded";
                    WebApiRequest.Method = "GET";
                    WebApiRequest.Headers.Add("Authorization:Bearer " + _accessToken);
                    WebApiRequest.Headers.Add("Ocp-Apim-Subscription-Key:" + _subscriptionKey);

                    // Do the actual GET 
                    using StreamReader sr = new StreamReader(WebApiRequest.GetResponse().GetResponseStream());
                    // Read through dynamic access so each element's properties can be taken by
                    // name; the loop treats the response as a JSON array of relations.
                    dynamic response = JsonConvert.DeserializeObject(sr.ReadToEnd());
                    foreach(var v in response){
                        // Only the first entry of the relatiesoort array is used, and it decides
                        // the kind of popup link.
                        string RelatieSoort = v.relatiesoort[0];
                        string RelatieCode = v.relatiecode;
                        string ContactName = v.naam;
                        // Missing values become empty strings so the checks in ContactRecord can
                        // compare them with "".
                        if(string.IsNullOrEmpty(ContactName)){ ContactName = ""; }
                        string Telefoon = v.telefoon;                        
                        if(string.IsNullOrEmpty(Telefoon)){ Telefoon = ""; }
                        string Mobiel = v.mobieleTelefoon;
                        if(string.IsNullOrEmpty(Mobiel)){ Mobiel = ""; }                       
                        string[] ContactRec = ContactRecord(RelatieSoort, RelatieCode, ContactName, Telefoon, Mobiel);                        
                        _recordLength = _recordLength + 1;
                        // Bereken datasourceresults bij een opvolgende skip
                        if(_recordLength >= _top)     
                        {
                            // With 500 records on the first page the count reaches 500, so the
                            // next request asks skip=500 and top=500, and the threshold becomes
                            // 1000.
                            _top = _top + 500;  
                            _skip = _skip + 500;
                            _continue = true;
                        }
                        // Null means no code, no number at all, or an error; such
                        // records are skipped but still counted.
                        if (ContactRec != null)
                        {
                            // aIndex and aList advance together for each accepted row.
                            aList.Add(ContactRec);
                            aIndex += 1;
                            // Stop when we have enough records for this request
                            if (aList.Count >= aRequestSize)
                                break;
                        }

                    }
                }
                catch (Exception e)
                {
                    
                    // Network, HTTP and parse errors end up here; they are logged as warnings,
                    // Failed is set, and false stops the caller.
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Exception while getting records: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, string.Format("Stacktrace: {0}", e.StackTrace));
                    Failed = true;
                    return false;
                } 
                // Returning true lets the caller call again; that call sends a request only if
                // _continue was set during this page.
                return true;
            }
            catch (Exception e)
            {
                // Catches anything the inner handler does not, logging it as an error and marking
                // the datasource as failed.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true;
                return false;
            }
        }
        /// <summary>
        /// Builds a row in the field order of CreateDatasourceFields: name, phone, mobile and popup
        /// link. For example, code "1001" with phone "" and mobile "0612" gives a row, while code
        /// "" gives null.
        /// </summary>
        protected string[] ContactRecord(String aRelatieSoort, String aRelatieCode, string aContactName, string aTelefoon, string aMobiel){
            try
            {   
                // A relation needs a code and at least one phone number; otherwise it yields no
                // row.
                if (aRelatieCode == "" || (aTelefoon == "" && aMobiel == ""))
                    return null;                
                else
                {
                    // The link points to suppliers for "Leverancier" and to customers for "Klant";
                    // any other kind gets a null link.
                    return new string[]
                    {
                        aContactName,
                        aTelefoon,
                        aMobiel,
                        aRelatieSoort == "Leverancier" ? "https://web.snelstart.nl/"+_administrationID+"/relations/suppliers/"+aRelatieCode : 
                        //https://web.snelstart.nl/administrationId/relations/suppliers/id
                        aRelatieSoort == "Klant" ? "https://web.snelstart.nl/"+_administrationID+"/relations/customers/"+aRelatieCode : null,
                        // https://web.snelstart.nl/administrationId/relations/customers/id     
                    };
                }
            }
            catch (Exception e)
            {
                // Any error here is logged, and the relation is then skipped like a rejected one.
                FireLogEvent(TDatasourceLogLevelEnum.Error, e.Message);
                return null;
            }
        }
        /// <summary>
        /// The order of these fields must match the array order in ContactRecord.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Naam", FieldLabel = "Naam", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "Telefoon", FieldLabel = "Telefoon", FieldType = TDatasourceFieldTypeEnum.Phonenumber });
            AddDatasourceField(new TDatasourceField() { Identifier = "Mobiel", FieldLabel = "Mobiel", FieldType = TDatasourceFieldTypeEnum.Phonenumber });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.URL });                        
        }
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            // The settings JSON supplies the client key; a null result is rejected before Login
            // uses mSettings.
            mSettings = JsonConvert.DeserializeObject<TSnelStartDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
                throw new ArgumentException("Invalid settings.");
            
            // Token and administration ID are both fetched here, so rows can be requested only
            // after initialization.
            Login();           
        }
        protected void Login()
        {
            try{    
                // Get accesstoken
                //https://developer.snelstart.nl/authentication/clientkey
                //POST https://auth.snelstart.nl/b2b/token HTTP/1.1
                //Content-Type: application/x-www-form-urlencoded
                //grant_type=clientkey &clientkey=xyz1234

                string PostData = "grant_type=clientkey";
                // The key is URL-encoded because the body is sent as form data.
                PostData += "&clientkey=" + WebUtility.UrlEncode(mSettings.KoppelingSleutel);

                //encode
                byte[] data = System.Text.Encoding.ASCII.GetBytes(PostData);

                //Prepare web request...
                HttpWebRequest WebApiRequest = (HttpWebRequest)WebRequest.Create("https://auth.snelstart.nl/b2b/token");                
                WebApiRequest.ContentType = "application/x-www-form-urlencoded";
                WebApiRequest.Method = "POST";

                // The body has to be written before GetResponse sends the request.
                using (var stream = WebApiRequest.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                // do a post get
                using StreamReader Reader = new StreamReader(WebApiRequest.GetResponse().GetResponseStream());
                // The token response is parsed and only access_token is kept.
                dynamic response = JObject.Parse(Reader.ReadToEnd());
                // dynamische return de onderstaande waardes: access_token, token_type en expires_in
                _accessToken = response.access_token;                                                          
            } 
            catch (Exception)
            {
                // Any failure is rethrown as an ArgumentException with a fixed message.
                throw new ArgumentException("Unable to get accesstoken.");
            }
            // Reached only after the token was stored, because the catch above always throws.
            administrationId();
        }

        /// <summary>
        /// Requests company info with the token and keeps administratieIdentifier for the popup
        /// links.
        /// </summary>
        protected void administrationId(){        
            try{
                // get administrationID
                // https://developer.snelstart.nl/administrationResource/getCompanyInfo
                HttpWebRequest WebApiRequest = (HttpWebRequest)WebRequest.Create("https://b2bapi.snelstart.nl/v1/companyInfo");
                WebApiRequest.ContentType = "application/x-www-form-urlencoded";
                WebApiRequest.Method = "GET";                
                WebApiRequest.Headers.Add("Authorization:Bearer " + _accessToken);
                WebApiRequest.Headers.Add("Ocp-Apim-Subscription-Key:" + _subscriptionKey);                                 
                using StreamReader Reader = new StreamReader(WebApiRequest.GetResponse().GetResponseStream());
                dynamic response = JObject.Parse(Reader.ReadToEnd());
                // dynamische return de onderstaande waardes: bedrijfsnaam, administratieIdentifier, IsDemobestand en databaseVersie    
                _administrationID = response.administratieIdentifier;
            }
            catch(Exception)
            {
                // Any failure is rethrown as an ArgumentException with a fixed message, which also
                // ends InitializeDatasource through Login.
                throw new ArgumentException("Unable to get administration ID.");
            }
        }
    }
}
