using SupportLib;

namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Пользователь клиентской области
    /// </summary>
    public class User
    {
        public string Login { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// What the service calls are sent instead of the password.
        /// </summary>
        public string PasswordHash => Password.HashString();

        public string UserId { get; set; }

        public string VisibleLogin { get; set; }

        public bool IsZenvalorClub { get; set; }
    }
}
