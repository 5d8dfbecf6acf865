using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.ServiceModel;
using InstGlobal.UserAuth;
using SupportLib.SaleOperations;
using SupportLib.ServiceReference;
using Xunit;

namespace SupportLib.Tests
{
    /// <summary>
    /// Runs against the licence server stand-in that the test command starts behind http_proxy;
    /// it refuses every call with "ERROR:no such user".
    /// </summary>
    public class UserOperationsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so these fields and the constructor's Init
        /// are fresh every time.
        /// </summary>
        private readonly UserOperations m_Operations = new UserOperations();
        private readonly User m_User = new User { Login = "someone@example.com", Password = "secret" };
        /// <summary>
        /// NeedActivate is true, so activation calls for this sale depend on the refusing server;
        /// freeSale below is the contrast.
        /// </summary>
        private readonly SaleDescription m_Sale = new SaleDescription { Id = "7", NeedActivate = true };
        private readonly HardwareDescription m_Hardware = new HardwareDescription { Id = "9" };

        public UserOperationsTests()
        {
            // The localization is static and must be set before Init; an unknown value such as
            // "xx" leaves Initialized false.
            UserAreaFunctions.UserAreaLocalization.Localization = "ru";
            m_Operations.Init();
        }

        [Fact]
        public void InitFindsTheServerOrReportsWhyNot()
        {
            Assert.True(m_Operations.Initialized);

            var unknown = new WebServiceFunctions();
            unknown.Init("xx");
            Assert.False(unknown.Initialized);

            IWebProxy proxy = WebRequest.DefaultWebProxy;
            try
            {
                // This sends all requests to a proxy on loopback port 1, which the test expects to
                // fail. Init then reports NoServerConnection instead of throwing.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1/");
                var offline = new WebServiceFunctions();
                offline.Init("ru");
                Assert.False(offline.Initialized);
                Assert.Equal(ErrCode.NoServerConnection, offline.Error);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void GetUserReportsTheRefusal()
        {
            ErrCode? reported = null;
            m_Operations.GetUserDone = (user, errCode) => reported = errCode;
            m_Operations.GetUser(m_User);
            // The refusal text becomes NoSuchUser in the callback, and the login the caller gave
            // is left as it was.
            Assert.Equal(ErrCode.NoSuchUser, reported);
            Assert.Equal("someone@example.com", m_User.Login);
        }

        [Fact]
        public void ResolveUserLoginFallsBackToTheLogin()
        {
            // On refusal the call returns NoSuchUser and falls back to Login for VisibleLogin.
            Assert.Equal(ErrCode.NoSuchUser, m_Operations.ResolveUserLogin(m_User));
            Assert.Equal(m_User.Login, m_User.VisibleLogin);
        }

        [Fact]
        public void RegisterDemoUserKeepsThePassword()
        {
            ErrCode? reported = null;
            m_Operations.GetUserDone = (user, errCode) => reported = errCode;
            m_Operations.RegisterDemoUser(m_User, "ru");
            Assert.Equal(ErrCode.NoSuchUser, reported);
            // Password stays the plain text, so PasswordHash keeps hashing the same value after
            // the call.
            Assert.Equal("secret", m_User.Password);
        }

        [Fact]
        public void AddDemoSaleReportsTheRefusal()
        {
            bool? added = null;
            ErrCode? reported = null;
            m_Operations.AddDemoSaleDone = (user, result, errCode) => { added = result; reported = errCode; };
            m_Operations.AddDemoSaleForUser(m_User, "ru", "product");
            // Both values arrive through one callback: false for the sale and NoSuchUser for the
            // reason.
            Assert.False(added);
            Assert.Equal(ErrCode.NoSuchUser, reported);
        }

        [Fact]
        public void PurchasedProductsKeepTheRefusalAsTheOnlyRecord()
        {
            // Here the refusal is not treated as an error; its text comes back as the only product
            // name.
            Assert.Equal(new List<string> { "ERROR:no such user" }, UserAreaFunctions.Instance.GetPurchasedProducts(m_User.Login, m_User.PasswordHash));
        }

        [Fact]
        public void SalesOfARefusedUserAreEmpty()
        {
            Assert.Empty(UserAreaFunctions.Instance.GetSalesForUser(m_User.Login, m_User.PasswordHash, "InstantAnalyst"));
            // A known product id gives an empty list, but an unrecognised one throws
            // InvalidOperationException instead of returning empty.
            Assert.Throws<InvalidOperationException>(() => UserAreaFunctions.Instance.GetSalesForUser(m_User.Login, m_User.PasswordHash, "NoSuchProduct"));

            List<SaleHardwareAccessibility> sales = null;
            ErrCode? reported = null;
            m_Operations.GetAvailableSalesDone = (list, errCode) => { sales = list; reported = errCode; };
            m_Operations.GetAvailableSales(m_User, new ProductDescription { Id = "InstantAnalyst", TypeID = "IA", Locale = "ru", Version = "2.2" }, "aGlk");
            Assert.Empty(sales);
            // Through UserOperations, the same refusal is reported as ErrorRequest with an empty,
            // non-null list.
            Assert.Equal(ErrCode.ErrorRequest, reported);
        }

        [Fact]
        public void HardwareOperationsAreRefusedUnlessNoActivationIsNeeded()
        {
            // The user and sale are set directly here; inside SaleHardwareAccessibility,
            // ExecuteOperations sets them before each Do.
            var add = new AddHardwareSaleOperation { User = m_User, Sale = m_Sale, Base64HardwareFile = "aGlk", ComputerName = "pc" };
            Assert.False(add.Do());
            Assert.Equal(ErrCode.NoSuchUser, add.ErrorCode);

            ErrCode errCode;
            var freeSale = new SaleDescription { Id = "8", NeedActivate = false };
            // With NeedActivate false, the call returns true with ErrCode.None, whatever the
            // server would answer.
            Assert.True(UserAreaFunctions.Instance.SetHardwareActivateStatus(m_User.Login, m_User.PasswordHash, freeSale, m_Hardware, true, out errCode));
            Assert.Equal(ErrCode.None, errCode);
            Assert.False(UserAreaFunctions.Instance.SetHardwareActivateStatus(m_User.Login, m_User.PasswordHash, m_Sale, m_Hardware, true, out errCode));
            Assert.Equal(ErrCode.NoSuchUser, errCode);
        }

        [Fact]
        public void GetLicensesReportsTheOperationsOrTheDownloadsError()
        {
            var reports = new List<Tuple<License, ErrCode>>();
            m_Operations.GetLicensesDone = (license, errCode) => reports.Add(Tuple.Create(license, errCode));
            var product = new ProductDescription { Version = "2.2" };

            var withActivation = new SaleHardwareAccessibility { User = m_User, Sale = m_Sale, Hardware = m_Hardware };
            var activate = new ActivateHardwareSaleOperation { HardwareValue = new ResultValue<HardwareDescription>(m_Hardware) };
            withActivation.Operations.Add(activate);
            // The activation operation runs first and is refused, so GetLicenses reports its
            // error. ProductVersion stays null because the product's version is not copied in when
            // an operation fails.
            m_Operations.GetLicenses(m_User, product, withActivation);
            Assert.Same(m_User, activate.User);
            Assert.Null(withActivation.ProductVersion);

            // With no operations, the download itself runs and is refused, giving the second
            // report.
            m_Operations.GetLicenses(m_User, product, new SaleHardwareAccessibility { User = m_User, Sale = m_Sale, Hardware = m_Hardware });

            Assert.Equal(2, reports.Count);
            // The two paths give one report per call, each with a null licence and NoSuchUser.
            Assert.All(reports, report => Assert.Null(report.Item1));
            Assert.All(reports, report => Assert.Equal(ErrCode.NoSuchUser, report.Item2));
        }

        [Fact]
        public void ProxifierLicenseKeyHandsOnTheRefusal()
        {
            string key = null;
            m_Operations.GetProxifierLicenseKeyDone = result => key = result;
            m_Operations.GetProxifierLicenseKey(m_User, m_Sale);
            // The raw refusal text is passed on as the key, not mapped to an error code.
            Assert.Equal("ERROR:no such user", key);
        }

        [Fact]
        public void ReportBugTracesTheServersReply()
        {
            string log = Path.Combine(Path.GetTempPath(), "SupportLib.log");
            // The log's current length is noted so that only lines written during this fact are
            // searched.
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            UserAreaFunctions.Instance.NeedTraceRequests = true;
            try
            {
                UserAreaFunctions.Instance.ReportBug("it broke");
            }
            finally
            {
                // UserAreaFunctions.Instance is shared by all facts, so tracing is switched off
                // again even if ReportBug throws.
                UserAreaFunctions.Instance.NeedTraceRequests = false;
            }
            // ReadWrite sharing lets the file open while the logger may still have it open for
            // appending.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                // With tracing on, the raw body of the server's reply reaches the log.
                Assert.Contains("<result>ERROR:no such user</result>", reader.ReadToEnd());
            }
        }

        [Fact]
        public void SoapClientGetsTheRefusal()
        {
            var client = new ActivateHardwareSoapClient(new BasicHttpBinding(), new EndpointAddress("http://ru.userarea.example/ws/ActivateHardware.asmx"));
            Assert.Equal("ERROR:no such user", client.IsUserExists("someone@example.com", "secret"));
        }
    }
}
