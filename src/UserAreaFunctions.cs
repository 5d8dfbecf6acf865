/*
 * Wraps a web-service client for the customer account area: it checks and resolves users,
 * registers demo users, lists a user's sales and their bound hardware, adds, removes and toggles
 * hardware, downloads licence files and sends error reports. One shared object is built lazily
 * through Instance, and its constructor initialises the web service with
 * UserAreaLocalization.Localization, so that value must be set before the first Instance access.
 * Most calls block on the service task's Result and parse a colon-separated reply: a first part
 * equal to "OK" means success, and otherwise the second part becomes an ErrCode through ToErrCode.
 * Sale lists instead come back as an XML packet, which is parsed into SaleDescription and
 * HardwareDescription objects. Most calls also store the login and password in fields so that
 * ReportBug can send them with its message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using InstGlobal.UserAuth;
using InstInterface;
using InstUniPacker;

namespace SupportLib
{
    /// <summary>
    /// Функции для работы с клиентской областью
    /// </summary>
    public class UserAreaFunctions
    {
        /// <summary>
        /// Static holder for the localization string. It is read only in the constructor, so
        /// changing it has no effect until a new shared object is built.
        /// </summary>
        public static class UserAreaLocalization
        {
            /// <summary>
            /// Backing field for Localization. It stays null until set, and a null value is passed
            /// to Init as is.
            /// </summary>
            private static string m_Localisation;

            public static string Localization
            {
                get { return UserAreaLocalization.m_Localisation; }
                set { UserAreaLocalization.m_Localisation = value; }
            }
        }

        /// <summary>
        /// Cached shared object, replaced by Instance whenever it reports it is not initialized.
        /// </summary>
        private static UserAreaFunctions m_Instance;

        /// <summary>
        /// Created once in the constructor; every property and request method forwards to it.
        /// </summary>
        private readonly WebServiceFunctions m_WebService;

        /// <summary>
        /// Credentials from the most recent call that records them. They are used only by
        /// ReportBug, so a report sent before any such call carries nulls.
        /// </summary>
        private string m_Login;
        private string m_Password;

        #region Свойства

        public string NameOfUsing
        {
            get { return m_WebService.NameOfUsing; }
            set { this.m_WebService.NameOfUsing = value; }
        }

        public bool NeedTraceRequests
        {
            get { return m_WebService.NeedTraceRequests; }
            set { this.m_WebService.NeedTraceRequests = value; }
        }

        /// <summary>
        /// Reflects the web service's own initialization state. A false value makes the next
        /// Instance access build a new object.
        /// </summary>
        public bool Initialized
        {
            get { return (m_WebService != null && m_WebService.Initialized); }
        }

        /// <summary>
        /// Taken straight from the web service; this class sets no error of its own here.
        /// </summary>
        public ErrCode? Error
        {
            get { return m_WebService.Error; }
        }

        public static UserAreaFunctions Instance
        {
            get
            {
                // A failed initialization is retried on each access, because a new object is built
                // and initialised with the current localization until one reports Initialized.
                if (m_Instance == null || !m_Instance.Initialized)
                {
                    m_Instance = new UserAreaFunctions();
                }
                return m_Instance;
            }
        }


        #endregion

        /// <summary>
        /// Продукт -> технологический код продукта
        /// </summary>
        private readonly Dictionary<string, string> m_UserAreaProductMap = new Dictionary<string, string>() { { Obfuscate.s("InstantAnalyst"), Obfuscate.s("IA_2.2_Setup_EN.exe") }, { Obfuscate.s("BrowserAutomationStudio"), Obfuscate.s("BAS_Free_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioPRO"), Obfuscate.s("BAS_Free_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioPROFree"), Obfuscate.s("BAS_Free_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioEnterprise"), Obfuscate.s("BAS_Free_Setup.exe") }, { Obfuscate.s("BASTrial"), Obfuscate.s("BAS_Free_Setup.exe") }, { Obfuscate.s("SocialInviter"), Obfuscate.s("SI_Demo_Setup.exe") }, { Obfuscate.s("Proxifier"), Obfuscate.s("BAS_Proxifier_Lite_Setup.exe") }, { Obfuscate.s("MultyPlay"), Obfuscate.s("BAS_Proxifier_Lite_Setup.exe") }, { Obfuscate.s("MultiTweeter"), Obfuscate.s("MT_Free_Setup.exe") }, { Obfuscate.s("GoLogin"), Obfuscate.s("GoLogin_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioLifetime"), Obfuscate.s("GoLogin_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioFromAEI"), Obfuscate.s("BAS_Lite_Setup.exe") }, { Obfuscate.s("BrowserAutomationStudioPROOld"), Obfuscate.s("zbr_2.1_8.exe") }, { Obfuscate.s("ZBrowser"), Obfuscate.s("zbr_2.1_8.exe") }, { Obfuscate.s("Product_16"), Obfuscate.s("BAS_Proxifier_Lite_Setup.exe") } };

        /// <summary>
        /// Продукты из партнерской программы -> доп. список продуктов, за продажу которых партнер все равно получит комиссию
        /// </summary>
        private readonly Dictionary<string, string> m_ZenvalorAffInfluenceProductsMap = new Dictionary<string, string>() { { Obfuscate.s("InstantAnalyst"), Obfuscate.s("MultyPlayPRO") }, { Obfuscate.s("BrowserAutomationStudio"), Obfuscate.s("DnD") }, { Obfuscate.s("BrowserAutomationStudioPRO"), Obfuscate.s("ZenvalorProxy") }, { Obfuscate.s("BrowserAutomationStudioPROFree"), Obfuscate.s("ScreenshotKit") }, { Obfuscate.s("BrowserAutomationStudioEnterprise"), Obfuscate.s("TelegramNotificationPlugin") }, { Obfuscate.s("BASTrial"), Obfuscate.s("BrowserAutomationStudioGlobalEnterprise") }, { Obfuscate.s("SocialInviter"), Obfuscate.s("MultiTweeterPRO") }, { Obfuscate.s("Proxifier"), Obfuscate.s("IAFacebookLikePlugin") }, { Obfuscate.s("MultyPlay"), Obfuscate.s("IAInstagramPlugin") }, { Obfuscate.s("MultiTweeter"), Obfuscate.s("IAMoneyCounterFreePlugin") }, { Obfuscate.s("GoLogin"), Obfuscate.s("IASurfPackFreePlugin") }, { Obfuscate.s("BrowserAutomationStudioLifetime"), Obfuscate.s("IAFacebookActionPlugin") }, { Obfuscate.s("BrowserAutomationStudioFromAEI"), Obfuscate.s("IAYandexActionPlugin") }, { Obfuscate.s("BrowserAutomationStudioPROOld"), Obfuscate.s("IAYoutubePackPlugin") }, { Obfuscate.s("ZBrowser"), Obfuscate.s("IASiteVisitierPackPlugin") } };

        /// <summary>
        /// Продукты из партнерской программы -> главный продукт
        /// </summary>
        private readonly Dictionary<string, string> m_ZenvalorAffProductMap = new Dictionary<string, string>() { { Obfuscate.s("InstantAnalyst"), Obfuscate.s("InstantAnalystAff") }, { Obfuscate.s("BrowserAutomationStudio"), Obfuscate.s("MultyPlayStudioAff") }, { Obfuscate.s("BrowserAutomationStudioPRO"), Obfuscate.s("ProxifierFree") }, { Obfuscate.s("BrowserAutomationStudioPROFree"), Obfuscate.s("SocialInviterDemo") }, { Obfuscate.s("BrowserAutomationStudioEnterprise"), Obfuscate.s("MultiTweeterFree") }, { Obfuscate.s("BASTrial"), Obfuscate.s("AffProduct_06") }, { Obfuscate.s("SocialInviter"), Obfuscate.s("AffProduct_07") }, { Obfuscate.s("Proxifier"), Obfuscate.s("AffProduct_08") }, { Obfuscate.s("MultyPlay"), Obfuscate.s("AffProduct_09") }, { Obfuscate.s("MultiTweeter"), Obfuscate.s("AffProduct_10") }, { Obfuscate.s("GoLogin"), Obfuscate.s("AffProduct_11") }, { Obfuscate.s("BrowserAutomationStudioLifetime"), Obfuscate.s("AffProduct_12") }, { Obfuscate.s("BrowserAutomationStudioFromAEI"), Obfuscate.s("AffProduct_13") }, { Obfuscate.s("BrowserAutomationStudioPROOld"), Obfuscate.s("AffProduct_14") }, { Obfuscate.s("ZBrowser"), Obfuscate.s("AffProduct_15") }, { Obfuscate.s("Product_16"), Obfuscate.s("AffProduct_16") } };

        /// <summary>
        /// Продукт -> продукт для запроса продаж
        /// </summary>
        private readonly Dictionary<string, string> m_UserAreaSaleProductMap = new Dictionary<string, string>() { { Obfuscate.s("InstantAnalyst"), Obfuscate.s("SaleProduct_01") }, { Obfuscate.s("BrowserAutomationStudioPRO"), Obfuscate.s("SaleProduct_02") }, { Obfuscate.s("BrowserAutomationStudio"), Obfuscate.s("SaleProduct_03") }, { Obfuscate.s("BrowserAutomationStudioEnterprise"), Obfuscate.s("SaleProduct_04") }, { Obfuscate.s("BrowserAutomationStudioPROFree"), Obfuscate.s("SaleProduct_05") }, { Obfuscate.s("BASTrial"), Obfuscate.s("SaleProduct_06") }, { Obfuscate.s("SocialInviter"), Obfuscate.s("SaleProduct_07") }, { Obfuscate.s("Proxifier"), Obfuscate.s("SaleProduct_08") }, { Obfuscate.s("MultyPlay"), Obfuscate.s("SaleProduct_09") }, { Obfuscate.s("MultiTweeter"), Obfuscate.s("SaleProduct_10") }, { Obfuscate.s("GoLogin"), Obfuscate.s("SaleProduct_11") }, { Obfuscate.s("BrowserAutomationStudioLifetime"), Obfuscate.s("SaleProduct_12") }, { Obfuscate.s("BrowserAutomationStudioFromAEI"), Obfuscate.s("SaleProduct_13") }, { Obfuscate.s("BrowserAutomationStudioPROOld"), Obfuscate.s("SaleProduct_14") }, { Obfuscate.s("ZBrowser"), Obfuscate.s("SaleProduct_15") } };


        /// <summary>
        /// Private so the shared object can only come from Instance. Init runs immediately, so a
        /// new object is ready or uninitialised as soon as it is built.
        /// </summary>
        private UserAreaFunctions()
        {
            m_WebService = new WebServiceFunctions();
            m_WebService.Init(UserAreaLocalization.Localization);
        }

        #region Взаимодействие с клиентской областью

        /// <summary>
        /// Проверка пользователя
        /// </summary>
        /// <param name="login">логин</param>
        /// <param name="password">хеш пароля</param>
        /// <param name="userId"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public bool IsUserExists(string login, string password, out string userId, out string hiddenLogin, out ErrCode errCode)
        {
            // The credentials are recorded before the request so that a later ReportBug can
            // identify the user even if this call fails.
            m_Login = login;
            m_Password = password;
            userId = null;
            hiddenLogin = null;
            // Result blocks the calling thread until the request completes; a fault in the task
            // surfaces here as an AggregateException.
            string result = m_WebService.IsUserExists(login, password).Result;
            errCode = ErrCode.None;
            // A successful reply needs three parts: for example, "OK:42:abc" gives userId "42" and
            // hiddenLogin "abc".
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                if (resParts[0] == Obfuscate.s("OK"))
                {
                    userId = resParts[1];
                    hiddenLogin = resParts[2];
                    return true;
                }

                // For a non-OK reply, the second part is the error. A reply with no colon leaves
                // ErrCode.None and still returns false.
                errCode = resParts[1].ToErrCode();
            }
            return false;
        }

        /// <summary>
        /// Получить описание пользователя.
        /// </summary>
        /// <param name="login"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public string ResolveUserLogin(string login, out ErrCode errCode)
        {
            // Follows the same reply convention as IsUserExists, but it does not record
            // credentials, because it takes no password.
            string result = m_WebService.ResolveUserLogin(login).Result;
            errCode = ErrCode.None;
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                if (resParts[0] == Obfuscate.s("OK"))
                {
                    // Only the second part is returned: for "OK:a:b", the result is "a".
                    return resParts[1];
                }
                errCode = resParts[1].ToErrCode();
            }
            // Null signals failure; the caller falls back to the original login.
            return null;
        }

        /// <summary>
        /// Регистрация пользователя Demo версии
        /// </summary>
        /// <param name="login"></param>
        /// <param name="locale"></param>
        /// <param name="hash">SALT on server</param>
        /// <param name="userId"></param>
        /// <returns>Пароль нового пользователя</returns>
        public string RegisterDemoUser(string login, string locale, string hash, out string userId, out string hiddenLogin, out ErrCode errCode)
        {
            // The hash argument is computed by the caller and sent unchanged. Credentials are not
            // recorded, because no password exists yet.
            string result = m_WebService.RegisterDemoUser(login, locale, hash).Result;
            errCode = ErrCode.None;
            var password = string.Empty;
            userId = string.Empty;
            hiddenLogin = string.Empty;
            // Parts map in reverse order of the out parameters: for "OK:u:42:p", hiddenLogin is
            // "u", userId is "42" and the returned password is "p".
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                if (resParts[0] == Obfuscate.s("OK"))
                {
                    //OK:<user>:<id>:<pass>
                    password = resParts[3];
                    userId = resParts[2];
                    hiddenLogin = resParts[1];
                }
                else
                {
                    // On failure, the password and both out strings stay empty strings rather than
                    // null, so callers must test errCode and not check for null.
                    errCode = resParts[1].ToErrCode();
                }
            }
            return password;
        }

        /// <summary>
        /// Получить массив идентификаторов купленных продуктов
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public List<string> GetPurchasedProducts(string login, string password)
        {
            // The reply is split on "::" with empty entries dropped, and each entry keeps only the
            // text before its first ';'. For example, "A;x::B;y" gives ["A", "B"]. Any exception
            // is logged and null is returned, which is distinct from an empty list.
            try
            {
                var productStringList = new List<string>();
                var strDescs = m_WebService.GetPurchasedProducts(login, password).Split(new string[] { Obfuscate.s("::") }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var productString in strDescs)
                {
                    productStringList.Add(productString.Split(';')[0]);
                }
                return productStringList; 
            }
            catch (Exception ex)
            {
                Logger.Write(Obfuscate.s("Не удалось получить список купленных пользователем продуктов: ") + login, ex);
                return null;
            }
        }

        /// <summary>
        /// Получить продажи по названию продукта
        /// </summary>
        /// <param name="productName">Название продукта</param>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public List<SaleDescription> GetSalesForUser(string login, string password, string productName)
        {
            // Looking up a missing key with FirstOrDefault yields a default pair whose Value is
            // null, so an unknown product name throws here before any request is made.
            var sales = new List<SaleDescription>();
            var productCode = m_UserAreaProductMap.FirstOrDefault(x => x.Key == productName).Value;
            if (productCode == null)
            {
                throw new InvalidOperationException(Obfuscate.s("Что-то пошло не так и не удалось получить соответствие main product name и user area product name: ") + productName);
            }
            // Each map is queried in the fixed order "ae", "aff", "sale", so the returned list is
            // grouped by sale type in that order.
            if (productName != Obfuscate.s("UserKit"))
            {
                FillResult(m_ZenvalorAffInfluenceProductsMap, Obfuscate.s("ae"));
                FillResult(m_ZenvalorAffProductMap, Obfuscate.s("aff"));
                FillResult(m_UserAreaSaleProductMap, Obfuscate.s("sale"));
            }
            else
            {
                FillResult(m_ZenvalorAffProductMap, Obfuscate.s("aff"));
            }
            return sales;

            // Captures productName, productCode, login, password and sales. Dictionary keys are
            // unique, so each map gives zero or one entry. That entry calls the six-argument
            // overload with productCode as typeId, sType as locale and the mapped value as
            // version, discarding its error code.
            void FillResult(Dictionary<string, string> dic, string sType)
            {
                var resDic = dic.Where(x => x.Key == productName).ToDictionary(x => x.Key, x => x.Value);
                foreach (var model in resDic)
                {
                    var userSales = GetSalesForUser(login, password, productCode, sType, model.Value, out _);
                    // A null result, meaning the request failed, and an empty result are both
                    // skipped, so one failing map does not stop the others.
                    if (userSales != null && userSales.Count > 0)
                    {
                        foreach (var sale in userSales)
                        {
                            // Each sale is tagged with the main product name and the map's type,
                            // so callers can tell which lookup produced it.
                            sale.SaleProductMainId = model.Key;
                            sale.Type = sType;
                            sales.Add(sale);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получить продажи по описанию продукта
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="product"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public List<SaleDescription> GetSalesForUser(string login, string password, ProductDescription product, out ErrCode errCode)
        {
            // Unpacks the product into typeId, locale and version for the overload that does the
            // request and parsing.
            return GetSalesForUser(login, password, product.TypeID, product.Locale, product.Version, out errCode);
        }

        /// <summary>
        /// Получить список продаж пользователя по технологическому коду продукта и версии
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="typeId"></param>
        /// <param name="locale"></param>
        /// <param name="version"></param>
        /// <param name="errCode"></param>
        /// <returns></returns>
        public List<SaleDescription> GetSalesForUser(string login, string password, string typeId, string locale, string version, out ErrCode errCode)
        {
            // The credentials are recorded first, because the catch block below calls ReportBug.
            m_Login = login;
            m_Password = password;
            SaleDescription sale;
            HardwareDescription hardware;
            var strResult = string.Empty;
            var listResult = new List<SaleDescription>();
            errCode = ErrCode.None;
            // Dates are parsed with a fixed en-US culture, so the result does not depend on the
            // culture of the machine.
            var cultureEnus = CultureInfo.CreateSpecificCulture(Obfuscate.s("en-US"));
            // The version of the executing assembly is sent as the extra request parameter.
            var strParam = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The request is made outside the try block, so a failure while fetching propagates to
            // the caller instead of becoming ErrorRequest.
            strResult = m_WebService.GetSaleForUser(m_Login, m_Password, typeId, locale, version, strParam);
            try
            {
                // The reply is turned into bytes with the system default encoding and read back as
                // UTF-8, so the resulting text depends on the machine's default code page.
                var byteResult = Encoding.Default.GetBytes(strResult);
                strResult = Encoding.UTF8.GetString(byteResult);
                // Anything before the first '<' is dropped: "xx<packet>" becomes "<packet>". When
                // '<' is at index 0 or missing, the string is left unchanged.
                var firstElement = strResult.IndexOf('<');
                if (firstElement > 0)
                    strResult = strResult.Substring(firstElement, strResult.Length - firstElement);
                Logger.Write(Obfuscate.s("Сервер вернул: ") + strResult);
                var document = new XmlDocument();
                document.LoadXml(strResult);
                // The root packet element must carry an error attribute. Every "err" substring is
                // removed before conversion: for example, "err5" becomes "5".
                var strErr = document.SelectSingleNode(Obfuscate.s("packet")).Attributes[Obfuscate.s("error")].Value;
                if (strErr.StartsWith(Obfuscate.s("err")))
                {
                    strErr = strErr.Replace(Obfuscate.s("err"), string.Empty);
                }
                errCode = strErr.ToErrCode();
                // Any error code other than None ends the call with null, so no sales are read
                // from a packet that reports an error.
                if (errCode != ErrCode.None)
                {
                    return null;
                }
                var listSales = document.SelectNodes(Obfuscate.s("//packet/sales/sale"));
                // A packet with no sale nodes counts as NoSuchProduct, so callers never receive an
                // empty list from this overload.
                if (listSales == null || listSales.Count == 0)
                {
                    errCode = ErrCode.NoSuchProduct;
                    return null;
                }
                foreach (XmlElement saleElem in listSales)
                {
                    // The six child elements read below are required; a missing one throws
                    // NullReferenceException and a non-numeric limit throws FormatException, both
                    // handled by the catch.
                    sale = new SaleDescription();
                    sale.Id = saleElem.SelectSingleNode(Obfuscate.s("id")).InnerText;
                    sale.ProductPackName = saleElem.SelectSingleNode(Obfuscate.s("product_pack_name")).InnerText;
                    sale.SaleDate = DateTime.Parse(saleElem.SelectSingleNode(Obfuscate.s("sale_date")).InnerText, cultureEnus);
                    sale.HardwareLimit = int.Parse(saleElem.SelectSingleNode(Obfuscate.s("hw_limit")).InnerText);
                    sale.ActivatedLimit = int.Parse(saleElem.SelectSingleNode(Obfuscate.s("activated_limit")).InnerText);
                    sale.CountOfAvailableRemovals = int.Parse(saleElem.SelectSingleNode(Obfuscate.s("countOfAvailableRemovals")).InnerText);
                    // The hardwares element is optional; when it is absent, the sale keeps an
                    // empty HardwareList.
                    var hardwareList = saleElem[Obfuscate.s("hardwares")];
                    if (hardwareList != null && hardwareList.ChildNodes.Count > 0)
                    {
                        // Each child must be an element carrying id, name, usage_date and
                        // is_activated attributes. bool.Parse accepts only "true" or "false", in
                        // any letter case.
                        foreach (XmlElement hard in hardwareList.ChildNodes)
                        {
                            hardware = new HardwareDescription();
                            hardware.Id = hard.Attributes[Obfuscate.s("id")].Value;
                            hardware.Name = hard.Attributes[Obfuscate.s("name")].Value;
                            hardware.UsageDate = DateTime.Parse(hard.Attributes[Obfuscate.s("usage_date")].Value, cultureEnus);
                            hardware.IsActivated = bool.Parse(hard.Attributes[Obfuscate.s("is_activated")].Value);
                            sale.HardwareList.Add(hardware);
                        }
                    }
                    listResult.Add(sale);
                }
            }
            catch (Exception ex)
            {
                // Every parse failure becomes ErrorRequest and returns null. The error is also
                // logged and sent to the developers together with its stack trace.
                errCode = ErrCode.ErrorRequest;
                Logger.Write(Obfuscate.s("При получении продажи для пользователя ") + ex, ex);
                string msgCapt = Obfuscate.s("При получении продажи для пользователя ");
                ReportBug(msgCapt + ex.Message + Obfuscate.s("\r\n\r\nМЕСТО ОШИБКИ: \r\n") + ex.StackTrace);
                return null;
            }
            return listResult;
        }

        /// <summary>
        /// Получить список идентификаторов продаж по технологическому коду
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="productTypeId"></param>
        /// <param name="locale"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public List<string> GetSaleIdsForUser(string login, string password, string productTypeId, string locale, string version)
        {
            // Uses the same request and text cleanup as the overload above, but it does not check
            // the error attribute, does not record credentials, and lets every exception
            // propagate.
            var result = new List<string>();
            string strResult;
            var strParam = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            strResult = m_WebService.GetSaleForUser(login, password, productTypeId, locale, version, strParam);
            var byteResult = Encoding.Default.GetBytes(strResult);
            strResult = Encoding.UTF8.GetString(byteResult);
            var firstElement = strResult.IndexOf('<');
            if (firstElement > 0)
                strResult = strResult.Substring(firstElement, strResult.Length - firstElement);
            var document = new XmlDocument();
            document.LoadXml(strResult);
            var listSales = document.SelectNodes(Obfuscate.s("//packet/sales/sale"));
            // SelectNodes returns an empty list when nothing matches, so the usual no-sales result
            // is an empty list, not null.
            if (listSales == null)
            {
                return result;
            }
            foreach (XmlElement saleElem in listSales)
            {
                // A sale without an id element is skipped instead of failing the whole list.
                var idNode = saleElem.SelectSingleNode(Obfuscate.s("id"));
                if (idNode != null)
                {
                    result.Add(idNode.InnerText);
                }
            }
            return result;
        }

        /// <summary>
        /// Проверка/добавление хардов для пользователя
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="sale"></param>
        /// <param name="base64HardwareIdFile"></param>
        /// <returns></returns>
        public HardwareDescription GetHardware(string login, string password, SaleDescription sale, string base64HardwareIdFile, out ErrCode errCode)
        {
            // Checks or registers the hardware file for one sale. An empty string is sent as the
            // last argument.
            m_Login = login;
            m_Password = password;
            var res = m_WebService.GetHardwareId(login, password, sale.Id, base64HardwareIdFile, string.Empty).Result;
            errCode = ErrCode.None;
            string[] resParts = res.Split(':');
            // A reply with no colon is treated as a malformed response.
            if (resParts.Length == 1)
            {
                errCode = ErrCode.ErrorResponseFormat;
                return null;
            }
            if (resParts[0] == Obfuscate.s("OK"))
            {
                // The submitted base64 file content is kept on the result so that later steps can
                // reuse it.
                return new HardwareDescription
                {
                    Id = resParts[1],
                    Base64FileContent = base64HardwareIdFile
                };
            }
            errCode = resParts[1].ToErrCode();
            return null;
        }

        /// <summary>
        /// Добавление хардов
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="sale"></param>
        /// <param name="base64HardwareIdFile"></param>
        /// <returns></returns>
        public HardwareDescription AddHardware(string login, string password, SaleDescription sale, string base64HardwareIdFile, string computerName, out ErrCode errCode)
        {
            m_Login = login;
            m_Password = password;
            // Unlike GetHardware, this passes the computer name and returns only the id, without
            // the file content.
            var res = m_WebService.AddHardware(login, password, sale.Id, base64HardwareIdFile, computerName).Result;
            errCode = ErrCode.None;
            string[] resParts = res.Split(':');
            if (resParts.Length == 1)
            {
                errCode = ErrCode.ErrorResponseFormat;
                return null;
            }
            if (resParts[0] == Obfuscate.s("OK"))
            {
                return new HardwareDescription
                {
                    Id = resParts[1]
                };
            }
            errCode = resParts[1].ToErrCode();
            return null;
        }

        /// <summary>
        /// Удалить харды c продажи
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="sale"></param>
        /// <param name="hardware"></param>
        /// <returns></returns>
        public bool RemoveHardware(string login, string password, SaleDescription sale, HardwareDescription hardware, out ErrCode errCode)
        {
            m_Login = login;
            m_Password = password;
            var result = m_WebService.RemoveHardware(login, password, sale.Id, hardware.Id).Result;
            errCode = ErrCode.None;
            // Success requires the reply to be exactly "OK"; for any other reply, the second
            // colon-separated part becomes the error code.
            if (result == Obfuscate.s("OK"))
            {
                return true;
            }
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                errCode = resParts[1].ToErrCode();
            }
            return false;
        }

        /// <summary>
        /// Изменить статус активации хард для продажи, либо включает в отк или выключает из отк
        /// </summary>
        /// <param name="status">
        /// Если сейл требует активации - включает/выключает хард в отказоус. 
        /// Если не требует - просто включает или выключает отбор txt канала лицензии</param>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="sale"></param>
        /// <param name="hardware"></param>
        /// <returns></returns>
        public bool SetHardwareActivateStatus(string login, string password, SaleDescription sale, HardwareDescription hardware, bool status, out ErrCode errCode)
        {
            m_Login = login;
            m_Password = password;
            // sale.NeedActivate is sent with the status. According to the summary, it decides
            // whether the flag toggles the hardware's inclusion or only the licence channel.
            var result = m_WebService.SetHardwareActivateStatus(login, password, sale.Id, hardware.Id, sale.NeedActivate, status).Result;
            errCode = ErrCode.None;
            if (result == Obfuscate.s("OK"))
            {
                return true;
            }
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                errCode = resParts[1].ToErrCode();
            }
            return false;
        }

        /// <summary>
        /// Получить содержимое лицензионного файла для указанной продажи и харда
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="productVersion"></param>
        /// <param name="sale"></param>
        /// <param name="hardware"></param>
        /// <returns></returns>
        public License DownloadLiscenseFiles(string login, string password, string productVersion, SaleDescription sale, HardwareDescription hardware, out ErrCode errCode)
        {
            m_Login = login;
            m_Password = password;
            var resultBase64Licenses = m_WebService.DownloadLiscenseFiles(login, password, sale.Id, productVersion, hardware.Id).Result;
            errCode = ErrCode.None;
            // Any reply not starting with "ERROR" is decoded as base64. An invalid string makes
            // Convert.FromBase64String throw FormatException, which is not caught here.
            if (!resultBase64Licenses.StartsWith(Obfuscate.s("ERROR")))
            {
                var bytesLicense = Convert.FromBase64String(resultBase64Licenses);
                return new License
                {
                    Content = bytesLicense
                };
            }
            // For a reply like "ERROR:x", the text after the first colon is converted into the
            // error code.
            string[] resParts = resultBase64Licenses.Split(':');
            if (resParts.Length > 1)
            {
                errCode = resParts[1].ToErrCode();
            }
            return null;
        }

        /// <summary>
        /// Добавить демо-продажу указанному пользователю
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <param name="locale"></param>
        /// <param name="productTypeId"></param>
        /// <returns></returns>
        public bool AddDemoSale(string login, string pass, string locale, string productTypeId, out ErrCode errCode)
        {
            m_Login = login;
            m_Password = pass;
            // As in RemoveHardware, only an exact "OK" reply counts as success.
            var result = m_WebService.AddDemoSale(login, pass, locale, productTypeId).Result;
            errCode = ErrCode.None;
            if (result == Obfuscate.s("OK"))
            {
                return true;
            }
            string[] resParts = result.Split(':');
            if (resParts.Length > 1)
            {
                errCode = resParts[1].ToErrCode();
            }
            return false;
        }

        /// <summary>
        /// Получить ключ для пользователя
        /// </summary>
        /// <param name="login"></param>
        /// <param name="pass"></param>
        /// <param name="sale"></param>
        /// <returns></returns>
        public string GetProxifierLicenseKey(string login, string pass, SaleDescription sale)
        {
            // Returns the raw service reply with no parsing, so an error reply is passed through
            // as the key.
            return m_WebService.GetProxifierLicenseKey(login, pass, sale).Result;
        }

        /// <summary>
        /// Отправить разработчикам сообщение об ошибке
        /// </summary>
        /// <param name="message"></param>
        public void ReportBug(string message)
        {
            // Sends the credentials stored by the last call that recorded them, which may belong
            // to a different request than the one that failed.
            m_WebService.ReportBug(m_Login, m_Password, message);
        }

        #endregion

    }
}
