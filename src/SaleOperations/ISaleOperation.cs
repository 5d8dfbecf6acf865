/*
 * Contract for one operation run on a user's sale, reporting its cost and error code.
 */
using InstGlobal.UserAuth;

namespace SupportLib.SaleOperations
{
    public interface ISaleOperation
    {
        User User { get; set; }

        SaleDescription Sale { get; set; }

        int Cost { get; }

        ErrCode ErrorCode { get; }

        bool Do();
    }
}
