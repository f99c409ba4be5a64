/*
 * Declares an empty contract for the user service, with no members.
 */
namespace Oblatix.ManicTime.Server.Users
{
    public interface IUserService
    {
    }
}
