/*
 * A user record that carries only the user name.
 */
namespace CoreEntities.Model
{
    public class UserHeader
    {
        public string UserName { get; set; }
    }
}
