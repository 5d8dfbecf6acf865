/*
 * Marks one registered hardware entry of a sale as inactive by calling
 * UserAreaFunctions.SetHardwareActivateStatus with status false. The call also gets the user's
 * login, password hash and the sale. Do stores the returned error code in ErrorCode and returns
 * the call's boolean result.
 */
using InstGlobal.UserAuth;
namespace SupportLib.SaleOperations
{
    public class DeactivateHardwareSaleOperation : ISaleOperation
    {
        public User User { get; set; }
        public SaleDescription Sale { get; set; }
        public ResultValue<HardwareDescription> HardwareValue { get; set; }

        public int Cost => 10;

        public ErrCode ErrorCode { get; private set; }

        private void setError(ErrCode errorCode)
        {
            ErrorCode = errorCode;
        }

        #region Методы

        /// <summary>
        /// Выполнение операции
        /// </summary>
        public bool Do()
        {
            ErrCode errorCode;

            // HardwareValue must be non-null here; its Value is the entry whose status changes.
            var result = UserAreaFunctions.Instance.SetHardwareActivateStatus(User.Login, User.PasswordHash, Sale, HardwareValue.Value, false, out errorCode);

            setError(errorCode);

            return result;
        }

        public override string ToString()
        {
            return $"Деактивация лицензии для SaleId = {(HardwareValue != null ? HardwareValue.ToString() : string.Empty)}";
        }

        #endregion
    }
}
