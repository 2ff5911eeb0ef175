/*
 * An internal client for an HTTP API that supplies version numbers, JSON descriptions and zip
 * packages for titles, profiles, a detector and IGT components. Each public method builds a
 * relative path and hands it to GetString, for text, or to DownloadFile, for a file on disk. Both
 * helpers send the request through GetResponse, which resolves the path against the base address
 * and adds a Basic Authorization header. Every method returns a ReturnCode value cast to IntPtr
 * and passes data back through out parameters, which are reset before any request so that a failed
 * call leaves them at their defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TELVIRIX.CommonLib;
using TELVIRIX.CommonLib.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELVIRIX.Core.Data.ApiConnection
{
    internal class GameplayApi
    {
        #region Constructor

        /// <summary>
        /// The base address is stored before LogApiAddress runs, because that method prints it.
        /// </summary>
        internal GameplayApi(Uri baseAddress)
        {
            _baseAddress = baseAddress;
            LogApiAddress();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Because the guard flag is static, only the first GameplayApi constructed in the process
        /// logs its address, and later instances with a different base address are not logged.
        /// </summary>
        private void LogApiAddress()
        {
            if (_apiAddressLogged)
            {
                return;
            }

            Logger.Info(string.Format("API URL: {0}", _baseAddress));

            _apiAddressLogged = true;
        }

        internal IntPtr DownloadWrapperZip(int titleId, string outputPath)
        {
            return DownloadFile(string.Format("telvirix/downloadwrapper/{0}", titleId), outputPath);
        }

        /// <summary>
        /// The response is parsed as untyped JSON and its Version property is converted to int, so
        /// a body such as {"Version": 7} yields 7; on any error status, version stays 0.
        /// </summary>
        internal IntPtr GetWrapperVersion(out int version, int titleId)
        {
            version = default;
            var ret = GetString(out var content, string.Format("telvirix/getwrapperversion/{0}", titleId));
            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Version;
            return ret;
        }

        internal IntPtr DownloadGameProfile(string platformId, int titleId, string outputPath)
        {
            return DownloadFile(string.Format("telvirix/downloadgameprofiles/{0}/{1}", platformId, titleId), outputPath);
        }

        /// <summary>
        /// Adds the profile id as a third path segment, whereas the other overload requests the
        /// profiles for the whole title.
        /// </summary>
        internal IntPtr DownloadGameProfile(string platformId, int titleId, int profileId, string outputPath)
        {
            return DownloadFile(string.Format("telvirix/downloadgameprofiles/{0}/{1}/{2}", platformId, titleId, profileId),
                      outputPath);
        }

        /// <summary>
        /// Fetches the title's full profile list and scans it for the entry whose ProfileId equals
        /// profileId, instead of asking for that one profile. Errors from the list request,
        /// including API_NO_CONTENT for an empty list, are passed back unchanged.
        /// </summary>
        internal IntPtr GetGameProfileVersion(out int version, string platformId, int titleId, int profileId)
        {
            version = default;
            var ret = GetGameProfileInfo(out var profileInfo, titleId, platformId);
            if (ret.IsError())
            {
                return ret;
            }

            dynamic profileInfoObject = profileInfo;
            // The parsed list is walked as a sequence of dynamic items, and only the first match
            // is used if several entries share the id.
            var relatedProfile = ((IEnumerable)profileInfoObject).Cast<dynamic>().FirstOrDefault(s => s.ProfileId == profileId);

            if (relatedProfile == null)
            {
                // The title has profiles but none with this id, so this is reported the same way
                // as an empty response.
                return (IntPtr)ReturnCode.API_NO_CONTENT;
            }

            version = relatedProfile.Version;
            return (IntPtr)ReturnCode.OK;
        }

        /// <summary>
        /// The path puts platformId before titleId, while the parameters are declared in the
        /// opposite order.
        /// </summary>
        internal IntPtr GetGameProfileInfo(out object profileInfo, int titleId, string platformId)
        {
            profileInfo = null;
            var ret = GetString(out var content,
                      string.Format("telvirix/getgamesprofiles/{0}/{1}", platformId, titleId));

            if (ret.IsError())
            {
                return ret;
            }

            profileInfo = JsonConvert.DeserializeObject(content);

            // An empty JSON array counts as API_NO_CONTENT even though the HTTP request succeeded,
            // and profileInfo still holds the empty array in that case.
            if (((dynamic) profileInfo).Count <= 0)
            {
                return (IntPtr)ReturnCode.API_NO_CONTENT;
            }

            return ret;
        }

        /// <summary>
        /// The out list starts empty rather than null, so callers can enumerate it even when an
        /// error code is returned.
        /// </summary>
        internal IntPtr GetAllGamesProfileInfo(out List<object> profilesInfo, string platformId)
        {
            profilesInfo = new List<object>();

            var ret = GetString(out var content, "telvirix/getgamesprofiles/" + platformId);

            if (ret.IsError())
            {
                return ret;
            }

            // JArray.Parse requires the body to be a JSON array; any other shape throws here,
            // because nothing in this method catches it.
            var jObj = JArray.Parse(content);

            profilesInfo = jObj.ToObject<List<dynamic>>();

            if (profilesInfo.Count <= 0)
            {
                return (IntPtr)ReturnCode.API_NO_CONTENT;
            }

            return ret;
        }

        /// <summary>
        /// Follows the same steps as GetAllGamesProfileInfo, but against the IGT support list.
        /// </summary>
        internal IntPtr GetAllGamesIGTInfo(out List<object> igtsInfo, string platformId)
        {
            igtsInfo = new List<object>();

            var ret = GetString(out var content, "igt/igtsupported/" + platformId);

            if (ret.IsError())
            {
                return ret;
            }

            var jObj = JArray.Parse(content);

            igtsInfo = jObj.ToObject<List<dynamic>>();

            if (igtsInfo.Count <= 0)
            {
                return (IntPtr)ReturnCode.API_NO_CONTENT;
            }

            return ret;
        }

        internal IntPtr DownloadDetectorZip(string outputPath)
        {
            return DownloadFile("telvirix/downloaddetector", outputPath);
        }

        internal IntPtr DownloadIGTManagerZip(string outputPath)
        {
            return DownloadFile("igt/downloadigmmanager", outputPath);
        }

        internal IntPtr DownloadIGTLibZip(int titleId, string outputPath)
        {
            return DownloadFile(string.Format("igt/downloadigt/{0}", titleId), outputPath);
        }

        /// <summary>
        /// Reads the Value property, while the title-specific version calls read Version.
        /// </summary>
        internal IntPtr GetIGTManagerVersion(out int version)
        {
            version = default;
            var ret = GetString(out var content, "igt/getigtmanagerversion");

            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Value;
            return ret;
        }

        internal IntPtr GetIGTLibVersion(int titleId, out int version)
        {
            version = default;
            var ret = GetString(out var content, string.Format("igt/getigtversion/{0}", titleId));

            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Version;
            return ret;
        }

        internal IntPtr GetTELVIRIXCoreVersion(out int version)
        {
            version = default;
            var ret = GetString(out var content, "telvirix/getcoreversion");

            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Value;
            return ret;
        }

        internal IntPtr DownloadTELVIRIXCoreZipPackage(string outputPath)
        {
            return DownloadFile("telvirix/downloadcore", outputPath);
        }

        internal IntPtr GetDetectorVersion(out int version)
        {
            version = default;

            var ret = GetString(out var content, "TELVIRIX/getdetectorversion");

            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Value;
            return ret;
        }

        /// <summary>
        /// Returns the raw JSON text without parsing it, so the caller must interpret it.
        /// </summary>
        internal IntPtr GetMasterJson(out string masterJson)
        {
            return GetString(out masterJson, "TELVIRIX/getdetectiongames");
        }

        internal IntPtr GetMasterJsonVersion(out int version)
        {
            version = default;

            var ret = GetString(out var content, "TELVIRIX/getdetectiondataversion");

            if (ret.IsError())
            {
                return ret;
            }

            dynamic data = JsonConvert.DeserializeObject(content);
            version = data.Value;
            return ret;
        }

        internal IntPtr GetTitleJson(out string titleJson, int titleId)
        {
            return GetString(out titleJson, string.Format("TELVIRIX/getdetectiongames/{0}", titleId));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads the whole body as UTF-8 text on 200, maps 204 to API_NO_CONTENT, and maps other
        /// statuses that reach the switch to API_UNEXPECTED_ERROR. HttpWebRequest raises error
        /// statuses such as 404 or 500 as WebException, so those end up as API_CONNECTION_ERROR
        /// instead.
        /// </summary>
        private IntPtr GetString(out string returnedValue, string urlPath)
        {
            returnedValue = null;
            HttpWebResponse response;

            try
            {
                response = GetResponse(urlPath);
            }
            catch (WebException webEx)
            {
                Logger.Error("Connection error");
                Logger.Error(webEx.Message);
                return (IntPtr)ReturnCode.API_CONNECTION_ERROR;
            }
            catch (Exception genEx)
            {
                Logger.Error("Unknown error while getting data");
                Logger.Error(genEx.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }

            // Disposing the response in every branch releases the connection, including the 204
            // and unexpected cases where the body is never read.
            using (response)
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    using (Stream stream = response.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                        returnedValue = sr.ReadToEnd();
                    }
                    return (IntPtr)ReturnCode.OK;
                case HttpStatusCode.NoContent:
                    return (IntPtr)ReturnCode.API_NO_CONTENT;
                default:
                    return (IntPtr)ReturnCode.API_UNEXPECTED_ERROR;
            }
        }

        /// <summary>
        /// Uses the same status mapping as GetString, but streams the body straight to outputPath
        /// without loading it into memory.
        /// </summary>
        private IntPtr DownloadFile(string urlPath, string outputPath)
        {
            HttpWebResponse response;

            try
            {
                response = GetResponse(urlPath);
            }
            catch (WebException webEx)
            {
                Logger.Error("Connection Error");
                Logger.Error(webEx.Message);
                return (IntPtr)ReturnCode.API_CONNECTION_ERROR;
            }
            catch (Exception genEx)
            {
                Logger.Error("Unknown error while downloading file");
                Logger.Error(genEx.Message);
                return (IntPtr)ReturnCode.UNKNOWN_ERROR;
            }

            using (response)
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    FileInfo file = new FileInfo(outputPath);
                    // Creates any missing parent folders; this does nothing when the folder
                    // already exists.
                    file.Directory.Create();
                    // File.Create truncates an existing file, so a previous download at the same
                    // path is replaced. If the response stream is null, an empty file is left
                    // behind and OK is still returned.
                    using (Stream outputStream = File.Create(outputPath))
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            stream.CopyTo(outputStream);
                        }
                    }
                    return (IntPtr)ReturnCode.OK;
                case HttpStatusCode.NoContent:
                    return (IntPtr)ReturnCode.API_NO_CONTENT;
                default:
                    return (IntPtr)ReturnCode.API_UNEXPECTED_ERROR;
            }
        }

        /// <summary>
        /// Relative paths are resolved by standard URI rules, so the base address needs a trailing
        /// slash, or its last path segment is replaced by urlPath.
        /// </summary>
        private HttpWebResponse GetResponse(string urlPath)
        {
            var endpoint = new Uri(_baseAddress, urlPath);
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create(endpoint);
            // Timeout, at 5 seconds, limits the wait for the response headers; ReadWriteTimeout,
            // at 30 seconds, limits each read while the body is copied.
            req.ReadWriteTimeout = 30000;
            req.Timeout = 5000;
            req.PreAuthenticate = true;
            // The header is set by hand, so the credentials go out with the first request and do
            // not depend on a challenge from the server.
            req.Headers.Add("Authorization", "Basic " + NetworkCredential);
            req.Method = "GET";
            // Routes the request through the proxy configured for the system.
            req.Proxy = WebRequest.GetSystemWebProxy();
            return (HttpWebResponse) req.GetResponse();
        }

        #endregion

        #region Dependencies

        private readonly Uri _baseAddress;

        /// <summary>
        /// Static, so it is shared by all instances for the life of the process.
        /// </summary>
        private static bool _apiAddressLogged = false;

        /// <summary>
        /// Computed once when the type is first used. It Base64-encodes the user:password pair in
        /// ISO-8859-1, the form that Basic authentication expects.
        /// </summary>
        private static readonly string NetworkCredential = Convert.ToBase64String(
            Encoding.GetEncoding("ISO-8859-1").GetBytes("<api-user>:<api-password>"));

        #endregion

    }
}
