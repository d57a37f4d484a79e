/*
 * Gives access to the asset bank manager and the OAuth service.
 */
using System.Threading.Tasks;
using Galvera.Api.OAuth;

namespace Galvera.Api
{
    public interface IApiClient
    {
        Task<IAssetBankManager> GetAssetBankManager();

        IOAuthService GetOAuthService();
    }
}
