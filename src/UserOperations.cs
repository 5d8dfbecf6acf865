/*
 * Gives callers a callback-style front to the shared UserAreaFunctions object: each operation runs
 * synchronously on the calling thread and reports its outcome through a matching delegate property
 * instead of a return value. Init must run first, because every operation uses m_Functions.
 * Results from the service are copied onto the caller's User object, for example its id, logins
 * and password. CreateHardwareFile runs an external generator and returns the file it writes as
 * base64, and the sales and licence operations pass errors on as ErrCode values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using InstGlobal.UserAuth;
using InstInterface;
using InstUniPacker;

namespace SupportLib
{
    public class UserOperations
    {
        /// <summary>
        /// Null until Init runs; any operation called before that throws NullReferenceException.
        /// </summary>
        private UserAreaFunctions m_Functions;

        /// <summary>
        /// Most callbacks are invoked with a null check, so leaving them unset just drops the
        /// result. AddDemoSaleDone is called directly, so it must be assigned before
        /// AddDemoSaleForUser is used.
        /// </summary>
        public Action<User, ErrCode> GetUserDone { get; set; }
        public Action<User, bool, ErrCode> AddDemoSaleDone { get; set; }
        public Action<string> CreateHardwareFileDone { get; set; }
        public Action<List<SaleHardwareAccessibility>, ErrCode> GetAvailableSalesDone { get; set; }
        public Action<License, ErrCode> GetLicensesDone { get; set; }
        public Action<string> GetProxifierLicenseKeyDone { get; set; }

        public bool Initialized => (m_Functions != null && m_Functions.Initialized);

        public void Init()
        {
            // Takes the shared object and sets the usage name that the web service reads.
            m_Functions = UserAreaFunctions.Instance;
            UserAreaFunctions.Instance.NameOfUsing = Obfuscate.s("BasClient");
        }


        public void GetUser(User user)
        {
            ErrCode errCode;
            string userId;
            string hiddenLogin;
            // On success, the user id is stored, and the visible login is taken from the hidden
            // login the server returns. GetUserDone is always invoked, and on failure the user is
            // left unchanged.
            if (m_Functions.IsUserExists(user.Login, user.PasswordHash, out userId, out hiddenLogin, out errCode))
            {
                user.UserId = userId;
                if (!user.IsZenvalorClub  && hiddenLogin != user.Login)
                {
                    // For a user who is not a club member and whose server login differs, Login
                    // becomes the id plus a dot: id "42" gives "42.".
                    user.Login = userId + Obfuscate.s(".");
                }
                if (hiddenLogin != null)
                    user.VisibleLogin = hiddenLogin;
            }
            GetUserDone?.Invoke(user, errCode);
        }



        public ErrCode ResolveUserLogin(User user)
        {
            ErrCode errCode;
            // When the lookup fails, the visible login falls back to the login itself, and the
            // error code is still returned.
            user.VisibleLogin = m_Functions.ResolveUserLogin(user.Login, out errCode) ?? user.Login;
            return errCode;
        }

        public void RegisterDemoUser(User user, string locale)
        {
            ErrCode errCode;
            string password;
            string newLogin;
            string userId;
            // The registration hash is built from the login, the locale and a fixed salt string
            // through HashString.
            var hash = (user.Login + locale + Obfuscate.s("SomeSalt")).HashString();
            password = m_Functions.RegisterDemoUser(user.Login, locale, hash, out userId, out newLogin, out errCode);
            if (errCode == ErrCode.None)
            {
                // When the server assigns a different login, Login is rebuilt from the new user id
                // with a fixed domain suffix, and UserId is stored.
                if (newLogin != user.Login)
                {
                    user.Login = string.Format(Obfuscate.s("{0}.yandex.com"), userId);
                    user.UserId = userId;
                }
                user.Password = password;
                user.VisibleLogin = newLogin;
            }
            GetUserDone?.Invoke(user, errCode);
        }

        public void AddDemoSaleForUser(User user, string locale, string productTypeId)
        {
            ErrCode errCode;
            var result = m_Functions.AddDemoSale(user.Login, user.PasswordHash, locale, productTypeId, out errCode);
            AddDemoSaleDone(user, result, errCode);
        }

        /// <summary>
        /// Existing *.data files are deleted first, so the wait loop below cannot pick up a stale
        /// file from an earlier run.
        /// </summary>
        public void CreateHardwareFile(string hidgenPath)
        {
            Process p = null;
            var base64Content = string.Empty;
            try
            {
                var workingDir = Path.GetDirectoryName(hidgenPath);
                var filesInWorkingDir = new List<string>(Directory.GetFiles(workingDir, Obfuscate.s("*.data")));
                foreach (var file in filesInWorkingDir)
                {
                    File.Delete(file);
                }

                // The generator runs hidden in its own directory, which is where the *.data file
                // is expected to appear.
                p = Process.Start(new ProcessStartInfo(hidgenPath)
                {
                    WorkingDirectory = workingDir,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                Logger.Write(Obfuscate.s("Запущен процесс для создания файла хардов = ") + hidgenPath);
                Logger.Write(Obfuscate.s("Ожидаем в рабочей папке = ") + workingDir);
                var createdFile = string.Empty;
                int maxWaitFileTime = 300;
                // The directory is polled once a second, 300 times, for about five minutes in
                // total. Once a *.data file is found, the generator is given the rest of that
                // time to finish writing it and exit.
                for (var i = 0; i < maxWaitFileTime; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    var filesExtInWorkingDir = new List<string>(Directory.GetFiles(workingDir, Obfuscate.s("*.data")));
                    if (filesExtInWorkingDir.Count > 0)
                    {
                        // When several files appear, the first one that GetFiles returns is used.
                        createdFile = filesExtInWorkingDir[0];
                        // If the file is found at i = 10, the process is given up to 290 seconds
                        // more to exit.
                        p?.WaitForExit((maxWaitFileTime - i) * 1000);
                        break;
                    }
                }
                // If no file appears in time, a generator that is still running is killed. The
                // exception thrown here is caught below, so the callback then receives an empty
                // string.
                if (createdFile == string.Empty)
                {
                    if (p != null)
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                p.Kill();
                                Logger.Write(Obfuscate.s("Процесс hid генерации был остановлен"));
                            }
                        }
                        catch (Exception killEx)
                        {
                            Logger.Write(Obfuscate.s("При попытке остановить процесс hid генерации = ") + killEx, killEx);
                        }
                    }
                    throw new Exception(Obfuscate.s("Файл хид не был создан за отведенное время"));
                }
                base64Content = Convert.ToBase64String(File.ReadAllBytes(createdFile));
            }
            catch (Exception ex)
            {
                Logger.Write(Obfuscate.s("Ошибка при создании файла хардов! = ") + ex, ex);
            }

            // The process is disposed whether or not a file was produced, and the callback then
            // always fires, with an empty string on any failure.
            p?.Dispose();
            CreateHardwareFileDone?.Invoke(base64Content);
        }

        public void GetAvailableSales(User user, ProductDescription product, string base64HidFile)
        {
            // The finally block always reports the result, so any early return delivers an empty
            // list together with the error code that caused it.
            var errCode = ErrCode.None;
            var resultList = new List<SaleHardwareAccessibility>();
            try
            {
                var sales = m_Functions.GetSalesForUser(user.Login, user.PasswordHash, product, out errCode);
                if (errCode != ErrCode.None)
                {
                    return;
                }
                var saleHardwarePairs = new Dictionary<SaleDescription, HardwareDescription>();
                foreach (var sale in sales)
                {
                    // Each sale's hardware is resolved with the same base64 file, and the first
                    // failure abandons the whole list.
                    var hardware = m_Functions.GetHardware(user.Login, user.PasswordHash, sale, base64HidFile, out errCode);
                    if (errCode != ErrCode.None)
                    {
                        return;
                    }
                    // The dictionary is keyed by the sale object, so the same sale instance cannot
                    // appear twice without an exception.
                    saleHardwarePairs.Add(sale, hardware);
                }

                var allResult = new List<SaleHardwareAccessibility>();
                foreach (var pair in saleHardwarePairs)
                {
                    allResult.Add(new SaleHardwareAccessibility
                    {
                        User = user,
                        Sale = pair.Key,
                        Hardware = pair.Value
                    });
                }
                // Every result is stamped with the product id, and the list is then narrowed to
                // pairs whose sale carries that same id in its own SaleProductMainId.
                allResult.ForEach(w => w.SaleProductMainId = product.Id);
                resultList = allResult.FindAll(w => w.Sale.SaleProductMainId == product.Id);
            }
            finally
            {
                GetAvailableSalesDone?.Invoke(resultList, errCode);
            }
        }

        public void GetLicenses(User user, ProductDescription product, SaleHardwareAccessibility accessibility)
        {
            var errCode = ErrCode.None;
            License license = null;
            try
            {
                // The accessibility's operations must succeed before any licence is requested; its
                // ErrorCode explains a failure.
                if (!accessibility.ExecuteOperations())
                {
                    errCode = accessibility.ErrorCode;
                    return;
                }
                // The product version must be set before the download, because the licence request
                // uses it.
                accessibility.ProductVersion = product.Version;
                license = accessibility.GetLicensesForThisAccessibility();
                if (license == null)
                {
                    errCode = accessibility.ErrorCode;
                }
            }
            finally
            {
                // Always invoked, with a null licence whenever any step failed.
                GetLicensesDone?.Invoke(license, errCode);
            }
        }

        public void GetProxifierLicenseKey(User user, SaleDescription sale)
        {
            // The raw key string is passed on to the callback without any check.
            var result = m_Functions.GetProxifierLicenseKey(user.Login, user.PasswordHash, sale);
            GetProxifierLicenseKeyDone?.Invoke(result);
        }
    }
}
