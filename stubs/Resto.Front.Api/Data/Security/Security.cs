// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): users and credentials.
namespace Resto.Front.Api.Data.Security
{
    /// <summary>
    /// The rights an operation of the front is done with.
    /// </summary>
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}
