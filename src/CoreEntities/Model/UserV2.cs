/*
 * A user's name and NIK, as LoginUserV2 returns it.
 */
namespace CoreEntities.Model
{
    public class UserV2
    {
        public string UserName { get; set; }
        public string Nik { get; set; }
    }
}
