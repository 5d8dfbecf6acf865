/*
 * Connects the client to a remote licensing web service and turns each of its operations into one
 * method call. Init maps a locale string to LocalizationType, orders the candidate server
 * addresses, probes them one by one and keeps the first that answers with HTTP 200. That address
 * becomes the base of a shared HttpClient, and Init then builds the RSA packer. Every request
 * method then builds a form dictionary, posts it through SendRequests to a path relative to that
 * address, and reads a root result element from the XML reply; most of them also Base64-decode
 * that text, decrypt it and require a signature. Init has to finish first, because httpClient and
 * packerRsa are assigned only there. Failures come back as resource strings rather than
 * exceptions, while Init reports through Initialized and Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Text;
using System.Xml;
using InstGlobal.UserAuth;
using InstInterface;
using InstUniPacker;

namespace SupportLib
{
    /// <summary>
    /// One instance holds the chosen server address, the HTTP client and the packer, and every
    /// request method uses the same three. Calling Init again replaces them all.
    /// </summary>
    public class WebServiceFunctions
    {
        /// <summary>
        /// Assigned near the end of Init and null until then. It encrypts the ClientIdRandom field
        /// of outgoing requests and decrypts and signature-checks the result text of replies. A
        /// request method that reaches it before Init has set it throws NullReferenceException,
        /// which that method's generic catch turns into ResultException.
        /// </summary>
        private RsaUniPacker packerRsa;

        /// <summary>
        /// Created by Init with AvailableUrl as its base address and a 90000 ms (90 s) timeout.
        /// SendRequests passes only relative method paths, so every request goes to the server
        /// chosen at Init time.
        /// </summary>
        private HttpClient httpClient;

        public string NameOfUsing;

        /// <summary>
        /// When true, NeedTraceLogger writes trace lines. Depending on the method, these include
        /// the login and other arguments, the response status and result text, or the decrypted
        /// reply.
        /// </summary>
        public bool NeedTraceRequests;

        /// <summary>
        /// Определяем локализацию для первоначальной настройки сервисов
        /// </summary>
        public LocalizationType Localization { get; private set; }

        /// <summary>
        /// Init sets this to the first probed address that answered with 200, or to null when none
        /// did. Assigning it later does not affect httpClient, which keeps the base address it was
        /// built with.
        /// </summary>
        public string AvailableUrl { get; set; }

        /// <summary>
        /// Код ошибки подключения к WebService. Для анализа возможных причин, сообщения и действий пользователя
        /// </summary>
        public ErrCode? Error { get; private set; }

        /// <summary>
        /// Результат проверки пинга существующих серверов
        /// </summary>
        public Dictionary<string, long> ServersPings { get; private set; }

        /// <summary>
        /// Был ли инициализирован класс корректно
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Fallback addresses handed to BuildQueue. BuildQueue skips the CN entry while walking
        /// this list, so the CN address enters the probe queue only when the locale is Cn.
        /// </summary>
        private readonly List<string> _listOfDomains = new List<string>
        {
            WebServiceFunctionsSupportLibResource.RU_webServiceURL,
            WebServiceFunctionsSupportLibResource.EN_webServiceURL,
            WebServiceFunctionsSupportLibResource.CN_webServiceURL
        };

        /// <summary>
        /// The steps run in a fixed order: locale, then server probing, then client, then packer.
        /// An exception at any step jumps to the catch, and anything assigned before the failure
        /// stays set.
        /// </summary>
        public void Init(string localization)
        {
            // Init itself never throws. Callers must check Initialized, and Error as well when
            // they need the reason.
            try
            {
                // ToLower on a null argument throws NullReferenceException, which lands in the
                // catch below. Initialized becomes false and Error is not set.
                Localization = GetLocalizationTypeFromstring(localization);
                // An unrecognised string gives None. Throwing here means no server is probed for a
                // locale that cannot be mapped.
                if (Localization == LocalizationType.None)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.Localization_is_none_Init);
                }

                // Example for En, assuming the resource addresses all differ: the queue becomes
                // RFC, EN, RU, and CN is left out.
                Queue<string> urls = BuildQueue(Localization, _listOfDomains);
                // This blocks while each candidate is tried with a 20 s timeout, one after
                // another. With three unreachable candidates it can take about a minute before
                // null comes back.
                AvailableUrl = FindBestDomenName(urls);
                if (string.IsNullOrEmpty(AvailableUrl))
                {
                    // This is the only place Error is assigned. No later call, including a
                    // successful Init, clears it.
                    Error = ErrCode.NoServerConnection;
                    Logger.WriteE(string.Format(WebServiceFunctionsSupportLibResource.RU_error, WebServiceFunctionsSupportLibResource.RU_NoCONNECTION_TO_SERVER, WebServiceFunctionsSupportLibResource.RU_NoCONNECTION_TO_SERVER_comment));
                    // The empty exception only moves control to the catch, which logs it and sets
                    // Initialized to false.
                    throw new Exception();
                }

                // AvailableUrl must be an absolute URI. Otherwise the Uri constructor throws and
                // Init fails in the catch. The 90 s timeout applies to every later SendRequests
                // call.
                httpClient = new HttpClient { BaseAddress = new Uri(AvailableUrl), Timeout = TimeSpan.FromMilliseconds(90000) };

                // Split with a string array always returns at least one element, so index 0 exists
                // even when the separator is absent. In that case the whole generated string is
                // used.
                string publicKey = new RsaUniPacker().GenKeysPair().Split(new[] { "\n\r" }, StringSplitOptions.None)[0];

                // The packer gets the key just taken plus a one-entry list holding the key stored
                // in resources. Every encrypt and decrypt in the request methods goes through this
                // instance.
                packerRsa = new RsaUniPacker(publicKey, new List<string>
                {
                    WebServiceFunctionsSupportLibResource.publickey
                });

                // Set last, so true means every step above completed for this call.
                Initialized = true;
            }
            catch (Exception ex)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.Exception, ex);
                // Error keeps whatever value it had. It is null unless the no-server branch set it
                // in this call or an earlier one.
                Initialized = false;
            }
        }

        /// <summary>
        /// Узнаем пинг до сервера
        /// </summary>
        private long GetPing(string host)
        {
            // Any exception, such as a malformed URI or a failed lookup, is logged and reported
            // the same way as an unreachable host.
            try
            {
                // The argument must be an absolute URI. Only its Host part is pinged, so the
                // scheme, port and path are ignored.
                Uri currentUri = new Uri(host);
                Ping pingSender = new Ping();
                // Send blocks the caller and uses the default timeout of the Ping class.
                PingReply reply = pingSender.Send(currentUri.Host);
                if (reply != null && reply.Status == IPStatus.Success)
                {
                    // The round-trip time in milliseconds, available only when the reply status is
                    // Success.
                    return reply.RoundtripTime;
                }

                // long.MaxValue marks a failed host, so it compares greater than any measured
                // round trip.
                return long.MaxValue;
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format(WebServiceFunctionsSupportLibResource.can_not_obtain_ping_for_server_Error, host), ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Получаем тип локализации из строчки
        /// </summary>
        private static LocalizationType GetLocalizationTypeFromstring(string localization)
        {
            // ToLower uses the current culture, and each comparison below is plain string
            // equality. Input matches in any letter case, but a resource value matches only if it
            // is itself lower-case.
            string lowered = localization.ToLower();
            if (lowered == WebServiceFunctionsSupportLibResource.ru)
            {
                return LocalizationType.Ru;
            }

            if (lowered == WebServiceFunctionsSupportLibResource.en)
            {
                return LocalizationType.En;
            }

            if (lowered == WebServiceFunctionsSupportLibResource.cn)
            {
                return LocalizationType.Cn;
            }

            // Any other text, including an empty string, maps to None.
            return LocalizationType.None;
        }

        /// <summary>
        /// Создаем очередь для перебора серверов по порядку
        /// </summary>
        private static Queue<string> BuildQueue(LocalizationType localizationType, List<string> listOfDomains)
        {
            // A new queue on every call, so probing state is never shared between Init calls.
            Queue<string> queue = new Queue<string>();
            // The RFC address always goes first, so it is probed before any locale-specific
            // server.
            queue.Enqueue(WebServiceFunctionsSupportLibResource.RFC_webServiceURL);
            // The address for the selected locale goes second. The Contains checks matter only
            // when it equals the RFC address, and they keep it from being queued twice.
            switch (localizationType)
            {
                case LocalizationType.Ru:

                    if (!queue.Contains(WebServiceFunctionsSupportLibResource.RU_webServiceURL))
                    {
                        queue.Enqueue(WebServiceFunctionsSupportLibResource.RU_webServiceURL);
                    }

                    break;
                case LocalizationType.En:
                    if (!queue.Contains(WebServiceFunctionsSupportLibResource.EN_webServiceURL))
                    {
                        queue.Enqueue(WebServiceFunctionsSupportLibResource.EN_webServiceURL);
                    }

                    break;
                case LocalizationType.Cn:
                    if (!queue.Contains(WebServiceFunctionsSupportLibResource.CN_webServiceURL))
                    {
                        queue.Enqueue(WebServiceFunctionsSupportLibResource.CN_webServiceURL);
                    }

                    break;
            }

            // The remaining list entries follow in list order, skipping CN and anything already
            // queued. Example for Ru: RFC, RU, then RU is skipped, EN is added and CN is skipped,
            // which gives RFC, RU, EN.
            foreach (string domain in listOfDomains)
            {
                if (!domain.Equals(WebServiceFunctionsSupportLibResource.CN_webServiceURL) && !queue.Contains(domain))
                {
                    queue.Enqueue(domain);
                }
            }

            return queue;
        }

        /// <summary>
        /// Проверяем доступные сервера
        /// </summary>
        /// <returns>Первый доступный сервер</returns>
        private static string FindBestDomenName(Queue<string> queue)
        {
            // Holds the candidate currently being tried. It is returned as soon as one answers
            // with 200.
            string domen;

            while (queue.Count > 0)
            {
                // Dequeueing empties the queue, so a queue can be probed only once.
                domen = queue.Dequeue();
                try
                {
                    // The request URL comes from formatting the domain into a resource template.
                    // The template decides scheme and path.
                    HttpWebRequest httpWebRequestValidate = (HttpWebRequest)WebRequest.Create(string.Format(WebServiceFunctionsSupportLibResource.HTTP_domen, domen));
                    // KeepAlive false closes the probe connection instead of keeping it for reuse.
                    httpWebRequestValidate.KeepAlive = false;
                    // 20000 ms is the limit for each candidate, separate from the 90 s timeout
                    // later used by httpClient.
                    httpWebRequestValidate.Timeout = 20000;
                    // GetResponse throws WebException for timeouts, connection failures and error
                    // statuses, and all of these land in the catch below.
                    HttpWebResponse httpWebResponseValidate = (HttpWebResponse)httpWebRequestValidate.GetResponse();
                    httpWebResponseValidate.Close();
                    // Any status other than 200 becomes an exception, so it takes the same logging
                    // path and the loop moves on to the next candidate.
                    if (httpWebResponseValidate.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception(httpWebResponseValidate.StatusCode.ToString());
                    }

                    return domen;
                }
                catch (Exception ex)
                {
                    // The failure is only logged. The loop continues, so a single bad server never
                    // stops the search.
                    Logger.Write(string.Format(WebServiceFunctionsSupportLibResource.Error_when_request_in_list_of_domain_Ex, domen, ex), ex);
                }
            }

            // Null means every candidate failed or the queue was empty. Init treats both as
            // NoServerConnection.
            return null;
        }

        /// <summary>
        /// Отправляет запрос взависимости от имени.
        /// </summary>
        /// <param name="webMethodName">Имя запроса.</param>
        /// <param name="valuesToSend">Значения к запросу.</param>
        /// <returns>Флаг корректности и данные ответа на запрос.</returns>
        private async System.Threading.Tasks.Task<Tuple<bool, string>> SendRequests(string webMethodName, Dictionary<string, string> valuesToSend)
        {
            // Each pair becomes key + Separator + value. The pairs are then joined with
            // Separator3, and no escaping is applied to keys or values here.
            IEnumerable<string> list = valuesToSend.Select(q => q.Key + WebServiceFunctionsSupportLibResource.Separator + q.Value);
            // The body is encoded as UTF-8, and its media type comes from the resource value.
            StringContent content = new StringContent(string.Join(WebServiceFunctionsSupportLibResource.Separator3, list), Encoding.UTF8, WebServiceFunctionsSupportLibResource.Application_x_www_form_urlencoded);

            // webMethodName is a path relative to httpClient.BaseAddress, so the target server is
            // always the one picked at Init.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, webMethodName)
            {
                Content = content
            };

            // The send waits synchronously on SendAsync, and only reading the body is awaited. The
            // request and the response are both disposed when the block ends, after the body has
            // been read into a string.
            using (request)
            using (HttpResponseMessage resp = httpClient.SendAsync(request).Result)
            {
                // The status is traced before any check, so a trace shows it even for a 403.
                NeedTraceLogger(string.Format(WebServiceFunctionsSupportLibResource.Resp_StatusCode, resp.StatusCode));

                // Read before the 403 check. Every status except 403 comes back to the caller with
                // its body.
                bool isSuccessStatusCode = resp.IsSuccessStatusCode;
                // 403 is the only status turned into an exception. Callers catch
                // AuthenticationException separately and return ResultWebServiceException.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AuthenticationException(WebServiceFunctionsSupportLibResource.Forbidden_Status_with_403_code);
                }

                // The body is read for failing statuses too. Example: a 500 with body "x" returns
                // (false, "x"), and callers pass "x" straight back.
                string respContent = await resp.Content.ReadAsStringAsync();

                return new Tuple<bool, string>(isSuccessStatusCode, respContent);
            }
        }

        /// <summary>
        /// Проверить существует ли такой пользователь
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> IsUserExists(string login, string password)
        {
            try
            {
                // Traced on entry. The finally block adds the matching end line on every path.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.IsUserExists);
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.login + login);

                string webMethdodName = WebServiceFunctionsSupportLibResource.IsUserExists_php;

                // Login and password travel as plain form fields. This method adds no encrypted
                // ClientIdRandom field.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.password_Name, password }
                };

                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                // On a failing status the raw body is returned, so callers get server text in the
                // same string slot as a normal result.
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionMessage + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                // LoadXml throws XmlException when the body is not XML. The generic catch then
                // returns ResultException.
                xmlDocument.LoadXml(tuple.Item2);
                // The document indexer returns a top-level child element with this name. The
                // result element must be the root, or the lookup gives null.
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];

                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ResultsIsNull;
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.response + result.InnerText);

                // InnerText joins the text of all descendants. It is returned as-is, without the
                // decryption most later methods apply.
                return result.InnerText;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ResultsIsNull, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                // Runs after every return above, including the early ones, so each call leaves
                // exactly one end trace line.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.EndIsUserExists); 
            }
        }

        /// <summary>
        /// Выяснить ID пользователя с таким логином
        /// </summary>
        /// <param name="login">login</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> ResolveUserLogin(string login)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.ResolveUserLogin);
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.logins + login);

                string webMethdodName = WebServiceFunctionsSupportLibResource.GetUserID_php;

                // Built from the tick count and the process working set, so the text differs from
                // call to call. It is sent only in encrypted form.
                string clientIdRandom = string.Format(WebServiceFunctionsSupportLibResource.ClientIdRandomFormat, Environment.TickCount, Environment.WorkingSet);

                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(clientIdRandom)) }
                };
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                // A failing status returns the raw body, just as in IsUserExists.
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                // A missing result element gives ErrorResult here, a different marker from the one
                // IsUserExists returns.
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult;
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.response + result.InnerText);
                // Like IsUserExists, the plain result text is returned with no signature check.
                return result.InnerText;
            }
            catch (AuthenticationException e)
            {
                // A 403 from the server gives the shared ResultWebServiceException marker.
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationExceptionResolve, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishResolveUserLogin);
            }
        }

        /// <summary>
        /// Зарегистрировать DEMO пользователя
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="locale">locale</param>
        /// <param name="hash">hash</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> RegisterDemoUser(string login, string locale, string hash)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.RegisterDemoUser);
                // The trace line includes login, locale and hash.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.logink + login + WebServiceFunctionsSupportLibResource.Separator2 + locale + WebServiceFunctionsSupportLibResource.payload + hash);

                string webMethdodName = WebServiceFunctionsSupportLibResource.RegisterDemoUser_php;

                // The login goes under loginDemo_Name rather than login_Name, and nothing here is
                // encrypted.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.loginDemo_Name, login },
                    { WebServiceFunctionsSupportLibResource.locale_Name, locale },
                    { WebServiceFunctionsSupportLibResource.hash_Name, hash }
                };
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                // A failing status returns the raw response body.
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException2 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                // A missing result element gives ErrorResult2.
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult2;
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.response2 + result.InnerText);
                // The result text is returned unchanged, without decryption.
                return result.InnerText;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationExceptionRegister, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult2, e);
                // Only this method inspects the exception message. Text containing the resource
                // request string gives ResultHostsFileHasProblems, and every other exception gives
                // ResultException.
                if (!string.IsNullOrEmpty(e.Message) && e.Message.Contains(WebServiceFunctionsSupportLibResource.request))
                {
                    return WebServiceFunctionsSupportLibResource.ResultHostsFileHasProblems;
                }

                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishRegisterDemoUser);
            }
        }


        /// <summary>
        /// Получить куплленые вещи
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <returns>Результат</returns>
        public string GetPurchasedProducts(string login, string password)
        {
            // This method is synchronous. It blocks its caller until SendRequests completes.
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.GetPurchasedProducts);
                // The trace logs the login under the clientID label.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.clientID + login);

                string webMethdodName = WebServiceFunctionsSupportLibResource.GetPurchasedProducts_php;

                // The password goes under pass_Name, while IsUserExists uses password_Name. The
                // server field names differ between methods, so copy them per method.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, password },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };

                // .Result blocks the calling thread until the whole request and body read are
                // done.
                Tuple<bool, string> tuple = SendRequests(webMethdodName, valuesToSend).Result;
                // A failing status returns the raw body before any XML or decryption work.
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionPurchased + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                // A missing result element gives ResultsIsNullPurchased.
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ResultsIsNullPurchased;
                }

                // Server error text starts with beginStatus and is not Base64. Checking first
                // returns it as-is and keeps FromBase64String from throwing on it.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exceptionPurchased))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionPurchased + result.InnerText);
                    return result.InnerText;
                }

                // Malformed Base64 throws FormatException, which the generic catch turns into
                // ResultException.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                // Both checks are required: a reply that fails decryption or carries no valid
                // signature never reaches the caller.
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    // Thrown only to reach the generic catch. The caller sees ResultException, not
                    // this message.
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responsePurchased + parsedData.DecriptionResult);

                // Only the decrypted text is returned, never the raw Base64.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationExceptionPurchased, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                // Covers XML, Base64 and decryption failures alike, returning the one
                // ResultException marker for all of them.
                Logger.Write(WebServiceFunctionsSupportLibResource.ResultsIsNullPurchased, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishGetPurchasedProducts);
            }
        }

        /// <summary>
        /// Получить список купленных вещей
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="productTypeID">productTypeID</param>
        /// <param name="locale">locale</param>
        /// <param name="version">version</param>
        /// <param name="supportLibVersion">supportLibVersion</param>
        /// <returns>Результат</returns>
        public string GetSaleForUser(string login, string password, string productTypeID, string locale,
            string version, string supportLibVersion)
        {
            try
            {
                // This trace line is written whether or not tracing is on, because NeedTraceLogger
                // only decides whether to write it.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.GetSaleForUser);
                // The concatenation runs on every call, even with tracing off, since the string is
                // built before NeedTraceLogger checks the flag.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.login + login + WebServiceFunctionsSupportLibResource.ProviderNo + productTypeID +
                         WebServiceFunctionsSupportLibResource.Separator2 + locale + WebServiceFunctionsSupportLibResource.Version + version + WebServiceFunctionsSupportLibResource.SupportLibVer + supportLibVersion);

                string webMethdodName = WebServiceFunctionsSupportLibResource.GetSale_php;

                // Seven fields. Product type, locale and both versions travel in plain form, and
                // only ClientIdRandom is encrypted.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.password_Name, password },
                    { WebServiceFunctionsSupportLibResource.ProductType_Name, productTypeID },
                    { WebServiceFunctionsSupportLibResource.locale_Name, locale },
                    { WebServiceFunctionsSupportLibResource.Version_Name, version },
                    { WebServiceFunctionsSupportLibResource.SupportLibVer_Name, supportLibVersion },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };
                // Blocks the caller like GetPurchasedProducts.
                Tuple<bool, string> tuple = SendRequests(webMethdodName, valuesToSend).Result;
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionMessage2 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ResultsIsNull2;
                }

                // Error text is caught before decoding, with exception2 as the request name used
                // in the log line.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception2))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionMessage2 + result.InnerText);
                    return result.InnerText;
                }

                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                // Unsigned or undecryptable replies are rejected, as in every decrypting method
                // here.
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseGetSaleForUser + parsedData.DecriptionResult);

                // The decrypted text goes back to the caller as the method result.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException2, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ResultsIsNull2, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishGetSaleForUser);
            }
        }

        /// <summary>
        /// Добавить вещь
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="saleId">saleId</param>
        /// <param name="base64HardwareIdFile">base64HardwareIdFile</param>
        /// <param name="computerName">computerName</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> AddHardware(string login, string password, string saleId, string base64HardwareIdFile, string computerName)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.AddHardware);
                // Only the length of the hardware file is traced, not its content. A null
                // base64HardwareIdFile throws here, before any request is sent, and ends as
                // ResultException.
                NeedTraceLogger(string.Format(WebServiceFunctionsSupportLibResource.AddHardwareParams, login, saleId, computerName, base64HardwareIdFile.Length));

                string webMethdodName = WebServiceFunctionsSupportLibResource.AddHardware_php;

                // The Base64 hardware file is sent as an ordinary form field. Only ClientIdRandom
                // passes through the packer.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, password },
                    { WebServiceFunctionsSupportLibResource.saleId_Name, saleId },
                    { WebServiceFunctionsSupportLibResource.base64HardwareIdFile_Name, base64HardwareIdFile },
                    { WebServiceFunctionsSupportLibResource.computerName_Name, computerName },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };
                // This call is awaited, unlike the blocking calls in GetPurchasedProducts and
                // GetSaleForUser.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException3 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult3;
                }

                // A server error message is returned unchanged and traced with the
                // responseException3 prefix.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exceptionAddHardware))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException3 + result.InnerText);
                    return result.InnerText;
                }

                // Decode, then decrypt. A failure in either step ends in the generic catch.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseAddHardware + parsedData.DecriptionResult);

                // The decrypted reply is traced in full above and then returned.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationExceptionAddHardware, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult3, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishAddHardware);
            }
        }

        /// <summary>
        /// Получить ID вещи
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="saleId">saleId</param>
        /// <param name="base64HardwareIdFile">base64HardwareIdFile</param>
        /// <param name="authSeed">authSeed</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> GetHardwareId(string login, string password, string saleId, string base64HardwareIdFile, string authSeed)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.GetHardwareId);
                // As in AddHardware, only the file length is traced, and a null file throws before
                // the request.
                NeedTraceLogger(string.Format(WebServiceFunctionsSupportLibResource.GetHardwareIdParams, login, saleId, base64HardwareIdFile.Length));

                string webMethdodName = WebServiceFunctionsSupportLibResource.GetHardwareId_php;

                // Field set: login, password, sale id and hardware file, plus the encrypted
                // ClientIdRandom. Nothing else is sent.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.password_Name, password },
                    { WebServiceFunctionsSupportLibResource.saleId_Name, saleId },
                    { WebServiceFunctionsSupportLibResource.base64HardwareIdFile_Name, base64HardwareIdFile },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };
                // Awaited, so the caller's thread is not blocked while waiting for the server.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException4 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult4;
                }

                // Error replies are returned before decoding, tagged as exception3 in the log.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception3))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException4 + result.InnerText);
                    return result.InnerText;
                }

                // The same decrypt-and-verify step used by every decrypting method.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseGetHardwareId + parsedData.DecriptionResult);

                // Returns the decrypted text. The trace above logs it in full when tracing is on.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException3, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult4, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishGetHardwareId);
            }
        }

        /// <summary>
        /// Удалить вещь
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="saleId">saleId</param>
        /// <param name="hardwareId">hardwareId</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> RemoveHardware(string login, string password, string saleId, string hardwareId)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.RemoveHardware);
                // The trace includes login, sale id and hardware id.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.loginr + login + WebServiceFunctionsSupportLibResource.SeparatorR + saleId + WebServiceFunctionsSupportLibResource.hardwareIdParam + hardwareId);

                string webMethdodName = WebServiceFunctionsSupportLibResource.RemoveHardware_php;

                // The hardware id is sent in plain form next to the sale id.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.password_Name, password },
                    { WebServiceFunctionsSupportLibResource.saleId_Name, saleId },
                    { WebServiceFunctionsSupportLibResource.hardwareId_Name, hardwareId },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };
                // Awaited request, with the same handling of failing statuses.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException5 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult5;
                }

                // Error replies are returned before decoding, tagged as exception4.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception4))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException5 + result.InnerText);
                    return result.InnerText;
                }

                // Decrypt and verify. A failure throws and becomes ResultException.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseRemoveHardware + parsedData.DecriptionResult);

                // The decrypted server reply is returned.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException4, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult5, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishRemoveHardware);
            }
        }

        /// <summary>
        /// Установить атрибут активировано у вещи
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="saleId">saleId</param>
        /// <param name="hardwareId">hardwareId</param>
        /// <param name="needActivateHardware">needActivateHardware</param>
        /// <param name="status">status</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> SetHardwareActivateStatus(string login, string password, string saleId, string hardwareId, bool needActivateHardware, bool status)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.SetHardwareActivateStatus);
                // All arguments, including both flags, are traced before the early exit below.
                NeedTraceLogger(string.Format(WebServiceFunctionsSupportLibResource.SetHardwareActivateStatusParams, login, saleId, hardwareId, needActivateHardware, status));
                // When no activation is needed, the method returns without contacting the server.
                // The finally block still writes the end trace.
                if (!needActivateHardware)
                {
                    return WebServiceFunctionsSupportLibResource.ResultActivationNotNeeded;
                }

                string webMethdodName = WebServiceFunctionsSupportLibResource.SetHardwareActivateStatus_php;

                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, password },
                    { WebServiceFunctionsSupportLibResource.saleId_Name, saleId },
                    { WebServiceFunctionsSupportLibResource.hardwareId_Name, hardwareId },
                    { WebServiceFunctionsSupportLibResource.status_Name, status.ToString() },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(string.Empty)) }
                };
                // Awaited request. The status flag has already been serialised above.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException6 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult6;
                }

                // Error replies are returned before decoding, tagged as exception5.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception5))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseException6 + result.InnerText);
                    return result.InnerText;
                }

                // Decrypt and verify the reply.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseSetHardwareActivateStatus + parsedData.DecriptionResult);

                // The decrypted server reply is returned.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException5, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult6, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishSetHardwareActivateStatus);
            }
        }

        /// <summary>
        /// Скачать лицензионные файлы
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="saleId">saleId</param>
        /// <param name="productVersion">productVersion</param>
        /// <param name="hardwareId">hardwareId</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> DownloadLiscenseFiles(string login, string password, string saleId, string productVersion, string hardwareId)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.DownloadLiscenseFiles);
                // The trace includes login, sale id, hardware id and version.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.logind + login + WebServiceFunctionsSupportLibResource.SaleNo + saleId + WebServiceFunctionsSupportLibResource.hardwareIdParam + hardwareId + WebServiceFunctionsSupportLibResource.Version + productVersion);

                string webMethdodName = WebServiceFunctionsSupportLibResource.DownloadLiscenseFiles_php;

                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, password },
                    { WebServiceFunctionsSupportLibResource.saleId_Name, saleId },
                    { WebServiceFunctionsSupportLibResource.hardwareId_Name, hardwareId },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(WebServiceFunctionsSupportLibResource.hardwareId + productVersion)) }
                };
                // Awaited request.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionsDonload + tuple.Item2);
                    return tuple.Item2;
                }
                
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult7;
                }

                // Error replies are returned before decoding, tagged as exception6.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception6))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionsDonload + result.InnerText);
                    return result.InnerText;
                }

                // Decrypt and verify the reply.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }
                
                // Only the length of the decrypted result is traced, unlike the other methods,
                // which trace the full text.
                NeedTraceLogger(string.Format(WebServiceFunctionsSupportLibResource.responseDownloadLength, parsedData.DecriptionResult.Length));

                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException6, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult7, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishDonwload);
            }
        }

        /// <summary>
        /// Добавить вещь для DEMO пользователя
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="locale">locale</param>
        /// <param name="productTypeId">productTypeId</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> AddDemoSale(string login, string password, string locale, string productTypeId)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.AddDemoSale);
                // The trace includes login, locale and product type id.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.logina + login + WebServiceFunctionsSupportLibResource.Separator2 + locale + WebServiceFunctionsSupportLibResource.SeparatorP + productTypeId);

                string webMethdodName = WebServiceFunctionsSupportLibResource.AddDemoSale_php;

                // The product type id travels only encrypted in ClientIdRandom, while login,
                // password and locale are plain fields.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.password_Name, password },
                    { WebServiceFunctionsSupportLibResource.locale_Name, locale },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(productTypeId)) }
                };
                // .Result blocks the caller, as in GetPurchasedProducts and GetSaleForUser.
                Tuple<bool, string> tuple = SendRequests(webMethdodName, valuesToSend).Result;
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionAddDemoSale + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult8;
                }

                // Error replies are returned before decoding, tagged as exceptionAddDemoSale.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exceptionAddDemoSale))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionAddDemoSale + result.InnerText);
                    return result.InnerText;
                }

                // Decrypt and verify the reply.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseAddDemoSale + parsedData.DecriptionResult);

                // The decrypted server reply is returned.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException7, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult8, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishAddDemoSale);
            }
        }

        /// <summary>
        /// Получить лицензионный ключ для Proxifier
        /// </summary>
        /// <param name="login">login</param>
        /// <param name="password">password</param>
        /// <param name="sale">SaleDescription</param>
        /// <returns>Результат</returns>
        public async System.Threading.Tasks.Task<string> GetProxifierLicenseKey(string login, string password, SaleDescription sale)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.GetProxifierLicenseKey);
                // Reads sale.Id for the trace, so a null sale throws here and ends as
                // ResultException before any request.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.loginp + login + WebServiceFunctionsSupportLibResource.SaleNo + sale.Id);

                string webMethdodName = WebServiceFunctionsSupportLibResource.GetProxifierLicenseKey_php;

                // Of the sale, only its Id is sent, and only in encrypted form as ClientIdRandom.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, password },
                    { WebServiceFunctionsSupportLibResource.ClientIdRandom_Name, Convert.ToBase64String(packerRsa.EncryptData(sale.Id)) }
                };

                // Awaited request.
                Tuple<bool, string> tuple = await SendRequests(webMethdodName, valuesToSend);
                if (!tuple.Item1)
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionMessage3 + tuple.Item2);
                    return tuple.Item2;
                }

                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(tuple.Item2);
                XmlElement result = xmlDocument[WebServiceFunctionsSupportLibResource.result];
                if (result == null)
                {
                    return WebServiceFunctionsSupportLibResource.ErrorResult9;
                }

                // Error replies are returned before decoding, tagged as exception7.
                if (CheckIfExceptionMessage(result.InnerText, WebServiceFunctionsSupportLibResource.exception7))
                {
                    NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseExceptionMessage3 + result.InnerText);
                    return result.InnerText;
                }

                // Decrypt and verify the reply.
                RsaUniPackerResult parsedData = packerRsa.DecryptData(Convert.FromBase64String(result.InnerText));
                if (parsedData.IsErrorDecryption || !parsedData.IsSigned)
                {
                    throw new Exception(WebServiceFunctionsSupportLibResource.PARSED_DATA_INVALID);
                }

                NeedTraceLogger(WebServiceFunctionsSupportLibResource.responseProxifier + parsedData.DecriptionResult);

                // The decrypted server reply is returned.
                return parsedData.DecriptionResult;
            }
            catch (AuthenticationException e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.AuthenticationException8, e);
                return WebServiceFunctionsSupportLibResource.ResultWebServiceException;
            }
            catch (Exception e)
            {
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorResult9, e);
                return WebServiceFunctionsSupportLibResource.ResultException;
            }
            finally
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.FinishProxifierLicenseKey);
            }
        }

        /// <summary>
        /// Отправить сообщение об ошибке. Any failure is only logged.
        /// </summary>
        public void ReportBug(string login, string pass, string message)
        {
            try
            {
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.ReportBug);

                // Three plain fields and no ClientIdRandom, so this method does not need
                // packerRsa.
                Dictionary<string, string> valuesToSend = new Dictionary<string, string>
                {
                    { WebServiceFunctionsSupportLibResource.login_Name, login },
                    { WebServiceFunctionsSupportLibResource.pass_Name, pass },
                    { WebServiceFunctionsSupportLibResource.message_Name, message }
                };
                // Blocks until the request completes. Item1 is not checked, so a failing status is
                // handled like a success.
                Tuple<bool, string> tuple = SendRequests(WebServiceFunctionsSupportLibResource.ReportBug_php, valuesToSend).Result;
                // Only the response body is traced. Nothing is returned to the caller.
                NeedTraceLogger(WebServiceFunctionsSupportLibResource.response + tuple.Item2);
            }
            catch (Exception e)
            {
                // Every exception from building, sending or reading the request ends here and is
                // logged only.
                Logger.Write(WebServiceFunctionsSupportLibResource.ErrorReportBug, e);
            }
        }

        /// <summary>
        /// Проверить, является ли это сообщением об ошибке
        /// </summary>
        private bool CheckIfExceptionMessage(string message, string nameOfRequest)
        {
            // The reply counts as an error when it starts with the beginStatus resource text. The
            // single-argument StartsWith compares with the current culture.
            if (message.StartsWith(WebServiceFunctionsSupportLibResource.beginStatus))
            {
                // nameOfRequest is used only in this log line and has no effect on the return
                // value.
                Logger.WriteE(string.Format(WebServiceFunctionsSupportLibResource.Result_is_Exception, nameOfRequest, message));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Пишем трассировку, если разрешено
        /// </summary>
        private void NeedTraceLogger(string data)
        {
            // The flag is checked only here. Callers build their trace strings before calling, so
            // that work happens even when tracing is off.
            if (NeedTraceRequests)
            {
                // Every trace line gets the resource trace prefix, which sets trace output apart
                // from the error logs in the catch blocks.
                Logger.Write(WebServiceFunctionsSupportLibResource.trace + data);
            }
        }
    }
}
