/*
 * Talks to a remote signing service over HTTPS: it gets OAuth access tokens, lists the user's
 * signing credentials, fetches their certificates, authorizes a hash and has it signed. Init loads
 * the client id, secret and the two base URLs from a JSON config file, and every later request
 * reads those fields. Token requests go straight to the auth URL; all other requests pass through
 * QueryStr, which POSTs JSON with a bearer token and returns the raw body for the caller to parse.
 * GetUserConfig chains the steps: a token from cache or login, then credential lookup, certificate
 * fetch and a serial-number match. The SAD string returned by CredentialAuthorize is the value
 * that SignHash sends, and failures come back as null results with a message or a CSC_Code value.
 */
using eSignerCSP.API;
using eSignerCSP.API.Common;
using eSignerCSP.API.Utils;
using eSignerCSP.UI.Common;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using eSignerCSP.UI.Utils;
using System.Net.Security;

namespace eSignerCSP.UI.Utils
{
    /// <summary>
    /// Outcome codes returned through the int out parameters. Callers compare against the casts, so
    /// 0 is success, 1 is an expired token and 2 is any other failure.
    /// </summary>
    public enum CSC_Code
    {
        success,
        tokenExpired,
        failed
    }

    public class CSCClient
    {
        /// <summary>
        /// Kept only when Init cannot read or parse the config file; otherwise Init replaces it.
        /// </summary>
        private string client_id = "YOUR_CLIENT_ID";

        /// <summary>
        /// Sent with every token request; stays null if the config file cannot be read.
        /// </summary>
        private string client_secret;

        /// <summary>
        /// File name of the JSON config that Init reads. The constructors resolve it either against
        /// the working directory or under the application-data folder.
        /// </summary>
        public const string APP_CONFIG = "esignerapp.data";

        /// <summary>
        /// Base for every QueryStr call. The endpoint path, such as credentials/list, is appended
        /// by plain concatenation, so the value has to end with a slash.
        /// </summary>
        public string API_URL = "https://csc-sandbox.signing.example/csc/v0/";

        /// <summary>
        /// Token endpoint used by both login methods; Init replaces it from the config.
        /// </summary>
        private string AUTH_URL = "https://oauth-sandbox.signing.example/oauth2/token";

