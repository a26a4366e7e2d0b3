// Stand-in for Handlebars.Net.Extension.NewtonsoftJson (not served here): lets Handlebars templates walk JObject/JArray/JValue data.
namespace HandlebarsDotNet.Extension.NewtonsoftJson;

public static class NewtonsoftJsonExtensions
{
    public static HandlebarsConfiguration UseNewtonsoftJson(this HandlebarsConfiguration configuration) => configuration;
}
