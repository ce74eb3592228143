namespace selletia.Common.Models
{
    /// <summary>
    /// A gateway system user. The login sends none of its fields.
    /// </summary>
    public class MstSv_Sys_User
    {
    }
}
