// Stand-in for Handlebars.Net.Extension.NewtonsoftJson (not served here): lets Handlebars templates walk JObject/JArray/JValue data.
using HandlebarsDotNet.Compiler;
using HandlebarsDotNet.Iterators;
using HandlebarsDotNet.MemberAccessors;
using HandlebarsDotNet.ObjectDescriptors;
using HandlebarsDotNet.PathStructure;
using Newtonsoft.Json.Linq;

namespace HandlebarsDotNet.Extension.NewtonsoftJson;

public static class NewtonsoftJsonExtensions
{
    public static HandlebarsConfiguration UseNewtonsoftJson(this HandlebarsConfiguration configuration)
    {
        configuration.ObjectDescriptorProviders.Add(new JsonDescriptorProvider());
        return configuration;
    }

    // A JValue is handed on as its plain value, so {{#if}} sees a bool/string/number and {{x}} prints the value.
    static object Unwrap(JToken token) => token is JValue value ? value.Value : token;

    sealed class JsonDescriptorProvider : IObjectDescriptorProvider
    {
        static readonly JsonAccessor Accessor = new JsonAccessor();
        static readonly JsonIterator Iterator = new JsonIterator();

        public bool TryGetDescriptor(Type type, out ObjectDescriptor value)
        {
            value = typeof(JObject).IsAssignableFrom(type) || typeof(JArray).IsAssignableFrom(type)
                ? new ObjectDescriptor(type, Accessor, (_, o) => o is JObject jo ? jo.Properties().Select(p => p.Name) : Array.Empty<string>(), _ => Iterator)
                : null;
            return value != null;
        }
    }

    sealed class JsonAccessor : IMemberAccessor
    {
        public bool TryGetValue(object instance, ChainSegment memberName, out object value)
        {
            JToken token = instance switch
            {
                JObject jo => jo[memberName.TrimmedValue],
                JArray ja when int.TryParse(memberName.TrimmedValue, out var i) && i >= 0 && i < ja.Count => ja[i],
                _ => null
            };
            value = token == null ? null : Unwrap(token);
            return token != null;
        }
    }

    sealed class JsonIterator : IIterator
    {
        static readonly ListIterator<List<object>, object> Items = new ListIterator<List<object>, object>();
        static readonly DictionaryIterator<Dictionary<string, object>, string, object> Properties = new DictionaryIterator<Dictionary<string, object>, string, object>();

        public void Iterate(in EncodedTextWriter writer, BindingContext context, ChainSegment[] blockParamsVariables, object input, TemplateDelegate template, TemplateDelegate ifEmpty)
        {
            if (input is JArray ja)
                Items.Iterate(writer, context, blockParamsVariables, ja.Select(Unwrap).ToList(), template, ifEmpty);
            else
                Properties.Iterate(writer, context, blockParamsVariables, ((JObject)input).Properties().ToDictionary(p => p.Name, p => Unwrap(p.Value)), template, ifEmpty);
        }
    }
}
