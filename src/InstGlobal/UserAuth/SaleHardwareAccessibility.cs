using System.Collections.Generic;
using SupportLib;
using SupportLib.SaleOperations;

namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Продажа и хард, для которых можно получить лицензию
    /// </summary>
    public class SaleHardwareAccessibility
    {
        public User User { get; set; }

        public SaleDescription Sale { get; set; }

        public HardwareDescription Hardware { get; set; }

        public string SaleProductMainId { get; set; }

        public string ProductVersion { get; set; }

        public ErrCode ErrorCode { get; private set; }

        /// <summary>
        /// Operations the caller adds to run before the download.
        /// </summary>
        public List<ISaleOperation> Operations { get; } = new List<ISaleOperation>();

        /// <summary>
        /// Runs the operations in order and stops at the first that fails, keeping its error code.
        /// </summary>
        public bool ExecuteOperations()
        {
            foreach (var operation in Operations)
            {
                operation.User = User;
                operation.Sale = Sale;
                if (!operation.Do())
                {
                    ErrorCode = operation.ErrorCode;
                    return false;
                }
            }
            return true;
        }

        public License GetLicensesForThisAccessibility()
        {
            ErrCode errorCode;
            var license = UserAreaFunctions.Instance.DownloadLiscenseFiles(User.Login, User.PasswordHash, ProductVersion, Sale, Hardware, out errorCode);
            ErrorCode = errorCode;
            return license;
        }
    }
}
