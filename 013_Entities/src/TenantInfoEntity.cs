/*
 * Carries a tenant's session user and a password string as a plain settable pair.
 */
namespace Entities
{
    public class TenantInfoEntity
    {
        public TenantInfoEntity()
        {
            // A new instance starts with no user and an empty, non-null password.
            this.CurrentUser = null;
            this.EncryptPassword = "";
        }

        /// <summary>
        ///     当前租户用户
        /// </summary>
        public SessionUser CurrentUser { get; set; }
        /// <summary>
        ///     验证密码
        /// </summary>
        public string EncryptPassword { get; set; }
    }
}
