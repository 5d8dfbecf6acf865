/*
 * Registers new hardware under a sale. Do sends the user's credentials, the sale, the
 * Base64-encoded hardware file and the computer name to UserAreaFunctions.AddHardware. It keeps
 * the returned description in AddedHardware and records the error code in ErrorCode.
 */
using InstGlobal.UserAuth;

namespace SupportLib.SaleOperations
{
    public class AddHardwareSaleOperation : ISaleOperation
    {
        /// <summary>
        /// Created once and never replaced, so a caller can take the AddedHardware reference before
        /// Do runs and later read the value Do stores in it.
        /// </summary>
        private readonly ResultValue<HardwareDescription> _addedHardware = new ResultValue<HardwareDescription>();

        public User User { get; set; }
        public SaleDescription Sale { get; set; }

        public string Base64HardwareFile { get; set; }
        public string ComputerName { get; set; }

        public ResultValue<HardwareDescription> AddedHardware => _addedHardware;

        public int Cost => 50;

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

            // Success is judged by a non-null description, not by the error code. Each call
            // overwrites the value from any earlier call.
            _addedHardware.Value = UserAreaFunctions.Instance.AddHardware(User.Login, User.PasswordHash, Sale, Base64HardwareFile, ComputerName, out errorCode);

            setError(errorCode);
            //Обработка результата
            return AddedHardware.Value != null;
        }

        public override string ToString()
        {
            return $"Добавление hardware для ComputerName = {ComputerName ?? string.Empty}";
        }

        #endregion
    }
}
