/*
 * Deletes a hardware entry from a sale through UserAreaFunctions.RemoveHardware, passing the
 * user's login, password hash, the sale and the description held in HardwareValue. Do records the
 * error code and returns the call's result.
 */
using InstGlobal.UserAuth;
namespace SupportLib.SaleOperations
{
    public class RemoveHardwareSaleOperation : ISaleOperation
    {
        public User User { get; set; }

        public SaleDescription Sale { get; set; }

        public ResultValue<HardwareDescription> HardwareValue { get; set; }

        /// <summary>
        /// At 100, this is the highest Cost of the sale operations shown, against 10 for either
        /// status change and 50 for adding hardware.
        /// </summary>
        public int Cost => 100;

        public ErrCode ErrorCode { get; private set; }

        #region Методы

        private void setError(ErrCode errorCode)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Выполнение операции
        /// </summary>
        public bool Do()
        {
            ErrCode errorCode;

            var result = UserAreaFunctions.Instance.RemoveHardware(User.Login, User.PasswordHash, Sale, HardwareValue.Value, out errorCode);

            setError(errorCode);
            return result;
        }

        public override string ToString()
        {
            return $"Удаление лицензии для SaleId = {(HardwareValue != null ? HardwareValue.ToString() : string.Empty)}";
        }

        #endregion
    }
}