        /// <summary>
        /// With isCurrentDir set, the bare file name is resolved against the process working
        /// directory. Otherwise the per-user application-data path is used, the same path as the
        /// parameterless constructor.
        /// </summary>
        public CSCClient(bool isCurrentDir)
        {
            if(isCurrentDir)
            {
                Init(APP_CONFIG);
                return;
            }
            Init(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eSignerCKA", APP_CONFIG));
        }

        public CSCClient()
        {
            Init(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eSignerCKA", APP_CONFIG));
        }

        /// <summary>
        /// Must run before any request, because it fills in the credentials and URLs that the other
        /// methods read. On any failure, such as a missing file, malformed JSON or a null
        /// deserialization result, the error is logged and the field initializers stay in effect.
        /// </summary>
        public void Init(string cfgPath)
        {
            // Sets the protocol for the whole process, so it affects every later HTTPS connection,
            // not only this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {

                ApiInfo apiInfo = JsonConvert.DeserializeObject<ApiInfo>(File.ReadAllText(cfgPath));

                this.client_id = apiInfo.client_id;
                this.client_secret = apiInfo.client_secret;
                // api_mode 1 selects the sandbox pair of URLs.
                this.API_URL = apiInfo.api_mode == 1 ? apiInfo.sandbox_api_url : apiInfo.api_url;
                this.AUTH_URL = apiInfo.api_mode == 1 ? apiInfo.sandbox_auth_url : apiInfo.auth_url;
            }
            catch (Exception e)
            {
                LOG.Error("Can not get app config. err: " + e.Message);
            }

            // Only the URLs and the client id are logged; the secret is not written.
            LOG.Write("Api.URL: " + API_URL);
            LOG.Write("Auth.URL: " + AUTH_URL);
            LOG.Write("App.ID: " + client_id);
        }

        /// <summary>
        /// Shared transport for every service call except token requests. It POSTs the parameter
        /// object as a JSON body to API_URL plus uri with a bearer header and returns the response
        /// body. It returns null, with message set, only when no response arrived or an exception
        /// occurred. The HTTP status is not checked, so error bodies come back as ordinary strings
        /// and each caller detects errors by parsing them.
        /// </summary>
        public string QueryStr(string accessToken, string uri, object parameter, out string message)
        {
            message = "";

            try
            {
                // A new client is built per call on the full endpoint URL, so nothing from one
                // request is stored on this object.
                var client = new RestSharp.RestClient(API_URL + uri);
                var req = new RestSharp.RestRequest(RestSharp.Method.POST);
                req.AddHeader("Accept", "application/json");
                req.AddHeader("Content-Type", "application/json; CHARSET=UTF-8");
                req.AddHeader("Authorization", "Bearer " + accessToken);
                req.AddParameter("application/json", JsonConvert.SerializeObject(parameter), RestSharp.ParameterType.RequestBody);

                RestSharp.IRestResponse res = client.Execute(req);
                // Transport-level failures, such as an unreachable host or a timeout, set
                // ErrorException and are reported with the same message as a null response.
                if (res ==null || res.ErrorException != null)
                {
                    message = "Service return null response";

                    LOG.Write("Query", "Uri=" + uri + " .message=" + message);
                    return null;
                }

                LOG.Write("Query", "Uri=" + uri + " .Resp=" + res.Content);

                try
                {
                    // A best-effort look at an error description that is only echoed to the
                    // console. Parse failures are ignored, and the body is returned either way.
                    var errRes = JsonConvert.DeserializeObject<ErrorResponse>(res.Content);
                    if(errRes != null && errRes.error_description != null)
                    {
                        Console.WriteLine(errRes.error_description);
                    }
                }
                catch { }

                return res.Content;
            }
            catch (Exception e)
            {
                message = e.Message;

                LOG.Write("Query", "Uri=" + uri + " .Ex=" + message);
            }
            return null;
        }

        /// <summary>
        /// Logs in with the password grant. On success it caches the whole token response under the
        /// user name through CacheUtils, returns the access token and passes the refresh token out.
        /// On failure it returns null with message set: a non-200 status puts the status and body
        /// into the message, and an invalid_grant error becomes a fixed wrong-credentials message.
        /// </summary>
        public string GetAccessToken(string username, string password, out string message, out string refreshToken)
        {
            refreshToken = null;
            // The member names of the anonymous object become the JSON keys, so username and
            // password are sent under exactly those names.
            var param = new { client_id = this.client_id, client_secret = this.client_secret, grant_type = "password", username, password };

            message = "";
            try
            {
                RestSharp.RestClient authen = new RestSharp.RestClient(AUTH_URL);
                var request = new RestSharp.RestRequest(RestSharp.Method.POST);

                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", JsonConvert.SerializeObject(param), RestSharp.ParameterType.RequestBody);

                RestSharp.IRestResponse res = authen.Execute(request);

                if(res==null || res.ErrorException != null)
                {
                    message = "Service return null response";
                    return null;
                }

                // Unlike QueryStr, this path checks the status, so a rejected login never reaches
                // the token parsing below.
                if (res.StatusCode != HttpStatusCode.OK)
                {
                    message = string.Format("Status code={0}. Status content: {1}", res.StatusCode, res.Content);

                    // Message already holds the status and body. This parse only echoes the
                    // description to the console; a non-JSON body makes it throw, and the outer
                    // catch then sets "Login failed".
                    var errRes = JsonConvert.DeserializeObject<ErrorResponse>(res.Content);
                    if (errRes != null && errRes.error_description != null)
                    {
                        Console.WriteLine(errRes.error_description);
                    }
                    return null;
                }
                AccessToken results = null;
                                
                try
                {
                    LOG.Write("Login resp: status=" + res.StatusCode);
                    results = JsonConvert.DeserializeObject<AccessToken>(res.Content);
                }
                catch (Exception e)
                {
                    LOG.Error("login failed. username: " + username + " .err: " + e.Message);

                    // Used when the body is not a token: the body is read as a service error, and
                    // invalid_grant, compared after ToLower, is turned into a user-facing message.
                    var cscE = JsonConvert.DeserializeObject<CSCError>(res.Content);
                    if ("invalid_grant".Equals(cscE.error_description.ToLower()))
                    {
                        LOG.Error(res.Content);

                        message = "The user name or password is incorrect";
                        return null;
                    }
                        
                }

                // The cache is written only here, after a successful parse;
                // GetAccessTokenUseRefreshToken does not update it.
                refreshToken = results.refresh_token;
                CacheUtils.AddToken(results, username);

                return results.access_token;
            }
            catch (Exception ex)
            {
                LOG.Error("login exception. username: " + username + " .err: " + ex.Message);
                message = "Login failed";
            }
            return null;
        }

        /// <summary>
        /// Exchanges a refresh token for a new access token using the refresh_token grant. Only the
        /// access token is returned; the rest of the response, including any refresh token, is
        /// discarded and the cache is left alone. It returns null with message set when there is no
        /// response, a non-200 status or any exception.
        /// </summary>
        public string GetAccessTokenUseRefreshToken(string refresh_token, out string message)
        {
            var param = new { client_id = this.client_id, client_secret = this.client_secret, grant_type = "refresh_token", refresh_token };

            message = "";
            try
            {
                RestSharp.RestClient authen = new RestSharp.RestClient(AUTH_URL);
                var request = new RestSharp.RestRequest(RestSharp.Method.POST);

                request.AddHeader("Content-Type", "application/json");
                request.AddParameter("application/json", JsonConvert.SerializeObject(param), RestSharp.ParameterType.RequestBody);

                RestSharp.IRestResponse res = authen.Execute(request);

                if (res == null || res.ErrorException != null)
                {
                    message = "Service return null response";
                    return null;
                }

                if (res.StatusCode != HttpStatusCode.OK)
                {
                    message = string.Format("Status code={0}. Status content: {1}", res.StatusCode, res.Content);

                    return null;
                }

                // A 200 body is parsed as a token; if it cannot be parsed, the exception text
                // becomes the message.
                AccessToken results = JsonConvert.DeserializeObject<AccessToken>(res.Content);
                return results.access_token;
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Requests signature activation data for exactly one signature over one hash, with the OTP
        /// in the body, and returns the SAD string. numSignatures is fixed at 1 to match the
        /// single-element hash array. An error body whose description is "invalid otp" puts that
        /// text into message and returns null.
        /// </summary>
        public string CredentialAuthorize(string accessToken, string credentialID, string hashValue, string OTP, out string message)
        {
            try
            {
                string[] hashes = { hashValue };

                var param = new { credentialID, numSignatures = 1, hash = hashes, OTP };

                // QueryStr sets message; a null response is passed straight back with that
                // message.
                var resp = QueryStr(accessToken, "credentials/authorize", param, out message);

                if (resp == null)
                    return null;

                CSCSAD sad = null;

                try
                {
                    sad = JsonConvert.DeserializeObject<CSCSAD>(resp);
                }
                catch(Exception e)
                {
                    LOG.Error("credential authorize failed. cred id: " + credentialID + " .resp: " + resp + " .err: " + e.Message);

                    // The OTP check ignores case, because the description is lower-cased before
                    // the comparison.
                    var cscE = JsonConvert.DeserializeObject<CSCError>(resp);
                    if ("invalid otp".Equals(cscE.error_description.ToLower()))
                    {
                        message = "invalid otp";
                        return null;
                    }
                }

                return sad.SAD;
            }
            catch (Exception e)
            {
                message = e.Message;
            }

            return null;
        }

        /// <summary>
        /// Same flow as the overload above, but signAlgo is added to the request body, and the
        /// response is logged before parsing.
        /// </summary>
        public string CredentialAuthorize(string accessToken, string credentialID, string signAlgo, string hashValue, string OTP, out string message)
        {
            try
            {
                string[] hashes = { hashValue };

                var param = new { credentialID, numSignatures = 1, hash = hashes, OTP, signAlgo };

                var resp = QueryStr(accessToken, "credentials/authorize", param, out message);

                if (resp == null)
                    return null;

                CSCSAD sad = null;

                try
                {
                    LOG.Write("credentials/authorize. resp =" + resp);
                    sad = JsonConvert.DeserializeObject<CSCSAD>(resp);
                }
                catch (Exception e)
                {
                    LOG.Error("credential authorize failed. cred id: " + credentialID + " .resp: " + resp + " .err: " + e.Message);

                    var cscE = JsonConvert.DeserializeObject<CSCError>(resp);
                    if ("invalid otp".Equals(cscE.error_description.ToLower()))
                    {
                        message = "invalid otp";
                        return null;
                    }
                }

                return sad.SAD;
            }
            catch (Exception e)
            {
                LOG.Error("credentials/authorize. ex =" + e.Message);
                message = e.Message;
            }

            return null;
        }

        /// <summary>
        /// Lists credentials for the EVCS client-data value only. code starts as failed and becomes
        /// success whenever the body parses, so a success code can still come with a null
        /// credentialIDs list. Only an "expired access token" description is mapped to
        /// tokenExpired.
        /// </summary>
        public CredentialID GetCredentialId(string accessToken, out string message, out int code)
        {
            LOG.Write("retrieve credential id...");

            code = (int)CSC_Code.failed;
            // The query runs before the try, so message comes from QueryStr even when the result
            // is null.
            var resp = QueryStr(accessToken, "credentials/list", new { clientData = "EVCS" }, out message);

            try
            {
                if(resp == null)
                {
                    LOG.Write("retrieve credential id failed. resp null");
                    code = (int)CSC_Code.failed;
                    return null;
                }

                LOG.Write("retrieve credential id. resp =" + resp);

                CredentialID credId = JsonConvert.DeserializeObject<CredentialID>(resp);
                // A missing ID list marks an error body, which is read again as a service error to
                // recognise an expired token.
                if(credId.credentialIDs == null)
                {
                    var errRes = JsonConvert.DeserializeObject<CSCError>(resp);
                    if ("expired access token".Equals(errRes.error_description.ToLower()))
                    {
                        LOG.Write("retrieve credential id failed. token expired");
                        code = (int)CSC_Code.tokenExpired;
                        return null;
                    }
                }
                code = (int)CSC_Code.success;
                return credId;
            }
            catch(Exception e)
            {
                LOG.Error("retrieve credential id failed. with exception: " + e.Message);
                code = (int)CSC_Code.failed;
                message = e.Message;
            }
            return null;
        }

        /// <summary>
        /// Queries the client-data types EVCS, DS and DS_ESEAL in that order and merges their IDs
        /// into one list. A second, parallel list tags each ID with its type, which GetUserConfig
        /// needs to fetch the certificate with the matching client data. A type with no IDs is
        /// logged and skipped. Each query overwrites message and code, so after return they reflect
        /// only the DS_ESEAL query, and the result is not null even when all three queries fail.
        /// </summary>
        public CredentialID GetCredentialIdV2(string accessToken, out string message, out int code)
        {
            LOG.Write("retrieve credential id v2...");

            code = (int)CSC_Code.failed;

            var evcsClientData = "EVCS";
            var dsClientData = "DS";
            var dsEsealClientData = "DS_ESEAL";

            CredentialID finalResult = new CredentialID();

            List<string> credentialIDs = new List<string>();
            List<CredentialInfoWithType> credentialWithType = new List<CredentialInfoWithType>();

            var evcsResult = GetCredentialIdV2(accessToken, evcsClientData, out message, out code);
            if(evcsResult != null && evcsResult.credentialIDs != null && evcsResult.credentialIDs.Count > 0)
            {
                credentialIDs.AddRange(evcsResult.credentialIDs);
                foreach(var item in evcsResult.credentialIDs)
                {
                    credentialWithType.Add(new CredentialInfoWithType {type = evcsClientData, credentialId = item });
                }   
            }
            else
            {
                LOG.Write("Not found cliential id for " + evcsClientData);
            }

            var dsResult = GetCredentialIdV2(accessToken, dsClientData, out message, out code);

            if (dsResult != null && dsResult.credentialIDs != null && dsResult.credentialIDs.Count > 0)
            {
                credentialIDs.AddRange(dsResult.credentialIDs);
                foreach (var item in dsResult.credentialIDs)
                {
                    credentialWithType.Add(new CredentialInfoWithType { type = dsClientData, credentialId = item});
                }
            }
            else
            {
                LOG.Write("Not found cliential id for " + dsClientData);
            }
            var dsEsealResult = GetCredentialIdV2(accessToken, dsEsealClientData, out message, out code);
            
            if (dsEsealResult != null && dsEsealResult.credentialIDs != null && dsEsealResult.credentialIDs.Count > 0)
            {
                credentialIDs.AddRange(dsEsealResult.credentialIDs);
                foreach (var item in dsEsealResult.credentialIDs)
                {
                    credentialWithType.Add(new CredentialInfoWithType { type = dsEsealClientData, credentialId = item });
                }
            }
            else
            {
                LOG.Write("Not found cliential id for " + dsEsealClientData);
            }

            // Example: EVCS gives a and b, DS fails, DS_ESEAL gives c. The lists become a, b, c
            // and EVCS, EVCS, DS_ESEAL, in the same order.
            finalResult.credentialIDs = credentialIDs;
            finalResult.credentialWithType = credentialWithType;

            return finalResult;
        }

        /// <summary>
        /// Single-type query behind the merging overload. It works like GetCredentialId, except
        /// that clientData is passed in instead of being fixed to EVCS.
        /// </summary>
        public CredentialID GetCredentialIdV2(string accessToken, string clientData, out string message, out int code)
        {
            LOG.Write("retrieve credential id v2...");

            code = (int)CSC_Code.failed;

            var resp = QueryStr(accessToken, "credentials/list", new { clientData }, out message);

            try
            {
                if (resp == null)
                {
                    LOG.Write("retrieve credential id failed. resp null");
                    code = (int)CSC_Code.failed;
                    return null;
                }

                LOG.Write("retrieve credential id. resp =" + resp);

                CredentialID credId = JsonConvert.DeserializeObject<CredentialID>(resp);
                if (credId.credentialIDs == null)
                {
                    var errRes = JsonConvert.DeserializeObject<CSCError>(resp);
                    if ("expired access token".Equals(errRes.error_description.ToLower()))
                    {
                        LOG.Write("retrieve credential id failed. token expired");
                        code = (int)CSC_Code.tokenExpired;
                        return null;
                    }
                }
                code = (int)CSC_Code.success;
                return credId;
            }
            catch (Exception e)
            {
                LOG.Error("retrieve credential id failed. with exception: " + e.Message);
                code = (int)CSC_Code.failed;
                message = e.Message;
            }
            return null;
        }

        /// <summary>
        /// Signs one hash with a SAD from CredentialAuthorize and returns the first signature in
        /// the response. This overload sends the fixed algorithm identifier below, while the other
        /// overload takes the algorithm from the caller. It returns null with message set when
        /// there is no response or any failure.
        /// </summary>
        public string SignHash(string accessToken, string credentialID, string hashValue, string SAD, out string message)
        {
            LOG.Write("sign hash with cred id: " + credentialID);

            try
            {
                string[] hashes = { hashValue };
                var param = new { credentialID, SAD, hash = hashes, signAlgo = "1.2.840.113549.1.1.11" };

                var resp = QueryStr(accessToken, "signatures/signHash", param, out message);

                if (resp == null)
                {
                    LOG.Write("sign hash with cred id: " + credentialID + " failed. resp is null");
                    return null;
                }
                    
                LOG.Write("sign hash with cred id: " + credentialID + " .resp = " + resp);

                // Only the first entry is read, matching the single hash sent. A body without a
                // signatures array throws here and ends in the catch.
                return JsonConvert.DeserializeObject<CSCSignature>(resp).signatures[0];
            }
            catch (Exception e)
            {
                LOG.Error("sign hash with cred id: " + credentialID + " error. exception: " + e.Message);
                message = e.Message;
            }
            return null;

        }

        /// <summary>
        /// Same as the overload above, but the algorithm comes from the caller, for example
        /// CertView.signAlgo or UserCredCert.SignAlgo.
        /// </summary>
        public string SignHash(string accessToken, string credentialID, string signAlgo, string hashValue, string SAD, out string message)
        {
            LOG.Write("sign hash with cred id: " + credentialID);

            try
            {
                string[] hashes = { hashValue };

                var param = new { credentialID, SAD, hash = hashes, signAlgo };

                var resp = QueryStr(accessToken, "signatures/signHash", param, out message);

                if (resp == null)
                {
                    LOG.Write("sign hash with cred id: " + credentialID + " failed. resp is null");
                    return null;
                }

                LOG.Write("sign hash with cred id: " + credentialID + " .resp = " + resp);

                return JsonConvert.DeserializeObject<CSCSignature>(resp).signatures[0];
            }
            catch (Exception e)
            {
                LOG.Error("sign hash with cred id: " + credentialID + " error. exception: " + e.Message);
                message = e.Message;
            }
            return null;

        }
        /// <summary>
        /// Fetches credential info with the full chain and turns it into a CertView. Each base64
        /// entry is parsed and installed into the current user's personal store; an entry that
        /// fails to parse is logged and left out of certChain. The first entry is treated as the
        /// signing certificate: its simple name, upper-case serial and raw bytes fill the view,
        /// while the expiry is the service's validTo text. It returns null with message set when
        /// there is no response, no certificates or any other error.
        /// </summary>
        public CertView GetCertificate(string accessToken, string credentialID, string clientData, out string message)
        {
            LOG.Write("retrieve certificate with cred id: " + credentialID );

            // certificates=chain asks for the whole chain. clientData carries the credential's
            // type, such as EVCS or DS, as tagged by GetCredentialIdV2.
            var resp = QueryStr(accessToken, "credentials/info", new { credentialID, certificates = "chain", certInfo = true, authInfo = true, clientData }, out message);

            try
            {
                if (resp == null)
                {
                    LOG.Write("retrieve credential info (certificates) with cred id: " + credentialID + " .resp is null.");
                    return null;
                }

                LOG.Write("retrieve credential info (certificates) with cred id: " + credentialID + ".type=" + clientData + " .resp = " + resp);

                var credInfo = JsonConvert.DeserializeObject<CredentialInfo>(resp);

                List<X509Certificate2> x509Certs =new List<X509Certificate2>();

                if (credInfo == null || credInfo.cert == null || credInfo.cert.certificates == null || credInfo.cert.certificates.Count ==0)
                {
                    LOG.Write("Not found certificates with cred id: " + credentialID + ".type=" + clientData + " .resp = " + resp);
                    return null;
                }
                foreach(var certStr in credInfo.cert.certificates)
                {
                    try
                    {
                        var x509Cert = new X509Certificate2(Convert.FromBase64String(certStr));
                        x509Certs.Add(x509Cert);

                        // Each parsed certificate is installed right away, so a later failure in
                        // this method still leaves the earlier ones in the store.
                        CertUtil.InstallCertificate(x509Cert, StoreLocation.CurrentUser, StoreName.My);
                    }
                    catch (Exception e)
                    {
                        LOG.Error("can not parse certificate with cred id: " + credentialID + " .certStr: " + certStr + " .err: " + e.Message);
                    }
                }

                // The first entry is parsed again on its own. If it cannot be parsed, this throws
                // and the method returns null, even though the loop above carried on.
                var cert = new X509Certificate2(Convert.FromBase64String(credInfo.cert.certificates[0]));
                var commonName = cert.GetNameInfo(X509NameType.SimpleName, false);


                // certType is not set here and keeps the CertView default. The serial is
                // upper-cased to match the comparison in GetUserConfig. Only the key's first
                // algorithm is used, and a missing key gives null.
                var result = new CertView
                {
                    subjectCN = commonName,
                    expiryDate = credInfo.cert.validTo,
                    serialNumber = cert.GetSerialNumberString().ToUpper(),
                    certBase64 = Convert.ToBase64String(cert.RawData),
                    certChain = x509Certs,
                    signAlgo = credInfo.key != null ? credInfo.key.algo[0] : null
                };

                return result;
            }
            catch (Exception e)
            {
                LOG.Error("retrieve certificate with cred id: " + credentialID + " .err: " + e.Message);
                message = e.Message;
            }
            return null;
        }
        
        /// <summary>
        /// Builds the settings needed to sign with one certificate. The container path's file name,
        /// without extension, is taken as the certificate serial. If no credential ID is given, it
        /// searches every listed credential for the first certificate with that serial and takes
        /// its type as certType. It then fetches the chosen certificate again and returns null
        /// unless the serial matches. code starts as failed and is set to success just before a
        /// config is returned; early returns keep whatever the credential lookup left in it.
        /// </summary>
        public UserConfig GetUserConfig(string userName, string password, string credentialId, string certType, string container, out int code)
        {
            code = (int)CSC_Code.failed;

            try
            {
                // Example: a container path ending in 0A1B2C.key gives 0A1B2C. The comparisons
                // below upper-case only the certificate's serial, so the container name has to be
                // upper case to match.
                var serialNumber = Path.GetFileNameWithoutExtension(container);

                // A cached token is used as it is; a login happens only when the cache holds no
                // access token for this user.
                var cachedToken = CacheUtils.GetToken(userName);
                var accessToken = cachedToken != null ? cachedToken.access_token : null;
                var refreshToken = cachedToken != null ? cachedToken.refresh_token : null;
                
                if(accessToken == null)
                {
                    string tokenError;
                    // GetAccessToken also fills the cache, so the next call for this user skips
                    // the login.
                    accessToken = GetAccessToken(userName, password, out tokenError, out refreshToken);

                    if (accessToken == null)
                    {
                        LOG.Error("Could not validate a username and password. Error: " + tokenError);
                        throw new Exception( "Could not validate a username and password. Error: " + tokenError );
                    }
                }
                
                string credentialID = null;
                string message = null;
                
                // A supplied credential ID skips the search and keeps the certType that was passed
                // in.
                if(!string.IsNullOrEmpty(credentialId))
                {
                    credentialID = credentialId;
                }
                else
                {
                    var credentials = GetCredentialIdV2(accessToken, out message, out code);
                    if (credentials == null || credentials.credentialIDs == null || credentials.credentialIDs.Count == 0)
                    {
                        LOG.Error("Can not retrieve credential id. err: " + message);
                        return null;
                    }

                    // Fetching each candidate's certificate also installs it. If none matches,
                    // credentialID stays null and the fetch below decides the outcome.
                    foreach (var cId in credentials.credentialWithType)
                    {
                        var cr = GetCertificate(accessToken, cId.credentialId, cId.type, out message);

                        if(cr == null)
                        {
                            LOG.Error("Can not retrieve certificate with credential id: " + cId.credentialId + ". err: " + message);
                        }else if (cr.serialNumber.ToUpper().Equals(serialNumber))
                        {
                            credentialID = cId.credentialId;
                            certType = cId.type;
                            break;
                        }
                    }
                }
                
                // The certificate is fetched again even after a match in the loop, so the serial
                // is checked the same way on both paths.
                var cert = GetCertificate(accessToken, credentialID, certType, out message);
                if (cert == null)
                {
                    LOG.Error("Can not retrieve certificate with credential id: " + credentialID + ". err: " + message);
                    return null;
                }

                if (!cert.serialNumber.ToUpper().Equals(serialNumber))
                {
                    LOG.Error("The certificate with credential id: " + credentialID + " not match with serial: " + serialNumber);
                    return null;
                }

                var userCert = new UserCredCert
                {
                    CertSerialNumber = cert.serialNumber.ToUpper(),
                    CredentialID = credentialID,
                    SignAlgo = cert.signAlgo
                };
                
                // UserCert and TOTPSecret are left unset here.
                var userConfig = new UserConfig();

                userConfig.AccessToken = accessToken;
                userConfig.RefreshToken = refreshToken;
                userConfig.CredentialCert = userCert;
                userConfig.UserName = userName;
                userConfig.CertType = certType;
                code = (int)CSC_Code.success;

                return userConfig;
            }
            catch(Exception e)
            {
                // A failed login reaches this catch through the exception thrown above. Only the
                // message is logged, and code keeps its last value.
                LOG.Error(e);
            }

            return null;
        }
    }
}
