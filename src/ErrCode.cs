/*
 * Error codes for the library's operations, each carrying a Chinese user-facing message in its
 * Description attribute.
 */
using System.ComponentModel;

namespace SupportLib
{
    /// <summary>
    /// Failures are numbered in steps of ten from 10 to 180, and None is 0 with a success message,
    /// so an unset default(ErrCode) reads as no error.
    /// </summary>
    public enum ErrCode
    {
        [Description("成功")]
        None = 0,
        [Description("未知错误")]
        UnknownError = 10,
        [Description("内部服务器出错")]
        InternalServiceError = 20,
        [Description("服务器请求失败")]
        ErrorRequest = 30,
        [Description("错误的相应格式")]
        ErrorResponseFormat = 40,
        [Description("没有电子邮箱地址列")]
        NoSuchEmail = 50,
        [Description("错误的用户名或密码")]
        NoSuchUser = 60,
        [Description("安装产品没有购买")]
        NoSuchProduct = 70,
        [Description("在虚拟机上安装是被禁止的")]
        ThisHardwareIsVirtualPc = 80,
        [Description("无法移除硬件")]
        CanNotDeleteHardware = 90,
        [Description("无法获取硬件信息")]
        GetHardwareError = 100,
        [Description("无法激活当前硬件")]
        CannotActivateThisHardware = 110,
        [Description("试用版已过期")]
        DemoExpired = 120,
        [Description("这个用户已经存在")]
        UserAlreadyExists = 130,
        /// <summary>
        /// Unlike the other entries, this message starts with the member name itself before its
        /// Chinese text.
        /// </summary>
        [Description("NoSuchHardwareForThisSale(这个销售没有设备运行，重启程序)")]
        NoSuchHardwareForThisSale = 140,
        [Description("无法获取正确的硬件信息")]
        InvalidHardwareFile = 150,
        [Description("若要添加新硬件，请将当前IP添加到“管理面板”中帐户的受信任IP列表中。")]
        UntrustedIp = 160,
        [Description("您的IP已被加入黑名单，请尝试手动登录您的账号")]
        BlockedIp = 170,
        [Description("未连接到授权服务器,请检查Internet连接设置")]
        NoServerConnection = 180
    }
}
