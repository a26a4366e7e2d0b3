/*
 * Base page that refreshes the access token and passes it to two client singletons. It also offers
 * a helper for conditional CSS classes.
 */
using FENMERIO.TorsaTec;
using FENMERIO.TorsaTec.BlazorCore;


namespace FENMERIO.VelvoLix.Pages;
public abstract class BaseAIAppPage : BaseBlazorPage
{
    public async Task<bool> RefreshTokenOrLogin()
    {
        if(!await RefreshToken(true))
        {
            return false;
        }

        // Reached only after a successful refresh, so both clients get the same new token.
        AskMeXGateKeeperClient.Instance.AccessToken = _AccessToken.Value;
        GCOpenAIPlatform.Instance.UserToken = _AccessToken.Value;
        return true;
    }

    public string Helper_AddClassIf(bool expression,string className)
    {
        // Helper_AddClassIf(true, "active") returns "active"; with false it returns an empty
        // string.
        return expression ? className : string.Empty;
    }
}
