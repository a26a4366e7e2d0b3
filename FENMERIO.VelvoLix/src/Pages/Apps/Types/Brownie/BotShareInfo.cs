/*
 * Packs an owner, bot and share key into a token as Base64 of UTF-8 JSON, and FromToken reverses
 * those steps in the opposite order.
 */
namespace FENMERIO.VelvoLix.Pages.Apps.Types.Brownie;

public class BotShareInfo
{
    public string owner { get; set; }
    public string bot { get; set; }
    public string shareKey { get; set; }

    public string GetShareToken() {
        var str = Newtonsoft.Json.JsonConvert.SerializeObject(this);
        var bytes = System.Text.Encoding.UTF8.GetBytes(str);
        return System.Convert.ToBase64String(bytes);
    }
    
    /// <summary>
    /// Invalid Base64 makes FromBase64String throw a FormatException before any JSON is parsed.
    /// </summary>
    public static BotShareInfo FromToken(string token) {
        var bytes = System.Convert.FromBase64String(token);
        var str = System.Text.Encoding.UTF8.GetString(bytes);
        return Newtonsoft.Json.JsonConvert.DeserializeObject<BotShareInfo>(str);
    }
}
